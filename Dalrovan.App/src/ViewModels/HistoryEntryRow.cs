/*
 * Wraps one audit entry as a Cleanup History row, turning its date, kind, counts and size into
 * display text. It also exposes the removed items and whether any of them can be put back.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;

namespace Dalrovan.App.ViewModels;

/// <summary>One row in Cleanup History.</summary>
public sealed class HistoryEntryRow(AuditEntry entry)
{
	public AuditEntry Entry { get; } = entry;

	public string When => Entry.DateUtc.ToLocalTime().ToString("g");
	public string Kind => Entry.Kind.Title();
	public string Summary => Entry.Summary;

	/// <summary>
	/// Permanent entries never show a skipped count, even when FailureCount is above zero.
	/// </summary>
	public string Detail => Entry.Permanent
		? $"{Formatting.Count(Entry.ItemCount, "item")} · {Formatting.Bytes(Entry.Bytes)} · permanent"
		: $"{Formatting.Count(Entry.ItemCount, "item")} · {Formatting.Bytes(Entry.Bytes)}" +
		  (Entry.FailureCount > 0 ? $" · {Entry.FailureCount} skipped" : "");

	/// <summary>Startup cleanups list no items.</summary>
	public List<RemovedItem> Items =>
		Entry.Items.Where(_ => Entry.Kind != CleanupKind.StartupChange).ToList();

	/// <summary>
	/// Like Items, startup entries never offer to put items back; nor do Put Back entries, whose
	/// items are already back, nor runs none of whose items is still in the bin (put back already,
	/// or emptied). Looked up once, when the row is made, not on every check of the command.
	/// </summary>
	public bool CanPutBack { get; } = entry.Kind is not (CleanupKind.Restore or CleanupKind.StartupChange)
		&& entry.Items.Any(i => i.RecycledPath is not null && Path.Exists(i.RecycledPath));
}
