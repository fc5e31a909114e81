/*
 * Builds small FAT32, exFAT and NTFS images byte by byte in a temporary folder and checks that
 * FileSystemScanner names the file system, finds the deleted file by name with its size, and
 * copies it back out byte for byte - and that a deleted FAT file whose clusters were reused is
 * reported as Overwritten, a deleted FAT file keeps its long name, and an NTFS file resident in
 * its record comes back without the update sequence.
 */
using System.Buffers.Binary;
using System.Text;

using Dalrovan.Core.Recovery;

namespace Dalrovan.Tests;

public sealed class FileSystemScannerTests : IDisposable
{
    private readonly DirectoryInfo work = Directory.CreateTempSubdirectory("dalrovan-fss");

    public void Dispose() => work.Delete(true);

    [Fact]
    public void Fat32FindsDeletedAndLiveFilesAndExtractsThemExactly()
    {
        byte[] data = Pattern(700, 3);
        string img = Write(Fat32(data, reused: false));

        var result = FileSystemScanner.Scan(img);

        Assert.Equal(["FAT32"], result.FileSystems);
        var gone = Assert.Single(result.Files, f => f.IsDeleted);
        Assert.Equal((@"\_ONE.BIN", 700L, UndeletedState.Good), (gone.Path, gone.Size, gone.State));
        var live = Assert.Single(result.Files, f => !f.IsDeleted);
        Assert.Equal(@"\LIVE.TXT", live.Path);
        Assert.Equal(data, Extracted(gone, img, "_ONE.BIN"));
        Assert.Equal("hello"u8.ToArray(), Extracted(live, img, "LIVE.TXT"));
    }

    [Fact]
    public void Fat32DeletedFileWhoseClusterWasReusedIsOverwritten()
    {
        string img = Write(Fat32(Pattern(700, 3), reused: true));

        var gone = Assert.Single(FileSystemScanner.Scan(img).Files, f => f.IsDeleted);

        Assert.Equal(UndeletedState.Overwritten, gone.State);
    }

    [Fact]
    public void ExFatFindsDeletedFileByLongNameAndExtractsItExactly()
    {
        byte[] data = Pattern(900, 11);
        string img = Write(ExFat(data));

        var result = FileSystemScanner.Scan(img);

        Assert.Equal(["exFAT"], result.FileSystems);
        Assert.Contains(result.Files, f => !f.IsDeleted && f.Path == @"\live.txt" && f.Size == 8);
        var gone = Assert.Single(result.Files, f => f.IsDeleted);
        Assert.Equal((@"\deleted report.txt", 900L, UndeletedState.Good), (gone.Path, gone.Size, gone.State));
        Assert.Equal(data, Extracted(gone, img, "deleted report.txt"));
    }

    [Fact]
    public void NtfsFindsDeletedRecordFollowsItsRunsAndExtractsItExactly()
    {
        byte[] data = Pattern(3000, 5);
        string img = Write(Ntfs(data));

        var result = FileSystemScanner.Scan(img);

        Assert.Equal(["NTFS"], result.FileSystems);
        var gone = Assert.Single(result.Files);
        Assert.Equal((@"\Docs\secret notes.txt", 3000L, true, UndeletedState.Good),
                     (gone.Path, gone.Size, gone.IsDeleted, gone.State));
        // Two runs: 2 clusters at LCN 40, then 1 cluster ten clusters back, at LCN 30.
        Assert.Equal([new UndeletedExtent(40 * 1024, 2048), new UndeletedExtent(30 * 1024, 952)], gone.Extents);
        Assert.Equal(data, Extracted(gone, img, "secret notes.txt"));
    }

    [Fact]
    public void FatDeletedFileComesBackUnderItsLongName()
    {
        string img = Write(Fat32(Pattern(700, 3), reused: false, "Quarterly Report 2024.txt"));

        var gone = Assert.Single(FileSystemScanner.Scan(img).Files, f => f.IsDeleted);

        Assert.Equal(@"\Quarterly Report 2024.txt", gone.Path);
    }

    [Fact]
    public void NtfsResidentFileAcrossAStrideEndExtractsExactly()
    {
        byte[] small = Pattern(400, 9);
        string img = Write(Ntfs(Pattern(3000, 5), small));

        var gone = Assert.Single(FileSystemScanner.Scan(img).Files, f => f.Path == @"\small.txt");

        Assert.Equal(small, Extracted(gone, img, "small.txt"));
    }

    private string Write(byte[] image)
    {
        string path = Path.Combine(work.FullName, "disk.img");
        File.WriteAllBytes(path, image);
        return path;
    }

    private byte[] Extracted(UndeletedFile file, string img, string name)
    {
        string written = Assert.Single(FileSystemScanner.Extract([file], img, Path.Combine(work.FullName, "out")));
        Assert.Equal(name, Path.GetFileName(written));
        return File.ReadAllBytes(written);
    }

    private static byte[] Pattern(int length, int seed)
        => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

    private static void W16(byte[] b, int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), (ushort)v);

    private static void W32(byte[] b, int at, long v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), (uint)v);

    private static void W64(byte[] b, int at, long v) => BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(at), v);

    /// <summary>512-byte sectors and clusters, 32 reserved sectors and one 516-sector FAT, so
    /// cluster n sits at sector 546 + n; 66,000 clusters make it FAT32. The root (cluster 2)
    /// holds LIVE.TXT at cluster 3 and the deleted ONE.BIN at clusters 4-5, which
    /// <paramref name="reused"/> hands to another file in the FAT. A <paramref name="longName"/>
    /// goes before ONE.BIN as deleted long-name pieces.</summary>
    private static byte[] Fat32(byte[] deleted, bool reused, string? longName = null)
    {
        var img = new byte[552 * 512];
        static int Cluster(int n) => (546 + n) * 512;
        img[0] = 0xEB;
        W16(img, 11, 512); img[13] = 1; W16(img, 14, 32); img[16] = 1; img[21] = 0xF8;
        W32(img, 32, 32 + 516 + 66000); W32(img, 36, 516); W32(img, 44, 2);
        "FAT32   "u8.CopyTo(img.AsSpan(82));
        img[510] = 0x55; img[511] = 0xAA;

        const int fat = 32 * 512;
        foreach (int n in (int[])[0, 1, 2, 3])
            W32(img, fat + 4 * n, 0x0FFFFFFF);
        if (reused)
            W32(img, fat + 4 * 5, 0x0FFFFFFF);

        void Entry(int at, string name83, int cluster, int size)
        {
            Encoding.Latin1.GetBytes(name83).CopyTo(img, at);
            img[at + 11] = 0x20;
            W16(img, at + 20, cluster >> 16); W16(img, at + 26, cluster); W32(img, at + 28, size);
        }

        Entry(Cluster(2), "LIVE    TXT", 3, 5);
        int at = Cluster(2) + 32;
        int[] slots = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
        // Last piece first, each with 0xE5 for its order byte and at 13 the checksum 0x41 of "ONE     BIN".
        for (int p = longName is null ? -1 : (longName.Length - 1) / 13; p >= 0; p--, at += 32)
        {
            img[at] = 0xE5; img[at + 11] = 0x0F; img[at + 13] = 0x41;
            for (int c = 0, k = 13 * p; c < 13; c++, k++)
                W16(img, at + slots[c], k < longName!.Length ? longName[k] : k == longName.Length ? 0 : 0xFFFF);
        }

        Entry(at, "\u00E5ONE    BIN", 4, deleted.Length);   // 0xE5: deleted
        "hello"u8.CopyTo(img.AsSpan(Cluster(3)));
        deleted.CopyTo(img, Cluster(4));
        return img;
    }

    /// <summary>512-byte sectors and clusters, FAT at sector 24, cluster heap at 32 with 64
    /// clusters: the allocation bitmap at cluster 2, the root at 3, live.txt at 4, and the
    /// deleted file at 5-6, its bitmap bits clear.</summary>
    private static byte[] ExFat(byte[] deleted)
    {
        var img = new byte[96 * 512];
        static int Cluster(int n) => (30 + n) * 512;
        img[0] = 0xEB;
        "EXFAT   "u8.CopyTo(img.AsSpan(3));
        W64(img, 72, 96); W32(img, 80, 24); W32(img, 84, 1); W32(img, 88, 32); W32(img, 92, 64); W32(img, 96, 3);
        img[108] = 9; img[109] = 0; img[110] = 1; img[510] = 0x55; img[511] = 0xAA;
        foreach (int n in (int[])[0, 1, 2, 3, 4])
            W32(img, 24 * 512 + 4 * n, 0xFFFFFFFF);
        img[Cluster(2)] = 0b111;

        int at = Cluster(3);
        img[at] = 0x81; W32(img, at + 20, 2); W64(img, at + 24, 8);
        at = Set(img, at + 32, "live.txt", 4, 8, live: true);
        Set(img, at, "deleted report.txt", 5, deleted.Length, live: false);
        "hi exfat"u8.CopyTo(img.AsSpan(Cluster(4)));
        deleted.CopyTo(img, Cluster(5));
        return img;
    }

    /// <summary>A File entry, its Stream Extension and 15-character File Name entries; a deleted
    /// set has the in-use bit 0x80 clear on all of them. Returns the offset after the set.</summary>
    private static int Set(byte[] img, int at, string name, int cluster, long size, bool live)
    {
        int names = (name.Length + 14) / 15, use = live ? 0x80 : 0;
        img[at] = (byte)(0x05 | use); img[at + 1] = (byte)(1 + names); W16(img, at + 4, 0x20);
        int s = at + 32;
        img[s] = (byte)(0x40 | use); img[s + 1] = (byte)(live ? 0x01 : 0x03); img[s + 3] = (byte)name.Length;
        W64(img, s + 8, size); W32(img, s + 20, cluster); W64(img, s + 24, size);
        for (int i = 0; i < name.Length; i++)
        {
            int e = s + 32 * (1 + i / 15);
            img[e] = (byte)(0x41 | use);
            W16(img, e + 2 + 2 * (i % 15), name[i]);
        }

        return s + 32 * (1 + names);
    }

    /// <summary>1 KiB clusters (two sectors) and 1 KiB MFT records, the MFT at cluster 16 with
    /// eight records: $MFT, the root (5), Docs (6) and the deleted file (7) under Docs, whose
    /// data runs are 2 clusters at LCN 40 and 1 at LCN 30; a <paramref name="resident"/> file
    /// goes in record 4, its data inside the record from offset 192.</summary>
    private static byte[] Ntfs(byte[] deleted, byte[]? resident = null)
    {
        var img = new byte[64 * 1024];
        img[0] = 0xEB;
        "NTFS    "u8.CopyTo(img.AsSpan(3));
        W16(img, 11, 512); img[13] = 2; W64(img, 40, 128); W64(img, 48, 16); img[64] = 0xF6;
        img[510] = 0x55; img[511] = 0xAA;
        Record(img, 0, flags: 1, seq: 1, 5, 5, [("$MFT", 3)], [0x11, 0x08, 0x10], 8 * 1024);
        Record(img, 5, flags: 3, seq: 5, 5, 5, [(".", 3)], null, 0);
        Record(img, 6, flags: 3, seq: 1, 5, 5, [("Docs", 3)], null, 0);
        // Not in use: flags 0. The DOS short name comes first and must give way to the long one.
        Record(img, 7, flags: 0, seq: 2, 6, 1, [("SECRET~1.TXT", 2), ("secret notes.txt", 1)],
               [0x11, 0x02, 0x28, 0x11, 0x01, 0xF6], deleted.Length);
        if (resident is not null)
            Record(img, 4, flags: 0, seq: 1, 5, 5, [("small.txt", 1)], null, 0, resident);
        deleted.AsSpan(0, 2048).CopyTo(img.AsSpan(40 * 1024));
        deleted.AsSpan(2048).CopyTo(img.AsSpan(30 * 1024));
        return img;
    }

    private static void Record(byte[] img, int index, int flags, int seq, long parent, int parentSeq,
        (string Name, int Space)[] names, byte[]? runs, long size, byte[]? data = null)
    {
        var r = new byte[1024];
        "FILE"u8.CopyTo(r);
        W16(r, 4, 0x30); W16(r, 6, 3); W16(r, 0x10, seq); W16(r, 0x14, 0x38); W16(r, 0x16, flags);
        int a = 0x38;
        foreach (var (name, space) in names)
        {
            int length = (0x18 + 0x42 + 2 * name.Length + 7) & ~7, c = a + 0x18;
            W32(r, a, 0x30); W32(r, a + 4, length); W32(r, a + 0x10, 0x42 + 2 * name.Length); W16(r, a + 0x14, 0x18);
            W64(r, c, parent | (long)parentSeq << 48); r[c + 0x40] = (byte)name.Length; r[c + 0x41] = (byte)space;
            Encoding.Unicode.GetBytes(name).CopyTo(r, c + 0x42);
            a += length;
        }

        if (runs is not null)
        {
            int length = (0x40 + runs.Length + 1 + 7) & ~7;
            W32(r, a, 0x80); W32(r, a + 4, length); r[a + 8] = 1; W16(r, a + 0x20, 0x40); W64(r, a + 0x30, size);
            runs.CopyTo(r, a + 0x40);
            a += length;
        }

        if (data is not null)
        {
            int length = (0x18 + data.Length + 7) & ~7;
            W32(r, a, 0x80); W32(r, a + 4, length); W32(r, a + 0x10, data.Length); W16(r, a + 0x14, 0x18);
            data.CopyTo(r, a + 0x18);
            a += length;
        }

        W32(r, a, 0xFFFFFFFF);
        // Update sequence: number 1 at 0x30, each 512-byte stride's last two bytes moved after it.
        W16(r, 0x30, 1);
        for (int k = 1; k <= 2; k++)
        {
            (r[0x30 + 2 * k], r[0x31 + 2 * k]) = (r[k * 512 - 2], r[k * 512 - 1]);
            W16(r, k * 512 - 2, 1);
        }

        r.CopyTo(img, 16 * 1024 + index * 1024);
    }
}
