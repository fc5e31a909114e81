namespace Dalrovan.Core.Models;

/// <summary>The group a file falls in by its extension.</summary>
public enum FileCategory { Documents, Images, Videos, Audio, Archives, Applications, Developer, System, Other }
