namespace Dalrovan.Core.Settings;

/// <summary>What the PC is used for; more than one may be chosen.</summary>
[Flags]
public enum UseCase { None = 0, Everyday = 1, Developer = 2, PhotosAndVideo = 4 }
