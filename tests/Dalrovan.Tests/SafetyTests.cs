/*
 * Runs FileSafetyValidator against a fake user profile laid out under a temp folder. It uses the
 * real FileSystemProbe, so links, missing files and file times are real. The constructor points
 * every UserFolders entry into that tree but creates only the folders the tests need. Make writes
 * a small file with a chosen age, and Refusal turns a SafetyViolationException into its
 * ViolationKind, or null when the path is accepted. The last two tests feed the validator's
 * IsRemovable into SelfCheck.Run and into the cleanup engine's temp rule.
 */
using Dalrovan.Core.Cleanup;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;

namespace Dalrovan.Tests;

/// <summary>The safety validator over the program's own probe, on a profile laid out in a temporary folder.</summary>
public sealed class SafetyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dalrovan-safety").FullName;
    private readonly UserFolders _folders;

    public SafetyTests()
    {
        string R(string p) => Path.Combine(_root, p);
        string home = R("Users/pat");
        _folders = new UserFolders
        {
            Home = home, SystemDrive = _root, WindowsDir = R("Windows"), ProgramFiles = R("Program Files"),
            ProgramFilesX86 = R("Program Files (x86)"), ProgramData = R("ProgramData"),
            LocalAppData = Path.Combine(home, "AppData/Local"), RoamingAppData = Path.Combine(home, "AppData/Roaming"),
            LocalLow = Path.Combine(home, "AppData/LocalLow"), Temp = Path.Combine(home, "AppData/Local/Temp"),
            Desktop = Path.Combine(home, "Desktop"), Documents = Path.Combine(home, "Documents"),
            Downloads = Path.Combine(home, "Downloads"), Pictures = Path.Combine(home, "Pictures"),
            Music = Path.Combine(home, "Music"), Videos = Path.Combine(home, "Videos"),
            CloudRoots = [Path.Combine(home, "OneDrive")], LaunchHistory = Path.Combine(home, "launches.json"),
        };
        // "elsewhere" lies outside every approved location and serves as the target for links and
        // out-of-bounds files.
        foreach (var d in new[] { _folders.Temp, _folders.Downloads, _folders.RoamingAppData, _folders.WindowsDir, R("elsewhere") })
            Directory.CreateDirectory(d);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private string Make(string path, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "data");
        // Backdating the write time is what the temp test relies on: ten days counts as old enough
        // to offer, zero does not.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    /// <summary>
    /// The arguments become user exclusions; each test builds its own validator.
    /// </summary>
    private FileSafetyValidator Validator(params string[] excluded) => new(_folders, new FileSystemProbe(), excluded);

    private ViolationKind? Refusal(FileSafetyValidator v, string path, bool appDataFolder = false)
    {
        // Validate either returns or throws. The optional flag lets a whole application folder
        // under AppData be accepted.
        try { v.Validate(path, appDataFolder); return null; }
        catch (SafetyViolationException e) { return e.Kind; }
    }

    [Fact]
    public void ValidatorRefusesWhatMustNeverBeRemoved()
    {
        // Temp/keep is the user's exclusion for the UserExcluded cases below.
        var v = Validator(Path.Combine(_folders.Temp, "keep"));
        string home = _folders.Home;
        Assert.Equal(ViolationKind.ProtectedSystemLocation, Refusal(v, Make(Path.Combine(_folders.WindowsDir, "System32/kernel32.dll"))));
        // A recycle bin folder is treated as a system location even when it sits inside Temp.
        Assert.Equal(ViolationKind.ProtectedSystemLocation, Refusal(v, Make(Path.Combine(_folders.Temp, "$Recycle.Bin/x"))));
        Assert.Equal(ViolationKind.ProtectedUserData, Refusal(v, Make(Path.Combine(home, ".ssh/id_rsa"))));
        Assert.Equal(ViolationKind.ProtectedUserData, Refusal(v, Make(Path.Combine(_folders.RoamingAppData, "Microsoft/Protect/key"))));
        Assert.Equal(ViolationKind.ProtectedUserData, Refusal(v, Make(Path.Combine(home, "NTUSER.DAT"))));
        Make(Path.Combine(home, ".config/gcloud/credentials.db"));
        // The .config folder is passed whole, with a credential store inside it, and is refused as
        // user data.
        Assert.Equal(ViolationKind.ProtectedUserData, Refusal(v, Path.Combine(home, ".config")));
        Assert.Equal(ViolationKind.ProtectedUserData, Refusal(v, Make(Path.Combine(_folders.Temp, "profile/Login Data"))));
        // Downloads, Temp and the drive root are refused as containers rather than removed whole.
        Assert.Equal(ViolationKind.ContainerFolder, Refusal(v, _folders.Downloads));
        Assert.Equal(ViolationKind.ContainerFolder, Refusal(v, _folders.Temp));
        Assert.Equal(ViolationKind.ContainerFolder, Refusal(v, _root));
        Assert.Equal(ViolationKind.OutsideApprovedLocations, Refusal(v, Make(Path.Combine(_root, "elsewhere/file.txt"))));
        // The order of refusals matters here: a missing file under Temp gives Missing, and a
        // relative path gives InvalidPath.
        Assert.Equal(ViolationKind.Missing, Refusal(v, Path.Combine(_folders.Temp, "not-there.tmp")));
        Assert.Equal(ViolationKind.InvalidPath, Refusal(v, "relative/path.txt"));
        Assert.Equal(ViolationKind.UserExcluded, Refusal(v, Make(Path.Combine(_folders.Temp, "keep/a.txt"))));
        // The excluded folder itself is refused, not only the files inside it.
        Assert.Equal(ViolationKind.UserExcluded, Refusal(v, Path.Combine(_folders.Temp, "keep")));
        // ShouldScan also rules out protected folders, so scans never walk into .ssh.
        Assert.False(v.ShouldScan(Path.Combine(home, ".ssh")));
    }

    [Fact]
    public void ValidatorRefusesLinksAndWhatALinkedFolderReallyHolds()
    {
        var v = Validator();
        var outside = Make(Path.Combine(_root, "elsewhere/secret.txt"));
        var link = Path.Combine(_folders.Temp, "shortcut.txt");
        // Both a file link and a folder link point from Temp into elsewhere.
        File.CreateSymbolicLink(link, outside);
        Directory.CreateSymbolicLink(Path.Combine(_folders.Temp, "linked"), Path.Combine(_root, "elsewhere"));

        // The link itself is refused as Link. A path through the folder link is resolved to its
        // target and refused as outside, and the target file is left in place.
        Assert.Equal(ViolationKind.Link, Refusal(v, link));
        Assert.Equal(ViolationKind.OutsideApprovedLocations, Refusal(v, Path.Combine(_folders.Temp, "linked/secret.txt")));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void ValidatorAcceptsJunkAndReturnsItsCanonicalPath()
    {
        var v = Validator();
        var junk = Make(Path.Combine(_folders.Temp, "setup/cache.bin"));
        // Backslashes and a ".." segment are normalised back to the exact path Make returned.
        Assert.Equal(junk, v.Validate(_folders.Temp + @"\setup\other\..\cache.bin"));
        var appFolder = Path.Combine(_folders.RoamingAppData, "OldApp");
        Make(Path.Combine(appFolder, "settings.ini"));
        // An app folder under Roaming is a container unless appDataFolder is true.
        Assert.Equal(ViolationKind.ContainerFolder, Refusal(v, appFolder));
        Assert.Null(Refusal(v, appFolder, appDataFolder: true));
    }

    [Fact]
    public void SelfCheckFindsProtectedPlacesRefusedAndADeletedFileRecovered()
    {
        var v = Validator();
        // The first argument is a stub that reports success. Every check in the result must pass,
        // and its Id and Detail are shown on failure.
        var checks = SelfCheck.Run(() => (true, ""), v.IsRemovable,
            [_folders.Home, _folders.Downloads, _folders.WindowsDir, Make(Path.Combine(_folders.Home, ".ssh/config"))]);
        Assert.All(checks, c => Assert.True(c.Passed, c.Id + ": " + c.Detail));
    }

    [Fact]
    public void TempRuleOffersOnlyOldItemsThatPassTheValidator()
    {
        var v = Validator();
        var old = Make(Path.Combine(_folders.Temp, "installer.log"), daysOld: 10);
        Make(Path.Combine(_folders.Temp, "today.log"));
        // Of these entries only installer.log should be offered. today.log is too new, the
        // dalrovan- file is skipped despite its age, and old-link is a link, refused by the
        // validator even though its target is old.
        Make(Path.Combine(_folders.Temp, "dalrovan-work.log"), daysOld: 10);
        File.CreateSymbolicLink(Path.Combine(_folders.Temp, "old-link"), Make(Path.Combine(_root, "elsewhere/big.bin"), daysOld: 10));
        var context = new CleanupContext { Folders = _folders, IsRemovable = v.IsRemovable };

        // Scan returns every category; Single picks the one whose Id is temp.
        var temp = new CleanupEngine().Scan(context, new ScanProgress(), null, CancellationToken.None).Single(c => c.Id == "temp");

        var item = Assert.Single(temp.Items);
        Assert.Equal([old], item.Paths);
        Assert.Equal(CategoryStatus.Scanned, temp.Status);
    }
}
