namespace Dalrovan.Core.Apps;

/// <summary>
/// One upgradable package as listed by <c>winget upgrade</c>.
/// </summary>
/// <param name="Name">The package's display name.</param>
/// <param name="Id">The winget package id.</param>
/// <param name="Version">The installed version.</param>
/// <param name="Available">The version available to upgrade to.</param>
/// <param name="Source">The winget source, or empty when the column is missing.</param>
public sealed record AppUpdate(string Name, string Id, string Version, string Available, string Source);
