/*
 * Derives a carved region's extension, category and save name purely from its Type and Offset.
 */
using System.Buffers.Binary;

namespace Dalrovan.Core.Recovery;

public sealed record CarvedFile(
    long Offset,
    long Length,
    CarvedType Type,
    bool IsComplete
)
{
    /// <summary>
    /// Only five types map explicitly; others use the lowercased enum name, so Mp4 gives mp4.
    /// </summary>
    public string Extension => Type switch
    {
        CarvedType.Jpeg => "jpg",
        CarvedType.Tiff => "tif",
        CarvedType.Raw => "dng",
        CarvedType.Ole => "doc",
        CarvedType.SevenZip => "7z",
        _ => Type.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Unlisted types, Jpeg, Tiff and Raw included, fall through to Photos.
    /// </summary>
    public CarvedGroup Group => Type switch
    {
        CarvedType.Mp4 or CarvedType.Mov or CarvedType.Avi or CarvedType.Mkv =>
            CarvedGroup.Videos,
        CarvedType.M4a or CarvedType.Mp3 or CarvedType.Wav =>
            CarvedGroup.Audio,
        CarvedType.Pdf or CarvedType.Docx or CarvedType.Xlsx
            or CarvedType.Pptx or CarvedType.Ole or CarvedType.Sqlite =>
            CarvedGroup.Documents,
        CarvedType.Zip or CarvedType.SevenZip =>
            CarvedGroup.Archives,
        _ => CarvedGroup.Photos
    };

    /// <summary>
    /// Offset is written as twelve padded hex digits, so a Jpeg at 4096 becomes Recovered JPEG
    /// 000000001000.jpg.
    /// </summary>
    public string SuggestedName
        => $"Recovered {Type.ToString().ToUpperInvariant()} {Offset:X12}.{Extension}";

    public bool IsImage => Group == CarvedGroup.Photos;
}
