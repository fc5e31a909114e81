namespace Dalrovan.Core.Recovery;

/// <summary>The file formats the carver recognises by their signatures.</summary>
public enum CarvedType
{
    Jpeg, Png, Gif, Bmp, Tiff, Heic, Webp, Raw, Mp4, Mov, M4a, Avi, Mkv, Wav, Mp3,
    Pdf, Zip, Docx, Xlsx, Pptx, Ole, SevenZip, Sqlite,
}

public enum CarvedGroup { Photos, Videos, Audio, Documents, Archives }

/// <summary>Where a lost file was found; results are grouped in this order.</summary>
public enum LostFileSource { RecycleBin, DeletionJournal, History, FileHistory, PreviousVersion }
