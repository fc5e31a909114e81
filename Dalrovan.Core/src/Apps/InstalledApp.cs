/*
 * Holds one installed program, desktop or store app, as an immutable record whose only required
 * field is Name; every other field is set at construction or left at its default. Two values are
 * derived rather than stored. Id prefers PackageFullName, then falls back to Scope joined with
 * KeyName, or with Name when there is no key. IsStoreApp is read straight from Scope. Because Id
 * is computed on every read, changing Scope, KeyName, Name or PackageFullName through a
 * with-expression also changes the identity that code elsewhere uses to tell apps apart.
 */
namespace Dalrovan.Core.Apps;

/// <summary>
/// One installed program, desktop or store app, in a single shape so the rest of the code can ask
/// the same questions of both. Several fields are meaningless for a store app and are then absent.
/// </summary>
public sealed record InstalledApp
{
    /// <summary>
    /// What the program is called, as the list shows it.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Who published it, as the program's own record reports it. Null when the publisher left it
    /// blank. A null means fewer leftover places can be searched, not a problem with the app.
    /// </summary>
    public string? Publisher { get; init; }

    /// <summary>The version the record reports, as text. Null when it doesn't.</summary>
    public string? Version { get; init; }

    /// <summary>Where the files are, when the record says. Null otherwise.</summary>
    public string? InstallLocation { get; init; }

    /// <summary>
    /// The command that uninstalls this program, exactly as the program's own record has it. Null when
    /// there's nothing to run.
    /// </summary>
    public string? UninstallString { get; init; }

    /// <summary>
    /// An uninstall that asks no questions, when the program offers one. <see cref="UninstallString"/>
    /// is the program's own command and it often pops dialogs; this is the same thing with the dialogs
    /// off. Null when there is none.
    /// </summary>
    public string? QuietUninstallString { get; init; }

    /// <summary>
    /// The program's main executable, when the record names it. It may carry quotes and a trailing
    /// ",index" the way an icon reference does. Null for anything that doesn't say.
    /// </summary>
    public string? MainExecutable { get; init; }

    /// <summary>
    /// How much space Windows recorded for it, in bytes, as the program's own entry reports it. It's
    /// maintained by whatever wrote the entry and is frequently wrong or simply absent.
    /// </summary>
    public long EstimatedSize { get; init; }

    /// <summary>
    /// When it was installed, as the record reports it. Null when the record doesn't say.
    /// </summary>
    public DateTime? InstallDate { get; init; }

    /// <summary>
    /// The last time this program launched, as Windows recorded it. Null when no source knows about it.
    ///
    /// Not merged into <see cref="InstallDate"/>: the two mean different things and each keeps its label.
    /// </summary>
    public DateTime? LastOpenedUtc { get; init; }

    /// <summary>
    /// How many times Windows recorded the program starting.
    /// </summary>
    public int LaunchCount { get; init; }

    /// <summary>
    /// Which kind of entry this is; it drives both derived members below. For a non-store entry
    /// with no PackageFullName, the Id is this value's text, a colon, then KeyName or Name. For
    /// example, a Store-scoped record missing its package name with Name "Calculator" and no
    /// KeyName gets the Id "Store:Calculator".
    /// </summary>
    public AppScope Scope { get; init; }

    /// <summary>
    /// Windows knows this program through Windows Installer, so it can be removed with
    /// <c>msiexec /x</c> rather than the program's own wizard.
    /// </summary>
    public bool WindowsInstaller { get; init; }

    /// <summary>
    /// The hive this entry came from, in the form a registry snapshot writes: <c>HKLM</c>, or <c>HKLM-32</c>
    /// for the 32-bit view found on 64-bit Windows. The 32-bit view is a different place, not the
    /// 64-bit one seen twice.
    /// </summary>
    public string? RegistrySource { get; init; }

    /// <summary>
    /// The registry key name the entry was read from, exactly as Windows has it.
    /// </summary>
    public string? KeyName { get; init; }

    /// <summary>
    /// The package full name, for store apps only. Carries architecture and version as well as identity.
    /// </summary>
    public string? PackageFullName { get; init; }

    /// <summary>
    /// The package family name, for store apps only: <c>Microsoft.WindowsCalculator_8wekyb3d8bbwe</c>.
    /// Unlike the full name it carries no architecture or version.
    /// </summary>
    public string? PackageFamilyName { get; init; }

    /// <summary>
    /// A stable identity: package full name for store apps, otherwise scope plus registry key name
    /// (or the display name when there is no key). Used to tell apps apart across refreshes.
    /// </summary>
    public string Id => PackageFullName ?? $"{Scope}:{KeyName ?? Name}";

    /// <summary>
    /// Decided by Scope alone: PackageFullName and PackageFamilyName are not consulted, so a record
    /// counts as a store app only when its Scope says so.
    /// </summary>
    public bool IsStoreApp => Scope == AppScope.Store;
}
