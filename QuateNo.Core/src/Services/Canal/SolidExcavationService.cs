/*
 * Computes cut and fill earth volumes between a ground surface and a design surface over a
 * rectangular grid of dx-by-dy cells, builds a text report and draw operations, and packs results
 * into anonymous objects for IPC. Each cell contributes a prism: the height difference times the
 * cell area, added to cut when ground is at or above design and to fill otherwise. Compute samples
 * ground at cell centres with only the X ground slope. ComputeSolid3d averages all four slopes at
 * cell corners and emits a coarsened 3D model. The ToIpc methods take a Result from the matching
 * compute method.
 */
namespace QuateNo.Core.Services.Canal;

using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

/// <summary>
/// 远盛实体开挖（初版）：地面与设计面均为矩形网格、可带轴向地面坡；土方 = 棱柱之和。
/// 非完整三维 Boolean 内核。
/// </summary>
public sealed class SolidExcavationService
{
    public Result Compute(Input? input = null)
    {
        // A null input falls back to values equal to the record defaults.
        input ??= new Input(8, 4, 5.0, 4.0, GroundZ: 102.0, DesignZ: 100.0, GroundSlopeX: 0.002);
        // Out-of-range counts are clamped rather than rejected, so 0 or -3 become 2 and 55 becomes
        // 40.
        var nx = Math.Clamp(input.Nx, 2, 40);
        var ny = Math.Clamp(input.Ny, 2, 40);
        var dx = RequirePositive(input.Dx, nameof(input.Dx));
        var dy = RequirePositive(input.Dy, nameof(input.Dy));
        var cellArea = dx * dy;

        double cut = 0, fill = 0;
        for (var i = 0; i < nx; i++)
        for (var j = 0; j < ny; j++)
        {
            // 胞中心坐标（相对网格原点）
            var groundZ = input.GroundZ - input.GroundSlopeX * (i + 0.5) * dx;
            var designZ = input.DesignZ;
            var diff = groundZ - designZ;
            // A zero difference counts as cut, but it adds nothing.
            if (diff >= 0)
                cut += diff * cellArea;
            else
                fill += -diff * cellArea;
        }

        var cellCount = nx * ny;
        var report =
            $"三维网格开挖计算书（设计面–地面，非远盛三维实体）\n" +
            $"网格 {nx}×{ny}，Δx={dx:0.###} m，Δy={dy:0.###} m，地面 {input.GroundZ:0.###} m，设计 {input.DesignZ:0.###} m\n" +
            $"挖方 {cut:0.###} m³，填方 {fill:0.###} m³，净方 {cut - fill:0.###} m³";
        var ops = DrawOpsBuilder.StructureRebarSketch(
            "网格开挖",
            new[] { new[] { 0.0, 0, 0 }, new[] { nx * dx, 0, 0 }, new[] { nx * dx, ny * dy, 0 }, new[] { 0.0, ny * dy, 0 }, new[] { 0.0, 0, 0 } },
            new[] { new[] { 0.0, 0, 0 }, new[] { nx * dx, ny * dy, 0 } },
            new[] { $"挖={cut:0.#}m³", $"填={fill:0.#}m³", $"格={cellCount}" });
        return new Result(cut, fill, cut - fill, cellCount, report, ops, FaceCount: 0);
    }

    /// <summary>
    /// 三维实体开挖：按胞四角平均高程求地面与设计面高差并累计土方；
    /// 可视化模型至多取 8×8 块，以 3dface 输出。
    /// </summary>
    public Result ComputeSolid3d(Input? input = null)
    {
        input ??= new Input(8, 4, 5.0, 4.0, GroundZ: 102.0, DesignZ: 100.0, GroundSlopeX: 0.002);
        // The clamp ceiling here is 20, half that of Compute, so the same input can give different
        // cell counts.
        var nx = Math.Clamp(input.Nx, 2, 20);
        var ny = Math.Clamp(input.Ny, 2, 20);
        var dx = RequirePositive(input.Dx, nameof(input.Dx));
        var dy = RequirePositive(input.Dy, nameof(input.Dy));
        var cellArea = dx * dy;

        double cut = 0, fill = 0;
        double GroundAt(double x, double y) => input.GroundZ - input.GroundSlopeX * x - input.GroundSlopeY * y;
        double DesignAt(double x, double y) => input.DesignZ - input.DesignSlopeX * x - input.DesignSlopeY * y;
        for (var i = 0; i < nx; i++)
        for (var j = 0; j < ny; j++)
        {
            var x0 = i * dx;
            var x1 = (i + 1) * dx;
            var y0 = j * dy;
            var y1 = (j + 1) * dy;
            // For a planar surface the four-corner mean equals the centre value, so default input
            // reproduces Compute's 1254.4 m³ cut.
            var diff = (GroundAt(x0, y0) + GroundAt(x1, y0) + GroundAt(x1, y1) + GroundAt(x0, y1)) / 4
                     - (DesignAt(x0, y0) + DesignAt(x1, y0) + DesignAt(x1, y1) + DesignAt(x0, y1)) / 4;
            if (diff >= 0)
                cut += diff * cellArea;
            else
                fill += -diff * cellArea;
        }

        const int solidPatch = 8;
        var sNx = Math.Min(nx, solidPatch);
        var sNy = Math.Min(ny, solidPatch);
        // The model keeps the full span with at most 8 patches per axis; with nx=20 and dx=5,
        // sNx=8 and each patch is 12.5 m wide.
        var dxSolid = nx * dx / sNx;
        var dySolid = ny * dy / sNy;
        const int facesPerPatch = 6;
        // Derived from a fixed six faces per patch, not counted from the returned operations; the
        // default 8×4 grid gives 192.
        var faceCount = sNx * sNy * facesPerPatch;
        var ops = DrawOpsBuilder.CutFillSolids(sNx, sNy, dxSolid, dySolid, GroundAt, DesignAt).ToList();
        var spanX = nx * dx;
        var spanY = ny * dy;
        ops.Add(new
        {
            op = "text",
            layer = "LS-标注",
            pos = new[] { spanX * 0.5, spanY + 2.0, input.GroundZ },
            height = 2.0,
            text = $"挖={cut:0.#}m³ 填={fill:0.#}m³",
        });
        var report =
            $"三维实体挖填计算书（地面/设计面网格棱柱，3dface，非远盛 Boolean 内核）\n" +
            $"网格 {nx}×{ny}，Δx={dx:0.###} m，Δy={dy:0.###} m\n" +
            $"地面 {input.GroundZ:0.###} m（i坡 {input.GroundSlopeX:0.####}，j坡 {input.GroundSlopeY:0.####}），" +
            $"设计 {input.DesignZ:0.###} m\n" +
            $"挖方 {cut:0.###} m³，填方 {fill:0.###} m³，净方 {cut - fill:0.###} m³，三维面 {faceCount} 个";
        // CellCount reports the clamped computation grid, not the coarser model patches.
        return new Result(cut, fill, cut - fill, nx * ny, report, ops.ToArray(), faceCount);
    }

    public Result ComputeTypical() => Compute();

    /// <summary>
    /// Tags the payload "grid-solid" and leaves out FaceCount, which Compute always sets to 0.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "grid-solid",
        cutVolume = RcFlexure.Round(r.CutVolume),
        fillVolume = RcFlexure.Round(r.FillVolume),
        netVolume = RcFlexure.Round(r.NetVolume),
        cellCount = r.CellCount,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Same payload as ToIpc plus faceCount, tagged "solid-3dface".
    /// </summary>
    public object ToIpcSolid3d(Result r) => new
    {
        method = "solid-3dface",
        cutVolume = RcFlexure.Round(r.CutVolume),
        fillVolume = RcFlexure.Round(r.FillVolume),
        netVolume = RcFlexure.Round(r.NetVolume),
        cellCount = r.CellCount,
        faceCount = r.FaceCount,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        // Zero counts as invalid because it would give a zero cell area and zero volumes.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Input(
        int Nx = 8,
        int Ny = 4,
        double Dx = 5.0,
        double Dy = 4.0,
        double GroundZ = 102.0,
        double DesignZ = 100.0,
        double GroundSlopeX = 0.002,
        double GroundSlopeY = 0,
        double DesignSlopeX = 0,
        double DesignSlopeY = 0);

    public sealed record Result(
        double CutVolume,
        double FillVolume,
        double NetVolume,
        int CellCount,
        string ReportText,
        object[] DrawOps,
        int FaceCount = 0);
}
