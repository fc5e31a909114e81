/*
 * Holds the user's preferences as one immutable record that round-trips through a settings.json
 * file in a caller-supplied directory. Load reads and deserializes that file, then passes the
 * result through Sanitized, which clamps numbers into fixed ranges and replaces nulls before
 * anyone reads the values. Save writes the record back through a temporary file without sanitizing
 * it, so out-of-range values are only corrected on the next Load.
 */
using System.Text.Json;

namespace Dalrovan.Core.Settings;

/// <summary>Personal preferences stored as small JSON. Bad values are clamped.</summary>
public sealed record DalrovanSettings
{
    /// <summary>
    /// One shared options instance for reading and writing, so property names must match exactly on
    /// load and the saved file is indented for hand editing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Dictionary<string, double> AudioPresets { get; init; } = new();
    public List<string> Exclusions { get; init; } = new();
    public List<string> ExtraScanRoots { get; init; } = new();
    public List<string> ProjectRoots { get; init; } = new();
    public int TempFileAgeDays { get; init; } = 3;
    public int LogAgeDays { get; init; } = 14;
    public int StaleProjectDays { get; init; } = 90;
    public int LargeFileMinimumMB { get; init; } = 500;
    public int DuplicateMinimumKB { get; init; } = 1000;
    public bool ShowTrayIcon { get; init; } = true;
    public int OnboardingVersion { get; init; }
    public UseCase UseCases { get; init; } = UseCase.Everyday;
    public bool DailyBrief { get; init; } = true;
    public int BriefHour { get; init; } = 9;
    public string LastBriefDay { get; init; } = "";
    public string OllamaUrl { get; init; } = "http://127.0.0.1:11434/";
    public string OllamaModel { get; init; } = "qwen3:8b";
    public bool LauncherShortcut { get; init; } = true;
    public string AssistantEngine { get; init; } = "ollama";
    public string LocalModelId { get; init; } = "";
    public bool AllowRemoteOllama { get; init; }
    public int CompressColdDays { get; init; } = 120;
    public bool RecordGrowth { get; init; } = true;
    public bool AgentEnabled { get; init; } = true;
    public int AgentBudget { get; init; } = 3;
    public int AgentQuietStart { get; init; } = 22;
    public int AgentQuietEnd { get; init; } = 8;
    public int AgentRunLimit { get; init; } = 5;
    public int AgentMinimumBattery { get; init; } = 20;
    public bool AgentPluggedInOnly { get; init; }
    public bool AgentPauseDuringQuietHours { get; init; } = true;
    public string AgentModes { get; init; } = "";
    public bool AgentUsesModel { get; init; }
    public bool TechDryRun { get; init; }
    public string? ReportTechnician { get; init; }
    public string? ReportBusiness { get; init; }
    public string? ReportContact { get; init; }
    public bool PermissionAlerts { get; init; } = true;
    public DateTime? LastSmartScanUtc { get; init; }
    public DateTime? BackupTestUtc { get; init; }
    public bool BackupTestOK { get; init; }

    /// <summary>
    /// A missing file, malformed JSON or an IOException all give a fresh default record, and only
    /// JsonException and IOException are caught, so other exceptions reach the caller. A file
    /// holding the JSON literal null deserializes to null and becomes defaults, which are then
    /// sanitized. Defaults returned directly skip Sanitized because they already sit inside every
    /// range.
    /// </summary>
    public static DalrovanSettings Load(string directory)
    {
        var file = Path.Combine(directory, "settings.json");
        try
        {
            if (File.Exists(file))
                return (JsonSerializer.Deserialize<DalrovanSettings>(File.ReadAllText(file), Json)
                        ?? new DalrovanSettings()).Sanitized();
        }
        catch (JsonException) { }
        catch (IOException) { }
        return new DalrovanSettings();
    }

    /// <summary>
    /// The full text goes to a sibling .tmp file first and is then moved over the target, so a
    /// write that fails partway leaves the previous settings.json unchanged. Calling it twice
    /// simply overwrites both files.
    /// </summary>
    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "settings.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>
    /// Returns a changed copy, leaving this record untouched. For example, BriefHour 30 becomes 23
    /// and StaleProjectDays 5 becomes 14. In AudioPresets, NaN or infinite values are dropped and
    /// the rest are held to 0 through 100, so 150 becomes 100. The dictionary is always rebuilt,
    /// while non-null lists are reused as they are. Any AssistantEngine other than the exact,
    /// case-sensitive "builtIn" becomes "ollama". A JSON null can still land in a non-nullable
    /// property, which is why strings and lists get ?? fallbacks.
    /// </summary>
    public DalrovanSettings Sanitized() => this with
    {
        TempFileAgeDays = Math.Clamp(TempFileAgeDays, 1, 365),
        LogAgeDays = Math.Clamp(LogAgeDays, 1, 365),
        StaleProjectDays = Math.Clamp(StaleProjectDays, 14, 3650),
        LargeFileMinimumMB = Math.Clamp(LargeFileMinimumMB, 10, 1_000_000),
        CompressColdDays = Math.Clamp(CompressColdDays, 30, 3650),
        BriefHour = Math.Clamp(BriefHour, 0, 23),
        LastBriefDay = LastBriefDay ?? "",
        AudioPresets = (AudioPresets ?? new Dictionary<string, double>())
            .Where(x => double.IsFinite(x.Value))
            .ToDictionary(x => x.Key, x => Math.Clamp(x.Value, 0, 100)),
        OllamaUrl = string.IsNullOrWhiteSpace(OllamaUrl) ? "http://127.0.0.1:11434/" : OllamaUrl,
        OllamaModel = string.IsNullOrWhiteSpace(OllamaModel) ? "qwen3:8b" : OllamaModel,
        AssistantEngine = AssistantEngine == "builtIn" ? "builtIn" : "ollama",
        LocalModelId = LocalModelId ?? "",
        AgentBudget = Math.Clamp(AgentBudget, 0, 10),
        AgentQuietStart = Math.Clamp(AgentQuietStart, 0, 23),
        AgentQuietEnd = Math.Clamp(AgentQuietEnd, 0, 23),
        AgentRunLimit = Math.Clamp(AgentRunLimit, 0, 10),
        AgentMinimumBattery = Math.Clamp(AgentMinimumBattery, 0, 100),
        AgentModes = AgentModes ?? "",
        DuplicateMinimumKB = Math.Clamp(DuplicateMinimumKB, 1, 10_000_000),
        Exclusions = Exclusions ?? [],
        ExtraScanRoots = ExtraScanRoots ?? [],
        ProjectRoots = ProjectRoots ?? [],
    };
}
