/*
 * Holds one measured folder or file size with its tree depth.
 */
namespace Dalrovan.Core.Storage;

public sealed record FolderSize(string Path, long Bytes, int Depth, bool IsFile = false);
