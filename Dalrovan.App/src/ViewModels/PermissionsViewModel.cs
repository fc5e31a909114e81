/*
 * Presents the audit of app permission grants as a bindable page and runs the recurring check for
 * new grants. LoadAsync reads grants off the dispatcher thread, turns them into audit rows and
 * rebuilds Rows. Each row view model holds chip commands that call back into Remove. A
 * DispatcherTimer drives CheckAsync, which compares the current grant ids with those kept by
 * PermissionSeenStore, stores the new set and raises Alert. Removal and alerts both pass through
 * the plan's Pro gate.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

using Dalrovan.Core.Permissions;
using Dalrovan.Core.Plans;
using Dalrovan.Platform.Windows;


namespace Dalrovan.App.ViewModels;

/// <summary>One app, summarised, ready for the list: name, where it's from,
/// how recently it used anything, and the chips for each grant.</summary>
public sealed class PermissionRowViewModel(PermissionAudit.Row row, Action<PermissionAudit.Row, string> remove)
{
	public PermissionAudit.Row Row { get; } = row;

	public string Name => this.Row.Name;

	/// <summary>Where the app came from. A path for desktop programs; Windows gives no more for the rest.</summary>
	public string Where => AppPermissions.IsDesktop(Row.OriginalKey) ? Row.OriginalKey : "Microsoft Store app";

	/// <summary>
	/// Shows the UTC timestamp in local time as day, abbreviated month and year. A row with no
	/// timestamp still shows the line, as unknown.
	/// </summary>
	public string LastUsed =>
		Row.LastUsedUtc is { } when ? $"Last used {when.ToLocalTime():d MMM yyyy}" : "Last used: unknown";

	public bool Unused => Row.State == PermissionAudit.State.Unused;

	/// <summary>One chip per permission, clicking it takes it away.</summary>
	public System.Collections.Generic.IEnumerable<PermissionChip> Chips =>
		Row.Permissions.Select(permission => new PermissionChip(PermissionAudit.Label(permission), new RelayCommand(() => remove(Row, permission))));
}

/// <summary>A grant, with the action that takes it away.</summary>
public sealed record PermissionChip(string Label, RelayCommand RemoveCommand);

/// <summary>
/// Which apps can see you, and shut them off.
///
/// A recurring scan notes what's new since the last one and raises an alert for it.
/// </summary>
public sealed class PermissionsViewModel : PageViewModel
{
	private readonly AppModel _app;
	private readonly PermissionSeenStore _seen;
	private readonly DispatcherTimer _checkTimer;

	public ObservableCollection<PermissionRowViewModel> Rows { get; } = [];
	public AsyncCommand RefreshCommand { get; }
	public event Action<string>? Alert;

	public string Explanation =>
		"Which apps can use your camera, microphone, location, screen and files, and which haven't been used for a month." +
		" Click a permission to take it away.";

	private string _summary = "";
	public string Summary { get => _summary; private set => Set(ref _summary, value); }

	/// <summary>What happened to the last permission you removed.</summary>
	private string? _note;
	/// <summary>
	/// HasNote is read from the same field, so its change is raised here too, and a bound notice
	/// appears once Remove sets any text.
	/// </summary>
	public string? Note { get => _note; private set { Set(ref _note, value); OnPropertyChanged(nameof(this.HasNote)); } }
	public bool HasNote => _note is not null;

	private bool _loading;
	public bool Loading { get => _loading; private set => Set(ref _loading, value); }

	public bool ShowProBadge => !_app.Plan.IsPro;

	public bool AlertsOn
	{
		// Reads false on any non-Pro plan, even when the stored setting is on.
		get => _app.Plan.IsPro && _app.Services.Settings.PermissionAlerts;
		set
		{
			if (value && !_app.Plan.Allow(ProFeature.PermissionControl))
			{
				// The change is refused, but the notice still fires so a bound toggle rereads the
				// getter and flips back off.
				OnPropertyChanged(nameof(this.AlertsOn));

				return;
			}

			// The settings record is replaced by a copy carrying the new flag, handed to
			// UpdateSettings.
			_app.Services.UpdateSettings(_app.Services.Settings with { PermissionAlerts = value });
			OnPropertyChanged(nameof(this.AlertsOn));
		}
	}

	public override string Title => "App Permissions";
	public override string Glyph => "\uE72E";

	public PermissionsViewModel(AppModel app)
	{
		_app = app;
		_seen = new PermissionSeenStore(Path.Combine(app.Services.DataDirectory, "permissions-seen.txt"));

		// While Loading is true the can-execute check returns false, so the refresh button cannot
		// start a second LoadAsync over a running one.
		RefreshCommand = new AsyncCommand(LoadAsync, () => !Loading);

		// The first scan runs five minutes after start, then once an hour.
		_checkTimer = new DispatcherTimer(TimeSpan.FromMinutes(5), DispatcherPriority.Background, async (_, _) => await CheckAsync(), Dispatcher.CurrentDispatcher);
		_checkTimer.Start();
	}

	public override void OnShown()
	{
		// Each visit to the page rescans, unless a scan is already running.
		if (!Loading) RefreshCommand.Execute(null);
	}

	/// <summary>Reads the permission store and puts it on screen.</summary>
	private async Task LoadAsync()
	{
		Loading = true;

		// The finally block clears Loading even when reading the store throws, so refresh becomes
		// available again.
		try
		{
			// The scan goes off the dispatcher thread.
			var grants = await Task.Run(AppPermissions.Read);
			var rows = PermissionAudit.Rows(grants, DateTime.UtcNow);

			// After the await this runs back on the dispatcher, so the bound collection is rebuilt
			// on the UI thread, dropping every old row first.
			Rows.Clear();
			foreach (var row in rows) Rows.Add(new PermissionRowViewModel(row, Remove));

			Summary = PermissionAudit.Summary(rows);

			// A number on the nav button for the rows that haven't been used for a month.
			var unused = rows.Count(r => r.State == PermissionAudit.State.Unused);

			// With no unused rows the badge is null rather than zero.
			Badge = unused > 0 ? unused.ToString() : null;
			OnPropertyChanged(nameof(this.ShowProBadge));
		}
		finally { Loading = false; }
	}

	/// <summary>The recurring scan: what's new since the last one, and an alert if there is any.</summary>
	private async Task CheckAsync()
	{
		// Set before the account check, so even a skipped tick moves the timer from its
		// five-minute start to hourly.
		_checkTimer.Interval = TimeSpan.FromHours(1);

		// Without account access the scan doesn't run.
		if (!_app.AccountAccess) return;

		var grants = await Task.Run(AppPermissions.Read);
		var rows = PermissionAudit.Rows(grants, DateTime.UtcNow);
		var fresh = PermissionAudit.NewGrants(_seen.Load(), rows);

		// Saved before the alert check, so grants found while alerts are off count as seen and are
		// never announced later.
		_seen.Save(PermissionAudit.Ids(rows));

		// With three fresh grants the alert is the first sentence followed by "And 2 more new
		// permissions."; with two it ends "And 1 more new permission."
		if (fresh.Count == 0 || !AlertsOn) return;

		// One notice per scan, however many things were granted at once.
		Alert?.Invoke(fresh.Count == 1 ? fresh[0].Text : $"{fresh[0].Text} And {fresh.Count - 1} more new permission{(fresh.Count == 2 ? "" : "s")}.");
	}

	/// <summary>Takes a permission away. For the few apps whose permissions Windows records as allow/deny,
	/// that's done in one change; for desktop apps Windows has no per-permission control, so you're sent
	/// to Settings. Either way you can switch it back on in Settings.</summary>
	private void Remove(PermissionAudit.Row row, string permission)
	{
		// Without the Pro feature a chip click stops here and changes nothing.
		if (!_app.Plan.Allow(ProFeature.PermissionControl)) return;

		var words = PermissionAudit.Label(permission);

		// Desktop apps get no confirmation because nothing is changed for them; only Settings
		// opens.
		if (AppPermissions.IsDesktop(row.OriginalKey))
		{
			Note = $"Windows doesn't switch desktop apps off one by one. Settings is open: turn off “Let desktop apps access” for {words}, or uninstall {row.Name}.";
			AppPermissions.OpenSettings(permission);

			return;
		}

		if (!Dialogs.Confirm($"Take {words} away from {row.Name}?",
			$"{row.Name} won't be able to {PermissionAudit.Phrase(permission)}. You can switch it back on in Settings.", "Take Away"))
		{
			return;
		}

		// A store app's consent can be changed, in one move per permission, so that's what happens.
		var done = AppPermissions.Deny(row.OriginalKey, permission);

		// Deny's result chooses the note, and on failure Settings opens for the same permission.
		Note = done
			? $"{row.Name} no longer has {words}."
			: $"Windows didn't let Dalrovan change it. Settings is open: switch {row.Name} off there.";

		if (!done) AppPermissions.OpenSettings(permission);

		// Rescans whether or not the denial worked, so the rows and badge show the current state.
		RefreshCommand.Execute(null);
	}
}

/// <summary>A Pro row in the upgrade list: what you'd get.</summary>
public sealed record ProFeatureRow(string Title, string Detail);
