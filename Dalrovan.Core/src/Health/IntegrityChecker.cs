/*
 * Checks each supported file for structural completeness by reading only small windows of its
 * bytes. Scan narrows the records to local, non-cloud, supported files and runs Check on them in
 * parallel. It collects the problems into a concurrent bag and sorts them. Check rejects empty
 * files first, then files whose bytes sniff as a different family from their extension, and then
 * dispatches on extension to a per-format test. All helpers share one FileStream and reposition it
 * through Read, so no test depends on where an earlier one left the stream.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Health;

/// <summary>
/// Finds photos, videos, PDFs and archives whose bytes no longer add up to a
/// working file. An interrupted copy, a failing card or a download that stopped
/// short leaves a file that still exists as far as the directory is concerned.
///
/// <para>
/// The test is each format's own grammar, checked cheaply. A JPEG is a
/// sequence of segments and an entropy-coded run that must end with an
/// end-of-image marker. A PNG is a chain of length-prefixed chunks ending in
/// <c>IEND</c>; the chain is walked. An MP4 is a chain of boxes. ZIP, OOXML
/// and ODF need only their end-of-central-directory record, which every one
/// of them must carry.
/// </para>
/// </summary>
public static class IntegrityChecker
{
    /// <summary>
    /// Check skips files carrying either of these attributes, or Offline, so that opening them does
    /// not make the storage provider recall their contents.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>
    /// Matching ignores case, so ".JPG" qualifies in Scan. Check still lowercases the extension,
    /// because its switch and Family compare exact lowercase strings.
    /// </summary>
    public static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".gif", ".pdf",
      ".mp4", ".m4v", ".mov", ".m4a", ".3gp",
      ".zip", ".docx", ".xlsx", ".pptx", ".epub", ".jar", ".odt", ".ods", ".odp" };

    public static List<IntegrityProblem> Scan(IEnumerable<FileRecord> records, ScanProgress progress, CancellationToken ct)
    {
        // The separators on both sides mean only a whole directory named node_modules is excluded,
        // not a name that merely contains it.
        var candidates = records.Where(r => !r.InsideAppData && !r.IsCloudOnly
            && SupportedExtensions.Contains(Path.GetExtension(r.Path))
            && !r.Path.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}")).ToList();
        progress.SetPhase("Checking files", $"Checking {candidates.Count:N0} files");
        var problems = new ConcurrentBag<IntegrityProblem>();
        // Every worker shares this counter, so it is only advanced with Interlocked.Increment, and
        // each worker reports the value that call returned.
        int done = 0;
        Parallel.ForEach(candidates, new ParallelOptions { MaxDegreeOfParallelism = Workers.IoWidth, CancellationToken = ct }, r =>
        {
            var problem = Check(r.Path);
            if (problem is not null) problems.Add(problem);
            var n = Interlocked.Increment(ref done);
            // For 80 files, progress is reported at 25, 50 and 75, giving fractions 0.3125, 0.625
            // and 0.9375; a final count that is not a multiple of 25 is never reported.
            if (n % 25 == 0)
                progress.SetDetail($"Checked {n:N0} of {candidates.Count:N0} files", (double)n / candidates.Count);
        });
        // ConcurrentBag keeps no order, so the result is sorted by severity enum order and then by
        // path ignoring case, which makes the output repeatable.
        return problems.OrderBy(p => p.Severity).ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static IntegrityProblem? Check(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!SupportedExtensions.Contains(ext)) return null;
        FileInfo fi;
        try
        {
            fi = new FileInfo(path);
            // Missing files and placeholders yield no finding rather than a problem.
            if (!fi.Exists || (fi.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0) return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        var size = fi.Length;
        // chk captures path, size and write time, so each return site supplies only the text.
        // Severity defaults to Damaged.
        IntegrityProblem? chk(string kind, string text, string advice, IntegritySeverity sev = IntegritySeverity.Damaged)
            => new(path, kind, text, advice, sev, size, fi.LastWriteTimeUtc);

        try
        {
            // Sharing ReadWrite and Delete lets the file open while another process writes or
            // deletes it; any open or read failure falls to the outer catch and yields null.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            if (size == 0) return chk("Empty file", "The file is 0 bytes.", "It contains no data. Look for another copy in a backup.");

            // A file whose name promises one format and whose bytes say another
            // is reported as suspicious rather than damaged: the contents are
            // intact, only the name is wrong.
            var head = Read(fs, 0, 16);
            // Families are compared, not extensions. A .docx holding zip bytes passes, while a
            // .jpg whose head sniffs as png is flagged. When Sniff returns null, the per-format
            // checks below run instead.
            if (Sniff(head) is var (fmt, described, dotExt) && Family(ext) is { } fam && fmt != fam)
                return chk("Wrong file extension", $"This is actually {described} saved with a {ext} name, so apps may refuse to open it.",
                    "Rename it to ." + dotExt + " and it should open normally.", IntegritySeverity.Suspicious);

            switch (ext)
            {
                case ".jpg": case ".jpeg":
                    // Any other known signature was already reported as a wrong extension, so this
                    // check fails only for heads Sniff did not recognise, including files shorter
                    // than 3 bytes.
                    if (head.Length < 3 || head[0] != 0xFF || head[1] != 0xD8 || head[2] != 0xFF)
                        return chk("JPEG photo", "Doesn't start like a JPEG.", "The file may be mislabeled or overwritten.");
                    if (!JpegHasEndMarker(fs, size))
                        return chk("JPEG photo", "Ends early: the end-of-image marker is missing, so part of the picture is lost.",
                            "Usually caused by an interrupted copy or a failing card. Copy it again from the original source if you still have it.");
                    return null;
                case ".png":
                    return PngComplete(fs, size) ? null : chk("PNG image", "The image is cut short: its end chunk is missing.", "Restore it from a backup or the original source.");
                case ".gif":
                    // Only the final byte is read, and a missing end byte is rated Suspicious
                    // rather than Damaged.
                    var tail = Read(fs, size - 1, 1);
                    return tail.Length == 1 && tail[0] == 0x3B ? null : chk("GIF image", "The image is cut short: its end marker is missing.", "Restore it from a backup or the original source.", IntegritySeverity.Suspicious);
                case ".pdf":
                    // The signature may appear anywhere in the first 1024 bytes; a shorter file
                    // just yields fewer bytes.
                    var headText = Encoding.ASCII.GetString(Read(fs, 0, 1024));
                    if (!headText.Contains("%PDF")) return chk("PDF", "Doesn't start like a PDF.", "The file may be mislabeled or overwritten.");
                    // For a 1,000-byte file the offset clamps to 0 and Read returns the whole
                    // file.
                    var tailText = Encoding.ASCII.GetString(Read(fs, Math.Max(0, size - 2048), 2048));
                    if (!tailText.Contains("%%EOF"))
                        return chk("PDF", "The end-of-file marker is missing; the PDF may be cut short.", "Pages near the end may be missing.", IntegritySeverity.Suspicious);
                    return null;
                case ".mp4": case ".m4v": case ".m4a": case ".mov": case ".3gp":
                    return Mp4Problem(fs, size, chk);
                default: // zip, docx, xlsx, pptx, epub, jar, odt, ods, odp
                    // The end-of-central-directory record must lie within the final 66000 bytes,
                    // which covers its fixed part plus the longest comment a 16-bit length allows.
                    var tailBytes = Read(fs, Math.Max(0, size - 66000), 66000);
                    if (!Contains(tailBytes, [0x50, 0x4B, 0x05, 0x06]))
                        return chk(ext == ".zip" ? "ZIP archive" : ext.TrimStart('.').ToUpperInvariant() + " document",
                            "The archive's directory is missing, so the file is cut short.",
                            "Some contents may be recoverable with an archive repair tool; otherwise restore from a backup.");
                    return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// MP4: a chain of (size, type) boxes. The damaging ones for an interrupted
    /// recording are a box that runs past the end of the file, and the <c>mdat</c>
    /// of a movie that never got its <c>moov</c> index written.
    /// </summary>
    private static IntegrityProblem? Mp4Problem(FileStream fs, long size,
        Func<string, string, string, IntegritySeverity, IntegrityProblem?> p)
    {
        // offset advances by each declared size, so only top-level boxes are visited; the 10000
        // cap bounds the walk.
        long offset = 0;
        var names = new List<string>();
        for (int i = 0; offset < size && i < 10000; i++)
        {
            // Sixteen bytes cover the 8-byte header plus a possible 64-bit size.
            var h = Read(fs, offset, 16);
            if (h.Length < 8) break;
            long boxSize = BinaryPrimitives.ReadUInt32BigEndian(h);
            var type = Encoding.ASCII.GetString(h, 4, 4);
            // A size of 1 means a 64-bit size follows the type. With fewer than 16 bytes left, the
            // size stays 1 and the check below reports corruption. A size of 0 extends the box to
            // the end of the file.
            if (boxSize == 1 && h.Length >= 16) boxSize = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
            else if (boxSize == 0) { boxSize = size - offset; } // to end of file
            // A size under 8 cannot cover the header and would stall or reverse the walk. A
            // non-printable type means offset is not at a box boundary.
            if (boxSize < 8 || type.Any(c => c < 0x20 || c > 0x7E))
                return p("Video", $"The file's structure is corrupt at byte {offset:N0}.", "Restore it from a backup or the original device.", IntegritySeverity.Damaged);
            names.Add(type);
            // Example: in a 1,000,000-byte file, an mdat at offset 40 declaring 2,000,000 bytes is
            // reported as cut short.
            if (offset + boxSize > size)
                return p("Video", $"The recording is cut short: the \"{type}\" section runs past the end of the file.",
                    "Often caused by a camera or app stopping mid-recording, or an interrupted copy. Video repair tools can sometimes rebuild it using a good file from the same camera.", IntegritySeverity.Damaged);
            offset += boxSize;
        }
        // Only top-level names were collected, so moov must sit at the top level to count.
        if (names.Contains("mdat") && !names.Contains("moov"))
            return p("Video", "The video's index (\"moov\") is missing, so players can't open it.", "Typical of an interrupted recording. Repair tools can rebuild the index using a working clip from the same device.", IntegritySeverity.Damaged);
        return null;
    }

    /// <summary>True when the JPEG's entropy-coded data ends with an EOI marker
    /// rather than running out of file mid-scan.</summary>
    internal static bool JpegHasEndMarker(Stream s, long size)
    {
        // Skip marker segments from SOI until the first SOS, then scan.
        long pos = 2;
        // Each step expects a marker at pos. Its 2-byte big-endian length counts itself but not
        // the marker, hence pos += 2 + segLen.
        while (pos + 4 <= size)
        {
            var lenBuf = Read(s, pos, 4);
            if (lenBuf.Length < 4 || lenBuf[0] != 0xFF) return false;
            var marker = lenBuf[1];
            // An extra 0xFF is fill before the real marker, so the walk advances one byte and
            // looks again.
            if (marker == 0xFF) { pos++; continue; }
            if (marker == 0xD9) return true; // EOI right after the headers: empty scan, unusual but complete
            // These markers carry no length field, so only their two bytes are skipped.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; } // standalone markers
            var segLen = (lenBuf[2] << 8) | lenBuf[3];
            pos += 2 + segLen;
            // After the break, pos points at the first entropy-coded byte. If the loop instead
            // runs out of room, the scan below starts wherever pos stopped.
            if (marker == 0xDA) break; // start of scan: entropy data follows
        }
        // Walk the entropy-coded data for the EOI marker: 0xFF followed by 0xD9.
        s.Seek(pos, SeekOrigin.Begin);
        var buf = new byte[1 << 20];
        // prev carries the last byte of each buffer into the next, so a marker split across two
        // reads is still found.
        int prev = 0, n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                if (prev == 0xFF && buf[i] == 0xD9) return true;
                prev = buf[i];
            }
        }
        return false;
    }

    /// <summary>PNG: walk the chunk chain and require a well-formed <c>IEND</c>.</summary>
    private static bool PngComplete(Stream s, long size)
    {
        // Skip the 8-byte signature. Each chunk is a length, a type, its data and a 4-byte CRC,
        // hence 12 + len; the loop needs room for at least an empty chunk.
        long pos = 8;
        for (int i = 0; i < 100000 && pos + 12 <= size; i++)
        {
            var h = Read(s, pos, 8);
            if (h.Length < 8) return false;
            uint len = BinaryPrimitives.ReadUInt32BigEndian(h);
            var type = Encoding.ASCII.GetString(h, 4, 4);
            // A type with any non-letter means pos is no longer on a chunk boundary.
            if (!type.All(char.IsAsciiLetter)) return false;
            pos += 12 + len;
            // IEND must fit inside the file. With size 1000 and IEND at 988, pos becomes 1000 and
            // the check passes.
            if (type == "IEND") return pos <= size;
        }
        return false;
    }

    /// <summary>Sniffs the first bytes against known magic numbers, returning the
    /// format, how to refer to it, and the extension it belongs under.</summary>
    internal static (string Format, string Described, string DotExt)? Sniff(byte[] h)
    {
        // A head shorter than the signature never matches.
        bool Magic(byte[] sig) => h.Length >= sig.Length && h.AsSpan(0, sig.Length).SequenceEqual(sig);
        if (Magic([0xFF, 0xD8, 0xFF])) return ("jpeg", "a JPEG image", "jpg");
        if (Magic([0x89, 0x50, 0x4E, 0x47])) return ("png", "a PNG image", "png");
        if (Magic([0x47, 0x49, 0x46, 0x38])) return ("gif", "a GIF image", "gif");
        if (Magic([0x25, 0x50, 0x44, 0x46])) return ("pdf", "a PDF document", "pdf");
        if (Magic([0x50, 0x4B, 0x03, 0x04])) return ("zip", "a ZIP archive", "zip");
        // ISO media files carry the type at bytes 4 to 7, after a size, with the major brand at
        // bytes 8 to 11.
        if (h.Length >= 12 && Encoding.ASCII.GetString(h, 4, 4) == "ftyp")
        {
            var brand = Encoding.ASCII.GetString(h, 8, 4);
            // Family maps no extension to heif, so a HEIC-branded file under any supported
            // extension is always reported as misnamed.
            return brand is "heic" or "heix" or "mif1" or "msf1" or "avif" ? ("heif", "a HEIC image", "heic")
                 : brand.StartsWith("qt") ? ("isomedia", "a QuickTime movie", "mov")
                 : ("isomedia", "an MP4 video", "mp4");
        }
        return null;
    }

    /// <summary>
    /// Every entry of SupportedExtensions is listed here. A null result skips the mismatch test.
    /// </summary>
    private static string? Family(string ext) => ext switch
    {
        ".jpg" or ".jpeg" => "jpeg", ".png" => "png", ".gif" => "gif", ".pdf" => "pdf",
        ".mp4" or ".m4v" or ".mov" or ".m4a" or ".3gp" => "isomedia",
        ".zip" or ".odp" or ".jar" or ".odt" or ".ods" or ".docx" or ".xlsx" or ".pptx" or ".epub" => "zip",
        _ => null,
    };

    /// <summary>
    /// Near the end of the stream this returns fewer bytes instead of throwing, so callers check
    /// Length; a negative offset or non-positive count gives an empty array.
    /// </summary>
    private static byte[] Read(Stream s, long offset, int count)
    {
        if (offset < 0 || count <= 0) return [];
        s.Seek(offset, SeekOrigin.Begin);
        var buf = new byte[count];
        int n = s.ReadAtLeast(buf, count, throwOnEndOfStream: false);
        return n == count ? buf : buf[..n];
    }

    /// <summary>
    /// Returns true on any occurrence; the search runs from the end.
    /// </summary>
    private static bool Contains(byte[] bytes, byte[] sig) => bytes.AsSpan().LastIndexOf(sig) >= 0;
}
