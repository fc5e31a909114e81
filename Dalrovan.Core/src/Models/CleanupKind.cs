namespace Dalrovan.Core.Models;

/// <summary>What kind of job removed or restored something; stored by name in the audit log.</summary>
public enum CleanupKind { SmartClean, LargeFiles, Duplicates, Downloads, RecycleBinEmptied, Restore, Uninstall, Browser, StartupChange, Storage }
