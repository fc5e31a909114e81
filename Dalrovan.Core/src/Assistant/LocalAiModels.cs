using System.Security.Cryptography;

namespace Dalrovan.Core.Assistant;

/// <summary>One model Dalrovan can download and use fully offline.</summary>
/// <param name="Id">Stable id of the model.</param>
/// <param name="License">The model's own license name.</param>
public sealed record LocalModel(
    string Id,
    string Label,
    string File,
    string Url,
    long Bytes,
    string Sha256,
    int MinRamGB,
    string Note,
    string License);

/// <summary>One pinned runtime build the models share.</summary>
public sealed record LocalRuntime(string Tag, string Url, long Bytes, string Sha256);
