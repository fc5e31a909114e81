/*
 * Finds files by name in a raw drive image by reading the file systems on it: FAT12, FAT16, FAT32,
 * exFAT and NTFS. The partition table - an MBR, or the GPT behind a protective MBR - gives each
 * volume's start; an image whose sector zero is itself a boot sector is one volume at offset zero.
 * FAT and exFAT folders are walked from the root down, live and deleted ones alike. A deleted FAT
 * or exFAT file is assumed to lie in consecutive clusters from its first one, and stays Good only
 * while the FAT (exFAT: the allocation bitmap) still shows every one of them free. NTFS keeps a
 * deleted file's run list in its MFT record, so those files are read as recorded and checked
 * against $Bitmap; only the deleted ones are listed. The image is only ever read; Extract copies
 * each file's extents out to a folder.
 */
using System.Buffers.Binary;
using System.Text;

using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Recovery;

/// <summary>How far a found file can be trusted. Good: not deleted, or deleted with every cluster
/// it needs still free. Overwritten: some of them have been given to something else since.
/// Unreadable: its entry points outside the volume, or its runs can't be followed.</summary>
public enum UndeletedState { Good, Overwritten, Unreadable }

/// <summary>One stretch of a file's bytes: where it starts in the image and how long it is.</summary>
public readonly record struct UndeletedExtent(long Offset, long Length);

/// <summary>A file named by a file system's own records. Path starts at the volume root with a
/// backslash, as in \DOCS\REPORT.TXT.</summary>
public sealed record UndeletedFile(
    string Path, long Size, bool IsDeleted, UndeletedState State, IReadOnlyList<UndeletedExtent> Extents);

/// <summary>Recovers files by name from FAT, exFAT and NTFS metadata in a drive image.</summary>
public static class FileSystemScanner
{
    /// <summary>Every file found, and each kind of file system met, named once.</summary>
    public sealed record ScanResult(List<UndeletedFile> Files, List<string> FileSystems);

    // Limits that stop damaged metadata from running away: folder nesting, the bytes read for one
    // folder, and the MFT records read on one NTFS volume.
    private const int MaxDepth = 32;
    private const long MaxDirBytes = 64L << 20;
    private const long MaxMftRecords = 4_000_000;

    /// <summary>Lists the files, live and deleted, on every volume found in <paramref name="image"/>.</summary>
    public static ScanResult Scan(string image, ScanProgress? p = null, CancellationToken ct = default)
    {
        var result = new ScanResult([], []);
        using var img = new Image(image);
        p?.SetPhase("Reading file names", "");
        var walker = new Walker(img, result, p, ct);
        foreach (long start in Volumes(img))
        {
            ct.ThrowIfCancellationRequested();
            // A damaged volume ends only its own walk: the files it gave so far stay listed and
            // the next volume is still read.
            try { walker.Walk(start); }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException
                                           or OverflowException or IOException)
            { /* Nothing more can be read from this volume. */ }
        }

        return result;
    }

    /// <summary>Copies each file's extents, cut to its size, into <paramref name="outDir"/> under
    /// the last part of its path. Returns the paths written.</summary>
    public static List<string> Extract(
        IEnumerable<UndeletedFile> files, string image, string outDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(outDir);
        using var src = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        var outs = new List<string>();
        var buf = new byte[1 << 22];
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // CreateNew throws if the file already exists, so the name has to be fresh.
            string target = Paths.Unique(Path.Combine(outDir, SafeName(file.Path)));
            using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            long left = file.Size;
            foreach (var x in file.Extents.TakeWhile(_ => left > 0))
            {
                ct.ThrowIfCancellationRequested();
                src.Seek(x.Offset, SeekOrigin.Begin);
                // Copies in pieces of at most 4 MiB and stops early where the image ends.
                for (long run = Math.Min(x.Length, left);
                     run > 0 && src.Read(buf, 0, (int)Math.Min(buf.Length, run)) is var n && n > 0;
                     run -= n, left -= n)
                    dst.Write(buf, 0, n);
            }

            outs.Add(target);
        }

        return outs;
    }

    /// <summary>The last part of a backslash path, made safe to use as a file name here.</summary>
    private static string SafeName(string path)
    {
        var name = new StringBuilder(path[(path.LastIndexOf('\\') + 1)..]);
        foreach (char bad in Path.GetInvalidFileNameChars().Append('/'))
            name.Replace(bad, '_');
        // Windows drops trailing dots and spaces, so "REPORT." would lose its name altogether.
        string safe = name.ToString().TrimEnd('.', ' ');
        return safe.Length == 0 ? "recovered" : safe;
    }

    /// <summary>The byte offset of each volume in the image.</summary>
    private static List<long> Volumes(Image img)
    {
        byte[] s0 = img.Read(0, 512);
        if (Walker.IsBootSector(s0)) return [0];
        var starts = new List<long>();
        if (s0[510] != 0x55 || s0[511] != 0xAA) return starts;
        // Four 16-byte entries from 446: the type at +4, the first sector at +8. Type 0xEE is a
        // protective entry standing in for a GPT.
        for (int e = 446; e < 510; e += 16)
        {
            if (s0[e + 4] == 0xEE)
                starts.AddRange(Gpt(img));
            else if (s0[e + 4] != 0 && U32(s0, e + 8) != 0)
                starts.Add(U32(s0, e + 8) * 512);
        }

        return starts;
    }

    /// <summary>Partition starts from a GPT, tried with 512- and then 4096-byte sectors.</summary>
    private static List<long> Gpt(Image img)
    {
        foreach (int ss in (int[])[512, 4096])
        {
            byte[] h = img.Read(ss, 92);
            if (Encoding.ASCII.GetString(h, 0, 8) != "EFI PART") continue;
            // The header gives where the entry array sits (72), how many entries it has (80) and
            // how long each is (84). An entry whose type GUID is all zeros is unused; the others
            // hold their first LBA at 32.
            long count = Math.Min(U32(h, 80), 256), size = U32(h, 84);
            if (size is < 128 or > 4096) return [];
            byte[] t = img.Read(U64(h, 72) * ss, count * size);
            return Enumerable.Range(0, (int)count).Select(i => i * (int)size)
                             .Where(at => t.AsSpan(at, 16).ContainsAnyExcept((byte)0))
                             .Select(at => U64(t, at + 32) * ss).ToList();
        }

        return [];
    }

    private static int U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

    private static long U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    /// <summary>Values past long.MaxValue come back negative, which every caller refuses.</summary>
    private static long U64(byte[] b, int at) => (long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at));

    /// <summary><paramref name="n"/> cluster numbers counting up from <paramref name="first"/>.</summary>
    private static IEnumerable<long> Consecutive(long first, long n)
    {
        for (long k = 0; k < n; k++)
            yield return first + k;
    }

    /// <summary>Walks every volume of one image and adds what it finds to one result.</summary>
    private sealed class Walker(Image img, ScanResult result, ScanProgress? p, CancellationToken ct)
    {
        /// <summary>The OEM name at 3 marks exFAT and NTFS; FAT needs a jump instruction and a
        /// believable BPB, since its OEM name can be anything.</summary>
        public static bool IsBootSector(byte[] b)
            => Encoding.ASCII.GetString(b, 3, 8) is "EXFAT   " or "NTFS    " || LooksFat(b);

        private static bool LooksFat(byte[] b)
            => b[0] is 0xEB or 0xE9 && U16(b, 11) is 512 or 1024 or 2048 or 4096
               && b[13] != 0 && (b[13] & (b[13] - 1)) == 0 && U16(b, 14) != 0 && b[16] != 0;

        public void Walk(long start)
        {
            byte[] b = img.Read(start, 512);
            string oem = Encoding.ASCII.GetString(b, 3, 8);
            if (oem == "EXFAT   ") ExFat(start, b);
            else if (oem == "NTFS    ") Ntfs(start, b);
            else if (LooksFat(b)) Fat(start, b);
        }

        private void Named(string fileSystem)
        {
            if (!result.FileSystems.Contains(fileSystem)) result.FileSystems.Add(fileSystem);
            p?.SetDetail(fileSystem);
        }

        private void Found(UndeletedFile file)
        {
            result.Files.Add(file);
            if (file.IsDeleted) p?.Add(1, 0, file.Path);
        }

        private void Fat(long vol, byte[] b)
        {
            int bps = U16(b, 11), spc = b[13], fats = b[16];
            long reserved = U16(b, 14), rootBytes = U16(b, 17) * 32L;
            // The 16-bit counts are zero when the 32-bit ones are used, as on every FAT32 volume.
            long total = U16(b, 19) != 0 ? U16(b, 19) : U32(b, 32);
            long fatSectors = U16(b, 22) != 0 ? U16(b, 22) : U32(b, 36);
            long rootAt = reserved + fats * fatSectors, dataAt = rootAt + (rootBytes + bps - 1) / bps;
            if (fatSectors == 0 || total <= dataAt) return;
            // The FAT type follows from the cluster count alone: under 4,085 is FAT12, under
            // 65,525 FAT16, anything more FAT32, whatever the label at 54 or 82 says.
            long clusters = (total - dataAt) / spc;
            int bits = clusters < 4085 ? 12 : clusters < 65525 ? 16 : 32;
            Named("FAT" + bits);
            var v = new Volume(img, new Table(img, vol + reserved * bps, fatSectors * bps), bits,
                               vol + dataAt * bps, (long)bps * spc, clusters);
            // FAT12 and FAT16 keep the root in a fixed region before the data; FAT32 keeps it in
            // a cluster chain from the cluster named at 44.
            byte[] root = bits == 32 ? v.Read(v.Chain(U32(b, 44), MaxDirBytes / v.ClusterBytes))
                                     : img.Read(vol + rootAt * bps, rootBytes);
            FatDir(v, root, "", false, 0, []);
        }

        /// <summary>Lists one FAT folder and walks into its subfolders. Everything under a deleted
        /// folder counts as deleted, whatever its own entry says.</summary>
        private void FatDir(Volume v, byte[] dir, string path, bool gone, int depth, HashSet<long> seen)
        {
            ct.ThrowIfCancellationRequested();
            var lfn = new StringBuilder();
            int lfnSum = -1;
            // An entry starting with zero ends the folder: nothing was ever written past it.
            for (int i = 0; i + 32 <= dir.Length && dir[i] != 0; i += 32)
            {
                byte first = dir[i], attr = dir[i + 11];
                if (attr == 0x0F)
                {
                    // Long-name pieces are stored last piece first, that one flagged 0x40, each with
                    // the 8.3 name's checksum at 13. A deleted piece has lost its order byte to
                    // 0xE5, so among deleted pieces a new name starts where the checksum changes.
                    if (first == 0xE5 ? dir[i + 13] != lfnSum : (first & 0x40) != 0)
                        (lfnSum, lfn.Length) = (dir[i + 13], 0);
                    lfn.Insert(0, LfnPiece(dir, i));
                    continue;
                }

                // The long name belongs to this entry only when its checksum matches the 8.3 name.
                // A deleted entry has lost the first byte the checksum was taken over, and some
                // byte there always matches, so it takes the pieces just before it.
                string? longName = lfn.Length > 0 && (first == 0xE5 || lfnSum == ShortSum(dir, i)) ? lfn.ToString() : null;
                lfn.Clear();
                if ((attr & 0x08) != 0 || first == '.') continue;       // Volume label, "." and "..".
                bool deleted = gone || first == 0xE5;
                string name = path + "\\" + (longName ?? ShortName(dir, i));
                // FAT12 and FAT16 use the high word at 20 for other things.
                long start = U16(dir, i + 26) + (v.Bits == 32 ? (long)U16(dir, i + 20) << 16 : 0);
                if ((attr & 0x10) == 0)
                {
                    long size = U32(dir, i + 28);
                    Found(deleted ? v.DeletedFile(name, start, size)
                                  : v.LiveFile(name, v.Chain(start, v.Count(size)), size));
                    continue;
                }

                // A folder is walked once. A deleted one only while its first cluster is free and
                // still opens with the "." entry, so a reused cluster isn't read as a folder.
                if (depth >= MaxDepth || !v.InRange(start, 1) || !seen.Add(start) || deleted && v.InUse(start))
                    continue;
                byte[] sub = deleted ? FreeRun(v, start) : v.Read(v.Chain(start, MaxDirBytes / v.ClusterBytes));
                if (!deleted || sub.Length >= 32 && sub[0] == '.' && (sub[11] & 0x10) != 0)
                    FatDir(v, sub, name, deleted, depth + 1, seen);
            }
        }

        /// <summary>A deleted FAT folder's bytes: its clusters one after another while they stay
        /// free, up to the one holding the end mark. FAT caps a folder at 2 MiB.</summary>
        private byte[] FreeRun(Volume v, long start)
        {
            var bytes = new MemoryStream();
            for (long c = start; v.InRange(c, 1) && (c == start || !v.InUse(c)) && bytes.Length < 2 << 20; c++)
            {
                byte[] part = img.Read(v.Offset(c), v.ClusterBytes);
                bytes.Write(part);
                if (Enumerable.Range(0, part.Length / 32).Any(k => part[k * 32] == 0)) break;
            }

            return bytes.ToArray();
        }

        private static readonly int[] LfnSlots = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];

        /// <summary>The up to 13 UTF-16 characters of one long-name entry, ending at a zero or
        /// the 0xFFFF padding.</summary>
        private static string LfnPiece(byte[] d, int i)
            => new(LfnSlots.Select(o => (char)U16(d, i + o)).TakeWhile(ch => ch is not ('\0' or '\uFFFF')).ToArray());

        /// <summary>The checksum of the 11-byte 8.3 name that its long-name entries carry at 13.</summary>
        private static int ShortSum(byte[] d, int i)
        {
            int sum = 0;
            for (int k = 0; k < 11; k++)
                sum = (((sum & 1) << 7) + (sum >> 1) + d[i + k]) & 0xFF;
            return sum;
        }

        /// <summary>"REPORT  TXT" as REPORT.TXT. Deletion overwrites the first letter with 0xE5, so
        /// it comes back as '_'; a stored 0x05 stands for a real 0xE5.</summary>
        private static string ShortName(byte[] d, int i)
        {
            string stem = Encoding.Latin1.GetString(d, i, 8).TrimEnd();
            string ext = Encoding.Latin1.GetString(d, i + 8, 3).TrimEnd();
            stem = d[i] switch { 0xE5 => "_" + stem[1..], 0x05 => "\u00E5" + stem[1..], _ => stem };
            return ext.Length > 0 ? stem + "." + ext : stem;
        }

        private void ExFat(long vol, byte[] b)
        {
            int sectorShift = b[108], clusterShift = b[109];
            if (sectorShift is < 9 or > 12 || clusterShift > 25 - sectorShift) return;
            // FatOffset (80), FatLength (84) and ClusterHeapOffset (88) count sectors from the
            // volume start; ClusterCount is at 92 and the root's first cluster at 96.
            long bps = 1L << sectorShift;
            Named("exFAT");
            var v = new Volume(img, new Table(img, vol + U32(b, 80) * bps, U32(b, 84) * bps), 0,
                               vol + U32(b, 88) * bps, bps << clusterShift, U32(b, 92));
            byte[] root = v.Read(v.Chain(U32(b, 96), MaxDirBytes / v.ClusterBytes));
            // The root lists the allocation bitmap (0x81; bit 0 of its flags picks the first or
            // second FAT's): one bit per cluster from cluster 2, its first cluster at 20 and its
            // length at 24.
            for (int i = 0; i + 32 <= root.Length && root[i] != 0; i += 32)
            {
                if (root[i] != 0x81 || (root[i + 1] & 1) != 0) continue;
                v.Bitmap = new Table(img, v.Offset(U32(root, i + 20)), U64(root, i + 24));
                break;
            }

            ExFatDir(v, root, "", false, 0, []);
        }

        /// <summary>Lists one exFAT folder's entry sets and walks into its subfolders.</summary>
        private void ExFatDir(Volume v, byte[] dir, string path, bool gone, int depth, HashSet<long> seen)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i + 32 <= dir.Length && dir[i] != 0; i += 32)
            {
                // A set opens with a File entry, 0x85 (0x05 once deleted), counting the secondaries
                // that follow: one Stream Extension (0xC0) and File Name entries (0xC1), all
                // sharing its in-use bit 0x80. A secondary whose bit differs was reused since.
                if ((dir[i] & 0x7F) != 0x05) continue;
                int use = dir[i] & 0x80, count = dir[i + 1], s = i + 32;
                if (count < 2 || s + count * 32 > dir.Length || dir[s] != (0x40 | use)) continue;

                // Each File Name entry holds 15 UTF-16 characters from 2; NameLength (stream
                // entry, 3) cuts the last.
                var name = new StringBuilder(path).Append('\\');
                for (int e = s + 32, k = 0; e < s + count * 32 && dir[e] == (0x41 | use) && k < dir[s + 3]; e += 32)
                {
                    for (int c = 0; c < 15 && k < dir[s + 3]; c++, k++)
                        name.Append((char)U16(dir, e + 2 + 2 * c));
                }

                // Stream flags bit 1 (NoFatChain) says the clusters are consecutive and the FAT
                // wasn't kept for them; deleted files are assumed consecutive anyway.
                bool deleted = gone || use == 0, consecutive = deleted || (dir[s + 1] & 0x02) != 0;
                bool isDir = (U16(dir, i + 4) & 0x10) != 0;
                long first = U32(dir, s + 20), size = U64(dir, s + 24);
                i = s + (count - 1) * 32;
                if (!isDir)
                {
                    Found(deleted ? v.DeletedFile(name.ToString(), first, size)
                                  : v.LiveFile(name.ToString(), v.Clusters(first, v.Count(size), consecutive), size));
                    continue;
                }

                // Folders carry a real DataLength here. A deleted one is skipped once its first
                // cluster is taken again.
                long n = Math.Min(v.Count(size), MaxDirBytes / v.ClusterBytes);
                if (depth < MaxDepth && n > 0 && v.InRange(first, n) && seen.Add(first) && !(deleted && v.InUse(first)))
                    ExFatDir(v, v.Read(v.Clusters(first, n, consecutive)), name.ToString(), deleted, depth + 1, seen);
            }
        }

        private void Ntfs(long vol, byte[] b)
        {
            // Sectors per cluster above 0x80 is a negative power of two: 0xF4 means 2^12.
            int bps = U16(b, 11);
            long spc = b[13] <= 0x80 ? b[13] : 1L << Math.Min(256 - b[13], 40), cb = bps * spc;
            // Clusters per MFT record (64) is signed; negative n means 2^-n bytes, so 0xF6 is 1 KiB.
            int per = (sbyte)b[64];
            long recSize = per > 0 ? per * cb : 1L << Math.Min(-per, 40);
            if (bps is < 256 or > 4096 || cb is 0 or > 2 << 20 || recSize is < 256 or > 1 << 16) return;
            Named("NTFS");
            long clusters = U64(b, 40) / spc, mftAt = vol + U64(b, 48) * cb;
            // Record 0 is the $MFT itself; its unnamed $DATA runs say where every other record is.
            if (Record(img.Read(mftAt, recSize), mftAt, vol, cb, clusters)?.Runs is not { } mft) return;
            MftRecord? Read(long i)
                => Locate(mft, i * recSize) is var at and >= 0 ? Record(img.Read(at, recSize), at, vol, cb, clusters) : null;

            // Record 6, $Bitmap, has one bit per cluster. It is used only when in one piece, as
            // formatting leaves it.
            Table? bitmap = Read(6)?.Runs is [var whole] ? new Table(img, whole.Offset, whole.Length) : null;
            long count = Math.Min(mft.Sum(x => x.Length) / recSize, MaxMftRecords);
            var dirs = new Dictionary<long, MftRecord>();
            var gone = new List<MftRecord>();
            for (long i = 0; i < count; i++)
            {
                if ((i & 4095) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    p?.SetDetail($"NTFS: record {i:N0} of {count:N0}", (double)i / count);
                }

                // Extension records (a base record named at 0x20) hold overflow attributes only.
                if (Read(i) is not { Name: not null, IsExtension: false } r) continue;
                if (r.IsDir) dirs[i] = r;
                else if (!r.InUse) gone.Add(r);
            }

            foreach (var r in gone)
            {
                // Resident data lies inside the MFT, whose clusters are always in use.
                bool reused = bitmap is not null && !r.Resident && r.Runs is { } runs && runs.Any(x =>
                    Consecutive((x.Offset - vol) / cb, (x.Length + cb - 1) / cb).Any(bitmap.Bit));
                var state = r.Runs is null ? UndeletedState.Unreadable
                          : reused ? UndeletedState.Overwritten : UndeletedState.Good;
                Found(new UndeletedFile(NtfsPath(r, dirs), r.Size, true, state, r.Runs ?? []));
            }
        }

        /// <summary>The image offset of byte <paramref name="pos"/> of a run list, or -1 past its end.</summary>
        private static long Locate(List<UndeletedExtent> runs, long pos)
        {
            foreach (var x in runs)
            {
                if (pos < x.Length) return x.Offset + pos;
                pos -= x.Length;
            }

            return -1;
        }

        /// <summary>The path from the root (record 5) through the folders' own records. A folder
        /// record that is missing, or was reused since (its sequence number moved on by more than
        /// its own deletion), ends the climb, leaving the path rooted where it is known.</summary>
        private static string NtfsPath(MftRecord file, Dictionary<long, MftRecord> dirs)
        {
            var parts = new List<string> { file.Name! };
            (long parent, int seq) = (file.Parent, file.ParentSeq);
            while (parent != 5 && parts.Count <= MaxDepth && dirs.TryGetValue(parent, out var d)
                   && (d.Seq == seq || !d.InUse && d.Seq == seq + 1))
            {
                parts.Add(d.Name!);
                (parent, seq) = (d.Parent, d.ParentSeq);
            }

            parts.Reverse();
            return "\\" + string.Join('\\', parts);
        }

        /// <summary>What one MFT record says. Runs is null when the record has no unnamed $DATA or
        /// its run list can't be followed.</summary>
        private sealed record MftRecord(bool InUse, bool IsDir, bool IsExtension, int Seq, string? Name,
            long Parent, int ParentSeq, long Size, bool Resident, List<UndeletedExtent>? Runs);

        /// <summary>Reads the MFT record found at image offset <paramref name="at"/>, or null when
        /// it isn't one or was torn mid-write.</summary>
        private static MftRecord? Record(byte[] r, long at, long vol, long cb, long clusters)
        {
            if (r.Length < 48 || Encoding.ASCII.GetString(r, 0, 4) != "FILE") return null;
            // The last two bytes of every stride were swapped for the update sequence number on
            // write, and the array at usa (the number, then the originals) keeps what was there.
            // A stride not ending in the number was torn.
            int usa = U16(r, 4), n = U16(r, 6);
            if (n < 2 || usa + 2 * n > r.Length || r.Length % (n - 1) != 0) return null;
            int stride = r.Length / (n - 1);
            for (int k = 1; k < n; k++)
            {
                int end = k * stride - 2;
                if (r[end] != r[usa] || r[end + 1] != r[usa + 1]) return null;
                (r[end], r[end + 1]) = (r[usa + 2 * k], r[usa + 2 * k + 1]);
            }

            string? name = null;
            int space = -1, parentSeq = 0;
            long parent = 0, size = 0;
            bool resident = false;
            List<UndeletedExtent>? runs = null;
            // Attributes follow one another from the offset at 0x14 to the 0xFFFFFFFF end mark.
            for (int a = U16(r, 0x14); a + 24 <= r.Length && U32(r, a) != 0xFFFFFFFF;)
            {
                long type = U32(r, a), length = U32(r, a + 4);
                if (length < 24 || a + length > r.Length) break;
                bool inRecord = r[a + 8] == 0;
                int content = a + U16(r, a + 0x14);
                // $FILE_NAME: parent reference (record in the low 48 bits, sequence above), name
                // length at 0x40, namespace at 0x41, name at 0x42. A DOS-only (2) short name gives
                // way to any other.
                if (type == 0x30 && inRecord && content + 0x42 <= r.Length
                    && content + 0x42 + 2 * r[content + 0x40] <= r.Length && (name is null || space == 2))
                {
                    name = Encoding.Unicode.GetString(r, content + 0x42, 2 * r[content + 0x40]);
                    space = r[content + 0x41];
                    (parent, parentSeq) = (U64(r, content) & 0xFFFFFFFFFFFF, U16(r, content + 6));
                }
                // Unnamed $DATA. Resident content sits in the record itself, except that the last
                // two bytes of a stride are read from the update sequence array, where the image
                // keeps them. Non-resident: run list offset at 0x20, real size at 0x30; only the
                // piece from VCN 0 is in the base record.
                else if (type == 0x80 && r[a + 9] == 0 && inRecord)
                {
                    (size, resident) = (U32(r, a + 0x10), true);
                    runs = size == 0 || content + size <= r.Length ? [] : null;
                    for (int j = content; runs is not null && j < content + size; j++)
                    {
                        // Byte s of stride k's last two is kept at usa + 2k + s.
                        int s = j % stride - (stride - 2);
                        long from = at + (s >= 0 ? usa + 2 * (j / stride + 1) + s : j);
                        if (runs is [.., var last] && last.Offset + last.Length == from)
                            runs[^1] = last with { Length = last.Length + 1 };
                        else
                            runs.Add(new(from, 1));
                    }
                }
                else if (type == 0x80 && r[a + 9] == 0 && length >= 0x40 && U64(r, a + 0x10) == 0)
                {
                    size = U64(r, a + 0x30);
                    runs = DataRuns(r, a + U16(r, a + 0x20), a + (int)length, vol, cb, clusters, size);
                }

                a += (int)length;
            }

            int flags = U16(r, 0x16);
            return new MftRecord((flags & 1) != 0, (flags & 2) != 0, U64(r, 0x20) != 0, U16(r, 0x10),
                name, parent, parentSeq, size, resident, runs);
        }

        /// <summary>An NTFS run list as image extents cut to <paramref name="size"/>; null when a
        /// run is sparse, lies outside the volume, or the list ends short of the size.</summary>
        private static List<UndeletedExtent>? DataRuns(byte[] r, int at, int end, long vol, long cb, long clusters, long size)
        {
            var runs = new List<UndeletedExtent>();
            long lcn = 0, left = size;
            // Each run opens with a byte whose low nibble counts the length's bytes and high
            // nibble the offset's. The offset is signed and relative to the previous run, so
            // 21 04 00 10 is 4 clusters 0x1000 clusters on, and 11 01 F6 one cluster 10 back.
            while (left > 0 && at < end && r[at] != 0)
            {
                int lb = r[at] & 0x0F, ob = r[at] >> 4;
                // No offset bytes means a sparse run, which has nothing on disk to copy.
                if (lb is 0 or > 8 || ob is 0 or > 8 || at + 1 + lb + ob > end) return null;
                long count = Le(r, at + 1, lb, false);
                lcn += Le(r, at + 1 + lb, ob, true);
                if (count <= 0 || count > clusters || lcn < 0 || lcn > clusters - count) return null;
                long bytes = Math.Min(count * cb, left);
                runs.Add(new(vol + lcn * cb, bytes));
                left -= bytes;
                at += 1 + lb + ob;
            }

            return left > 0 ? null : runs;
        }

        /// <summary>An <paramref name="n"/>-byte little-endian number; signed takes the top bit of
        /// the last byte as the sign, so the single byte F6 is -10.</summary>
        private static long Le(byte[] b, int at, int n, bool signed)
        {
            long v = 0;
            for (int k = n - 1; k >= 0; k--)
                v = v << 8 | b[at + k];
            return signed && n < 8 && (b[at + n - 1] & 0x80) != 0 ? v - (1L << 8 * n) : v;
        }
    }

    /// <summary>The cluster layout and allocation table of one FAT or exFAT volume. Bits is 12, 16
    /// or 32 for FAT and 0 for exFAT, whose FAT entries use all 32 bits.</summary>
    private sealed class Volume(Image img, Table fat, int bits, long heap, long clusterBytes, long clusters)
    {
        public int Bits => bits;

        public long ClusterBytes => clusterBytes;

        /// <summary>exFAT's allocation bitmap; without one, a cluster is in use when its FAT entry
        /// isn't zero.</summary>
        public Table? Bitmap { get; set; }

        /// <summary>Data clusters are numbered from 2.</summary>
        public long Offset(long c) => heap + (c - 2) * clusterBytes;

        public bool InRange(long c, long n) => c >= 2 && n >= 0 && n <= clusters && c <= clusters + 2 - n;

        public long Count(long size) => size <= 0 ? 0 : (size - 1) / clusterBytes + 1;

        public bool InUse(long c) => Bitmap?.Bit(c - 2) ?? Entry(c) != 0;

        /// <summary>A FAT12 entry is 12 bits at 1.5 bytes per cluster: the low 12 of the word for
        /// even clusters, the high 12 for odd. FAT32 ignores the top 4 bits.</summary>
        private long Entry(long c) => bits switch
        {
            12 => (fat.U16(c + c / 2) >> (int)(c & 1) * 4) & 0xFFF,
            16 => fat.U16(c * 2),
            32 => fat.U32(c * 4) & 0x0FFFFFFF,
            _ => fat.U32(c * 4),
        };

        /// <summary>Up to <paramref name="max"/> clusters of the chain from <paramref name="c"/>.
        /// The end marks and bad and free entries all fall outside the cluster range, which ends
        /// it; the cap ends a loop.</summary>
        public List<long> Chain(long c, long max)
        {
            var chain = new List<long>();
            for (; InRange(c, 1) && chain.Count < Math.Min(max, clusters); c = Entry(c))
                chain.Add(c);
            return chain;
        }

        /// <summary>Consecutive clusters (cut to the volume) or the FAT chain.</summary>
        public IEnumerable<long> Clusters(long first, long n, bool consecutive)
            => consecutive ? Consecutive(first, n).TakeWhile(c => InRange(c, 1)) : Chain(first, n);

        public byte[] Read(IEnumerable<long> cs)
        {
            var bytes = new MemoryStream();
            foreach (long c in cs)
                bytes.Write(img.Read(Offset(c), clusterBytes));
            return bytes.ToArray();
        }

        public UndeletedFile LiveFile(string path, IEnumerable<long> cs, long size)
            => new(path, Math.Max(size, 0), false, UndeletedState.Good, Extents(cs, size));

        /// <summary>Only the first cluster and the size survive deletion, so the file is taken to
        /// fill the clusters after it, and is Good only while every one of them is still free.</summary>
        public UndeletedFile DeletedFile(string path, long start, long size)
        {
            long n = Count(size);
            var state = size == 0 ? UndeletedState.Good
                      : size < 0 || !InRange(start, n) ? UndeletedState.Unreadable
                      : Consecutive(start, n).Any(InUse) ? UndeletedState.Overwritten : UndeletedState.Good;
            return new(path, Math.Max(size, 0), true, state,
                       state == UndeletedState.Unreadable ? [] : Extents(Consecutive(start, n), size));
        }

        /// <summary>Clusters as image extents, neighbours merged, the last cut to the size.</summary>
        private List<UndeletedExtent> Extents(IEnumerable<long> cs, long size)
        {
            var runs = new List<UndeletedExtent>();
            foreach (long c in cs.TakeWhile(_ => size > 0))
            {
                long length = Math.Min(clusterBytes, size), at = Offset(c);
                size -= length;
                if (runs.Count > 0 && runs[^1].Offset + runs[^1].Length == at)
                    runs[^1] = runs[^1] with { Length = runs[^1].Length + length };
                else
                    runs.Add(new(at, length));
            }

            return runs;
        }
    }

    /// <summary>A table on disk - a FAT or an allocation bitmap - read in 64 KiB pages as needed.
    /// Reads past its end see set bits, which count as in use.</summary>
    private sealed class Table(Image img, long offset, long length)
    {
        private readonly Dictionary<long, byte[]> pages = [];

        private int Byte(long i)
        {
            if (i < 0 || i >= length) return 0xFF;
            if (!pages.TryGetValue(i >> 16, out var page))
            {
                // Keeps at most 64 MiB; a page dropped is simply read again.
                if (pages.Count >= 1024) pages.Clear();
                pages[i >> 16] = page = img.Read(offset + (i >> 16 << 16), 1 << 16);
            }

            return page[i & 0xFFFF];
        }

        public long U16(long i) => Byte(i) | Byte(i + 1) << 8;

        public long U32(long i) => U16(i) | U16(i + 2) << 16;

        public bool Bit(long i) => (Byte(i >> 3) >> (int)(i & 7) & 1) != 0;
    }

    /// <summary>Read-only access to the image, shared with whoever else has it open.</summary>
    private sealed class Image : IDisposable
    {
        private readonly FileStream stream;

        public Image(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
            Size = stream.Length;
        }

        public long Size { get; }

        /// <summary>Exactly <paramref name="count"/> bytes; whatever lies outside the image reads
        /// as zeros.</summary>
        public byte[] Read(long offset, long count)
        {
            var buf = new byte[count];
            if (offset >= 0 && offset < Size)
            {
                stream.Seek(offset, SeekOrigin.Begin);
                stream.ReadAtLeast(buf, (int)Math.Min(count, Size - offset), false);
            }

            return buf;
        }

        public void Dispose() => stream.Dispose();
    }
}
