/*
 * Loads command definitions once from a commands.json file found by probing several folders, and
 * turns each JSON entry into a record with defaults filled in. It then answers lookups by name,
 * module, draw capability and licence over that cached list. Every query goes through All, so the
 * first query triggers the file read, and a missing file or a missing name throws at that point.
 */
using System.Text.Json;

namespace QuateNo.Core.Commands;

public static class CommandCatalog
{
    public enum CommandMaturity { Registered, Stub, Simulated, RealCad }

    public sealed record CommandDef(
        string Name,
        string Module,
        CommandMaturity Maturity,
        string? EntityType = null,
        bool DrawCapable = false,
        string? HandlerGroup = null,
        IReadOnlyList<string>? ParamSchema = null);

    /// <summary>
    /// Lazy with only a factory is thread-safe by default, so LoadAll runs once even under
    /// concurrent first access. If LoadAll throws, the exception is cached and rethrown on every
    /// later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CommandDef>> LazyAll = new(LoadAll);

    public static IReadOnlyList<CommandDef> All => LazyAll.Value;

    private static IReadOnlyList<CommandDef> LoadAll()
    {
        string path = ResolveCommandsJsonPath();
        if (!File.Exists(path))
            throw new FileNotFoundException("commands.json not found", path);
        string json = File.ReadAllText(path);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Property names match case-insensitively, so "name" and "Name" both fill
        // CommandJson.Name. A null module becomes "COM" and a null drawCapable becomes false.
        var list = JsonSerializer.Deserialize<List<CommandJson>>(json, options) ?? throw new InvalidOperationException("Failed to parse commands.json");
        return list.Select(c => new CommandDef(
            c.Name ?? throw new InvalidOperationException("command name required"),
            c.Module ?? "COM",
            ParseMaturity(c.Maturity),
            c.EntityType,
            c.DrawCapable ?? false,
            c.HandlerGroup,
            c.ParamSchema)).ToList();
    }

    /// <summary>
    /// Candidates are tried in order: a data folder beside the binaries, one four directories above
    /// them, then one under the working directory. If none exists, the first path is returned so
    /// that LoadAll's error names it.
    /// </summary>
    private static string ResolveCommandsJsonPath()
    {
        string baseDir = AppContext.BaseDirectory;
        string[] candidates = new[]
        {
            Path.Combine(baseDir, "data", "commands.json"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "data", "commands.json")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "data", "commands.json")),
        };
        foreach (string c in candidates)
            if (File.Exists(c))
                return c;
        return candidates[0];
    }

    /// <summary>
    /// Matching ignores case. Null or any other text, including "registered", maps to Simulated, so
    /// Registered is never produced here.
    /// </summary>
    private static CommandMaturity ParseMaturity(string? s) => s?.ToLowerInvariant() switch
    {
        "stub" => CommandMaturity.Stub,
        "simulated" => CommandMaturity.Simulated,
        "realcad" => CommandMaturity.RealCad,
        _ => CommandMaturity.Simulated,
    };

    /// <summary>
    /// The first match wins, so a duplicate name later in the JSON is never returned.
    /// </summary>
    public static CommandDef? Find(string name) =>
        All.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<string> ForModule(string module) =>
        All.Where(c => c.Module.Equals(module, StringComparison.OrdinalIgnoreCase)).Select(c => c.Name).ToList();

    /// <summary>
    /// Modules COM, CADMAP, GEO and YST are allowed without calling the delegate. Unlike Find, this
    /// comparison is case-sensitive, so a module "com" is passed to moduleLicensed.
    /// </summary>
    public static bool IsLicensedCommandAllowed(string commandName, Func<string, bool> moduleLicensed)
    {
        var def = Find(commandName);
        if (def is null) return false;
        if (def.Module is "COM" or "CADMAP" or "GEO" or "YST") return true;
        return moduleLicensed(def.Module);
    }

    /// <summary>
    /// Each access filters All again and allocates a new list.
    /// </summary>
    public static IReadOnlyList<CommandDef> DrawCapableSimulated =>
        All.Where(c => c.DrawCapable && c.Maturity == CommandMaturity.Simulated).ToList();

    public static IReadOnlyList<CommandDef> DrawCapableAll =>
        All.Where(c => c.DrawCapable).ToList();

    private sealed class CommandJson
    {
        public string? Name { get; set; }
        public string? Module { get; set; }
        public string? Maturity { get; set; }
        public string? EntityType { get; set; }
        public bool? DrawCapable { get; set; }
        public string? HandlerGroup { get; set; }
        public List<string>? ParamSchema { get; set; }
    }
}
