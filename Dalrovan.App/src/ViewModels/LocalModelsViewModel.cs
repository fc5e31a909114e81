/*
 * The built-in assistant's models. Every entry of Core's LocalModels catalog gets a row; its weights
 * are kept as <data folder>\models\<file>. A row's download streams the catalog URL into a .part
 * file, checks it against the catalog's SHA-256 and only then gives it its real name; the first
 * download also fetches the pinned llama.cpp runtime for this processor into
 * <data folder>\runtime\<tag>, checked the same way and extracted entry by entry through
 * IsSafeEntry. The chosen model is saved as LocalModelId and turns the assistant to the built-in
 * engine. Server runs llama-server from that runtime on 127.0.0.1 at a free port, with a fresh
 * random key for each start, and stops it again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Input;
using Dalrovan.Core.Assistant;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;

namespace Dalrovan.App.ViewModels;

/// <summary>Downloads the local models, remembers the chosen one and owns the server that runs it.</summary>
public sealed class LocalModelsViewModel : ObservableObject
{
    private readonly AppModel _app;
    /// <summary>One runtime install at a time, so two downloads don't fetch it into the same file.</summary>
    private readonly SemaphoreSlim _runtimeGate = new(1, 1);
    /// <summary>No overall timeout: a model is gigabytes, and a download ends by finishing or by Cancel.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public LocalModelsViewModel(AppModel app)
    {
        _app = app;
        ModelsFolder = Path.Combine(app.Services.DataDirectory, "models");
        var runtime = LocalModels.RuntimeFor(RuntimeInformation.OSArchitecture);
        Server = new LocalModelServer(Path.Combine(app.Services.DataDirectory, "runtime", runtime.Tag), ModelsFolder);
        Rows = LocalModels.Catalog.Select(m => new LocalModelRow(this, m, File.Exists(PathOf(m)))).ToList();
    }

    /// <summary>Raised when the usable model changes: one was chosen or finished downloading.</summary>
    public event Action? Changed;

    /// <summary>Where the weights are kept.</summary>
    public string ModelsFolder { get; }
    /// <summary>The llama.cpp server the assistant and the agent talk to.</summary>
    public LocalModelServer Server { get; }
    /// <summary>One row per catalog entry, in catalog order.</summary>
    public IReadOnlyList<LocalModelRow> Rows { get; }

    /// <summary>The file a model's weights are kept in.</summary>
    public string PathOf(LocalModel model) => Path.Combine(ModelsFolder, model.File);

    /// <summary>
    /// The model saved as LocalModelId, when it is downloaded and the plan offers it (Pro-only ids
    /// need Pro, as in LocalModels.SetupChoices); otherwise null. Choosing one saves it and switches
    /// the assistant to the built-in engine.
    /// </summary>
    public LocalModel? Selected
    {
        get
        {
            var m = LocalModels.Find(_app.Services.Settings.LocalModelId);
            return m is not null && File.Exists(PathOf(m))
                   && (_app.Plan.IsPro || !PlanLimits.ProModelIds.Contains(m.Id)) ? m : null;
        }
        set
        {
            // A Pro-only model needs Pro; on refusal the binding reads back the old choice.
            if (value is not null && PlanLimits.ProModelIds.Contains(value.Id) && !_app.Plan.Allow(ProFeature.LargeModels))
            { OnPropertyChanged(); return; }
            var s = _app.Services.Settings;
            _app.Services.UpdateSettings(s with
            {
                LocalModelId = value?.Id ?? "",
                AssistantEngine = value is null ? s.AssistantEngine : "builtIn"
            });
            OnPropertyChanged();
            foreach (var row in Rows) row.Refresh();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Fetches a row's model (and the runtime, the first time). Failures and cancelling end in the
    /// row's Status; a finished download becomes the choice when none is made yet.
    /// </summary>
    internal async Task DownloadAsync(LocalModelRow row, CancellationToken ct)
    {
        // Pro-only models stay behind the same check the setup choices apply.
        if (row.IsPro && !_app.Plan.Allow(ProFeature.LargeModels)) return;
        row.Downloading = true;
        row.Progress = 0;
        try
        {
            if (Server.ServerPath is null)
            {
                row.Status = "Fetching the model runtime…";
                await InstallRuntimeAsync(ct);
            }
            row.Status = "Downloading…";
            await FetchAsync(row.Model.Url, row.Model.Sha256, row.Model.Bytes, PathOf(row.Model),
                new Progress<double>(p => row.Progress = p), ct);
            row.Status = "";
        }
        catch (OperationCanceledException) { row.Status = "Download cancelled."; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or UnauthorizedAccessException)
        {
            row.Status = "Download failed: " + ex.Message;
        }
        finally
        {
            row.Downloading = false;
            row.Installed = File.Exists(PathOf(row.Model));
            CommandManager.InvalidateRequerySuggested();
        }
        if (!row.Installed) return;
        if (Selected is null) Selected = row.Model;
        else Changed?.Invoke();
    }

    /// <summary>
    /// Downloads the pinned runtime archive for this processor and unpacks it beside the models,
    /// refusing any entry that would land outside its folder.
    /// </summary>
    private async Task InstallRuntimeAsync(CancellationToken ct)
    {
        await _runtimeGate.WaitAsync(ct);
        try
        {
            // Another download may have installed it while this one waited.
            if (Server.ServerPath is not null) return;
            var runtime = LocalModels.RuntimeFor(RuntimeInformation.OSArchitecture);
            var folder = Server.RuntimeFolder;
            var zip = folder + ".zip";
            var staging = folder + ".part";
            await FetchAsync(runtime.Url, runtime.Sha256, runtime.Bytes, zip, null, ct);
            try
            {
                await Task.Run(() =>
                {
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    using var archive = ZipFile.OpenRead(zip);
                    foreach (var entry in archive.Entries)
                    {
                        if (!LocalModels.IsSafeEntry(entry.FullName))
                            throw new InvalidDataException($"The runtime archive holds an unsafe path: {entry.FullName}");
                        var target = Path.Combine(staging, entry.FullName.Replace('\\', '/'));
                        // Entries ending in a slash are folders.
                        if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        entry.ExtractToFile(target, true);
                    }
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    Directory.Move(staging, folder);
                }, ct);
            }
            finally
            {
                File.Delete(zip);
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        finally { _runtimeGate.Release(); }
    }

    /// <summary>
    /// Streams url into target through a .part file, hashing as it goes; the file only takes its
    /// real name when the SHA-256 matches (when one is given). Progress reports 0 to 1 of bytes.
    /// </summary>
    private static async Task FetchAsync(string url, string sha256, long bytes, string target,
                                         IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        try
        {
            // Off the UI thread: gigabytes of hashing and writing. Progress posts back to it.
            await Task.Run(async () =>
            {
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var source = await response.Content.ReadAsStreamAsync(ct))
                await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
                {
                    var buffer = new byte[1 << 20];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        progress?.Report(bytes > 0 ? Math.Min(1, (double)done / bytes) : 0);
                    }
                }
                if (!string.IsNullOrEmpty(sha256) &&
                    !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download doesn't match its checksum, so it wasn't kept.");
                File.Move(part, target, overwrite: true);
            }, ct);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }
}

/// <summary>One catalog model: whether it is downloaded, and its download's progress.</summary>
public sealed class LocalModelRow : ObservableObject
{
    private readonly LocalModelsViewModel _owner;
    private CancellationTokenSource? _cts;
    private bool _installed;
    private bool _downloading;
    private double _progress;
    private string _status = "";

    internal LocalModelRow(LocalModelsViewModel owner, LocalModel model, bool installed)
    {
        _owner = owner;
        Model = model;
        _installed = installed;
        DownloadCommand = new AsyncCommand(async () =>
        {
            using var cts = _cts = new CancellationTokenSource();
            try { await _owner.DownloadAsync(this, cts.Token); }
            finally { _cts = null; }
        }, () => !Installed && !Downloading);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => Downloading);
        UseCommand = new RelayCommand(() => _owner.Selected = Model, () => Installed && !IsSelected);
    }

    public LocalModel Model { get; }
    /// <summary>Whether this model needs Pro (PlanLimits.ProModelIds).</summary>
    public bool IsPro => PlanLimits.ProModelIds.Contains(Model.Id);
    public string Size => Formatting.Bytes(Model.Bytes);

    public bool Installed { get => _installed; internal set => Set(ref _installed, value); }
    public bool Downloading { get => _downloading; internal set => Set(ref _downloading, value); }
    /// <summary>How far the download is, 0 to 1.</summary>
    public double Progress { get => _progress; internal set => Set(ref _progress, value); }
    /// <summary>What the download is doing, or why it stopped; empty when there is nothing to say.</summary>
    public string Status { get => _status; internal set => Set(ref _status, value); }
    /// <summary>Whether this is the model the assistant uses.</summary>
    public bool IsSelected => _owner.Selected == Model;

    public AsyncCommand DownloadCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand UseCommand { get; }

    internal void Refresh() => OnPropertyChanged(nameof(IsSelected));
}

/// <summary>
/// The llama.cpp server that runs a downloaded model, reachable only on 127.0.0.1 and only with
/// the key it was started with. Url and Key stay null until it answers its health check.
/// </summary>
public sealed class LocalModelServer
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly HttpClient Probe = new() { Timeout = TimeSpan.FromSeconds(5) };
    private Process? _process;
    private LocalModel? _model;
    private readonly string _modelsFolder;
    private string _lastLine = "";

    internal LocalModelServer(string runtimeFolder, string modelsFolder)
    {
        RuntimeFolder = runtimeFolder;
        _modelsFolder = modelsFolder;
        // The server is a child of this app and must not outlive it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    /// <summary>Where the pinned runtime is unpacked.</summary>
    internal string RuntimeFolder { get; }
    /// <summary>llama-server.exe inside the runtime, or null while the runtime isn't installed.</summary>
    internal string? ServerPath => Directory.Exists(RuntimeFolder)
        ? Directory.EnumerateFiles(RuntimeFolder, "llama-server.exe", SearchOption.AllDirectories).FirstOrDefault()
        : null;

    /// <summary>The running server's loopback address, or null when none is ready.</summary>
    public Uri? Url { get; private set; }
    /// <summary>The bearer key the running server demands, or null.</summary>
    public string? Key { get; private set; }

    /// <summary>
    /// Runs the model, returning once the server answers; a server already running this model is
    /// kept. Throws InvalidOperationException when the runtime or weights are missing or the server
    /// stops or doesn't come up, Win32Exception when it can't be started.
    /// </summary>
    public async Task StartAsync(LocalModel model, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_model == model && Url is not null && _process is { HasExited: false }) return;
            Stop();
            var exe = ServerPath ?? throw new InvalidOperationException("The model runtime isn't installed. Download a model to fetch it.");
            var weights = Path.Combine(_modelsFolder, model.File);
            if (!File.Exists(weights)) throw new InvalidOperationException($"{model.Label} isn't downloaded.");

            var port = FreePort();
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var start = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Requests name the model "local"; the chat template (--jinja) is what lets it call tools.
            foreach (var arg in new[] { "--model", weights, "--host", "127.0.0.1", "--port", port.ToString(),
                                        "--alias", "local", "--ctx-size", "8192", "--jinja", "--n-gpu-layers", "99" })
                start.ArgumentList.Add(arg);
            // The key goes through the environment, so it doesn't show on the command line.
            start.Environment["LLAMA_API_KEY"] = key;

            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            _lastLine = "";
            DataReceivedEventHandler keep = (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _lastLine = e.Data; };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.Exited += (_, _) => { if (_process == process) { Url = null; Key = null; _model = null; } };
            _process = process;
            _model = model;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var url = new Uri($"http://127.0.0.1:{port}/");
            // Loading gigabytes of weights takes a while; /health answers 503 until the model is in.
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                // Stop from elsewhere (switching to Ollama) ends the wait.
                if (_process != process) throw new InvalidOperationException("The model server was stopped.");
                if (process.HasExited)
                    throw new InvalidOperationException("The model server stopped" + (_lastLine.Length > 0 ? ": " + _lastLine : "."));
                try
                {
                    using var probe = new HttpRequestMessage(HttpMethod.Get, new Uri(url, "health"));
                    probe.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
                    using var response = await Probe.SendAsync(probe, ct);
                    if (response.IsSuccessStatusCode) break;
                }
                catch (HttpRequestException) { /* not listening yet */ }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { /* probe timed out */ }
                if (DateTime.UtcNow > deadline)
                {
                    Stop();
                    throw new InvalidOperationException("The model server didn't start in time.");
                }
                await Task.Delay(500, ct);
            }
            Url = url;
            Key = key;
        }
        catch
        {
            // A server that didn't come up isn't left running.
            Stop();
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Ends the server, if one runs, with anything it started.</summary>
    public void Stop()
    {
        var process = _process;
        _process = null;
        _model = null;
        Url = null;
        Key = null;
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { /* already gone */ }
        process.Dispose();
    }

    /// <summary>A loopback port nothing listens on right now.</summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
