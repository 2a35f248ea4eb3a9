/*
 * Routes a named IPC command to its catalog entry and returns a JSON "result" envelope that
 * carries the caller's id. The steps run in a fixed order: catalog lookup, then the license gate,
 * then the stub short-circuit, then business dispatch, and the first step that decides produces
 * the reply through Ok or Err. The license checker is shared static state that SetLicenseChecker
 * fills. Ping replies drain the queued events into the pong.
 */
using System.Text.Json;
using QuateNo.Core.Commands;
using QuateNo.Core.Cloud;

namespace QuateNo.Core.Ipc;

public static class IpcCommandHandler
{
    /// <summary>
    /// While this is null the license gate is skipped, so every module is allowed.
    /// </summary>
    private static ILicenseChecker? _licenseChecker;

    public static void SetLicenseChecker(ILicenseChecker checker)
        => _licenseChecker = checker;

    [Obsolete("Use SetLicenseChecker")]
    public static void SetLicenseCache(LicenseCache cache) => _licenseChecker = cache;

    public static string HandleCommand(string name, JsonElement? paramsEl, string id)
    {
        var def = CommandCatalog.Find(name);
        if (def is null)
            return Err(id, "ERR_NOT_FOUND", $"unknown command: {name}");

        // License gate (免费模块 bypass)
        if (_licenseChecker != null && def.Module is not "COM" and not "CADMAP" and not "GEO" and not "YST"
            && !_licenseChecker.IsModuleLicensed(def.Module))
        {
            // The gate runs before the stub check, so an unlicensed stub command is still denied.
            return Err(id, "ERR_LICENSE_DENIED", $"请在客户端登录后使用此功能: {def.Module}");
        }

        // Stubs answer with ok=true and status "stub" without dispatching.
        if (def.Maturity == CommandCatalog.CommandMaturity.Stub)
            return Ok(id, new { status = "stub", command = name, module = def.Module });

        try
        {
            // A null dispatch result falls through to ERR_NOT_IMPLEMENTED. Only
            // InvalidOperationException maps to ERR_INVALID_PARAMS, and any other exception
            // propagates to the caller.
            if (IpcBusinessDispatcher.TryDispatch(def, paramsEl) is { } businessResult)
                return Ok(id, IpcBusinessDispatcher.AttachDrawOpsIfNeeded(def.Name, businessResult, paramsEl));
        }
        catch (InvalidOperationException ex)
        {
            return Err(id, "ERR_INVALID_PARAMS", ex.Message);
        }

        return Err(id, "ERR_NOT_IMPLEMENTED", $"no dispatcher for {def.Name}");
    }

    public static string HandlePing(string id)
    {
        // Events from the file source are moved into the hub first, so they reach this pong. Drain
        // empties the queue, so each event goes out in one pong only.
        QuateNo.Core.Cloud.FileIpcEventSource.DrainToHub(null); // flush any pending events
        return JsonSerializer.Serialize(new
        {
            type = "pong",
            id,
            data = new { version = "0.2.0", cadConnected = true, events = IpcEventHub.Drain() }
        });
    }

    private static string Ok(string id, object data)
        => JsonSerializer.Serialize(new { type = "result", id, ok = true, data });

    private static string Err(string id, string code, string message)
        => JsonSerializer.Serialize(new { type = "result", id, ok = false, error = new { code, message } });
}
