/*
 * Plain data classes for a CAD bridge: a request names an operation with an id, token, optional
 * session and payload, and a response carries an Ok flag with optional Data or Error. Settings and
 * affine-transform classes hold values with defaults set at construction.
 */
namespace QuateNo.Core.CadMap;

public sealed class CadBridgeRpcRequest
{
    public string Op { get; set; } = "ping";
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so each new request gets its own id unless a
    /// caller sets one.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public string Token { get; set; } = "";
    public string? SessionId { get; set; }
    public object? Payload { get; set; }
}

public sealed class CadBridgeRpcResponse
{
    public string RequestId { get; set; } = "";
    public string Op { get; set; } = "";
    public bool Ok { get; set; }
    public object? Data { get; set; }
    public CadBridgeError? Error { get; set; }
}

public sealed class CadBridgeError
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class CadBridgeSettingsDto
{
    public string FollowMode { get; set; } = "none";
    public bool AutoSync { get; set; }
    public string ConflictPolicy { get; set; } = "prompt";
    public bool ClearBasemapOnExit { get; set; } = true;
    public bool PointAsIcon { get; set; } = true;
    public int BasemapMaxZoom { get; set; } = 18;
    public bool ColorByLayer { get; set; }
    public string? BasemapCacheDir { get; set; }
    public string DemProviderId { get; set; } = "open-dem-placeholder";
    public string TileProviderId { get; set; } = "current-basemap";
    public double AssocMaxRmseM { get; set; } = 5;
}

public sealed class CadAffineTransformDto
{
    /// <summary>
    /// Starts as six zeros; the setter can replace it with an array of any length.
    /// </summary>
    public double[] Coeffs { get; set; } = new double[6];
    public double RmseM { get; set; }
    public double MaxResidualM { get; set; }
    public int PointCount { get; set; }
    public double OriginLng { get; set; }
    public double OriginLat { get; set; }
}
