/*
 * Adds the per-type size caps, plus the signature tests and measurers for the formats that
 * FileCarver.Measure does not size itself. IdentifyMore compares magic bytes at a sector offset.
 * MeasureMore reads the first 96 bytes and derives each file's length from its headers, its
 * chained records or its allocation table. It uses the shared Reader, the Le and Be integer
 * helpers, and Tail, which clips a length to the image end and flags truncation. Measuring a Tiff
 * or a Zip can change the reported type, to Raw or to an Office document type.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Recovery;

public static partial class FileCarver
{
    /// <summary>The largest file accepted of each type; other types allow up to 16 GiB.</summary>
    private static readonly Dictionary<CarvedType, long> MaxSize = new()
    {
        [CarvedType.Jpeg] = 80L << 20, [CarvedType.Png] = 200L << 20, [CarvedType.Heic] = 200L << 20,
        [CarvedType.Pdf] = 512L << 20, [CarvedType.Mp4] = 16L << 30, [CarvedType.Mov] = 16L << 30,
    };

    /// <summary>Signatures of the remaining formats: images, audio, video, containers and
    /// databases.</summary>
    private static CarvedType? IdentifyMore(byte[] b, int i)
    {
        // Each char of s is compared with one byte, so s may only hold characters below 256.
        bool At(int o, string s)
        {
            for (int c = 0; c < s.Length; c++)
            {
                if (b[i + o + c] != s[c])
                {
                    return false;
                }
            }

            return true;
        }

        switch (b[i])
        {
            case (byte)'G': return At(0, "GIF8") ? CarvedType.Gif : null;
            // Bytes 6–9 must all be zero.
            case (byte)'B': return At(0, "BM") && At(6, "\0\0\0\0") ? CarvedType.Bmp : null;
            case (byte)'I':
                // The byte after ID3 must be below 5.
                if (At(0, "ID3") && b[i + 3] < 5)
                {
                    return CarvedType.Mp3;   // An ID3 tag only ever sits at a file's front.
                }

                // A little-endian TIFF is reported as Raw when CR sits at offset 8.
                return At(0, "II*\0") ? (At(8, "CR") ? CarvedType.Raw : CarvedType.Tiff) : null;
            case (byte)'M' when At(0, "MM\0*"): return CarvedType.Tiff;
            case (byte)'R' when At(0, "RIFF"):
                return At(8, "WEBP") ? CarvedType.Webp : At(8, "WAVE") ? CarvedType.Wav
                     : At(8, "AVI ") ? CarvedType.Avi : null;
            // This is refined later: MeasureMore can report Docx, Xlsx or Pptx instead.
            case (byte)'P' when At(0, "PK\u0003\u0004"): return CarvedType.Zip;
            case 0xD0 when At(0, "\xD0\xCF\x11\xE0\xA1\xB1"): return CarvedType.Ole;
            case (byte)'S' when At(0, "SQLite format 3"): return CarvedType.Sqlite;
            case (byte)'7' when At(0, "7z\xBC\xAF\x27\x1C"): return CarvedType.SevenZip;
            case 0x1A when At(0, "\u001AE\xDF\xA3"): return CarvedType.Mkv;
        }

        return null;
    }

    /// <summary>
    /// Reads n bytes little-endian, so bytes 34 12 give 0x1234; Be reads the same bytes as 0x3412.
    /// </summary>
    private static long Le(byte[] b, int i, int n)
    {
        long v = 0;
        for (int k = 0; k < n; k++) v |= (long)b[i + k] << (8 * k);
        return v;
    }

    private static long Be(byte[] b, int i, int n)
    {
        long v = 0;
        for (int k = 0; k < n; k++) v = (v << 8) | b[i + k];
        return v;
    }

    /// <summary>Sizes the formats <see cref="Measure"/> leaves, from the lengths and structures
    /// their own headers record.</summary>
    private static CarvedFile? MeasureMore(CarvedType type, long start, Reader r)
    {
        // Every format here needs its first 96 bytes, so a file starting closer than that to the
        // image end is rejected.
        byte[] h = r.Read(start, 96);
        if (h.Length < 96)
        {
            return null;
        }

        // A file of the given length from the start, cut off where the image ends.
        CarvedFile? Tail(long length, CarvedType? t = null) =>
            length is > 16 and <= (1L << 34)
                ? new CarvedFile(start, Math.Min(length, r.Size - start), t ?? type, length <= r.Size - start)
                : null;

        switch (type)
        {
            case CarvedType.Bmp:
            {
                // The size must be plausible and the info header one of the known lengths.
                long size = Le(h, 2, 4);
                if (!(size >= 54 && size < 200L << 20 &&
                    Le(h, 14, 4) is 40 or 52 or 56 or 64 or 108 or 124))
                {
                    return null;
                }

                return Tail(size);
            }

            case CarvedType.Webp:
            case CarvedType.Wav:
                // The RIFF size excludes the 8-byte header, so a size field of 1,000 gives 1,008.
                return Tail(Le(h, 4, 4) + 8);

            case CarvedType.Avi:
            {
                long total = Le(h, 4, 4) + 8;
                while (true)
                {
                    // Each RIFF AVIX block directly after the current end is added to the total.
                    byte[] s = r.Read(start + total, 12);
                    if (s is null || s.Length != 12 || Encoding.ASCII.GetString(s, 0, 4) != "RIFF"
                        || Encoding.ASCII.GetString(s, 8, 4) != "AVIX")
                    {
                        break;
                    }

                    total += Le(s, 4, 4) + 8;   // An open-DML movie continues in the next RIFF.
                }

                return Tail(total);
            }

            case CarvedType.Sqlite:
            {
                // A stored page size of 1 means 65,536. The size is multiplied by the page count
                // at offset 28, so 4,096 × 10 pages gives 40,960.
                long page = Be(h, 16, 2) == 1 ? 65536 : Be(h, 16, 2);
                return Tail(page * Be(h, 28, 4));
            }

            case CarvedType.SevenZip:
            {
                // Signature, then the start of the end header, which the file names itself.
                long from = Le(h, 12, 8), size = Le(h, 20, 8);
                // The 32 bytes are the start header; the end header is placed from and size bytes
                // after it.
                return from is >= 0 and < (1L << 34) && size is > 0 and < (1L << 34)
                    ? Tail(32 + from + size) : null;
            }

            case CarvedType.Gif:
            {
                // A 13-byte header, plus a global colour table of 3 × 2^(n+1) bytes when the top
                // flag bit is set; low bits of 7 give 768 bytes.
                long pos = start + 13 + ((h[10] & 0x80) != 0 ? 3 << ((h[10] & 7) + 1) : 0);
                while (pos - start < 100L << 20)
                {
                    if (r.Read(pos, 1) is not [var x])
                    {
                        return null;
                    }

                    // This byte ends the GIF, and it is included in the length.
                    if (x == 0x3B)
                    {
                        return Tail(pos + 1 - start);
                    }

                    // An extension starts with 2 bytes, its introducer and label, followed by
                    // sub-blocks.
                    if (x == 0x21)
                    {
                        pos += 2;
                    }
                    else if (x == 0x2C && r.Read(pos, 10) is { Length: 10 } d)
                    {
                        // An image descriptor takes 10 bytes plus one more byte before its
                        // sub-blocks, then an optional local colour table sized like the global
                        // one.
                        pos += 11 + ((d[9] & 0x80) != 0 ? 3 << ((d[9] & 7) + 1) : 0);
                    }
                    else
                    {
                        return null;
                    }

                    // Each sub-block is a length byte plus that many bytes; a zero length ends the
                    // run.
                    for (byte sub; ; )
                    {
                        if (r.Read(pos, 1) is not [var n])
                        {
                            return null;
                        }

                        sub = n;
                        pos += 1 + sub;
                        if (sub == 0)
                        {
                            break;
                        }
                    }
                }

                return null;
            }

            case CarvedType.Mp3:
            {
                // The tag size stores 7 bits per byte, so any byte with its top bit set is
                // invalid. Bytes 00 00 02 01 give 257, so the audio starts at 10 + 257.
                if ((h[6] | h[7] | h[8] | h[9]) >= 0x80)
                {
                    return null;
                }

                long pos = start + 10 + ((h[6] << 21) | (h[7] << 14) | (h[8] << 7) | h[9]);
                int frames = 0;
                // Frames are followed only while each header has the sync bits and the layer field
                // equals 1.
                while (pos - start < 512L << 20 && r.Read(pos, 4) is { Length: 4 } f &&
                    f[0] == 0xFF && (f[1] & 0xE0) == 0xE0 && ((f[1] >> 1) & 3) == 1)
                {
                    int ver = f[1] >> 3 & 3, bi = f[2] >> 4, sr = f[2] >> 2 & 3;
                    // Reserved bitrate, sample-rate and version values end the run.
                    if (bi == 0 || bi == 15 || sr == 3 || ver == 1)
                    {
                        break;
                    }

                    int[] ks = ver == 3 ? [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320]
                                        : [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
                    int sampleRate = new[] { 44100, 48000, 32000 }[sr] / (ver == 3 ? 1 : ver == 2 ? 2 : 4);
                    // Frame length is factor × bitrate ÷ sample rate, plus one padding byte when
                    // set. At 128 kbps and 44,100 Hz with ver 3, that gives 144000 × 128 ÷ 44100 =
                    // 417 bytes.
                    pos += (ver == 3 ? 144000 : 72000) * ks[bi] / sampleRate + (f[2] >> 1 & 1);
                    frames++;
                }

                if (r.Read(pos, 3) is [84, 65, 71])
                {
                    // A trailing 128-byte tag is included in the length.
                    pos += 128;              // An ID3v1 tag closes the stretch.
                }

                // Fewer than 8 frames in a row is not taken as audio.
                return frames >= 8 ? Tail(pos - start) : null;
            }

            case CarvedType.Zip:
            {
                // The end-of-central-directory record names where the directory starts and how long
                // it is; the first record whose directory ends right at it closes this file. The
                // names in the directory tell Office documents from plain archives.
                long from = start;
                // End records are searched for up to 512 MiB past the start.
                while (r.Find([0x50, 0x4B, 0x05, 0x06], from, (512 << 20) - (from - start)) is { } at)
                {
                    byte[] end = r.Read(at, 22);
                    if (end.Length < 22)
                    {
                        return null;
                    }

                    long dirSize = Le(end, 12, 4), dirAt = Le(end, 16, 4);
                    // For example, a 500-byte directory at offset 9,500 matches only a record
                    // found at start + 10,000.
                    if (start + dirAt + dirSize == at)
                    {
                        // At most 1 MiB of the directory is read to look for the names.
                        string names = Encoding.Latin1.GetString(r.Read(start + dirAt, (int)Math.Min(dirSize, 1 << 20)));
                        var t = names.Contains("word/document") ? CarvedType.Docx
                              : names.Contains("xl/workbook") ? CarvedType.Xlsx
                              : names.Contains("ppt/presentation") ? CarvedType.Pptx : CarvedType.Zip;
                        // The record is 22 bytes, followed by a comment whose length is stored at
                        // offset 20.
                        return Tail(at + 22 + Le(end, 20, 2) - start, t);
                    }

                    from = at + 4;
                }

                return null;
            }

            case CarvedType.Ole:
            {
                // The sector shift must be 9 or 12; the last sector the FAT marks in use gives the
                // end of the file.
                long shift = Le(h, 30, 2), fatSectors = Le(h, 44, 4);
                // fatSectors is the count of FAT sectors; the header lists at most 109 of them, at offset
                // 76.
                if (shift is not (9 or 12) || fatSectors is <= 0 or > 109 * 64)
                {
                    return null;
                }

                long ss = 1L << (int)shift;
                byte[] fat = r.Read(start + 76, (int)Math.Min(fatSectors, 109) * 4);
                // The rest are listed in chained DIFAT sectors, named at offsets 68 and 72; the last
                // entry of each points to the next one.
                for (long next = Le(h, 68, 4), k = 0; fat.Length >= 109 * 4 && fat.Length / 4 < fatSectors &&
                    next < 0xFFFFFFFA && k < Le(h, 72, 4); k++)
                {
                    byte[] d = r.Read(start + ((next + 1) * ss), (int)ss);
                    if (d.Length < ss)
                    {
                        break;
                    }

                    int take = (int)Math.Min(fatSectors - (fat.Length / 4), (ss / 4) - 1) * 4;
                    fat = [.. fat, .. d[..take]];
                    next = Le(d, (int)ss - 4, 4);
                }

                long last = -1;
                for (int i = 0; i < fat.Length / 4; i++)
                {
                    // Sector n begins at (n + 1) × ss, because the header fills the first
                    // sector-sized block.
                    byte[] sec = r.Read(start + ((Le(fat, i * 4, 4) + 1) * ss), (int)ss);
                    for (int j = 0; j < sec.Length / 4; j++)
                    {
                        // Any entry that is not all ones counts as in use; its position across the
                        // whole FAT is its sector number.
                        if (Le(sec, j * 4, 4) != 0xFFFFFFFF)
                        {
                            last = (i * ss / 4) + j;
                        }
                    }
                }

                // The header block plus sectors 0 through last: with ss 512 and last 99, the
                // length is 101 × 512 = 51,712.
                return last < 0 ? null : Tail((last + 2) * ss);
            }

            case CarvedType.Mkv:
            {
                // The EBML header comes first; the Segment after it names its own length.
                if (EbmlSize(4) is not ({ } hl, { } hw) || hl >= 64)
                {
                    return null;
                }

                int at = 4 + hw + (int)hl;
                // The 4-byte ID right after the header must be the Segment's, and its length must
                // be a known one.
                if (at + 12 <= h.Length && Be(h, at, 4) == 0x18538067 &&
                    EbmlSize(at + 4) is ({ } sl, { } sw))
                {
                    return Tail(at + 4 + sw + sl);
                }

                return null;

                // Returns the length (null where the element is the unknown-size all-ones one) and
                // how many bytes the number itself took.
                (long Length, int Width)? EbmlSize(int i)
                {
                    if (i >= h.Length || h[i] == 0)
                    {
                        return null;
                    }

                    // The byte is promoted to a 32-bit int, so its leading zeros minus 23 give the
                    // width: 0x81 gives width 1 with 7 value bits, and 0x40 gives width 2 with 14.
                    int w = BitOperations.LeadingZeroCount(h[i]) - 23, bits = 7 * w;
                    if (i + w > h.Length)
                    {
                        return null;
                    }

                    long mask = (1L << bits) - 1;
                    long v = Be(h, i, w) & mask;
                    // An all-ones value means unknown size, which yields null.
                    return v != mask ? (v, w) : null;
                }
            }

            case CarvedType.Tiff:
            case CarvedType.Raw:
            {
                // The structures that say where the file ends: sample data, embedded images and
                // metadata — and the directory chain.
                static long Uint(byte[] b, int i, int n, bool little) => little ? Le(b, i, n) : Be(b, i, n);
                bool little = h[0] == 'I';
                var seen = new HashSet<long>();
                var pending = new Stack<long>(Uint(h, 4, 4, little) is >= 8 and { } f ? [f] : []);
                long end = 0;
                bool hasSamples = type == CarvedType.Raw, worked = false;
                Dictionary<long, List<long>> entries;
                // seen stops directory loops, and at most 16 directories are visited.
                while (pending.Count > 0 && seen.Count < 16)
                {
                    long at = pending.Pop();
                    if (at < 8 || !seen.Add(at) || r.Read(start + at, 2) is not { Length: 2 } cl)
                    {
                        continue;
                    }

                    int count = (int)Uint(cl, 0, 2, little);
                    byte[] raw = r.Read(start + at + 2, count * 12 + 4);
                    // Directories with no entries, or with 512 or more, are skipped.
                    if (count is >= 512 or 0 || raw.Length < count * 12 + 4)
                    {
                        continue;
                    }

                    // A directory ends after its 2-byte count, its 12-byte entries and a 4-byte
                    // next pointer.
                    end = Math.Max(end, at + 6 + (count * 12));
                    entries = new Dictionary<long, List<long>>();

                    for (int k = 0; k < count; k++)
                    {
                        long tag = Uint(raw, k * 12, 2, little), kind = Uint(raw, (k * 12) + 2, 2, little);
                        long n = Uint(raw, (k * 12) + 4, 4, little);
                        // Byte width per field type: 3 is 2 bytes, 4 or 9 is 4, 5 or 10 is 8, and
                        // everything else is 1.
                        long width = kind switch { 3 => 2, 4 or 9 => 4, 5 or 10 => 8, _ => 1 };
                        long size = n * width;
                        if (n <= 0 || size >= 64 << 20)
                        {
                            continue;
                        }

                        long value = Uint(raw, (k * 12) + 8, 4, little);
                        // Values over 4 bytes are stored elsewhere, at the offset held in the
                        // entry, and that data counts toward the end.
                        if (size > 4)
                        {
                            end = Math.Max(end, value + size);
                        }

                        // Either tag marks the file as Raw.
                        if (tag is 330 or 50706)
                        {
                            hasSamples = true;
                        }

                        // Offset and length tags, plus pointers to other directories, are
                        // collected so they can be paired and followed below.
                        if (tag is 273 or 279 or 324 or 325 or 330 or 513 or 514 or 34665 &&
                            kind is 3 or 4 or 13)
                        {
                            byte[] data = size > 4 ? r.Read(start + value, (int)Math.Min(size, 4 << 20))
                                                   : raw[(k * 12 + 8)..(k * 12 + 12)];
                            int w = kind == 3 ? 2 : 4;
                            entries[tag] = [.. Enumerable.Range(0, (int)Math.Min(n, data.Length / w))
                                .Select(x => Uint(data, x * w, w, little))];
                        }
                    }

                    (long, long)[] spans = [(273, 279), (324, 325), (513, 514)];
                    // Each pair is an offset tag and its length tag. Every offset plus length
                    // under 1 GiB extends the end and marks the structure as worked.
                    for (int span = 0; span < spans.Length; span++)
                    {
                        var (offsetTag, lengthTag) = spans[span];
                        foreach (var (o, l) in Of(offsetTag).Zip(Of(lengthTag)))
                        {
                            if (l < 1 << 30)
                            {
                                end = Math.Max(end, o + l);
                                worked = true;
                            }
                        }
                    }

                    // Sub-directory pointers and the next-directory pointer are queued, and a zero
                    // pointer is dropped.
                    foreach (long pointer in Of(330).Concat(Of(34665)).Append(Uint(raw, (count * 12), 4, little)))
                    {
                        if (pointer > 0)
                        {
                            pending.Push(pointer);
                        }
                    }
                }

                // Without at least one offset and length pair, or with an end of 1 GiB or more, no
                // file is reported.
                return worked && end < 1 << 30
                    ? Tail(end, hasSamples ? CarvedType.Raw : CarvedType.Tiff) : null;

                // Looks up a tag's values in the directory being read, and returns an empty list
                // when the tag is absent.
                List<long> Of(long tag) => entries.GetValueOrDefault(tag) ?? [];
            }
        }

        return null;
    }
}
