/*
 * Estimates cut and fill earthwork over a rectangular grid by comparing a planar ground surface
 * with a planar design surface at each cell centre. Compute applies defaults, clamps the grid
 * counts, checks the spacings and sums the volumes. It then builds a report and a sketch of the
 * site outline with one diagonal. ComputeTypical runs the defaults, and ToIpc flattens a Result
 * with rounded volumes.
 */
using System;
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Canal;

/// <summary>城建/水利：土地平整平面法求挖填方量。</summary>
public sealed class LandLevelingService
{
    /// <summary>
    /// Elevations apply at the grid origin. Slopes are drops per metre along x and y, so the
    /// defaults describe a 80×64 m site.
    /// </summary>
    public sealed record Input(
        int Nx = 10,
        int Ny = 8,
        double Dx = 8.0,
        double Dy = 8.0,
        double GroundZ = 102.0,
        double DesignZ = 100.5,
        double GroundSlopeX = 0.008,
        double GroundSlopeY = 0.004,
        double DesignSlopeX = 0.0,
        double DesignSlopeY = 0.0);

    /// <summary>各网格中心点高差乘网格面积（平面地面 + 缓坡设计面）。</summary>
    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        // Each axis is clamped to 2..40 cells, at most 1600 in all. The report and CellCount use
        // the clamped counts.
        int nx = Math.Clamp(input.Nx, 2, 40);
        int ny = Math.Clamp(input.Ny, 2, 40);
        double dx = RequirePositive(input.Dx, nameof(input.Dx));
        double dy = RequirePositive(input.Dy, nameof(input.Dy));
        double cellArea = dx * dy;

        double GroundAt(double x, double y) => input.GroundZ - input.GroundSlopeX * x - input.GroundSlopeY * y;
        double DesignAt(double x, double y) => input.DesignZ - input.DesignSlopeX * x - input.DesignSlopeY * y;

        double cut = 0.0, fill = 0.0;
        for (int i = 0; i < nx; i++)
        for (int j = 0; j < ny; j++)
        {
            // Both surfaces are planes, so the height difference is linear over a cell and its
            // centre value times the area is that cell's volume. A cell that straddles the zero
            // line is booked wholly to cut or wholly to fill.
            double cx = (i + 0.5) * dx, cy = (j + 0.5) * dy;
            double diff = GroundAt(cx, cy) - DesignAt(cx, cy);
            // With the defaults, the first cell centre (4,4) gives 101.952−100.5 = 1.452 m × 64 m²
            // = 92.928 m³ of cut. The far cell centre (76,60) is still 0.652 m above design, so
            // fill stays 0.
            if (diff >= 0) cut += diff * cellArea;
            else fill += -diff * cellArea;
        }

        int cells = nx * ny;
        double totalX = nx * dx, totalY = ny * dy;
        string report =
            $"土地平整计算书（网格到设计平面，非远盛 TIN 内核）\n" +
            $"场地 {totalX:0.###}×{totalY:0.###} m，网格 {nx}×{ny}\n" +
            $"地面 {input.GroundZ:0.###} m，设计平面 {input.DesignZ:0.###} m（i坡 {input.DesignSlopeX:0.####}，j坡 {input.DesignSlopeY:0.####}）\n" +
            $"挖方 {cut:0.###} m³，填方 {fill:0.###} m³，净方 {cut - fill:0.###} m³";

        var drawOps = DrawOpsBuilder.StructureRebarSketch("土地平整",
            [[0, 0, 0], [totalX, 0, 0], [totalX, totalY, 0], [0, totalY, 0], [0, 0, 0]],
            [[[0, 0, 0], [totalX, totalY, 0]]],
            [$"挖={cut:0.#}m³", $"填={fill:0.#}m³", "设计平面"]);

        // A positive net volume means cut exceeds fill.
        return new Result(CutVolume: cut, FillVolume: fill, NetVolume: cut - fill,
            CellCount: cells, ReportText: report, DrawOps: drawOps);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        method = "land-leveling-plane",
        cutVolume = Rc.RcFlexure.Round(r.CutVolume),
        fillVolume = Rc.RcFlexure.Round(r.FillVolume),
        netVolume = Rc.RcFlexure.Round(r.NetVolume),
        cellCount = r.CellCount,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0.0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Result(
        double CutVolume,
        double FillVolume,
        double NetVolume,
        int CellCount,
        string ReportText,
        object[] DrawOps);
}
