/*
 * Nine download kinds; Installer is zero and the default, and Other is last.
 */
namespace Dalrovan.Core.Downloads;

public enum DownloadKind { Installer, DiskImage, Archive, Incomplete, Document, Media, Folder, ChecksumFile, Other }
