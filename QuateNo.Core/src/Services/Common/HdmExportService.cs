/*
 * Writes station elevation data to text files. ExportSynthetic, FromCrossSections and FromPlane
 * each build HdmStation lists and pass them to Write. Write emits either STA-block .hdm text plus
 * a chainage/centre csv, or a single plane csv. ParseHdm reads the block text back, and
 * InterpolateGround interpolates centre elevations between the stations it returns. Numbers are
 * written and parsed in the invariant culture, so files behave the same under any machine locale.
 */
using System.Globalization;
using System.Text;

namespace QuateNo.Core.Services.Common;

/// <summary>
/// .hdm 导出（横断面/平断面）。
/// 横断面格式：逐桩 "STA <桩号>\n" + 每行 "偏距 高程\n"，并附带 chainage,centerElev 的 csv。
/// 平断面格式：csv，每行 "chainage,groundElev,designElev"。
/// </summary>
public sealed class HdmExportService
{
    /// <summary>
    /// One sample across a section, given as its offset from centre and its elevation.
    /// </summary>
    public sealed record HdmOffset(double Offset, double Elev);

    /// <summary>
    /// CenterElev feeds the centre csv and interpolation; when GroundElev is set, plane output
    /// writes it as ground instead of CenterElev.
    /// </summary>
    public sealed record HdmStation(double Chainage, IReadOnlyList<HdmOffset> Offsets, double CenterElev, double? GroundElev = null);

    public object ExportHdm(string format, int rowCount = 10, bool planeMode = false, string? outputPath = null)
        => ExportSynthetic(format, rowCount, planeMode, outputPath);

    public object ExportSynthetic(string format, int rowCount = 10, bool planeMode = false, string? outputPath = null)
    {
        rowCount = Math.Max(1, rowCount);
        // Station i sits at chainage 20i, with offsets -10, 0 and 10 all at 102 - 0.05i; station 3
        // is therefore at 60 with elevation 101.85. A rowCount below 1 becomes 1.
        var stations = Enumerable.Range(0, rowCount).Select(i => new HdmStation(
            i * 20.0,
            new[]
            {
                new HdmOffset(-10, 102.0 - i * 0.05),
                new HdmOffset(0, 102.0 - i * 0.05),
                new HdmOffset(10, 102.0 - i * 0.05),
            },
            102.0 - i * 0.05)).ToList();
        return Write(stations, planeMode, outputPath, synthetic: true);
    }

    /// <summary>
    /// All checks run before any file is written. hasZeroOffset must be true and every station
    /// needs an offset within 1e-6 of zero. scaleText must contain 比例尺 and the ground must be on
    /// its own layer, or InvalidOperationException is thrown.
    /// </summary>
    public object FromCrossSections(IReadOnlyList<HdmStation> stations, bool hasZeroOffset, string? scaleText, bool groundOnOwnLayer, string? outputPath = null)
    {
        // 每个断面应含里程 0 点（offset=0）
        if (!hasZeroOffset || stations.Any(s => s.Offsets.All(o => Math.Abs(o.Offset) > 1e-6)))
        {
            throw new InvalidOperationException("基于横断面生成 hdm 要求每个断面含里程 0 点（offset=0）。");
        }

        if (string.IsNullOrWhiteSpace(scaleText) || !scaleText.Contains("比例尺", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("必须含比例尺文字，格式为 比例尺: 横向 1:XX 纵向 1:XX。");
        }

        if (!groundOnOwnLayer)
        {
            throw new InvalidOperationException("地面断面线和其他数据不能位于同一图层。");
        }

        return Write(stations, planeMode: false, outputPath, synthetic: false, scaleText);
    }

    // 平断面：按里程分组，偏距取设计高程
    public object FromPlane(IReadOnlyList<(double Chainage, double Offset, double Elev, double Design)> samples, string? outputPath = null)
    {
        // Samples are grouped by chainage rounded to 3 decimals, so 100.0001 and 99.9999 share
        // station 100.000.
        var stations = samples.GroupBy(s => Math.Round(s.Chainage, 3))
            .Select(g =>
            {
                var list = g.OrderBy(p => p.Offset).ToList();
                // Centre design and ground elevations come from the middle sample by offset. With an
                // even count the upper middle is used, for example index 2 of 4.
                var mid = list[list.Count / 2];
                var offsets = list.Select(p => new HdmOffset(p.Offset, p.Design)).ToList();
                // If no sample lies at offset 0, one is inserted at the front with the middle
                // design value, so with negative offsets the list is no longer in offset order.
                if (offsets.All(o => Math.Abs(o.Offset) > 1e-6))
                {
                    offsets.Insert(0, new HdmOffset(0, mid.Design)); // 保证里程 0 点（offset=0）
                }

                return new HdmStation(g.Key, offsets, mid.Design, mid.Elev);
            }).OrderBy(s => s.Chainage).ToList();
        return Write(stations, planeMode: true, outputPath, synthetic: false);
    }

    /// <summary>
    /// Each STA line opens a station, and the "offset elev" lines after it attach to that station.
    /// Before the first STA, a line with three or more fields becomes a standalone station built
    /// from its first two fields.
    /// </summary>
    public static IReadOnlyList<HdmStation> ParseHdm(string text)
    {
        var stations = new List<HdmStation>();
        HdmStation? cur = null;
        var offsets = new List<HdmOffset>();
        void Flush()
        {
            if (cur is null) return;
            // Centre elevation comes from the offset nearest zero, the stable sort keeps the
            // earlier line on ties, and an empty block gets 0.
            var center = offsets.Count == 0 ? 0 : offsets.OrderBy(o => Math.Abs(o.Offset)).First().Elev;
            stations.Add(cur with { Offsets = offsets.ToList(), CenterElev = center });
            cur = null;
        }

        // CR and LF both split lines and blank lines are dropped, so CRLF and LF files parse
        // alike.
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = line.Trim();
            if (t.StartsWith("STA", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                var parts = t.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                var ch = parts.Length > 1 ? Parse(parts[1]) : 0;
                cur = new HdmStation(ch, Array.Empty<HdmOffset>(), 0);
                offsets = new List<HdmOffset>();
                continue;
            }

            var fields = t.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            // Once a station is open, lines of three or more fields are read as offset/elevation
            // pairs and the extra fields are ignored. One-field lines are skipped, and two-field
            // lines before any STA are lost when the first STA replaces the list.
            if (fields.Length >= 3 && cur is null)
            {
                stations.Add(new HdmStation(Parse(fields[0]), new List<HdmOffset> { new(0, Parse(fields[1])) }, Parse(fields[1])));
            }
            else if (fields.Length >= 2)
            {
                offsets.Add(new HdmOffset(Parse(fields[0]), Parse(fields[1])));
            }
        }

        Flush();
        return stations;
    }

    /// <summary>
    /// Returns NaN for no stations and clamps to the end elevations outside the range. Inside the
    /// range it interpolates linearly, so stations 0/102 and 20/101 give 101.5 at chainage 10.
    /// </summary>
    public static double InterpolateGround(IReadOnlyList<HdmStation> stations, double chainage)
    {
        if (stations.Count == 0)
        {
            return double.NaN;
        }

        var sorted = stations.OrderBy(s => s.Chainage).ToList();
        if (chainage <= sorted[0].Chainage) return sorted[0].CenterElev;
        if (chainage >= sorted[^1].Chainage) return sorted[^1].CenterElev;
        for (var i = 0; i < sorted.Count - 1; i++)
        {
            var a = sorted[i]; var b = sorted[i + 1];
            if (chainage >= a.Chainage && chainage <= b.Chainage)
            {
                // With duplicate chainages the span is zero; the 1e-9 floor avoids division by
                // zero and returns a's elevation.
                var t = (chainage - a.Chainage) / Math.Max(1e-9, b.Chainage - a.Chainage);
                return a.CenterElev + t * (b.CenterElev - a.CenterElev);
            }
        }

        return sorted[^1].CenterElev;
    }

    /// <summary>
    /// A blank outputPath gets a unique temp file name, the directory is created when needed, and
    /// existing files are overwritten.
    /// </summary>
    private object Write(IReadOnlyList<HdmStation> stations, bool planeMode, string? outputPath, bool synthetic, string? scaleText = null)
    {
        var ext = planeMode ? "csv" : "hdm";
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            outputPath = Path.Combine(Path.GetTempPath(), $"quateno-{Guid.NewGuid():N}.{ext}");
        }

        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (planeMode)
        {
            var sb = new StringBuilder();
            sb.Append("chainage,groundElev,designElev\n");
            foreach (var s in stations)
            {
                // Ground falls back to CenterElev when GroundElev is missing, and the two columns
                // then match.
                sb.Append(Inv(s.Chainage)).Append(',').Append(Inv(s.GroundElev ?? s.CenterElev)).Append(',').Append(Inv(s.CenterElev)).Append('\n');
            }

            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }
        else
        {
            var sb = new StringBuilder();
            foreach (var s in stations)
            {
                sb.Append("STA ").Append(Inv(s.Chainage)).Append('\n');
                foreach (var o in s.Offsets)
                {
                    sb.Append(Inv(o.Offset)).Append(' ').Append(Inv(o.Elev)).Append('\n');
                }
            }

            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        // Block output also writes a chainage,centerElev csv beside the .hdm under the same name,
        // replacing any file already there.
        var csvPath = Path.ChangeExtension(outputPath, ".csv");
        if (!planeMode)
        {
            var sb = new StringBuilder();
            sb.Append("chainage,centerElev\n");
            foreach (var s in stations)
            {
                sb.Append(Inv(s.Chainage)).Append(',').Append(Inv(s.CenterElev)).Append('\n');
            }

            File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);
        }

        return new
        {
            status = "ok",
            format = planeMode ? "csv" : "hdm",
            planeMode,
            synthetic,
            scaleText,
            exportedRows = stations.Count,
            filePath = outputPath,
            csvPath = planeMode ? outputPath : csvPath,
            rows = stations.Select(s => new { chainage = s.Chainage, groundElev = s.GroundElev ?? s.CenterElev, designElev = s.CenterElev }).ToArray(),
        };
    }

    /// <summary>
    /// Unparseable text becomes 0 rather than throwing, so a malformed line still yields a value.
    /// </summary>
    private static double Parse(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d;

    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);
}
