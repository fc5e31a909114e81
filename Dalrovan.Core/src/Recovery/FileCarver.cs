/*
 * Scans a disk image in 8 MiB chunks and tests every sector-aligned offset for a known signature.
 * For each hit, a per-type measurer walks the file's own structure through a shared Reader to find
 * its length. Once a file is accepted, the scan skips every sector inside it, so signatures nested
 * in that file are not reported on their own. Data and Extract later read accepted files back out
 * of the same image by offset and length. Data loads one file into memory under a size ceiling;
 * Extract streams many files to disk in 4 MiB pieces.
 */
using System.Buffers.Binary;
using System.Text;

using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Recovery;

/// <summary>Carves files by signature rather than by filesystem metadata.</summary>
public static partial class FileCarver
{
    /// <summary>Scans <paramref name="image"/> for known file signatures at each sector boundary,
    /// skipping the bytes of files already found.</summary>
    public static List<CarvedFile> Scan(
        string image, IReadOnlySet<CarvedType>? types, ScanProgress progress, CancellationToken ct,
        int sectorSize = 512)
    {
        // A null set means every type is wanted.
        types ??= Enum.GetValues<CarvedType>().ToHashSet();
        using var reader = new Reader(new FileStream(
            image, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16));
        progress.SetPhase("Looking for files", "");
        var found = new List<CarvedFile>();
        // End offset of the last accepted file; any offset below it lies inside that file and is
        // not tested.
        long noFileBefore = 0;
        // With the default 512-byte sectors, a full chunk is a whole number of sectors, so the
        // offsets tested in later chunks still fall on sector boundaries.
        const int chunk = 1 << 23;
        for (long pos = 0; pos < reader.Size;)
        {
            ct.ThrowIfCancellationRequested();
            byte[] buf = reader.Read(pos, chunk);
            if (buf.Length == 0)
            {
                break;
            }

            // Identify reads at most 15 bytes past o, so requiring 16 bytes keeps every check
            // inside buf.
            for (int o = 0; o + 16 <= buf.Length; o += sectorSize)
            {
                long at = pos + o;
                if (at < noFileBefore || Identify(buf, o) is not { } type ||
                    (!types.Contains(type) && type is not (CarvedType.Tiff or CarvedType.Zip)))
                {
                    continue;
                }

                if (Measure(type, at, reader) is { } file && types.Contains(file.Type))
                {
                    found.Add(file);
                    // For example, a 300,000-byte file found at 1,048,576 moves this to 1,348,576,
                    // so the next offset tested is 1,348,608.
                    noFileBefore = at + file.Length;
                }
            }

            pos += buf.Length;
            progress.Add(0, buf.Length);
            progress.SetDetail(
                $"Scanned {Formatting.Bytes(pos)} of {Formatting.Bytes(reader.Size)} · " +
                $"{found.Count} files found",
                (double)pos / Math.Max(1, reader.Size));
        }

        return found;
    }

    /// <summary>The type whose signature is at <paramref name="b"/>[<paramref name="i"/>].</summary>
    internal static CarvedType? Identify(byte[] b, int i)
    {
        // The checks run in a fixed order and the first match wins; the ftyp test runs last
        // because it ignores bytes 0–3 apart from their size value.
        if (b[i] == 0xFF && b[i + 1] == 0xD8 && b[i + 2] == 0xFF &&
            (b[i + 3] is >= 0xE0 and <= 0xEF or 0xFE or 0xC4 or 0xDB))
        {
            return CarvedType.Jpeg;
        }

        if (b[i] == 0x89 && b[i + 1] == 0x50 && b[i + 2] == 0x4E && b[i + 3] == 0x47 &&
            b[i + 4] == 0x0D && b[i + 5] == 0x0A)
        {
            return CarvedType.Png;
        }

        if (IdentifyMore(b, i) is { } other) return other;
        if (b[i] == '%' && b[i + 1] == 0x50 && b[i + 2] == 0x44 && b[i + 3] == 0x46 && b[i + 4] == '-')
        {
            return CarvedType.Pdf;
        }

        // An ISO base media file opens with a box: a 4-byte big-endian size followed by the name
        // ftyp.
        if (b[i + 4] == 'f' && b[i + 5] == 't' && b[i + 6] == 'y' && b[i + 7] == 'p')
        {
            // For example, bytes 00 00 00 20 give a box size of 32.
            int boxSize = (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
            if (boxSize is < 12 or > 512)
            {
                return null;
            }

            string brand = Encoding.ASCII.GetString(b, i + 8, 4);
            // Any brand not listed, including an unknown one, is reported as Mp4.
            return brand is "heic" or "heix" or "mif1" or "msf1" ? CarvedType.Heic
                 : brand is "M4A " or "M4B " ? CarvedType.M4a
                 : brand.StartsWith("qt") ? CarvedType.Mov : CarvedType.Mp4;
        }

        return null;
    }

    /// <summary>The file of <paramref name="type"/> at <paramref name="start"/>, or
    /// <see langword="null"/> if its structure does not hold together.</summary>
    private static CarvedFile? Measure(CarvedType type, long start, Reader r)
    {
        // Types missing from MaxSize get a 16 GiB cap.
        long cap = MaxSize.GetValueOrDefault(type, 1L << 34);
        switch (type)
        {
            case CarvedType.Jpeg:
            {
                // Skip the 2-byte opening marker. Each segment is FF, a marker byte, then a
                // big-endian length that counts its own two bytes but not the marker. So a length
                // of 16 read at offset 2 moves to offset 20.
                long pos = start + 2;
                while (pos + 4 <= r.Size && pos - start < cap)
                {
                    byte[] seg = r.Read(pos, 4);
                    if (seg.Length < 4 || seg[0] != 0xFF)
                    {
                        return null;
                    }

                    if (seg[1] == 0xFF)
                    {
                        pos++;               // Fill byte before a marker.
                        continue;
                    }

                    // This marker ends the file, so the 2 marker bytes are included in the length.
                    if (seg[1] == 0xD9)
                    {
                        return new CarvedFile(start, pos + 2 - start, type, true);
                    }

                    int length = (seg[2] << 8) | seg[3];
                    if (length < 2)
                    {
                        return null;
                    }

                    pos += 2 + length;
                    // After the scan header comes compressed data that carries no length, so the
                    // walk stops here and the end marker is searched for instead.
                    if (seg[1] == 0xDA)      // Start of scan: compressed data to the next marker.
                    {
                        break;
                    }
                }

                // The search is limited to whatever is left of the cap; it also runs when the loop
                // ended on the cap or on the image end.
                if (r.Find([0xFF, 0xD9], pos, cap - (pos - start)) is not { } end)
                {
                    return null;
                }

                return new CarvedFile(start, end + 2 - start, type, true);
            }

            case CarvedType.Png:
            {
                // Skip the 8-byte signature. Each chunk holds a 4-byte length, a 4-byte type, the
                // data and a 4-byte CRC, hence the extra 12. An IHDR chunk of length 13 therefore
                // advances 25 bytes.
                long pos = start + 8;
                while (pos - start < cap)
                {
                    byte[] head = r.Read(pos, 8);
                    if (head.Length < 8)
                    {
                        return null;
                    }

                    long length = BinaryPrimitives.ReadUInt32BigEndian(head);
                    // A chunk type that is not four ASCII letters means the bytes are not PNG.
                    if (!head.AsSpan(4, 4).ToArray().All(c => char.IsAsciiLetter((char)c)))
                    {
                        return null;
                    }

                    pos += length + 12;
                    if (Encoding.ASCII.GetString(head, 4, 4) == "IEND")
                    {
                        // The file is flagged incomplete when IEND's computed end lies past the
                        // image end.
                        return new CarvedFile(start, pos - start, type, pos <= r.Size);
                    }
                }

                return null;
            }

            case CarvedType.Pdf:
            {
                byte[] eof = "%%EOF"u8.ToArray();
                if (r.Find(eof, start, cap) is not { } first)
                {
                    return null;
                }

                // Linearized and incrementally-updated files end with several %%EOF markers, so
                // each later one within reach is taken as long as no new file begins before it.
                long last = first;
                // A later %%EOF counts only when it lies within 64 KiB of the previous one and no
                // %PDF- appears between the two.
                while (r.Find(eof, last + 5, 1 << 16) is { } next &&
                    r.Find("%PDF-"u8.ToArray(), last, next - last) is null)
                {
                    last = next;
                }

                // The 5 bytes cover the %%EOF marker itself.
                long length = last + 5 - start;
                var tail = r.Read(last + 5, 2);
                // A trailing CR LF, CR or LF after the marker is kept in the file.
                length += tail.Length switch
                {
                    >= 1 when tail[0] == 13 => tail.Length > 1 && tail[1] == 10 ? 2 : 1,
                    >= 1 when tail[0] == 10 => 1,
                    _ => 0,
                };
                return new CarvedFile(start, length, type, true);
            }

            case CarvedType.Heic or CarvedType.Mp4 or CarvedType.Mov or CarvedType.M4a:
            {
                var known = new HashSet<string>
                {
                    "ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta",
                    "pnot", "udta", "mfra", "moof", "sidx", "styp", "iinf", "iloc", "idat", "iref",
                };
                // Top-level boxes are walked one after another; the walk stops at the first box
                // name outside the known set.
                long pos = start;
                bool worked = false;
                while (pos - start < cap)
                {
                    byte[] bh = r.Read(pos, 16);
                    if (bh.Length < 8)
                    {
                        break;
                    }

                    long size = BinaryPrimitives.ReadUInt32BigEndian(bh);
                    string name = Encoding.ASCII.GetString(bh, 4, 4);
                    if (!known.Contains(name))
                    {
                        break;
                    }

                    // A size of 1 means the real 64-bit size follows the name, in bytes 8–15.
                    if (size == 1 && bh.Length == 16)
                    {
                        size = (long)BinaryPrimitives.ReadUInt64BigEndian(bh.AsSpan(8));
                    }

                    if (size == 0)
                    {
                        size = r.Size - pos;   // Extends to the end of the file.
                    }

                    if (size < 8)
                    {
                        break;
                    }

                    // Only a file that holds a moov or meta box is flagged complete.
                    if (name is "moov" or "meta")
                    {
                        worked = true;
                    }

                    pos += size;
                }

                // The length is clipped to the image: boxes adding up to 5,000 bytes from a start
                // 100 bytes before the end give length 100, flagged incomplete.
                long length = Math.Min(pos, r.Size) - start;
                return length <= 16 ? null : new CarvedFile(start, length, type, worked && pos <= r.Size);
            }

            default:
                return MeasureMore(type, start, r);
        }
    }

    /// <summary>The largest file <see cref="Data"/> reads into memory by default.</summary>
    private const int Ceiling = 30 << 20;

    /// <summary>Reads a recovered file back out of the image, or <see langword="null"/> if it is
    /// larger than <paramref name="max"/>.</summary>
    public static byte[]? Data(CarvedFile file, string image, int max = Ceiling)
    {
        // Files over max, 30 MiB by default, return null, which also keeps the int cast below in
        // range.
        if (file.Length > max)
        {
            return null;
        }

        using var r = new Reader(new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read));
        // Near the image end the Reader can return fewer than file.Length bytes.
        return r.Read(file.Offset, (int)file.Length);
    }

    /// <summary>Copies each file out of the image into <paramref name="folder"/>. Streams — the
    /// files can be far larger than memory.</summary>
    public static List<string> Extract(
        IEnumerable<CarvedFile> files, string image, string folder, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        using var src = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var outs = new List<string>();
        var buf = new byte[1 << 22];
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // CreateNew throws if the file already exists, so the name has to be fresh.
            string target = Paths.Unique(Path.Combine(folder, file.SuggestedName));
            using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            src.Seek(file.Offset, SeekOrigin.Begin);
            long left = file.Length;
            // Copies in pieces of at most 4 MiB and stops early if the source ends before
            // file.Length bytes are read.
            while (left > 0 && src.Read(buf, 0, (int)Math.Min(buf.Length, left)) is var n && n > 0)
            {
                dst.Write(buf, 0, n);
                left -= n;
            }

            outs.Add(target);
        }

        return outs;
    }

    /// <summary>Bounded random-access reads from the image.</summary>
    private sealed class Reader : IDisposable
    {
        /// <summary>
        /// A single stream is shared, and every Read seeks before reading, so calls must not
        /// overlap.
        /// </summary>
        private readonly Stream stream;

        public Reader(Stream s)
        {
            stream = s;
            // Size is captured once, when the Reader is constructed.
            Size = stream.Length;
        }

        public long Size { get; }

        /// <summary>Up to <paramref name="count"/> bytes at <paramref name="offset"/>; fewer at the
        /// end of the image, none outside it.</summary>
        public byte[] Read(long offset, int count)
        {
            if (offset < 0 || offset >= Size || count <= 0)
            {
                return [];
            }

            int want = (int)Math.Min(count, Size - offset);
            var buf = new byte[want];
            stream.Seek(offset, SeekOrigin.Begin);
            // With throwOnEndOfStream false, a stream that ends early yields fewer bytes, and the
            // buffer is trimmed to the count actually read.
            int got = stream.ReadAtLeast(buf, want, false);
            return got != want ? buf[..got] : buf;
        }

        /// <summary>The first offset of <paramref name="pattern"/> within <paramref name="limit"/>
        /// bytes of <paramref name="from"/>.</summary>
        public long? Find(byte[] pattern, long from, long limit)
        {
            // Searches in 1 MiB steps. Each read runs pattern.Length bytes past the step, so a
            // match that starts in one step but ends in the next is still found. Nothing past from
            // + limit is read: for example, from 0 with limit 10 reads only 10 bytes.
            const int step = 1 << 20;
            for (long end = Math.Min(Size, from + limit), at = from; at < end; at += step)
            {
                byte[] chunk = Read(at, (int)Math.Min(step + pattern.Length, end - at));
                if (chunk.Length < pattern.Length)
                {
                    // Fewer bytes remain than the pattern holds, so no match is possible.
                    return null;
                }

                int hit = chunk.AsSpan().IndexOf(pattern);
                if (hit >= 0)
                {
                    return at + hit;
                }
            }

            return null;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
