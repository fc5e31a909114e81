/*
 * What one uninstall came to: an outcome the caller can branch on and a sentence it can show as is.
 */
namespace Dalrovan.Platform.Windows;

/// <summary>How an uninstall ended, as checked afterwards rather than as the uninstaller claimed.</summary>
public enum UninstallOutcome
{
    /// <summary>The program's entry is gone.</summary>
    Removed,
    /// <summary>There was nothing to run, or the recorded uninstaller is missing.</summary>
    NoUninstaller,
    /// <summary>Windows refused the removal.</summary>
    Blocked,
    /// <summary>The removal could not be started or threw.</summary>
    Failed,
    /// <summary>The administrator prompt was declined; nothing changed.</summary>
    Cancelled,
    /// <summary>The uninstaller ended but the program is still registered.</summary>
    StillInstalled,
    /// <summary>The removal was confirmed by looking again.</summary>
    Verified,
}

/// <summary>The outcome of an uninstall and the message that says what happened.</summary>
public sealed record UninstallResult(UninstallOutcome Outcome, string Message);
