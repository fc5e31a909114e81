/*
 * Carries the ViolationKind and the offending path for a refused deletion, and Describe turns that
 * pair into a user-facing sentence with one wording per kind.
 */
namespace Dalrovan.Core.Safety;

/// <summary>
/// Thrown by <see cref="FileSafetyValidator.Validate"/> when a path can't be removed.
/// Carries a typed <see cref="Kind"/> so the UI can show why and the deletion layer
/// can refuse without inspecting paths again. Safety checking is fail-closed: anything
/// the validator can't prove is removable ends up here.
/// </summary>
public sealed class SafetyViolationException : Exception
{
    public ViolationKind Kind { get; }
    public string Path { get; }

    public SafetyViolationException(ViolationKind kind, string path, string? detail = null)
        : base(Describe(kind, path, detail))
    {
        Kind = kind;
        Path = path;
    }

    /// <summary>
    /// Only InvalidPath uses detail, falling back to "invalid" when it is null: kind InvalidPath,
    /// detail null and path C:\a give "Rejected path (invalid): C:\a". Any unlisted kind yields
    /// just the path.
    /// </summary>
    private static string Describe(ViolationKind kind, string path, string? detail) => kind switch
    {
        ViolationKind.InvalidPath => $"Rejected path ({detail ?? "invalid"}): {path}",
        ViolationKind.Missing => $"No longer exists: {path}",
        ViolationKind.ProtectedSystemLocation => $"Protected Windows location: {path}",
        ViolationKind.ProtectedUserData => $"Protected personal data: {path}",
        ViolationKind.ContainerFolder => $"Essential folder can't be removed itself: {path}",
        ViolationKind.OutsideApprovedLocations => $"Outside the places Dalrovan cleans: {path}",
        ViolationKind.UserExcluded => $"Excluded in Settings: {path}",
        ViolationKind.SystemFile => $"Marked as a Windows system file: {path}",
        ViolationKind.Link => $"Link or junction (Dalrovan doesn't remove these): {path}",
        ViolationKind.CloudOnly => $"Online-only cloud file (no copy on this PC to put back): {path}",
        _ => path,
    };
}
