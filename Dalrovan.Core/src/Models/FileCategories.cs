/*
 * Sorts a file name into a FileCategory by its extension, using a case-insensitive table that is
 * built once. Classify slices the extension out of the name and looks it up as a span, so no
 * substring is allocated. A name with no extension, or one not in the table, falls into Other.
 */
namespace Dalrovan.Core.Models;

public static class FileCategories
{
    private static readonly Dictionary<string, FileCategory> ByExtension = Build();

    /// <summary>The same mapping, in span form, for callers that already hold the extension as a
    /// slice of a file name and must not strip it back to a string.</summary>
    private static readonly Dictionary<string, FileCategory>.AlternateLookup<ReadOnlySpan<char>> Lookup =
        ByExtension.GetAlternateLookup<ReadOnlySpan<char>>();

    private static Dictionary<string, FileCategory> Build()
    {
        // OrdinalIgnoreCase makes "PDF" and "pdf" the same key. This comparer also supports span
        // lookups, which GetAlternateLookup needs; with a comparer that lacked that support, the
        // call would throw.
        var d = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        void Add(FileCategory c, string list)
        {
            // Later Add calls overwrite earlier ones, so an extension listed under two categories
            // would end up in the later one.
            foreach (var e in list.Split(' ', StringSplitOptions.RemoveEmptyEntries)) d[e] = c;
        }

        Add(FileCategory.Documents,   "pdf doc docx docm dot dotx odt rtf txt md markdown csv tsv xls xlsx xlsm ods ppt pptx odp pages numbers key epub mobi xps oxps one vsdx html htm json xml yaml yml");
        Add(FileCategory.Images,      "jpg jpeg png gif bmp tif tiff webp heic heif avif raw cr2 cr3 nef arw dng orf rw2 psd ai svg ico jxl");
        Add(FileCategory.Videos,      "mp4 m4v mov avi mkv wmv flv webm mpg mpeg m2ts mts 3gp vob");
        Add(FileCategory.Audio,       "mp3 m4a aac wav flac ogg opus wma aiff aif alac mid midi");
        Add(FileCategory.Archives,    "zip rar 7z tar gz tgz bz2 xz zst cab iso img vhd vhdx wim esd dmg");
        Add(FileCategory.Applications,"exe msi msix msixbundle appx appxbundle msu com scr");
        Add(FileCategory.Developer,   "cs fs vb csproj fsproj sln slnx c h cpp hpp cc rs go py pyc js mjs cjs ts tsx jsx java kt kts class jar rb php swift dart lua sh ps1 psm1 bat cmd pdb obj o lib a nupkg wasm map lock gradle");
        Add(FileCategory.System,      "dll sys drv ocx cpl mui cat inf ini log etl evtx dmp mdmp db sqlite sqlite-wal sqlite-shm dat tmp cache lnk");
        return d;
    }

    public static FileCategory Classify(string fileName)
    {
        // One span of the caller's string, compared through the span alternate lookup.
        // A name with no extension is Other.
        ReadOnlySpan<char> ext = Path.GetExtension(fileName.AsSpan());
        // GetExtension keeps the dot. A length of 1 means the name ends in a dot, as in "report.",
        // and a length of 0 means there is no dot; both count as Other.
        if (ext.Length <= 1) return FileCategory.Other;
        // For "Photo.JPG" the extension is ".JPG" and ext[1..] is "JPG", which matches jpg and
        // gives Images. For "backup.tar.gz" only ".gz" is taken, which gives Archives.
        return Lookup.TryGetValue(ext[1..], out var c) ? c : FileCategory.Other;
    }

    /// <summary>User-facing group name.</summary>
    public static string Title(this FileCategory c) => c.ToString();
}
