/*
 * The small vocabularies the technician works in: how careful a runbook is (FixLevel), what Plan
 * decided to do about one finding (FixDisposition), what an attempt came to (FixResultKind) and
 * whose runbook it is (RunbookSource). Records in the tech log store these by name, so a value may
 * be added but never renamed.
 */
namespace Dalrovan.Core.Tech;

/// <summary>How careful a runbook has to be before it changes anything.</summary>
public enum FixLevel
{
    /// <summary>Changes nothing that matters; the only level Plan lets run without asking.</summary>
    Harmless,
    /// <summary>A routine repair that may run on its own where its source allows it.</summary>
    Auto,
    /// <summary>Runs only after a person says yes.</summary>
    AskUser,
    /// <summary>Asks first and makes a restore point before changing anything.</summary>
    Guided,
    /// <summary>Nothing Dalrovan can repair; a person has to.</summary>
    Never,
}

/// <summary>What Plan decided to do about one finding.</summary>
public enum FixDisposition
{
    /// <summary>Runs now without asking.</summary>
    Auto,
    /// <summary>Offered; runs once a person says yes.</summary>
    Ask,
    /// <summary>Offered with a restore point first; never runs unasked.</summary>
    Guided,
    /// <summary>Needs a person: it can't be fixed here, or the fix didn't help.</summary>
    Escalate,
    /// <summary>Held back because the same fix ran recently.</summary>
    Blocked,
    /// <summary>Started by hand, so it starts once confirmed.</summary>
    Starting,
    /// <summary>A guided one started by hand, waiting for the person.</summary>
    WaitingForYou,
}

/// <summary>What one attempt came to.</summary>
public enum FixResultKind
{
    /// <summary>Practice mode: said what it would do and changed nothing.</summary>
    DryRun,
    /// <summary>Ran, with no way to check afterwards whether it worked.</summary>
    Applied,
    /// <summary>Ran, and the check afterwards found the problem gone.</summary>
    Fixed,
    /// <summary>Ran, and the problem is still there.</summary>
    DidntHelp,
    /// <summary>Could not run to the end.</summary>
    Failed,
    /// <summary>Not run: nobody said yes, or the plan held it back. Nothing changed.</summary>
    Declined,
    /// <summary>Ran and was reversed afterwards, so nothing it changed remains.</summary>
    Undone,
}

/// <summary>Whose runbook it is, which decides how far it is trusted.</summary>
public enum RunbookSource
{
    /// <summary>Written on this device by its owner, or shipped with Dalrovan.</summary>
    Own,
    /// <summary>Written by somebody else: imported from a file or a shared account.</summary>
    Shared,
}
