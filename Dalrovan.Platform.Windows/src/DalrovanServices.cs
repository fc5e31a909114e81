/*
 * The program's shared services, built once at start from the data directory: the user's folders,
 * the settings, the safety validator and its probe, the stores under the data directory, the
 * Recycle Bin and the removal manager that every deletion goes through. The command line and the
 * desktop app both start from one of these.
 */
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Health;
using Dalrovan.Core.Recovery;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Settings;
using Dalrovan.Core.Storage;

namespace Dalrovan.Platform.Windows;

public sealed class DalrovanServices
{
    /// <param name="dataDirectory">Null for the default: the portable visit's data folder in a portable
    /// run, else Dalrovan under LocalAppData.</param>
    public DalrovanServices(string? dataDirectory)
    {
        Folders = WindowsSystem.DiscoverFolders();
        DataDirectory = dataDirectory ?? PortableSession.Current?.DataDirectory ?? Path.Combine(Folders.LocalAppData, "Dalrovan");
        Directory.CreateDirectory(DataDirectory);
        Settings = DalrovanSettings.Load(DataDirectory);
        Validator = NewValidator();
        Log = new AuditLog(DataDirectory);
        Growth = new GrowthStore(DataDirectory);
        Compression = new CompressionJournal(DataDirectory);
        Journal = new DeletionJournal(DataDirectory);
        HealthHistory = new HealthHistory(DataDirectory);
        Removal = new RemovalManager(Validator, RecycleBin, Log);
    }

    public string DataDirectory { get; }

    /// <summary>Where recovered files are copied: never the drive they are recovered from, so a folder of its own.</summary>
    public string RecoveryFolder => Path.Combine(Folders.Documents, "Dalrovan Recovered");

    public UserFolders Folders { get; }
    public DalrovanSettings Settings { get; private set; }
    public IFileSystemProbe Probe { get; } = new FileSystemProbe();
    public FileSafetyValidator Validator { get; private set; }
    public AuditLog Log { get; }
    public GrowthStore Growth { get; }
    public CompressionJournal Compression { get; }
    public DeletionJournal Journal { get; }
    public HealthHistory HealthHistory { get; }
    public RecycleBin RecycleBin { get; } = new();
    public RemovalManager Removal { get; private set; }

    /// <summary>The folders scans start from: the profile, then the extra roots from Settings. Never empty.</summary>
    public IReadOnlyList<string> ScanRoots =>
        [Folders.Home, .. Settings.ExtraScanRoots.Where(r => !WinPath.Comparer.Equals(r, Folders.Home))];

    /// <summary>Saves the settings and rebuilds what they shape: the validator's exclusions and extra roots.</summary>
    public void UpdateSettings(DalrovanSettings settings)
    {
        settings.Save(DataDirectory);
        Settings = settings;
        Validator = NewValidator();
        Removal = new RemovalManager(Validator, RecycleBin, Log);
    }

    private FileSafetyValidator NewValidator() => new(Folders, Probe, Settings.Exclusions, Settings.ExtraScanRoots);

    /// <summary>What a Smart Cleanup pass needs, with the sizes a storage walk already has when there is one.</summary>
    public CleanupContext CleanupContext(StorageNode? knownSizes = null) => new()
    {
        Folders = Folders,
        RunningProcesses = WindowsSystem.RunningProcessNames(),
        IsRemovable = p => Validator.IsRemovable(p),
        TempFileAgeDays = Settings.TempFileAgeDays,
        LogAgeDays = Settings.LogAgeDays,
        StaleProjectDays = Settings.StaleProjectDays,
        ProjectRoots = Settings.ProjectRoots.Count > 0 ? Settings.ProjectRoots : Dalrovan.Core.Cleanup.CleanupContext.DefaultProjectRoots(Folders),
        KnownSizes = knownSizes,
    };

    /// <summary>Why a folder may not be compressed, or null when it may.</summary>
    public string? WhyNotCompress(string path) =>
        CompressionAdvisor.WhyNot(path, Folders, Settings.ExtraScanRoots, DataDirectory);
}
