/*
 * Builds lists of CAD drawing operations for commands. Each op is an anonymous object tagged by an
 * op field (polyline, text, hatch, insertBlock, 3dface or layer), carrying a layer name and points
 * as coordinate triples. BuildForCommand is the entry point. It checks the command catalog for
 * draw capability, then picks a builder by substring tests on the command name, then by exact
 * names, then through DefaultDraw, and returns null when nothing matches. The *FromParams methods
 * and the GetDouble/GetInt/GetString helpers read a JsonElement of parameters and substitute
 * defaults for missing values, so builders receive numbers even from empty input. StructureDetail
 * combines the smaller builders and concatenates their ops in order; no state is shared between
 * calls.
 */
using System.Text.Json;
using QuateNo.Core.Commands;

namespace QuateNo.Core.Drawing;

/// <summary>Build CAD op arrays for the draw-capable commands.</summary>
public static class DrawOpsBuilder
{
    /// <summary>
    /// Emits the invert and ground profiles as two polylines, with chainage as x and elevation as
    /// y. It then adds one chainage label per point, placed 1 unit above that point's ground and
    /// rounded to whole units, so chainage 150.6 prints "151". An empty list still yields both
    /// polylines, with no points and no labels.
    /// </summary>
    public static object[] VerticalSection(IReadOnlyList<(double chainage, double invert, double ground)> points, string layer = "HDG-纵断")
    {
        var invert = points.Select(p => new[] { p.chainage, p.invert, 0.0 }).ToArray();
        var ground = points.Select(p => new[] { p.chainage, p.ground, 0.0 }).ToArray();
        var ops = new List<object>
        {
            new { op = "polyline", layer, points = invert, color = "invert" },
            new { op = "polyline", layer, points = ground, color = "ground" }
        };
        foreach (var p in points)
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { p.chainage, p.ground + 1, 0.0 }, height = 2.5, text = $"{p.chainage:0}" });
        return ops.ToArray();
    }

    /// <summary>
    /// Reads a chainagePoints array when one is present and non-empty. Otherwise it builds a
    /// two-point profile from length and the start and end elevations, which with no parameters at
    /// all gives (0, 100, 102) and (200, 99, 101).
    /// </summary>
    public static object[] VerticalSectionFromParams(JsonElement p)
    {
        if (p.TryGetProperty("chainagePoints", out var pts) && pts.ValueKind == JsonValueKind.Array && pts.GetArrayLength() > 0)
        {
            var list = new List<(double, double, double)>();
            foreach (var item in pts.EnumerateArray())
            {
                // Each field has a primary key, an alternate key and a final default. A point
                // lacking both chainage and x gets its index times 100, so three bare points fall
                // at 0, 100 and 200.
                var ch = GetDouble(item, "chainage", GetDouble(item, "x", list.Count * 100));
                var inv = GetDouble(item, "invert", GetDouble(item, "invertElev", 100));
                // Ground defaults relative to the invert already resolved for this point, so a
                // point giving only invert 95 gets ground 97.
                var ground = GetDouble(item, "ground", GetDouble(item, "groundElev", inv + 2));
                list.Add((ch, inv, ground));
            }
            return VerticalSection(list);
        }
        var len = GetDouble(p, "length", 200);
        return VerticalSection(new[]
        {
            (0.0, GetDouble(p, "startInvert", 100), GetDouble(p, "startGround", 102)),
            (len, GetDouble(p, "endInvert", 99), GetDouble(p, "endGround", 101))
        });
    }

    /// <summary>
    /// Lays sheetCount rectangles side by side along x, starting at startX. Each is sheetLength
    /// wide and a fixed 100 tall, with a numbered label centred 5 units above it. A count of zero
    /// or less yields an empty array.
    /// </summary>
    public static object[] PlanFraming(int sheetCount, double sheetLength, double startX = 0, string layer = "HDG-平面")
    {
        var ops = new List<object>();
        for (var i = 0; i < sheetCount; i++)
        {
            var x0 = startX + i * sheetLength;
            ops.Add(new { op = "polyline", layer, points = new[] { new[] { x0, 0.0, 0.0 }, new[] { x0 + sheetLength, 0.0, 0.0 }, new[] { x0 + sheetLength, 100.0, 0.0 }, new[] { x0, 100.0, 0.0 }, new[] { x0, 0.0, 0.0 } } });
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { x0 + sheetLength * 0.5, 105.0, 0.0 }, height = 3.0, text = $"Sheet{i + 1}" });
        }
        return ops.ToArray();
    }

    public static object[] PlanFramingFromParams(JsonElement p)
    {
        var total = GetDouble(p, "totalLength", 2000);
        var sheetLen = GetDouble(p, "sheetLength", 500);
        // An explicit sheetCount wins; otherwise the count is the number of sheets needed to cover
        // totalLength, at least one. The defaults give 2000 / 500 = 4 sheets at x = 0, 500, 1000
        // and 1500, while totalLength 2100 gives ceil(4.2) = 5.
        var count = GetInt(p, "sheetCount", Math.Max(1, (int)Math.Ceiling(total / sheetLen)));
        return PlanFraming(count, sheetLen, GetDouble(p, "startX", 0), "HDG-平面");
    }

    /// <summary>
    /// Unlike PlanFraming, the frames stack upward in y. Each is sectionWidth wide and half as
    /// tall, with 20 units added to the pitch between frames. For width 200 the frames start at y =
    /// 0, 220 and 440, each 100 units tall. No labels are drawn.
    /// </summary>
    public static object[] CrossFraming(int sheetCount, double sectionWidth, string layer = "HDG-横断")
    {
        var ops = new List<object>();
        for (var i = 0; i < sheetCount; i++)
        {
            var x0 = i * (sectionWidth + 20);
            ops.Add(new { op = "polyline", layer, points = new[] { new[] { 0.0, x0, 0.0 }, new[] { sectionWidth, x0, 0.0 }, new[] { sectionWidth, x0 + sectionWidth * 0.5, 0.0 }, new[] { 0.0, x0 + sectionWidth * 0.5, 0.0 }, new[] { 0.0, x0, 0.0 } } });
        }
        return ops.ToArray();
    }

    public static object[] CrossFramingFromParams(JsonElement p)
    {
        var total = GetDouble(p, "totalLength", 2000);
        var width = GetDouble(p, "sectionWidth", 200);
        // The count is computed from sheetWidth, which defaults to sectionWidth, while the frames
        // themselves are always drawn sectionWidth wide. The defaults give ceil(2000 / 200) = 10
        // frames.
        var sheets = GetDouble(p, "sheetWidth", width);
        var count = GetInt(p, "sheetCount", Math.Max(1, (int)Math.Ceiling(total / sheets)));
        return CrossFraming(count, width, "HDG-横断");
    }

    public static object[] CrossInterpPreview(double chainageA, double elevA, double chainageB, double elevB, double targetChainage, string layer = "HDG-横断")
    {
        // t is the target's fraction of the way from A to B, clamped to 0..1 so the elevation
        // never leaves the A–B range. It is forced to 0 when the two chainages coincide, which
        // avoids dividing by zero. With the defaults A = (0, 100), B = (1000, 98) and target 500,
        // t = 0.5 and z = 99.
        var t = Math.Abs(chainageB - chainageA) < 1e-9 ? 0.0 : Math.Clamp((targetChainage - chainageA) / (chainageB - chainageA), 0.0, 1.0);
        var z = elevA + t * (elevB - elevA);
        // A 2-unit tick rises from the interpolated point, and the label sits 0.5 above the tick.
        // Because of the clamp, a target beyond B is drawn at its own chainage but at B's
        // elevation: target 1200 gets z = 98.
        return new object[]
        {
            new { op = "polyline", layer, points = new[] { new[] { chainageA, elevA, 0.0 }, new[] { chainageB, elevB, 0.0 } } },
            new { op = "polyline", layer = "HDG-标注", points = new[] { new[] { targetChainage, z, 0.0 }, new[] { targetChainage, z + 2, 0.0 } } },
            new { op = "text", layer = "HDG-标注", pos = new[] { targetChainage, z + 2.5, 0.0 }, height = 2.5, text = $"{targetChainage:0.###}" }
        };
    }

    public static object[] CrossInterpFromParams(JsonElement p)
    {
        return CrossInterpPreview(
            GetDouble(p, "chainageA", 0),
            GetDouble(p, "elevA", 100),
            GetDouble(p, "chainageB", 1000),
            GetDouble(p, "elevB", 98),
            GetDouble(p, "targetChainage", 500));
    }

    /// <summary>
    /// Returns a one-element array so callers can concatenate several inserts, as the block-copy
    /// command does.
    /// </summary>
    public static object[] InsertBlock(string blockName, double x, double y, double scale = 1, string layer = "HDG-图框")
    {
        return new object[] { new { op = "insertBlock", layer, blockName, insertPoint = new[] { x, y, 0.0 }, scale } };
    }

    public static object[] HatchPreview(double x0, double y0, double width, double height, string pattern = "SOLID", string layer = "HDG-填充")
    {
        // The outline and the hatch share one closed five-vertex ring (first corner repeated at
        // the end), so both cover exactly the same rectangle.
        var pts = new[] { new[] { x0, y0, 0.0 }, new[] { x0 + width, y0, 0.0 }, new[] { x0 + width, y0 + height, 0.0 }, new[] { x0, y0 + height, 0.0 }, new[] { x0, y0, 0.0 } };
        return new object[]
        {
            new { op = "polyline", layer, points = pts },
            new { op = "hatch", layer, pattern, scale = 1.0, points = pts }
        };
    }

    public static object[] GroundSurface(double length, int pointCount, string layer = "HDG-地面")
    {
        var list = new List<double[]>();
        // The loop runs pointCount + 1 times, so 20 segments give 21 vertices from x = 0 to x =
        // length. Math.Max keeps a pointCount of 0 from dividing by zero and yields a single
        // vertex at the origin.
        for (var i = 0; i <= pointCount; i++)
        {
            var x = length * i / Math.Max(1, pointCount);
            // Elevation is a synthetic wave around 100 with amplitude 2, so z stays within 98..102
            // whatever the length.
            var z = 100 + Math.Sin(x / 200) * 2;
            list.Add(new[] { x, z, 0.0 });
        }
        return new object[] { new { op = "polyline", layer, points = list.ToArray() } };
    }

    /// <summary>
    /// Draws lineCount vertical lines, each 50 units tall, at x = 0, spacing, 2·spacing and so on.
    /// Zero or negative counts give no ops.
    /// </summary>
    public static object[] AssistLines(int lineCount, double spacing, string layer = "HDG-辅助")
    {
        var ops = new List<object>();
        for (var i = 0; i < lineCount; i++)
        {
            var x = i * spacing;
            ops.Add(new { op = "polyline", layer, points = new[] { new[] { x, 0.0, 0.0 }, new[] { x, 50.0, 0.0 } } });
        }
        return ops.ToArray();
    }

    public static object[] SlopeSegments(int segmentCount, double spacing, string layer = "HDG-护坡")
    {
        // Forces at least one line, so a segmentCount of 0 still draws one line at x = 0.
        return AssistLines(Math.Max(1, segmentCount), spacing, layer);
    }

    /// <summary>
    /// A lone text op placed at y = 10 over the given chainage, with no leader line.
    /// </summary>
    public static object[] DimensionLabel(double chainage, string label, string layer = "HDG-标注")
    {
        return new object[] { new { op = "text", layer, pos = new[] { chainage, 10.0, 0.0 }, height = 2.5, text = label } };
    }

    /// <summary>
    /// The rectangle always goes on the chamber layer with its corner at the origin. Only the part
    /// label uses the layer argument, centred 1 unit above the top edge.
    /// </summary>
    public static object[] GateDimension(double width, double height, string part, string layer = "HDG-标注")
    {
        return new object[]
        {
            new { op = "polyline", layer = "HDG-闸室", points = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { width, 0.0, 0.0 }, new[] { width, height, 0.0 }, new[] { 0.0, height, 0.0 }, new[] { 0.0, 0.0, 0.0 } } },
            new { op = "text", layer, pos = new[] { width * 0.5, height + 1, 0.0 }, height = 2.5, text = part }
        };
    }

    public static object[] GbntPlotBoundary(double area, int plotCount, string layer = "HDG-田块")
    {
        // Splits the area evenly across plots and draws one square of the per-plot area: area
        // 10000 with 2 plots gives a side of √5000 ≈ 70.71. Only one square is drawn whatever
        // plotCount is, and a plotCount below 1 is treated as 1.
        var side = Math.Sqrt(area / Math.Max(1, plotCount));
        return RectangleBuilding(0, 0, side, side, layer);
    }

    /// <summary>
    /// Closed rectangle with its first corner repeated at the end; the plot and plan builders reuse
    /// it.
    /// </summary>
    public static object[] RectangleBuilding(double x0, double y0, double w, double h, string layer = "HDG-平面")
    {
        return new object[]
        {
            new
            {
                op = "polyline",
                layer,
                points = new[]
                {
                    new[] { x0, y0, 0.0 },
                    new[] { x0 + w, y0, 0.0 },
                    new[] { x0 + w, y0 + h, 0.0 },
                    new[] { x0, y0 + h, 0.0 },
                    new[] { x0, y0, 0.0 }
                }
            }
        };
    }

    public static object[] SampleRebar(double x0, double y0, int barCount = 2)
    {
        // Draws max(1, barCount) horizontal bars, each 20 units long and 2 units apart from y0.
        // barCount 3 gives bars at y0, y0+2 and y0+4, with the grade label centred at x0 + 10, y0
        // + 8.
        return Enumerable.Range(0, Math.Max(1, barCount)).SelectMany(i => new object[]
        {
            new
            {
                op = "polyline",
                layer = "HDG-钢筋",
                points = new[] { new[] { x0, y0 + i * 2, 0.0 }, new[] { x0 + 20, y0 + i * 2, 0.0 } }
            }
        }).Concat(new object[]
        {
            new { op = "text", layer = "HDG-标注", pos = new[] { x0 + 10, y0 + barCount * 2 + 2, 0.0 }, height = 2.0, text = "HRB400" }
        }).ToArray();
    }

    public static object[] RetainingWallAnchor(double x, double y)
    {
        return new object[]
        {
            new { op = "polyline", layer = "HDG-挡墙", points = new[] { new[] { x, y, 0.0 }, new[] { x, y + 5, 0.0 } } },
            new { op = "text", layer = "HDG-标注", pos = new[] { x, y + 6, 0.0 }, height = 2.0, text = "WallPos" }
        };
    }

    /// <summary>
    /// The ground and slip arrays are passed straight through, so their points must already be in
    /// the form the consumer expects.
    /// </summary>
    public static object[] SlopeStabilitySketch(double[][] ground, double[][] slip, double fs)
    {
        var ops = new List<object>();
        ops.Add(new { op = "polyline", layer = "LS-地面", points = ground });
        ops.Add(new { op = "polyline", layer = "LS-滑面", points = slip });
        // The factor-of-safety label sits on the middle vertex of the slip surface, at index
        // Length / 2 (vertex 3 of 7). An empty slip surface puts the label at the origin instead
        // of indexing out of range.
        ops.Add(new { op = "text", layer = "HDG-标注", pos = slip.Length > 0 ? slip[slip.Length / 2] : new double[3], height = 2.0, text = $"Fs={fs:0.###}" });
        return ops.ToArray();
    }

    public static object[] SeepageEquipotentials(
        double length,
        double height,
        IReadOnlyList<(double headLevel, double[][] contour)> contours,
        double discharge)
    {
        // The seepage domain is drawn as a length × height rectangle anchored at the origin, so
        // contour points are expected in that same frame.
        var ops = new List<object>();
        ops.Add(new
        {
            op = "polyline",
            layer = "LS-渗流域",
            points = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { length, 0.0, 0.0 }, new[] { length, height, 0.0 }, new[] { 0.0, height, 0.0 }, new[] { 0.0, 0.0, 0.0 } }
        });
        foreach (var (_, pts) in contours)
        {
            // Contours with fewer than two points cannot form a line, so they are left out rather
            // than emitted as empty polylines.
            if (pts.Length < 2)
                continue;
            ops.Add(new { op = "polyline", layer = "LS-等势线", points = pts });
        }
        // The discharge prints in scientific notation, so 0.00123 becomes q=1.23e-3, centred 1
        // unit above the domain.
        ops.Add(new
        {
            op = "text",
            layer = "HDG-标注",
            pos = new[] { length * 0.5, height + 1, 0.0 },
            height = 2.0,
            text = $"q={discharge:0.###e+0}"
        });
        return ops.ToArray();
    }

    /// <summary>只有一条钢筋线时的写法。</summary>
    public static object[] StructureRebarSketch(
        string title,
        double[][] outline,
        IReadOnlyList<double[]> bar,
        IReadOnlyList<string> tableLines)
        => StructureRebarSketch(title, outline, new[] { bar.ToArray() }, tableLines);

    /// <summary>
    /// Order of ops: outline and title first, then each bar with at least two vertices, then the
    /// table lines as a column of text.
    /// </summary>
    public static object[] StructureRebarSketch(
        string title,
        double[][] outline,
        IReadOnlyList<double[][]> bars,
        IReadOnlyList<string> tableLines)
    {
        var ops = new List<object>
        {
            new { op = "polyline", layer = "LS-结构", points = outline },
            new { op = "text", layer = "HDG-标注", pos = TitlePos(outline), height = 2.0, text = title }
        };
        foreach (var bar in bars)
        {
            if (bar.Length >= 2)
                ops.Add(new { op = "polyline", layer = "LS-钢筋", points = bar });
        }
        // The table column starts 1.5 units right of the outline's rightmost x, and its first line
        // is level with the outline's top. Each further line drops 1.6 units. An empty outline
        // puts the column at the origin.
        var tx = outline.Length > 0 ? outline.Max(p => p[0]) + 1.5 : 0;
        var ty = outline.Length > 0 ? outline.Max(p => p[1]) : 0;
        for (var i = 0; i < tableLines.Count; i++)
        {
            ops.Add(new
            {
                op = "text",
                layer = "LS-材料表",
                pos = new[] { tx, ty - i * 1.6, 0.0 },
                height = 1.2,
                text = tableLines[i]
            });
        }
        return ops.ToArray();
    }

    /// <summary>Rectangular section with stirrup outline, top and bottom bars and their labels.</summary>
    public static object[] SectionRebarDetail(string title, double width, double height, IReadOnlyList<string> tableLines,
        string? botLabel = null, string? topLabel = null, string? stirrupLabel = null)
    {
        // Width and height are floored at 0.2 so the cover and bar offsets computed below stay
        // inside the section.
        var w = Math.Max(0.2, width);
        var h = Math.Max(0.2, height);
        // Cover is 0.05 or 15% of the smaller side, whichever is less: a 0.4 × 0.6 section gives
        // 0.05, while 0.2 × 0.6 gives 0.03.
        var cover = Math.Min(0.05, Math.Min(w, h) * 0.15);
        var outline = new double[][] { new[] { 0.0, 0.0, 0.0 }, new[] { w, 0.0, 0.0 }, new[] { w, h, 0.0 }, new[] { 0.0, h, 0.0 }, new[] { 0.0, 0.0, 0.0 } };
        var inner = new double[][] { new[] { cover, cover, 0.0 }, new[] { w - cover, cover, 0.0 }, new[] { w - cover, h - cover, 0.0 }, new[] { cover, h - cover, 0.0 }, new[] { cover, cover, 0.0 } };
        // Bars stop two covers short of each side and sit 1.2 covers in from the bottom and top
        // faces. For 0.4 × 0.6 with cover 0.05, they run from x 0.1 to 0.3 at y 0.06 and 0.54.
        var bot = new double[][] { new[] { 2 * cover, cover * 1.2, 0.0 }, new[] { w - 2 * cover, cover * 1.2, 0.0 } };
        var top = new double[][] { new[] { 2 * cover, h - cover * 1.2, 0.0 }, new[] { w - 2 * cover, h - cover * 1.2, 0.0 } };
        var rows = tableLines.ToList();
        // Explicit labels win. Otherwise the bottom label is the first table line containing Φ but
        // no @, the top label reuses the bottom one, and the stirrup label is the first line
        // containing @.
        var bottomText = botLabel ?? FirstBarSpec(rows);
        var topText = topLabel ?? bottomText;
        var stirrupText = stirrupLabel ?? FirstStirrupSpec(rows);
        // The stirrup ring is passed as a bar next to the two longitudinal bars, so all three land
        // on the rebar layer. The table lines are positioned by StructureRebarSketch.
        var ops = StructureRebarSketch(title, outline, new[] { inner, bot, top }, rows).ToList();
        // Blank or missing labels are skipped rather than emitted as empty text.
        if (!string.IsNullOrWhiteSpace(bottomText))
            ops.Add(new { op = "text", layer = "LS-钢筋", pos = new[] { w * 0.5, cover * 2.2, 0.0 }, height = 0.8, text = bottomText });
        if (!string.IsNullOrWhiteSpace(topText))
            ops.Add(new { op = "text", layer = "LS-钢筋", pos = new[] { w * 0.5, h - cover * 2.4, 0.0 }, height = 0.8, text = topText });
        if (!string.IsNullOrWhiteSpace(stirrupText))
            ops.Add(new { op = "text", layer = "LS-钢筋", pos = new[] { w + cover, h * 0.5, 0.0 }, height = 0.8, text = stirrupText });
        return ops.ToArray();
    }

    /// <summary>Engineering table grid (title, frame, cells) for structure schedules.</summary>
    public static object[] TableGrid(string title, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, double originX = 0, double originY = 0,
        double colWidth = 42, double rowHeight = 8, string layer = "LS-材料表")
    {
        // At least one column is kept even when there are no headers; n counts the header row plus
        // the data rows.
        var cols = Math.Max(1, headers.Count);
        var n = rows.Count + 1;
        var width = cols * colWidth;
        // Example: 2 headers and 3 rows at the default sizes give an 84 × 32 frame.
        var height = n * rowHeight;
        var ops = new List<object>();
        ops.Add(new { op = "text", layer, pos = new[] { originX, originY + height + 2.0, 0.0 }, height = 2.0, text = title });
        ops.Add(new
        {
            op = "polyline",
            layer,
            points = new[]
            {
                new[] { originX, originY, 0.0 },
                new[] { originX + width, originY, 0.0 },
                new[] { originX + width, originY + height, 0.0 },
                new[] { originX, originY + height, 0.0 },
                new[] { originX, originY, 0.0 }
            }
        });
        // Writes a cell's text 1.2 in from its left grid line and 2.0 above the bottom of its row.
        // Row 0 is the top row, so in the 32-tall example the header text sits at originY + 26.
        // Blank text is skipped.
        void Cell(int col, int row, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            var tx = originX + col * colWidth + 1.2;
            var ty = originY + height - (row + 1) * rowHeight + 2.0;
            ops.Add(new { op = "text", layer, pos = new[] { tx, ty, 0.0 }, height = 1.4, text });
        }

        // Only interior lines are drawn, from 1 to count − 1, because the outer frame already
        // supplies the edges.
        for (var c = 1; c < cols; c++)
        {
            var x = originX + c * colWidth;
            ops.Add(new { op = "polyline", layer, points = new[] { new[] { x, originY, 0.0 }, new[] { x, originY + height, 0.0 } } });
        }
        for (var r = 1; r < n; r++)
        {
            var y = originY + r * rowHeight;
            ops.Add(new { op = "polyline", layer, points = new[] { new[] { originX, y, 0.0 }, new[] { originX + width, y, 0.0 } } });
        }
        // Missing headers and short rows are padded with blanks, which Cell then skips; row
        // entries beyond the column count are dropped.
        for (var c = 0; c < cols; c++)
            Cell(c, 0, c < headers.Count ? headers[c] : "");
        for (var r = 0; r < rows.Count; r++)
        for (var c = 0; c < cols; c++)
            Cell(c, r + 1, c < rows[r].Count ? rows[r][c] : "");
        return ops.ToArray();
    }

    /// <summary>Elevation outline with partition lines, shifted along X.</summary>
    public static object[] ElevationOutline(string title, double[][] outline,
        IReadOnlyList<double[][]>? partitions = null, double offsetX = 0, string layer = "LS-结构")
    {
        // Moves every point right by offsetX and pads 2-D points with z = 0 so all output points
        // are triples.
        double[][] Shift(double[][] pts) => pts.Select(p => new[] { p[0] + offsetX, p[1], p.Length > 2 ? p[2] : 0.0 }).ToArray();
        var ops = new List<object>
        {
            new { op = "polyline", layer, points = Shift(outline) },
            new { op = "text", layer = "HDG-标注", pos = TitlePos(Shift(outline)), height = 2.0, text = title }
        };
        // Partitions are optional, and any with fewer than two points are left out.
        if (partitions != null)
        {
            foreach (var part in partitions)
            {
                if (part.Length < 2)
                    continue;
                ops.Add(new { op = "polyline", layer, points = Shift(part) });
            }
        }
        return ops.ToArray();
    }

    /// <summary>Hatch fill for a section outline.</summary>
    public static object HatchFill(double[][] outline, string layer = "LS-结构", string pattern = "ANSI31")
    {
        // Returns a single op rather than an array, so callers add or insert it directly.
        return new { op = "hatch", layer, pattern, scale = 1.0, points = outline };
    }

    /// <summary>Outline dimension strings (width/height) near section.</summary>
    public static object[] OutlineDims(double[][] outline, IReadOnlyList<string> dimTexts)
    {
        // Nothing is labelled when the outline or the text list is empty.
        if (outline.Length == 0 || dimTexts.Count == 0)
            return Array.Empty<object>();
        var minX = outline.Min(p => p[0]);
        var maxX = outline.Max(p => p[0]);
        var minY = outline.Min(p => p[1]);
        var maxY = outline.Max(p => p[1]);
        var bx = (minX + maxX) * 0.5;
        var by = (minY + maxY) * 0.5;
        var ops = new List<object>();
        // The first text is centred under the bottom edge and the second sits left of the left
        // edge at mid-height. Any further texts stack down the right side 0.7 apart: the third at
        // maxY − 0.7, the fourth at maxY − 1.4.
        if (dimTexts.Count > 0)
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { bx, minY - 0.55, 0.0 }, height = 0.7, text = dimTexts[0] });
        if (dimTexts.Count > 1)
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { minX - 0.15, by, 0.0 }, height = 0.7, text = dimTexts[1] });
        for (var i = 2; i < dimTexts.Count; i++)
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { maxX + 0.2, maxY - (i - 1) * 0.7, 0.0 }, height = 0.65, text = dimTexts[i] });
        return ops.ToArray();
    }

    /// <summary>Numbered labels at the centre of each bar.</summary>
    public static object[] BarCallouts(IReadOnlyList<double[][]> bars, IReadOnlyList<string> labels)
    {
        var ops = new List<object>();
        // Bars and labels pair by index, up to the shorter list. The printed number is i + 1, so a
        // skipped bar or blank label leaves a gap in the numbering.
        var n = Math.Min(bars.Count, labels.Count);
        for (var i = 0; i < n; i++)
        {
            var bar = bars[i];
            if (bar.Length < 1 || string.IsNullOrWhiteSpace(labels[i]))
                continue;
            // The label sits at the mean of the bar's vertices, which for a two-point bar is its
            // midpoint.
            var ox = bar.Average(p => p[0]);
            var oy = bar.Average(p => p[1]);
            ops.Add(new { op = "text", layer = "LS-钢筋", pos = new[] { ox, oy, 0.0 }, height = 0.55, text = $"{i + 1} {labels[i]}" });
        }
        return ops.ToArray();
    }

    /// <summary>Rankine active earth pressure wedge (hatch shading + arrow).</summary>
    public static object[] EarthPressureSketch(double height, double bottomWidth, double pa, double frictionDeg = 30)
    {
        var h = Math.Max(0.2, height);
        var b = Math.Max(0.2, bottomWidth);
        // The wedge base is h / tan(45° + φ/2), with the divisor floored at 0.2. φ = 30° gives tan
        // 60° ≈ 1.732, so a 3-unit height yields a base of about 1.732.
        var phi = frictionDeg * Math.PI / 180.0;
        var slope = h / Math.Max(0.2, Math.Tan(Math.PI / 4.0 + phi / 2.0));
        // The wedge is a right triangle standing against the line x = bottomWidth, running out
        // along y = 0 and up to the full height.
        var x0 = b;
        var wedge = new double[][] { new[] { x0, 0.0, 0.0 }, new[] { x0 + slope, 0.0, 0.0 }, new[] { x0, h, 0.0 }, new[] { x0, 0.0, 0.0 } };
        // The arrow is drawn at one third of the height, from 75% of the wedge base back to the
        // wall line, with its two-stroke head at the wall end.
        var arrowY = h / 3.0;
        var arrowBaseX = x0;
        var arrowTipX = x0 + slope * 0.75;
        var arrow = new double[][] { new[] { arrowTipX, arrowY, 0.0 }, new[] { arrowBaseX, arrowY, 0.0 } };
        var head = new double[][] { new[] { arrowBaseX, arrowY, 0.0 }, new[] { arrowBaseX + 0.18, arrowY + 0.08, 0.0 }, new[] { arrowBaseX, arrowY, 0.0 }, new[] { arrowBaseX + 0.18, arrowY - 0.08, 0.0 } };
        return new object[]
        {
            new { op = "polyline", layer = "LS-土压力", points = wedge },
            HatchFill(wedge, "LS-土压力", "ANSI31"),
            new { op = "polyline", layer = "LS-土压力", points = arrow },
            new { op = "polyline", layer = "LS-土压力", points = head },
            new { op = "text", layer = "LS-土压力", pos = new[] { arrowTipX, arrowY + 0.25, 0.0 }, height = 0.7, text = $"Pa={pa:0.#}" }
        };
    }

    /// <summary>Section rebar + optional elevation + material table (detail sheet).</summary>
    public static object[] StructureDetail(
        string title,
        double[][] sectionOutline,
        IReadOnlyList<double[][]> bars,
        IReadOnlyList<string> tableLines,
        double[][]? elevationOutline = null,
        IReadOnlyList<double[][]>? elevationPartitions = null,
        IReadOnlyList<string>? dimTexts = null,
        IReadOnlyList<string>? barLabels = null,
        bool hatchSection = true)
    {
        // Table lines are left out of the sketch here so they appear only in the gridded schedule
        // built below.
        var ops = StructureRebarSketch(title + " 截面配筋", sectionOutline, bars, Array.Empty<string>()).ToList();
        // Inserting at index 1 places the hatch right after the outline polyline and before the
        // title. Outlines with fewer than three points are not hatched.
        if (hatchSection && sectionOutline.Length >= 3)
            ops.Insert(1, HatchFill(sectionOutline, "LS-结构", "ANSI31"));
        if (dimTexts != null && dimTexts.Count > 0)
            ops.AddRange(OutlineDims(sectionOutline, dimTexts));
        if (barLabels != null && barLabels.Count > 0)
            ops.AddRange(BarCallouts(bars, barLabels));
        // These extents are maximum coordinates measured from the origin, not spans between the
        // minimum and maximum.
        var sectionWidth = sectionOutline.Length > 0 ? sectionOutline.Max(p => p[0]) : 0;
        var sectionHeight = sectionOutline.Length > 0 ? sectionOutline.Max(p => p[1]) : 0;
        var minX = sectionOutline.Length > 0 ? sectionOutline.Min(p => p[0]) : 0.0;
        if (elevationOutline != null && elevationOutline.Length > 0)
        {
            // The elevation starts 4 units right of the section's rightmost x, and sectionWidth
            // then advances to the elevation's far edge so the schedule clears both drawings.
            // Example: section max x 2 and elevation max x 10 give offset 6 and a new width of 16.
            var elevOffset = sectionWidth + 4.0;
            ops.AddRange(ElevationOutline(title + " 立面详图", elevationOutline, elevationPartitions, elevOffset));
            sectionWidth = elevOffset + elevationOutline.Max(p => p[0]);
        }
        // Structured material schedule grid
        var headers = new[] { "项目", "规格" };
        // Each non-blank line splits at its last space into an item and a specification. If every
        // line is blank, a dash row keeps the table from being empty.
        var tableRows = tableLines
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(SplitTableLine)
            .ToList();
        if (tableRows.Count == 0)
            tableRows.Add(new[] { "—", "—" });
        // The schedule starts 3 units right of everything drawn. Its y origin is the section
        // height minus 8 per row minus 10, floored at 0, so height 30 with 2 rows gives 30 − 16 −
        // 10 = 4.
        var schedOriginX = Math.Max(sectionWidth, minX) + 3.0;
        var schedOriginY = Math.Max(0, sectionHeight - tableRows.Count * 8 - 10);
        ops.AddRange(TableGrid(title + " 材料表", headers, tableRows, schedOriginX, schedOriginY, 36, 7, "LS-材料表"));
        return ops.ToArray();
    }

    private static IReadOnlyList<string> SplitTableLine(string line)
    {
        // "HRB400 Φ12@200" becomes ["HRB400", "Φ12@200"]. A line with no space, or whose only last
        // space is at index 0, becomes the whole line plus an empty specification.
        var idx = line.LastIndexOf(' ');
        if (idx <= 0)
            return new[] { line, "" };
        return new[] { line.Substring(0, idx), line.Substring(idx + 1) };
    }

    /// <summary>
    /// Longitudinal bar specs are told apart from stirrup specs by the @ spacing mark. Both
    /// searches use ordinal comparison and return null when nothing matches.
    /// </summary>
    private static string? FirstBarSpec(IReadOnlyList<string> lines) =>
        lines.FirstOrDefault(s => s.Contains('Φ', StringComparison.Ordinal) && !s.Contains('@', StringComparison.Ordinal));

    private static string? FirstStirrupSpec(IReadOnlyList<string> lines) =>
        lines.FirstOrDefault(s => s.Contains('@', StringComparison.Ordinal));

    /// <summary>
    /// The title is centred on the mean x of the outline's vertices and placed 0.8 above the
    /// highest point. A repeated closing vertex counts twice in that mean.
    /// </summary>
    private static double[] TitlePos(double[][] outline)
    {
        if (outline.Length == 0)
            return new double[] { 0, 0, 0 };
        return new double[] { outline.Average(p => p[0]), outline.Max(p => p[1]) + 0.8, 0.0 };
    }

    /// <summary>Quad face op (AutoCAD 3DFACE).</summary>
    public static object Face3d(double[] p0, double[] p1, double[] p2, double[] p3, string layer = "LS-三维")
    {
        // Each corner is normalised to exactly three coordinates by Xyz.
        return new { op = "3dface", layer, points = new[] { Xyz(p0), Xyz(p1), Xyz(p2), Xyz(p3) } };
    }

    /// <summary>Cut/fill solids between ground and design surfaces.</summary>
    public static object[] CutFillSolids(
        int nx,
        int ny,
        double dx,
        double dy,
        Func<double, double, double> groundZ,
        Func<double, double, double> designZ)
    {
        // Grid size is clamped to 1..12 per side, which caps the output at 144 cells and 864
        // faces.
        nx = Math.Clamp(nx, 1, 12);
        ny = Math.Clamp(ny, 1, 12);
        double[] Ground(double x, double y) => new[] { x, y, groundZ(x, y) };
        double[] Design(double x, double y) => new[] { x, y, designZ(x, y) };

        var ops = new List<object>(nx * ny * 6);
        for (var i = 0; i < nx; i++)
        for (var j = 0; j < ny; j++)
        {
            var x0 = i * dx;
            var x1 = (i + 1) * dx;
            var y0 = j * dy;
            var y1 = (j + 1) * dy;
            double[] g00 = Ground(x0, y0), g10 = Ground(x1, y0), g11 = Ground(x1, y1), g01 = Ground(x0, y1);
            double[] d00 = Design(x0, y0), d10 = Design(x1, y0), d11 = Design(x1, y1), d01 = Design(x0, y1);
            // The value is the mean ground-minus-design height over the four corners, not
            // multiplied by cell area; it only chooses the layer and face order. Ground 101, 101,
            // 102, 102 over design 100 gives (406 − 400) / 4 = 1.5, so the cell is cut.
            var volume = (g00[2] + g10[2] + g11[2] + g01[2] - d00[2] - d10[2] - d11[2] - d01[2]) / 4.0;
            var layer = volume >= 0 ? "LS-挖方" : "LS-填方";
            // Each cell becomes six quads: the higher surface, the lower surface with its corners
            // listed in reverse order, and four sides joining matching corners. The two branches
            // swap which surface plays which role.
            if (volume >= 0)
            {
                ops.Add(Face3d(g00, g10, g11, g01, layer));
                ops.Add(Face3d(d00, d01, d11, d10, layer));
                ops.Add(Face3d(g00, d00, d10, g10, layer));
                ops.Add(Face3d(g10, d10, d11, g11, layer));
                ops.Add(Face3d(g11, d11, d01, g01, layer));
                ops.Add(Face3d(g01, d01, d00, g00, layer));
            }
            else
            {
                ops.Add(Face3d(d00, d10, d11, d01, layer));
                ops.Add(Face3d(g00, g01, g11, g10, layer));
                ops.Add(Face3d(d00, g00, g10, d10, layer));
                ops.Add(Face3d(d10, g10, g11, d11, layer));
                ops.Add(Face3d(d11, g11, g01, d01, layer));
                ops.Add(Face3d(d01, g01, g00, d00, layer));
            }
        }
        return ops.ToArray();
    }

    /// <summary>
    /// Missing coordinates become 0, and anything beyond z is dropped.
    /// </summary>
    private static double[] Xyz(double[] p) =>
        new[] { p.Length > 0 ? p[0] : 0.0, p.Length > 1 ? p[1] : 0.0, p.Length > 2 ? p[2] : 0.0 };

    /// <summary>
    /// The points go into a single polyline unchanged.
    /// </summary>
    public static object[] FitContour(double[][] points, string layer = "HDG-等高")
    {
        return new object[]
        {
            new { op = "polyline", layer, points }
        };
    }

    public static object[] LayerOpMarker(string operation, int count)
    {
        // count chooses how many of these fixed names receive the action, from 1 up to all four.
        // Count 2 affects the first two, and 0 or a negative count still affects one.
        var layers = new[] { "HDG_FRAME", "HDG_TEXT", "HDG_AUX", "HDG-标注" };
        return layers.Take(Math.Max(1, count)).Select(n => (object)new { op = "layer", action = operation, name = n }).ToArray();
    }

    public static object[] LayerEnsure(IReadOnlyList<string> layerNames)
    {
        // Emits one ensure op per name in input order; duplicates are emitted as given.
        return layerNames.Select(n => (object)new { op = "layer", action = "ensure", name = n }).ToArray();
    }

    /// <summary>
    /// Draws a fixed 50 × 30 box with the figures above it: area as a whole number, volumes to one
    /// decimal.
    /// </summary>
    public static object[] GbntEarthworkTable(double area, double cut, double fill)
    {
        return new object[]
        {
            new { op = "polyline", layer = "HDG-田块", points = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { 50.0, 0.0, 0.0 }, new[] { 50.0, 30.0, 0.0 }, new[] { 0.0, 30.0, 0.0 }, new[] { 0.0, 0.0, 0.0 } } },
            new { op = "text", layer = "HDG-标注", pos = new[] { 2.0, 32.0, 0.0 }, height = 2.5, text = $"Area:{area:0} Cut:{cut:0.0} Fill:{fill:0.0}" }
        };
    }

    public static object[] GbntPlotGrid(int plotCount, string layer = "HDG-田块")
    {
        var ops = new List<object>();
        // Plots fill a near-square grid with cols = ceil(√plotCount), so 5 plots use 3 columns and
        // plot 5 (index 4) lands in row 1, column 1 at (60, 40). Each plot is 50 × 30 on a 60 × 40
        // pitch. A plotCount of 0 draws nothing.
        var cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(plotCount)));
        for (var i = 0; i < plotCount; i++)
        {
            var r = i / cols;
            var c = i % cols;
            ops.AddRange(RectangleBuilding(c * 60, r * 40, 50, 30, layer));
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { c * 60 + 2.0, r * 40 + 32.0, 0.0 }, height = 2.0, text = $"Plot{i + 1}" });
        }
        return ops.ToArray();
    }

    public static object[] GbntChannelLines(int channelCount, string layer = "HDG-渠系")
    {
        var ops = new List<object>();
        for (var i = 0; i < Math.Max(1, channelCount); i++)
        {
            var y = i * 15.0;
            ops.Add(new { op = "polyline", layer, points = new[] { new[] { 0.0, y, 0.0 }, new[] { 120.0, y, 0.0 } } });
            ops.Add(new { op = "text", layer = "HDG-标注", pos = new[] { 2.0, y + 2.0, 0.0 }, height = 2.0, text = $"CH{i + 1}" });
        }
        return ops.ToArray();
    }

    /// <summary>
    /// Draws a leader 8 units up and 6 right, with the label and the value (up to three decimals)
    /// at its end.
    /// </summary>
    public static object[] GbntHeightLabel(double height, string label = "H")
    {
        return new object[]
        {
            new { op = "polyline", layer = "HDG-标注", points = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { 0.0, 8.0, 0.0 }, new[] { 6.0, 8.0, 0.0 } } },
            new { op = "text", layer = "HDG-标注", pos = new[] { 6.5, 8.0, 0.0 }, height = 2.5, text = $"{label}:{height:0.###}" }
        };
    }

    /// <summary>
    /// The pipe line always goes on HDG_GD_PIPE; only the summary text uses the layer argument.
    /// </summary>
    public static object[] PipelineQuantitySummary(double length, double volume, string layer = "HDG-标注")
    {
        return new object[]
        {
            new { op = "polyline", layer = "HDG_GD_PIPE", points = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { length, 0.0, 0.0 } } },
            new { op = "text", layer, pos = new[] { length * 0.5, 5.0, 0.0 }, height = 2.5, text = $"L:{length:0} V:{volume:0.0}" }
        };
    }

    public static bool IsDrawCapableCommand(string name)
    {
        // A command the catalog does not know counts as not draw-capable.
        return CommandCatalog.Find(name)?.DrawCapable == true;
    }

    /// <summary>
    /// Rules are tried in a fixed order and the first match wins: substring tests, then the
    /// split-result case, then exact names, then DefaultDraw. Returns null for commands that are
    /// not draw-capable or that no rule matches.
    /// </summary>
    public static object[]? BuildForCommand(string name, JsonElement p, object? result = null)
    {
        if (!IsDrawCapableCommand(name))
            return null;

        // These substring tests run before the exact-name switch, so a name containing any of
        // these words never reaches the switch.
        if (name.Contains("VERTICAL", StringComparison.Ordinal))
            return VerticalSectionFromParams(p);

        if (name.Contains("PLAN_FRAMING", StringComparison.Ordinal))
            return PlanFramingFromParams(p);

        if (name.Contains("CROSS_FRAMING", StringComparison.Ordinal))
            return CrossFramingFromParams(p);

        if (name.Contains("CROSS_INTERP", StringComparison.Ordinal))
            return CrossInterpFromParams(p);

        if (name.Contains("GROUND", StringComparison.Ordinal) || name.Contains("FLUSHING", StringComparison.Ordinal))
            return GroundSurface(GetDouble(p, "length", 1000), GetInt(p, "pointCount", 20), "HDG-地面");

        // Names containing both ASSIST and DREDGING are excluded here and fall through to the
        // later rules.
        if (name.Contains("ASSIST", StringComparison.Ordinal) && !name.Contains("DREDGING", StringComparison.Ordinal))
            return AssistLines(GetInt(p, "lineCount", 3), GetDouble(p, "spacing", 5), "HDG-辅助");

        // This GBNT slope rule must come before the general SLOPE rule, which would otherwise take
        // every slope command with different keys and defaults.
        if (name.Contains("GBNT", StringComparison.Ordinal) && name.Contains("SLOPE", StringComparison.Ordinal))
            return SlopeSegments(GetInt(p, "slopeLineCount", 4), GetDouble(p, "spacing", 15), "HDG-护坡");

        if (name.Contains("SLOPE", StringComparison.Ordinal))
            return SlopeSegments(GetInt(p, "segmentCount", 6), GetDouble(p, "spacing", 10), "HDG-护坡");

        // 拆分成果：每个子块按其 ring 画闭合轮廓
        var r = result == null ? p : JsonSerializer.SerializeToElement(result);
        // Each part with a non-empty ring becomes a closed polyline by appending the ring's first
        // point; ring points are read as [x, y] arrays.
        if (name == "LS_GBNT_PLOT_SPLIT" && r.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
            return parts.EnumerateArray()
                .Where(x => x.TryGetProperty("ring", out var ring) && ring.ValueKind == JsonValueKind.Array && ring.GetArrayLength() > 0)
                .Select(x => x.GetProperty("ring").EnumerateArray().Select(pt => new[] { pt[0].GetDouble(), pt[1].GetDouble(), 0.0 }).ToArray())
                .Select(pts => (object)new { op = "polyline", layer = "HDG-田块", points = pts.Append(pts[0]).ToArray() })
                .ToArray();

        // The three gate commands share one builder and differ only in the label; the chamber
        // command takes the default arm.
        if (name is "LS_GATE_CHAMBER_DIM" or "LS_GATE_INLET_DIM" or "LS_GATE_OUTLET_DIM")
        {
            var part = name switch
            {
                "LS_GATE_INLET_DIM" => "inlet",
                "LS_GATE_OUTLET_DIM" => "outlet",
                _ => "chamber"
            };
            return GateDimension(GetDouble(p, "width", 4), GetDouble(p, "height", 3), part);
        }

        // Names that match no arm get null from the default arm, and ?? then hands them to
        // DefaultDraw; null! only silences the nullability check. For the block-copy command,
        // copyCount 3 gives blocks at x = 0, 420 and 840, while 0 or 1 gives the first block only.
        return name switch
        {
            "LS_SELECT_WALL_POS" => RetainingWallAnchor(GetDouble(p, "x", 0), GetDouble(p, "y", 0)),
            "LS_FIT_CONTOUR" => FitContour(ParsePointArray(p), "HDG-等高"),
            "LS_PLANE_BUILDING" => RectangleBuilding(0, 0, GetDouble(p, "width", 15), GetDouble(p, "height", 10), "HDG-平面"),
            "LS_PLANE_DETAIL" => RectangleBuilding(0, 0, GetDouble(p, "width", 8), GetDouble(p, "height", 6), "HDG-平面"),
            "LS_SAMPLE_REBAR" => SampleRebar(0, 0, GetInt(p, "barCount", 2)),
            "LS_TOOLBOX" => new object[] { new { op = "text", layer = "HDG-标注", pos = new[] { 0.0, 0.0, 0.0 }, height = 3.0, text = "LS Toolbox" } },
            "LS_SECTION_QUICK_FZ" => DimensionLabel(GetDouble(p, "chainage", 0), GetString(p, "label", "FZ-Quick"), "HDG-标注"),
            "LS_LAYER_OP" => LayerOpMarker(GetString(p, "operation", "merge"), GetInt(p, "affectedCount", 1)),
            "LS_LAYER_MANAGE" => LayerEnsure(ParseLayerNames(p)),
            "LS_GBNT_EARTHWORK_CALC" => GbntEarthworkTable(
                p.TryGetProperty("cells", out var cells) && cells.ValueKind == JsonValueKind.Array ? cells.GetArrayLength() * GetDouble(p, "cellArea", 25) : GetDouble(p, "area", 10000),
                GetDouble(r, "cutVolume", GetDouble(p, "cutDepth", 0.3) * GetDouble(p, "area", 10000)), GetDouble(r, "fillVolume", GetDouble(p, "fillDepth", 0.2) * GetDouble(p, "area", 10000))),
            "LS_GBNT_RECALC_QTY" or "LS_GBNT_EARTHWORK_BALANCE" or "LS_GBNT_EARTHWORK_RESULT" =>
                GbntEarthworkTable(GetDouble(p, "area", 10000), GetDouble(p, "length", 1000) * GetDouble(p, "cutDepth", 0.3), GetDouble(p, "length", 1000) * GetDouble(p, "fillDepth", 0.2)),
            "LS_GBNT_EARTHWORK_COST" => GbntEarthworkTable(GetDouble(p, "area", 10000), GetDouble(p, "unitCost", 10) * GetDouble(p, "area", 10000) * 0.3, GetDouble(p, "unitCost", 10) * GetDouble(p, "area", 10000) * 0.2),
            "LS_GBNT_EXPORT_QTY" => GbntEarthworkTable(GetDouble(p, "area", 10000), GetDouble(p, "length", 1000) * GetDouble(p, "depth", 1.5) * 0.3, GetDouble(p, "length", 1000) * GetDouble(p, "depth", 1.5) * 0.7),
            "LS_GBNT_PLOT_SORT" or "LS_GBNT_DATA_SORT" => GbntPlotGrid(GetInt(p, "sortedCount", 4), "HDG-田块"),
            "LS_GBNT_CHANNEL_NUMBER" or "LS_GBNT_CHANNEL_SORT" or "LS_GBNT_DESIGN_CHANNEL_PLOT" =>
                GbntChannelLines(GetInt(p, "sortedCount", GetInt(p, "numberedCount", GetInt(p, "linkedCount", 4))), "HDG-渠系"),
            "LS_GBNT_HEIGHT_SET" or "LS_GBNT_PLANE_TS_SET" or "LS_GBNT_ADJUST_HEIGHT" => GbntHeightLabel(GetDouble(p, "height", GetDouble(p, "heightDelta", 102.5))),
            "LS_GBNT_PLANE_ALIAS" => GbntHeightLabel(GetInt(p, "aliasCount", 3), "Alias"),
            "LS_GBNT_SHOW_TYPE" => GbntHeightLabel(0, GetString(p, "showType", "plot")),
            "LS_PIPELINE_EXPORT_QTY" => PipelineQuantitySummary(GetDouble(p, "length", 100), GetDouble(p, "length", 100) * GetDouble(p, "depth", 1.5)),
            "LS_PIPELINE_IMPORT" => DimensionLabel(0, $"Import:{GetInt(p, "importedRows", GetInt(p, "rows", 5))}", "HDG-标注"),
            "LS_PIPELINE_ERASE" or "LS_GBNT_ERASE" => LayerOpMarker("freeze", GetInt(p, "affectedCount", 1)),
            "LS_GBNT_BASE_INFO" or "LS_PIPELINE_BASE_INFO" => DimensionLabel(0, GetString(p, "projectName", "Project")),
            "LS_DWG_BLOCK_COPY" => InsertBlock("BaseBlock", 0, 0)
                .Concat(Enumerable.Range(1, Math.Max(0, GetInt(p, "copyCount", 1) - 1)).SelectMany(i => InsertBlock("BaseBlock", i * 420, 0)))
                .ToArray(),
            "LS_DWG_FRAME_SORT" or "LS_DWG_FRAME_QUICK_EDIT" => DimensionLabel(0, GetString(p, "frameType", "A3")),
            "LS_CANAL_ALIGN" => AssistLines(GetInt(p, "adjustedCount", 1), Math.Abs(GetDouble(p, "deltaX", 2)), "HDG-配准"),
            "LS_GBNT_CENTERLINE" => GbntChannelLines(GetInt(p, "convertedCount", 4), "HDG-渠系"),
            _ => null!
        } ?? DefaultDraw(name, p);
    }

    /// <summary>
    /// Fallback substring rules, tried in order. The GBNT boundary/plot rule runs first, so a GBNT
    /// name containing BOUNDARY never reaches the generic boundary rectangle below.
    /// </summary>
    private static object[]? DefaultDraw(string name, JsonElement p)
    {
        if (name.Contains("GBNT", StringComparison.Ordinal))
        {
            if (name.Contains("BOUNDARY") || name.Contains("PLOT"))
                return GbntPlotBoundary(GetDouble(p, "area", 10000), GetInt(p, "plotCount", 2), "HDG-田块");
        }

        if (name.Contains("SECTION_QUICK", StringComparison.Ordinal))
            return DimensionLabel(GetDouble(p, "chainage", 0), GetString(p, "label", "QuickEdit"), "HDG-标注");
        if (name.Contains("UPDATE_RL", StringComparison.Ordinal))
            return AssistLines(GetInt(p, "updatedCount", 2), GetDouble(p, "spacing", 20), "HDG-水位");
        if (name.Contains("AUTO_ADJUST", StringComparison.Ordinal))
            return AssistLines(GetInt(p, "adjustedCount", 4), GetDouble(p, "spacing", 15), "HDG-桩号");
        if (name.Contains("PLANE_LEVEL", StringComparison.Ordinal) || name.Contains("IMPORT_PLANE", StringComparison.Ordinal))
            return DimensionLabel(0, $"Levels:{GetInt(p, "importedLevels", 5)}", "HDG-标注");
        if (name.Contains("PLANE_DETAIL", StringComparison.Ordinal))
            return RectangleBuilding(0, 0, GetDouble(p, "width", 8), GetDouble(p, "height", 6), "HDG-平面");
        // Any DIMENSION or _DIM name that gets this far receives a plain chainage label.
        if (name.Contains("DIMENSION", StringComparison.Ordinal) || name.Contains("_DIM", StringComparison.Ordinal))
            return DimensionLabel(GetDouble(p, "chainage", 0), GetString(p, "label", "K0+000"), "HDG-标注");
        // The rectangle is a tenth of the boundary length wide and 50 tall, so the default 1200
        // gives 120 × 50.
        if (name.Contains("BOUNDARY", StringComparison.Ordinal))
            return RectangleBuilding(0, 0, GetDouble(p, "boundaryLength", 1200) * 0.1, 50, "HDG-平面");
        if (name.Contains("CULVERT", StringComparison.Ordinal))
            return AssistLines(GetInt(p, "culvertCount", 3), GetDouble(p, "spacing", 30), "HDG-涵洞");
        return null;
    }

    /// <summary>
    /// Accepts points as numeric arrays or as {x, y} objects. Arrays shorter than three become [x,
    /// y, 0] with missing values as 0; longer ones are kept whole. Without a points array, it
    /// generates pointCount sample points 10 apart in x on a sine curve of amplitude 2.
    /// </summary>
    private static double[][] ParsePointArray(JsonElement p)
    {
        if (p.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
        {
            return pts.EnumerateArray().Select(item =>
            {
                if (item.ValueKind == JsonValueKind.Array)
                {
                    var arr = item.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                    return arr.Length >= 3 ? arr : new[] { arr.ElementAtOrDefault(0), arr.ElementAtOrDefault(1), 0.0 };
                }
                return new[] { GetDouble(item, "x", 0), GetDouble(item, "y", 0), 0.0 };
            }).ToArray();
        }

        var count = GetInt(p, "pointCount", 3);
        return Enumerable.Range(0, count).Select(i => new[] { i * 10.0, Math.Sin(i) * 2, 0.0 }).ToArray();
    }

    private static double GetDouble(JsonElement p, string key, double def)
    {
        // A missing key returns the default before any conversion is tried.
        if (!p.TryGetProperty(key, out var el)) return def;
        return el.TryGetDouble(out var v) ? v : def;
    }

    private static int GetInt(JsonElement p, string key, int def)
    {
        if (!p.TryGetProperty(key, out var el)) return def;
        // A number with a fraction or outside the Int32 range, such as 2.5, fails TryGetInt32 and
        // gives the default.
        return el.TryGetInt32(out var v) ? v : def;
    }

    private static string GetString(JsonElement p, string key, string def)
    {
        // Only a JSON string value is used; any other kind, or a missing key, gives the default.
        return p.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? def
            : def;
    }

    private static string[] ParseLayerNames(JsonElement p)
    {
        // An explicit layerNames array wins, keeping only its non-empty string entries in order.
        if (p.TryGetProperty("layerNames", out var names) && names.ValueKind == JsonValueKind.Array)
        {
            return names.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString()!)
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();
        }

        // Otherwise the module code, uppercased with ToUpperInvariant so "gq" matches "GQ", picks
        // a preset list. Unknown or missing modules get the fallback set, which starts with layer
        // 0.
        return GetString(p, "module", "COM").ToUpperInvariant() switch
        {
            "GQ" => new[] { "HDG_GQ_CENTER", "HDG_GQ_SECTION", "HDG_GQ_DIM", "HDG_GQ_GROUND" },
            "HD" => new[] { "HDG_HD_CENTER", "HDG_HD_SECTION", "HDG_HD_WATER", "HDG_HD_DIM" },
            "GD" => new[] { "HDG_GD_PIPE", "HDG_GD_SECTION", "HDG_GD_DIM" },
            "GBNT" => new[] { "HDG_GBNT_PLOT", "HDG_GBNT_CHANNEL", "HDG_GBNT_DIM" },
            _ => new[] { "0", "HDG_FRAME", "HDG_TEXT", "HDG_AUX" }
        };
    }
}
