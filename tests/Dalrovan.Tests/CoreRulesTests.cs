/*
 * Checks core rules on hand-built input: parsing recycle-bin records and pairing them with their
 * data files, pipe-name validation, the order of the daily brief, storage descriptors,
 * extended-length paths for disk compaction, growth between two size snapshots, and refusal of
 * licence tokens. Binary inputs are written field by field with BinaryPrimitives, so every offset
 * the parsers read is visible here.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Health;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Storage;

namespace Dalrovan.Tests;

public class CoreRulesTests
{
    [Fact]
    public void RecycleBinRecordsParseBothLayoutsAndRefuseMalformedOnes()
    {
        var when = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // A record built with BuildV2 parses back to the same path, size and time.
        Assert.Equal((@"C:\docs\a.txt", 42L, when), RecycleBinRecords.Parse(RecycleBinRecords.BuildV2(@"C:\docs\a.txt", 42, when)));

        // Version-1 layout as written here: version, size and FILETIME deletion time in 24 bytes,
        // then a fixed 520-byte UTF-16 path.
        var v1 = new byte[24 + 520];
        BinaryPrimitives.WriteInt64LittleEndian(v1, 1);
        BinaryPrimitives.WriteInt64LittleEndian(v1.AsSpan(8), 7);
        BinaryPrimitives.WriteInt64LittleEndian(v1.AsSpan(16), when.ToFileTimeUtc());
        Encoding.Unicode.GetBytes(@"D:\x.bin", v1.AsSpan(24));
        Assert.Equal(@"D:\x.bin", RecycleBinRecords.Parse(v1)?.OriginalPath);

        // Each copy breaks one thing: the version byte set to 3, a path length of 1,000,000 at
        // offset 24 that runs past the buffer, or a size of -1; a 10-byte buffer is too short. All
        // four give null.
        var unknownVersion = RecycleBinRecords.BuildV2(@"C:\a", 1, when);
        unknownVersion[0] = 3;
        var hugeLength = RecycleBinRecords.BuildV2(@"C:\a", 1, when);
        BinaryPrimitives.WriteInt32LittleEndian(hugeLength.AsSpan(24), 1_000_000);
        var negativeSize = RecycleBinRecords.BuildV2(@"C:\a", -1, when);
        Assert.Null(RecycleBinRecords.Parse(new byte[10]));
        Assert.Null(RecycleBinRecords.Parse(unknownVersion));
        Assert.Null(RecycleBinRecords.Parse(hugeLength));
        Assert.Null(RecycleBinRecords.Parse(negativeSize));
    }

    [Fact]
    public void RecycleBinListKeepsOnlyRecordsWhoseDataIsStillThere()
    {
        var bin = Directory.CreateTempSubdirectory("bin").FullName;
        var when = DateTime.UtcNow;
        // Only AAA has a record that parses and a matching $R data file; BBB has no data file, and
        // CCC's 80,000 zero bytes do not parse.
        File.WriteAllBytes(Path.Combine(bin, "$IAAA.txt"), RecycleBinRecords.BuildV2(@"C:\keep.txt", 5, when));
        File.WriteAllText(Path.Combine(bin, "$RAAA.txt"), "hello");
        File.WriteAllBytes(Path.Combine(bin, "$IBBB.txt"), RecycleBinRecords.BuildV2(@"C:\gone.txt", 5, when));
        File.WriteAllBytes(Path.Combine(bin, "$ICCC.txt"), new byte[80_000]);
        File.WriteAllText(Path.Combine(bin, "$RCCC.txt"), "x");

        var item = Assert.Single(RecycleBinRecords.List(bin));
        Assert.Equal("keep.txt", item.Name);
        // The path is matched without regard to case; a cutoff one second before the deletion time
        // finds the item, one minute after does not.
        Assert.Equal(item, RecycleBinRecords.FindNewest([item], @"c:\KEEP.txt", when.AddSeconds(-1)));
        Assert.Null(RecycleBinRecords.FindNewest([item], @"C:\keep.txt", when.AddMinutes(1)));
    }

    [Fact]
    public void HelperPipeNamesAreOnlyThoseTheAppMints()
    {
        Assert.True(Dalrovan.Core.Activity.Power.IsValidPipeName(Dalrovan.Core.Activity.Power.NewPipeName()));
        // The prefix alone is not enough; only names that NewPipeName makes are accepted.
        Assert.False(Dalrovan.Core.Activity.Power.IsValidPipeName("dalrovan-" + new string('g', 32)));
        Assert.False(Dalrovan.Core.Activity.Power.IsValidPipeName("other-pipe"));
    }

    [Fact]
    public void DailyBriefListsWhatIsWorthALookFirst()
    {
        var facts = new BriefFacts { FreeNow = 400L << 30, Capacity = 500L << 30, RecycleBinBytes = 3L << 30, DriveWarning = "Drive C is wearing out." };
        var brief = DailyBriefBuilder.Build(facts, new DateTime(2026, 1, 1, 9, 0, 0));
        // With 400 GiB free of 500 GiB, a 3 GiB recycle bin and a drive warning, the drive comes
        // first, then the bin, then space.
        Assert.Equal(["drive", "bin", "space"], brief.Items.Select(i => i.Id));
    }

    [Fact]
    public void DriveDescriptorKeepsItsBusAndOnlyUsbIsExternal()
    {
        // 48-byte descriptor: the value at offset 16 points to the model text written at offset
        // 36, and offset 28 holds the bus type.
        static byte[] Descriptor(int bus)
        {
            var d = new byte[48];
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 36);
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(28), (uint)bus);
            Encoding.ASCII.GetBytes("Disk 1", d.AsSpan(36));
            return d;
        }
        // Bus value 11 reads as SATA and is not external; value 7 is external.
        var sata = DeviceDescriptor.Parse(Descriptor(11))!;
        Assert.Equal((StorageBus.Sata, "Disk 1", false), (sata.Bus, sata.Model, sata.IsExternalMedia));
        Assert.True(DeviceDescriptor.Parse(Descriptor(7))!.IsExternalMedia);
    }

    [Fact]
    public void VdiskCompactionTakesAnExtendedLengthPath()
    {
        var disk = Path.Combine(Path.GetTempPath(), "wsl", "ext4.vhdx");
        // A local path with the \\?\ prefix is accepted; the \\?\UNC\ network form is refused.
        Assert.Null(VirtualDisks.WhyNot(@"\\?\" + disk));
        Assert.NotNull(VirtualDisks.WhyNot(@"\\?\UNC\server\share\ext4.vhdx"));
    }

    [Fact]
    public void GrowthComparesSnapshotsAndMarksNewAndGoneFolders()
    {
        const long Mb = 1024 * 1024;
        string r = WinPath.Normalize(Path.Combine(Path.GetTempPath(), "g"));
        SizeSnapshot Snap(DateTime at, params (string Path, long Bytes, int Depth)[] folders) => new()
        {
            TakenUtc = at, Roots = [r],
            Folders = [.. folders.Select(f => new FolderSize(f.Path, f.Bytes, f.Depth, false))],
            Volumes = [new VolumeSpace(r, 1000 * Mb, 500 * Mb)],
        };
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Worked numbers: the root goes from 500 to 1400 MiB, a change of 900 over 10 days; "new"
        // appears with 1200 MiB and is the only growth, "old" disappears and is the only shrink,
        // and "same" stays at 200 and is in neither list.
        var older = Snap(t0, (r, 500 * Mb, 0), (r + "/old", 300 * Mb, 1), (r + "/same", 200 * Mb, 1));
        var newer = Snap(t0.AddDays(10), (r, 1400 * Mb, 0), (r + "/new", 1200 * Mb, 1), (r + "/same", 200 * Mb, 1));

        var report = Growth.Compare(older, newer);

        Assert.Equal(10, report.Days);
        Assert.Equal(900 * Mb, report.TotalChange);
        var grew = Assert.Single(report.Grew);
        Assert.True(grew.IsNew);
        Assert.Equal(1200 * Mb, grew.Change);
        Assert.True(Assert.Single(report.Shrank).IsGone);
        Assert.Contains("grew", Growth.Headline(report, "this week"));
    }

    [Fact]
    public void LicenceTokenIsRefusedWhenBadForeignSignedOrForAnotherDevice()
    {
        // A key pair of the test's own; its tokens are a base64url JSON payload, a dot, and a
        // fixed-field P-256 signature over the payload text.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string foreignKey = Convert.ToBase64String(foreign.ExportSubjectPublicKeyInfo());
        string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string Sign(string dev, DateTime exp)
        {
            var payload = B64(Encoding.UTF8.GetBytes(
                $$"""{"v":1,"lic":"L","plan":"pro","dev":"{{dev}}","iat":0,"exp":{{(exp - DateTime.UnixEpoch).TotalSeconds}}}"""));
            var sig = foreign.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return payload + "." + B64(sig);
        }
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.Null(LicenceToken.Verify("not-a-token", "dev", now));
        // Correctly formed and signed, yet refused under the default key, since that key did not
        // sign it.
        Assert.Null(LicenceToken.Verify(Sign("dev", now.AddDays(30)), "dev", now));
        // With the signing key passed, a token for another device or one that has expired is still
        // refused.
        Assert.Null(LicenceToken.Verify(Sign("other", now.AddDays(30)), "dev", now, foreignKey));
        Assert.Null(LicenceToken.Verify(Sign("dev", now.AddDays(-1)), "dev", now, foreignKey));

        var dir = Directory.CreateTempSubdirectory("plan").FullName;
        // The two byte functions return their input unchanged, so the token is stored as plain
        // text.
        var store = new FileSecretStore(Path.Combine(dir, "s"), b => b, b => b);
        var plans = new PlanService(store, new UsageMeter(Path.Combine(dir, "u")), null, nowUtc: () => now);
        // Even for this device, the token is not accepted by PlanService, and the plan stays Free.
        store.Set("token", Sign(plans.DeviceHash, now.AddDays(30)));
        plans.Load();
        Assert.False(plans.IsPro);
        Assert.Equal(Plan.Free, plans.Plan);
    }
}
