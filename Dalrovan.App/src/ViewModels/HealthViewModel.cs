/*
 * Runs the drive-health page. LoadAsync reads every drive in the background, records NVMe readings
 * into the shared health history to estimate years left, and attaches any SATA counters that
 * ReadSataAsync fetched earlier; ReadSataAsync stores them in _sata and then reloads. The driver
 * panel runs DriverCheck over the Windows Update offers and shows one finding on the free plan or
 * all of them on Pro. It installs through an elevated helper and then checks again. The customer
 * report saves the signer fields to settings, builds from the injected ReportInput delegate, and
 * writes Markdown or HTML with an optional stored logo.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Dalrovan.Core.Activity;
using Dalrovan.Core.Health;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Tech;
using Dalrovan.Platform.Windows;
using Microsoft.Win32;

namespace Dalrovan.App.ViewModels;

public sealed class HealthViewModel : PageViewModel
{
	public override string Title => "Drive Health";
	public override string Glyph => "\uEDA2";

	/// <summary>
	/// Native error code on the Win32Exception raised when the administrator prompt is declined;
	/// both elevated calls compare against it so that a refusal is not reported as an error.
	/// </summary>
	private const int ElevationCancelled = 1223;

	private readonly AppModel _app;
	/// <summary>
	/// SATA counters from the last elevated read. This stays empty until ReadSataAsync succeeds and
	/// is kept across refreshes, so every LoadAsync reattaches the counters.
	/// </summary>
	private IReadOnlyList<SataReading> _sata = [];

	public ObservableCollection<DriveCard> Drives { get; } = [];
	public ObservableCollection<IntegrityProblem> Problems { get; } = [];

	private string _integritySummary = "Checks photos, videos, PDFs and Office documents in your profile for files that are cut short or won't open. Read-only.";
	public string IntegritySummary
	{
		get => _integritySummary;
		private set => Set(ref _integritySummary, value);
	}

	public HealthViewModel(AppModel app)
	{
		_app = app;
		// Page commands are disabled while the app runs any task, so a refresh cannot overlap a
		// scan. The driver commands below are gated by the panel's own _driversBusy flag instead.
		RefreshCommand = new AsyncCommand(LoadAsync, () => !_app.IsBusy);
		ReadSataCommand = new AsyncCommand(ReadSataAsync, () => !_app.IsBusy);
		IntegrityCommand = new AsyncCommand(IntegrityAsync, () => !_app.IsBusy);
		RevealCommand = new RelayCommand(parameter =>
		{
			if (parameter is string path) AppModel.Reveal(path);
		});
		// Who the report is signed with stays saved between sessions.
		var settings = app.Services.Settings;
		_technician = settings.ReportTechnician ?? "";
		_business = settings.ReportBusiness ?? "";
		_contact = settings.ReportContact ?? "";

		DriversCommand = new AsyncCommand(CheckDriversAsync, () => !_driversBusy);
		CloseDriversCommand = new RelayCommand(() => ShowDrivers = false);
		// The result of Allow is ignored here; if the plan changes, the PlanChanged handler below
		// redraws the rows.
		SeeAllDriversCommand = new RelayCommand(() => _app.Plan.Allow(ProFeature.DriverCheck));
		DriverFixCommand = new AsyncCommand(parameter => DriverFixAsync(parameter as DriverRow));
		InstallAllDriversCommand = new AsyncCommand(InstallAllDriversAsync, () => !_driversBusy);
		// Redraws the driver rows when the plan changes, so an upgrade reveals the hidden findings
		// without running a new check.
		_app.Plan.PlanChanged += ShowDriverRows;

		OpenReportCommand = new RelayCommand(() =>
		{
			if (_app.Plan.Allow(ProFeature.CustomerReport)) ShowReport = true;
		});
		CloseReportCommand = new RelayCommand(() => ShowReport = false);
		// Disabled while a report is being built, and also when no ReportInput delegate was
		// supplied at creation; this is what makes the null-forgiving call in CheckReportAsync
		// hold.
		CheckReportCommand = new AsyncCommand(CheckReportAsync, () => !_reportBusy && ReportInput is not null);
		SaveReportCommand = new RelayCommand(SaveReport, () => _report is not null);
		CopyReportCommand = new RelayCommand(() =>
		{
			if (_report is not null) System.Windows.Clipboard.SetText(CustomerReport.Markdown(_report));
		});
		ChooseLogoCommand = new RelayCommand(ChooseLogo);
		RemoveLogoCommand = new RelayCommand(() =>
		{
			// An IOException, such as a locked file, is swallowed. LogoText is raised either way
			// because it reads the disk each time.
			try { File.Delete(LogoPath); }
			catch (IOException) { }
			OnPropertyChanged(nameof(LogoText));
		});
	}

	public AsyncCommand RefreshCommand { get; }
	public AsyncCommand ReadSataCommand { get; }
	public AsyncCommand IntegrityCommand { get; }
	public RelayCommand RevealCommand { get; }

	// --- Drivers ------------------------------------------------------------

	public AsyncCommand DriversCommand { get; }
	public RelayCommand CloseDriversCommand { get; }
	public RelayCommand SeeAllDriversCommand { get; }

	public AsyncCommand DriverFixCommand { get; }
	public AsyncCommand InstallAllDriversCommand { get; }

	public ObservableCollection<DriverRow> DriverRows { get; } = [];
	private bool _showDrivers;
	public bool ShowDrivers
	{
		get => _showDrivers;
		set => Set(ref _showDrivers, value);
	}

	private bool _driversBusy;
	public bool DriversBusy
	{
		get => _driversBusy;
		private set
		{
			Set(ref _driversBusy, value);
			// The driver commands' canExecute reads _driversBusy, so WPF is told to requery them
			// whenever the flag flips.
			CommandManager.InvalidateRequerySuggested();
		}
	}

	private string _driversHeadline = "";
	public string DriversHeadline
	{
		get => _driversHeadline;
		private set => Set(ref _driversHeadline, value);
	}

	private string _driversMore = "";
	public string DriversMore
	{
		get => _driversMore;
		private set
		{
			Set(ref _driversMore, value);
			OnPropertyChanged(nameof(HasMoreDrivers));
		}
	}
	public bool HasMoreDrivers => _driversMore.Length > 0;

	/// <summary>Result of the last install or error.</summary>
	private string _driversMessage = "";
	public string DriversMessage
	{
		get => _driversMessage;
		private set => Set(ref _driversMessage, value);
	}

	/// <summary>
	/// Last DriverCheck result, kept so ShowDriverRows can redraw after a plan change and
	/// InstallAll can collect every update id.
	/// </summary>
	private DriverCheck.Result? _drivers;

	/// <summary>Pro only, and only when more than one finding has an update.</summary>
	public bool CanInstallAll =>
		_app.Plan.IsPro && (_drivers?.Findings.Count(f => f.UpdateId is not null) ?? 0) > 1;

	private async Task CheckDriversAsync()
	{
		// Opens the panel and clears the old rows first, so stale findings never show while the
		// check runs.
		ShowDrivers = true;
		DriversBusy = true;
		DriversHeadline = "Checking Device Manager and Windows Update. This can take a minute…";
		DriverRows.Clear();
		DriversMore = "";
		try
		{
			// Both the Windows Update search and the Device Manager read run off the UI thread.
			// Today's date is passed to Check formatted as yyyy-MM-dd.
			_drivers = await Task.Run(() =>
			{
				IReadOnlyList<WuDriver> offered;
				try { offered = WindowsDrivers.SearchUpdates(); }
				// Offline, or WUA busy: a report without versions that says so, not a failure.
				catch (Exception e) when (e is COMException or InvalidOperationException)
				{ offered = []; }
				return DriverCheck.Check(WindowsDrivers.Read(offered), DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
			});
			ShowDriverRows();
		}
		// Device Manager being locked down is a reason, not a crash.
		catch (Exception e) when (e is System.Management.ManagementException or UnauthorizedAccessException or COMException)
		{
			DriversHeadline = "Couldn't read drivers: " + e.Message;
		}
		finally { DriversBusy = false; }
	}

	private void ShowDriverRows()
	{
		// Does nothing until a check has finished, which matters because PlanChanged can fire
		// before any check.
		if (_drivers is not { } result) return;
		DriversHeadline = $"{result.Headline} ({result.Checked} checked)";
		DriverRows.Clear();
		// The free plan shows only the first finding. For example, 5 findings on the free plan
		// give one row and DriversMore reads "4 more found…"; on Pro all 5 show and DriversMore is
		// empty.
		var shown = _app.Plan.IsPro ? result.Findings : result.Findings.Take(1);
		foreach (var finding in shown) DriverRows.Add(new DriverRow(finding));
		var more = result.Findings.Count - DriverRows.Count;
		DriversMore = more > 0 ? $"{more} more found, each with what to do." : "";
		// CanInstallAll depends on the plan and on _drivers, and neither raises its own change
		// notification.
		OnPropertyChanged(nameof(CanInstallAll));
	}

	private async Task DriverFixAsync(DriverRow? row)
	{
		if (row is null) return;
		// A Device Manager fix opens it instead of installing anything; if the launch
		// fails, the message lands in DriversMessage.
		if (row.Finding.Fix == DriverCheck.FixKind.OpenDeviceManager)
		{
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("devmgmt.msc") { UseShellExecute = true }); }
			catch (System.ComponentModel.Win32Exception ex) { DriversMessage = ex.Message; }
			return;
		}
		// A row with no update id and no manual fix does nothing.
		if (row.Finding.UpdateId is not null)
			await InstallDriversAsync([row.Finding]);
	}

	private Task InstallAllDriversAsync() =>
		InstallDriversAsync(_drivers?.Findings.Where(f => f.UpdateId is not null).ToList() ?? []);

	/// <summary>Installs off Windows Update, then checks the drivers again.</summary>
	private async Task InstallDriversAsync(IReadOnlyList<DriverCheck.Finding> findings)
	{
		// Ids are made distinct, so two findings that share one update install it once. Plan.Allow
		// is asked only after confirming there is something to install.
		var ids = findings.Select(f => f.UpdateId).OfType<string>().Distinct().ToList();
		if (ids.Count == 0 || !_app.Plan.Allow(ProFeature.DriverCheck)) return;
		DriversBusy = true;
		DriversMessage = "Making a restore point and installing from Windows Update…";
		try
		{
			// The helper receives "--update <id>" for each update. Its results are read back as a
			// list of DriverInstallResult, and each becomes a "Title: Message" line.
			var results = await ElevatedReport.RequestAsync<List<DriverInstallResult>>(
				ElevatedReportKind.InstallDrivers, ids.SelectMany(id => new[] { "--update", id }));
			DriversMessage = string.Join("\n", results.Select(r => $"{r.Title}: {r.Message}"));
		}
		catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ElevationCancelled)
		{ DriversMessage = "The administrator prompt was declined, so nothing was installed."; }
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or System.IO.IOException or System.Text.Json.JsonException)
		{ DriversMessage = e.Message; }
		finally { DriversBusy = false; }

		// Runs after success or failure, outside the finally block, so the rows reflect what is
		// now installed; the check leaves DriversMessage in place.
		await CheckDriversAsync();
	}

	// --- Customer report ----------------------------------------------------

	public Func<string, Task<CustomerReport.Input>>? ReportInput { get; init; }

	private bool _showReport;
	public bool ShowReport
	{
		get => _showReport;
		set => Set(ref _showReport, value);
	}

	private string _technician;
	/// <summary>
	/// A null from the binding becomes an empty string, so Trim in CheckReportAsync never meets
	/// null.
	/// </summary>
	public string Technician { get => _technician; set => Set(ref _technician, value ?? ""); }

	private string _business;
	public string Business { get => _business; set => Set(ref _business, value ?? ""); }

	private string _contact;
	public string Contact { get => _contact; set => Set(ref _contact, value ?? ""); }

	private string _customer = "";
	public string Customer { get => _customer; set => Set(ref _customer, value ?? ""); }

	private CustomerReport.Report? _report;

	private string _reportText = "";
	public string ReportText
	{
		get => _reportText;
		private set { Set(ref _reportText, value); OnPropertyChanged(nameof(HasReport)); }
	}
	public bool HasReport => _report is not null;

	private bool _reportBusy;
	public bool ReportBusy { get => _reportBusy; private set => Set(ref _reportBusy, value); }

	public bool ProBadge => !_app.Plan.IsPro;

	/// <summary>
	/// The logo is stored under a fixed name with no extension; ChooseLogo checks its content type
	/// before writing it.
	/// </summary>
	private string LogoPath => Path.Combine(_app.Services.DataDirectory, "report-logo");

	/// <summary>
	/// Reads the disk on every get, so code that writes or deletes the file raises this property
	/// afterwards.
	/// </summary>
	public string LogoText => !File.Exists(LogoPath) ? "No logo" : "Logo chosen";

	public RelayCommand OpenReportCommand { get; }
	public RelayCommand CloseReportCommand { get; }
	public AsyncCommand CheckReportCommand { get; }
	public RelayCommand SaveReportCommand { get; }
	public RelayCommand CopyReportCommand { get; }
	public RelayCommand ChooseLogoCommand { get; }
	public RelayCommand RemoveLogoCommand { get; }

	private async Task CheckReportAsync()
	{
		// The signer fields are saved trimmed before the build starts, so they persist even if the
		// build throws; the bound properties keep their untrimmed text.
		_app.Services.UpdateSettings(_app.Services.Settings with
		{
			ReportTechnician = Technician.Trim(),
			ReportBusiness = Business.Trim(),
			ReportContact = Contact.Trim()
		});
		ReportBusy = true;
		try
		{
			// Exceptions are not caught here. The finally block only resets ReportBusy, and
			// _report keeps its previous value.
			var gathered = await ReportInput!(Customer);
			_report = CustomerReport.Build(gathered, DateTime.Now, Formatting.Bytes);
			// The ReportText setter also raises HasReport, which reads _report, so _report must be
			// assigned first.
			ReportText = CustomerReport.Markdown(_report);
		}
		finally { ReportBusy = false; }
	}

	private void SaveReport()
	{
		if (_report is null) return;
		var dialog = new SaveFileDialog
		{
			Title = "Save the customer report",
			FileName = string.Concat(_report.Title.Split(Path.GetInvalidFileNameChars())) + ".html",
			Filter = "Web page, print it to PDF from your browser (*.html)|*.html|Text (*.md)|*.md",
			InitialDirectory = _app.Services.Folders.Documents
		};
		if (dialog.ShowDialog() != true) return;
		// The logo is embedded only in the HTML output.
		var logo = File.Exists(LogoPath) ? File.ReadAllBytes(LogoPath) : null;
		// Any name that does not end in .md is written as HTML.
		File.WriteAllText(dialog.FileName,
			dialog.FileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
				? CustomerReport.Markdown(_report)
				: CustomerReport.Html(_report, logo));
		// Only HTML files are opened afterwards, so the user can print them to PDF from the
		// browser.
		if (dialog.FileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
	}

	private void ChooseLogo()
	{
		var dialog = new OpenFileDialog
		{
			Title = "Choose your logo",
			Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
		};
		if (dialog.ShowDialog() != true) return;
		var bytes = File.ReadAllBytes(dialog.FileName);
		// Rejects files over 2,000,000 bytes and content that ImageType doesn't recognise. The
		// check is on the bytes, not on the extension.
		if (bytes.Length > 2_000_000 || CustomerReport.ImageType(bytes) is null)
		{
			Dialogs.Info("Logo", "Choose a PNG or JPEG up to 2 MB.");
			return;
		}
		File.WriteAllBytes(LogoPath, bytes);
		OnPropertyChanged(nameof(LogoText));
	}

	public override void OnShown()
	{
		// Loads automatically only while the list is empty and the app is idle; after that, the
		// page is reloaded through Refresh.
		if (Drives.Count == 0 && !_app.IsBusy) RefreshCommand.Execute(null);
	}

	private async Task LoadAsync()
	{
		var history = _app.Services.HealthHistory;
		// Captured before the background work starts, so that work uses one fixed snapshot even if
		// _sata is replaced meanwhile.
		var sata = _sata;
		var cards = await _app.RunAsync("Reading drive health", (_, _) =>
		{
			var list = new List<DriveCard>();
			foreach (var drive in Dalrovan.Platform.Windows.Drives.Read())
			{
				double? yearsLeft = null;
				// Only NVMe drives with a serial get a recorded reading and a years-left estimate;
				// all other drives keep yearsLeft null.
				if (drive.Nvme is { } nvme && drive.Serial.Length > 0)
				{
					// Each press adds a reading, and the trend runs over time.
					history.Record(drive.Serial, nvme, DateTime.UtcNow);
					yearsLeft = HealthHistory.YearsLeft(history.Readings(drive.Serial));
				}
				// A SATA counter belongs to one drive; the serial and position are what tie them.
				var counter = sata.FirstOrDefault(s => s.Number == drive.Number && s.Serial.Length > 0 &&
					s.Serial.Equals(drive.Serial, StringComparison.OrdinalIgnoreCase));
				// Sets Sata on a copy of the drive. A counter with an empty serial never matches,
				// and no match leaves Sata null.
				list.Add(new DriveCard(drive with { Sata = counter?.Health }, yearsLeft));
			}
			return list;
		});
		Drives.Clear();
		// Failing drives come first, because true sorts above false in descending order; after
		// that, cards are ordered by drive number.
		foreach (var card in cards.OrderByDescending(c => c.Verdict == DriveVerdict.Failing).ThenBy(c => c.Drive.Number))
			Drives.Add(card);

		// Unknown verdicts are ignored. If none are left, the default Good gives no badge;
		// otherwise Max takes the highest-valued verdict, and the badge follows from it.
		var worst = cards.Select(c => c.Verdict).Where(v => v != DriveVerdict.Unknown).DefaultIfEmpty(DriveVerdict.Good).Max();
		Badge = worst switch
		{
			DriveVerdict.Watch => "Check",
			DriveVerdict.Failing => "At risk",
			_ => null
		};
	}

	// SATA counters are a management interface, so Windows makes Dalrovan ask first.
	private async Task ReadSataAsync()
	{
		// Returns before Windows is asked at all if the user declines this dialog.
		if (!Dialogs.Confirm("Read SATA drive counters?",
			"Windows asks for administrator permission to read drive temperature, hours and errors. This check only reads drive information.",
			"Read counters"))
			return;
		try
		{
			// Stored before reloading, because LoadAsync reads _sata to attach the counters.
			_sata = await _app.RunTaskAsync("Reading SATA counters", (_, ct) =>
				ElevatedReport.RequestAsync<List<SataReading>>(ElevatedReportKind.ReadSata, [], ct), keepOnError: true);
			await LoadAsync();
			// Shown when the read succeeded but no counter matched any drive's number and serial.
			if (Drives.All(d => d.Drive.Sata is null))
				Dialogs.Info("SATA counters", "Windows didn't report SATA counters that Dalrovan could match to a drive.");
		}
		catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ElevationCancelled) { }
	}

	private async Task IntegrityAsync()
	{
		// The walk is reused from Review when there is one; reading a profile can take minutes.
		var walk = await _app.WalkAsync(refresh: _app.LastWalk is null);
		var problems = await _app.RunAsync("Checking files", (p, ct) => IntegrityChecker.Scan(walk.Records, p, ct));
		Problems.Clear();
		foreach (var problem in problems) Problems.Add(problem);
		// Whenever there are problems, both counts are shown even if one of them is zero. Problems
		// of any other severity count toward neither.
		IntegritySummary = problems.Count == 0
			? "No damaged files found."
			: Formatting.Count(problems.Count(p => p.Severity == IntegritySeverity.Damaged), "damaged file") + " and " +
			  Formatting.Count(problems.Count(p => p.Severity == IntegritySeverity.Suspicious), "suspicious file") + ". Dalrovan doesn't change them.";
	}
}
