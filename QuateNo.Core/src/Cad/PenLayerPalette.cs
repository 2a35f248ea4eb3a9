namespace QuateNo.Core.Cad;

/// <summary>地图落图使用的图层/笔号名称，与 DrawOpsBuilder 的图层一致。</summary>
public static class PenLayerPalette
{
    /// <summary>等高线图层。</summary>
    public const string Contours = "HDG-等高";
}
