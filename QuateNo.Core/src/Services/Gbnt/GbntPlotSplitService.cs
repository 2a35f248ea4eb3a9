/*
 * Turns a savedata JSON document into a list of plot parts, each with an index, an area, a JSON
 * geometry string and an optional ring. SplitPlot reads an area, a boundary ring and cutter lines
 * from five array properties, and returns the entries of a non-empty "plots" array directly.
 * Otherwise, when there is a boundary and at least one cutter, SplitByBarriers lays a 48 by 48
 * grid over the boundary's bounding box and blocks cells that are outside the boundary or near a
 * cutter. A breadth-first fill then labels the open regions through a label array it shares with
 * the rest of that method, and each region becomes one part. Without cutters the boundary is a
 * single part, and without a boundary the area is divided equally. BuildIpcParams reduces a result
 * list to counts and flags.
 */
using System.Text.Json;

namespace QuateNo.Core.Services.Gbnt;

/// <summary>
/// GBNT plot splitting. Plots listed in the savedata are used as they are. Otherwise the
/// boundary is split by flood-fill on a grid honoring cutter barriers. Without cutters the
/// whole boundary is one part, and without a boundary the area is split into equal parts.
/// </summary>
public sealed class GbntPlotSplitService
{
    /// <summary>
    /// Ring is null for equal-share parts and for a listed plot whose points could not be read;
    /// GeometryJson repeats index, area and ring.
    /// </summary>
    public sealed record PlotPart(int Index, double Area, string GeometryJson,
        IReadOnlyList<(double x, double y)>? Ring = null);

    /// <summary>
    /// The count of two only affects the equal-share fallback, the one path that uses targetCount.
    /// </summary>
    public IReadOnlyList<PlotPart> SplitPlot(string savedataJson) => SplitPlot(savedataJson, 2);

    public IReadOnlyList<PlotPart> SplitPlot(string savedataJson, int targetCount)
    {
        // Values of zero or below become one, so the equal split never divides by zero; for
        // example, -3 gives one part with the whole area.
        targetCount = Math.Max(1, targetCount);
        List<(double x, double y)>? boundary = null;
        var cutters = new List<IReadOnlyList<(double x, double y)>>();
        // This 10000 stands in whenever "area" is missing or not a number, and it also sets the
        // minimum part size in SplitByBarriers.
        double area = 10000.0;
        // A parse or read failure is swallowed, and values read before it are kept, so a boundary
        // read before a malformed cutter still drives the fallbacks below.
        try
        {
            using var doc = JsonDocument.Parse(savedataJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("area", out var ar) && ar.TryGetDouble(out var a)) area = a;
            boundary = ReadRing(root, "boundary");
            foreach (var prop in new[] { "canals", "drains", "roads", "ridges", "cutters" })
            {
                if (root.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var el in arr.EnumerateArray())
                    {
                        // A cutter may be a bare point array or an object with "points"; lines
                        // under two points are skipped because they have no segment.
                        var ring = ReadRing(el, null);
                        if (ring != null && ring.Count >= 2) cutters.Add(ring);
                    }
            }
            if (root.TryGetProperty("plots", out var plots) && plots.ValueKind == JsonValueKind.Array)
            {
                var list = new List<PlotPart>();
                int k = 0;
                foreach (var pl in plots.EnumerateArray())
                {
                    // "ring" is tried first, then the element itself, so a plot given as a bare
                    // point array also works.
                    var ring = ReadRing(pl, "ring") ?? ReadRing(pl, null);
                    // An unreadable plot still adds a part, with area 0 and a null ring, which
                    // keeps the output count equal to the input count.
                    var pa = PolygonArea(ring ?? []);
                    list.Add(new PlotPart(k++, pa, JsonSerializer.Serialize(new { index = k - 1, area = pa, ring }), ring));
                }
                if (list.Count > 0) return list;
            }
        }
        catch { }

        // Cutters that do not actually divide the boundary still take this path and usually yield
        // one component.
        if (boundary != null && boundary.Count >= 3 && cutters.Count > 0)
            return SplitByBarriers(boundary, cutters, area);
        if (boundary != null && boundary.Count >= 3)
        {
            // This area comes from the boundary's shoelace area, not from the "area" property.
            var pa = PolygonArea(boundary);
            return [new PlotPart(0, pa, JsonSerializer.Serialize(new { index = 0, area = pa, ring = boundary }), boundary)];
        }
        // For example, area 10000 with a targetCount of 3 gives three parts of 3333.33…; invariant
        // formatting keeps a period as the decimal mark.
        double partArea = area / targetCount;
        return Enumerable.Range(0, targetCount)
            .Select(i => new PlotPart(i, partArea, FormattableString.Invariant($"{{\"index\":{i},\"area\":{partArea}}}")))
            .ToList();
    }

    static List<PlotPart> SplitByBarriers(IReadOnlyList<(double x, double y)> boundary,
        IReadOnlyList<IReadOnlyList<(double x, double y)>> cutters, double fallbackArea)
    {
        double minX = boundary.Min(p => p.x), maxX = boundary.Max(p => p.x);
        double minY = boundary.Min(p => p.y), maxY = boundary.Max(p => p.y);
        const int n = 48;
        // Cells are cell by cellY, so they are not square. A boundary spanning 96 by 48 gives
        // cells of 2 by 1. The 1e-6 floor keeps a flat boundary from producing zero-sized cells.
        double cell = Math.Max(1e-6, (maxX - minX) / n);
        double cellY = Math.Max(1e-6, (maxY - minY) / n);
        var blocked = new bool[n, n];
        var inside = new bool[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                double cx = minX + (i + 0.5) * cell, cy = minY + (j + 0.5) * cellY;
                inside[i, j] = PointInPolygon((cx, cy), boundary);
                if (!inside[i, j]) { blocked[i, j] = true; continue; }
                foreach (var line in cutters)
                    if (NearPolyline((cx, cy), line, Math.Max(cell, cellY) * 0.75))
                    { blocked[i, j] = true; break; }
            }

        var label = new int[n, n];
        // Label 0 means unvisited, so marks start at 1. The fill spreads to four neighbours, never
        // diagonally.
        void Flood(int i0, int j0, int mark)
        {
            var q = new Queue<(int, int)>();
            q.Enqueue((i0, j0)); label[i0, j0] = mark;
            while (q.Count > 0)
            {
                var (ci, cj) = q.Dequeue();
                foreach (var (ni, nj) in new (int, int)[] { (ci + 1, cj), (ci - 1, cj), (ci, cj + 1), (ci, cj - 1) })
                    if (ni >= 0 && nj >= 0 && ni < n && nj < n && !blocked[ni, nj] && label[ni, nj] == 0)
                    { label[ni, nj] = mark; q.Enqueue((ni, nj)); }
            }
        }
        int components = 0;
        // Components are numbered in the order of their first cell in this i-then-j scan.
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                if (!blocked[i, j] && label[i, j] == 0) { components++; Flood(i, j, components); }

        var parts = new List<PlotPart>();
        double cellArea = cell * cellY;
        for (int c = 1; c <= components; c++)
        {
            int count = 0;
            var pts = new List<(double, double)>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    if (label[i, j] == c)
                    {
                        count++;
                        pts.Add((minX + (i + 0.5) * cell, minY + (j + 0.5) * cellY));
                    }
            if (count == 0) continue;
            var a = count * cellArea;
            // Components below 0.01% of the "area" value are dropped, for example under 1.0 when
            // area is 10000. Using parts.Count as the index leaves no gaps.
            if (a < fallbackArea * 0.0001) continue;
            // ring = bounding box of component
            var ring = BoundingRing(pts);
            parts.Add(new PlotPart(parts.Count, a,
                JsonSerializer.Serialize(new { index = parts.Count, area = a, ring }), ring));
        }
        // This case is reached when every cell is blocked or every component is too small.
        if (parts.Count <= 0) return [new PlotPart(0, fallbackArea, $"{{\"index\":0,\"area\":{fallbackArea}}}")];
        return parts;
    }

    static List<(double x, double y)> BoundingRing(List<(double x, double y)> pts)
    {
        double minX = pts.Min(p => p.x), maxX = pts.Max(p => p.x);
        double minY = pts.Min(p => p.y), maxY = pts.Max(p => p.y);
        // The first corner is repeated at the end, which closes the ring with five points.
        return [(minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY), (minX, minY)];
    }

    static bool NearPolyline((double x, double y) p, IReadOnlyList<(double x, double y)> line, double tol)
    {
        for (int i = 1; i < line.Count; i++)
            if (DistToSeg(p, line[i - 1], line[i]) <= tol) return true;
        return false;
    }

    static double DistToSeg((double x, double y) p, (double x, double y) a, (double x, double y) b)
    {
        double dx = b.x - a.x, dy = b.y - a.y;
        double len2 = dx * dx + dy * dy;
        if (len2 < 1e-18) return Math.Sqrt(((p.x - a.x) * (p.x - a.x)) + ((p.y - a.y) * (p.y - a.y)));
        // Clamping snaps the projection to the nearer endpoint. For a=(0,0), b=(2,0) and p=(3,1),
        // t is 1.5, clamped to 1, and the distance is √2.
        double t = ((p.x - a.x) * dx + (p.y - a.y) * dy) / len2;
        t = Math.Clamp(t, 0.0, 1.0);
        double projX = a.x + t * dx, projY = a.y + t * dy;
        double ex = p.x - projX, ey = p.y - projY;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    static bool PointInPolygon((double x, double y) p, IReadOnlyList<(double x, double y)> ring)
    {
        bool inside = false;
        // This is even-odd ray casting. j trails i, so the closing edge is included and open or
        // closed rings both work.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (xi, yi) = ring[i];
            var (xj, yj) = ring[j];
            // Only edges that straddle the horizontal line through p can be crossed by the ray.
            if ((yi > p.y) == (yj > p.y)) continue;
            double t = (xj - xi) * (p.y - yi) / (yj - yi + 1e-18) + xi;
            if (p.x < t) inside = !inside;
        }
        return inside;
    }

    static double PolygonArea(IReadOnlyList<(double x, double y)> ring)
    {
        if (ring.Count < 3) return 0;
        double sum = 0;
        // The modulo wraps the last point to the first. A repeated closing point adds a zero term.
        // For the square (0,0), (2,0), (2,2), (0,2) the sum is 8 and the area is 4.
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            sum += a.x * b.y - b.x * a.y;
        }
        return Math.Abs(sum) * 0.5;
    }

    /// <summary>
    /// With prop, the element must be an object holding that array. Without prop, the element
    /// itself or its "points" is used. Points may be [x,y,…] arrays or {x,y} objects, with missing
    /// coordinates set to 0. Non-numeric values throw. Fewer than two points returns null.
    /// </summary>
    static List<(double x, double y)>? ReadRing(JsonElement el, string? prop)
    {
        JsonElement arr = el;
        if (prop != null)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out arr) || arr.ValueKind != JsonValueKind.Array) return null;
        }
        else if (el.ValueKind != JsonValueKind.Array)
        {
            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("points", out var pts)) arr = pts; else return null;
        }
        var res = new List<(double, double)>();
        foreach (var pt in arr.EnumerateArray())
        {
            if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2)
                res.Add((pt[0].GetDouble(), pt[1].GetDouble()));
            else if (pt.ValueKind == JsonValueKind.Object)
            {
                double x = pt.TryGetProperty("x", out var xv) ? xv.GetDouble() : 0;
                double y = pt.TryGetProperty("y", out var yv) ? yv.GetDouble() : 0;
                res.Add((x, y));
            }
        }
        return res.Count >= 2 ? res : null;
    }

    /// <summary>
    /// Only counts and ring-presence flags go out here; areas are included, but geometry is not.
    /// </summary>
    public object BuildIpcParams(IReadOnlyList<PlotPart> parts)
    {
        return new
        {
            strategy = "GBNT",
            plotCount = parts.Count,
            plots = parts.Select(p => new { index = p.Index, area = p.Area, hasRing = p.Ring != null && p.Ring.Count > 0 })
        };
    }
}
