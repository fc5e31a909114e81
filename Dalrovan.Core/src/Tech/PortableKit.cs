/*
 * Finds a portable kit from a marker file beside the running executable, builds new kits, and
 * records each visit as a session saved to JSON. Find reads the marker and decides whether visit
 * data lives on the stick or in host temp. Start takes a footprint baseline and creates a Session
 * that saves itself after every change. End uses that baseline to remove what the visit added and
 * to record what remains. FinishInterrupted ends on-stick sessions from the same machine that were
 * never given an end time. Each Session guards its state with a lock, and its JSON file is the
 * copy that survives a crash.
 */
using System.IO;
using System.Text.Json;

namespace Dalrovan.Core.Tech;

/// <summary>
/// A stick kit that visits leave nothing on the host: the marker names the folder, folder rides along on USB.
/// <c>Dalrovan Portable/portable.json</c> <c>{"storage":"stick"}</c> (or <c>"temp"</c>, its on-disk spelling means
/// host temp).
/// </summary>
public sealed record PortableKit(string Root, bool OnStick)
{
    /// <summary>
    /// Web defaults use camelCase names and match property names case-insensitively, so the
    /// marker's "storage" fills Marker.Storage. The enum converter writes enums in saved sessions
    /// as names, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }};

    public const string FolderName = "Dalrovan Portable";

    /// <summary>The kit beside the running exe; null means: open our own window.</summary>
    public static PortableKit? Find(string exe)
    {
        var dir = Path.GetDirectoryName(exe);
        // A bare file name has no directory, so there is no folder to look in for a kit.
        if (string.IsNullOrEmpty(dir)) return null;
        var kit = Path.Combine(dir, FolderName);
        try
        {
            // A missing folder, a missing file or malformed JSON all land in the catch and give
            // null, so a plain copy of the exe runs as a normal install.
            var mark = JsonSerializer.Deserialize<Marker>(File.ReadAllText(Path.Combine(kit, "portable.json")), Json);
            // "stick" counts as on-stick only if the folder takes a write right now, so a
            // read-only stick behaves like "temp". Any other value, or a marker that is JSON null,
            // gives null.
            return mark?.Storage switch
            {
                "stick" => new PortableKit(kit, CanWrite(kit)),
                "temp" => new PortableKit(kit, false),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            // CreateNew never touches an existing file, and DeleteOnClose removes the probe when
            // the using block ends, so a successful probe leaves nothing behind.
            using var _ = new FileStream(Path.Combine(dir, Path.GetRandomFileName()), FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Version is written into new markers, but Find only looks at Storage.
    /// </summary>
    private sealed record Marker(string Storage, int Version = 1);

    /// <summary>
    /// Make that kit at <paramref name="target"/> from the running exe: copies every Dalrovan exe beside it.
    /// Marker last: a half-made kit is not a kit.
    /// </summary>
    public static string Make(string target, string exe)
    {
        var dir = Path.GetDirectoryName(exe)!;
        // Only executables whose names start with "dalrovan", in any case, are copied.
        var ours = Directory.GetFiles(dir, "*.exe")
            .Where(f => Path.GetFileName(f).StartsWith("dalrovan", StringComparison.OrdinalIgnoreCase)).ToList();
        var dests = ours.Select(f => Path.Combine(target, Path.GetFileName(f))).ToList();
        // If any of them would overwrite a file, the copy is refused before anything is written.
        if (dests.Any(File.Exists)) throw new IOException("Dalrovan is already in that folder.");
        // If a copy fails partway, no marker exists yet, so Find returns null for the partial
        // folder.
        for (var i = 0; i < ours.Count; i++) File.Copy(ours[i], dests[i]);
        Directory.CreateDirectory(Path.Combine(target, FolderName));
        File.WriteAllText(Path.Combine(target, FolderName, "portable.json"),
            JsonSerializer.Serialize(new Marker("stick"), Json));
        return Path.Combine(target, Path.GetFileName(exe));
    }

    /// <summary>The technician's folder on the stick; null when there is no stick.</summary>
    public string? KeepDirectory => OnStick ? Directory.CreateDirectory(Path.Combine(Root, "Technician")).FullName : null;

    /// <summary>Open a visit. The footprint is read at the start and the session saved at once.</summary>
    public Session Start(VisitFootprint footprint, string computer, string machine, DateTime? nowUtc = null)
    {
        // Callers can pass nowUtc to fix the start time; otherwise the current UTC time is used.
        var started = nowUtc ?? DateTime.UtcNow;
        var host = PortableVisit.SafeHostName(computer);
        // Four hex characters from a fresh GUID keep two visits to the same host in the same
        // minute out of one folder, for example "… HOST 3fa9".
        var salt = Guid.NewGuid().ToString("N")[..4];
        // On the stick, folders are named by local start minute, host and salt. Off the stick,
        // each visit gets a GUID-named folder in host temp that End deletes.
        var dir = OnStick
            ? Path.Combine(Root, "Sessions", $"{started.ToLocalTime():yyyy-MM-dd HHmm} {host} {salt}")
            : Path.Combine(Path.GetTempPath(), $"Dalrovan visit {Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        // The baseline records, per item id, whether that item existed when the visit began. It is
        // later passed back as Before so that items already there can be told apart from items the
        // visit added.
        var before = footprint.Read().ToDictionary(i => i.Id, i => i.After);
        var session = new Session(this, dir,
            new State(started, host, machine, null, before, new List<PortableVisit.Event>(), null));
        // Saving at once means a crash right after starting still leaves a session.json for
        // FinishInterrupted to find, on the stick.
        session.Save();
        return session;
    }

    /// <summary>The saved record of one visit.</summary>
    public sealed record State(DateTime StartedUtc, string Host, string Machine, DateTime? EndedUtc,
        Dictionary<string, bool> Before, List<PortableVisit.Event> Events, IReadOnlyList<string>? LeftBehind);

    /// <summary>
    /// Close out the visits on this machine that a crash or a pulled cable left open: nothing sits open because a
    /// record exists, it sits open because nobody closed it, and this is what closes them.
    /// </summary>
    public void FinishInterrupted(VisitFootprint footprint, string machine)
    {
        var sessions = Path.Combine(Root, "Sessions");
        // Only on-stick kits keep sessions between runs. An empty machine name is refused, so it
        // cannot match sessions that also recorded none.
        if (!OnStick || machine.Length == 0 || !Directory.Exists(sessions)) return;
        foreach (var dir in Directory.GetDirectories(sessions))
        {
            State? state;
            // An unreadable or corrupt session folder is skipped rather than stopping the scan.
            try { state = JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(dir, "session.json")), Json); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { continue; }
            // Only sessions with no end time that were recorded on this same machine are closed,
            // because their baseline describes this host.
            if (state is null || state.EndedUtc is not null || state.Machine != machine) continue;
            // End stores EndedUtc, so the next scan skips this session.
            new Session(this, dir, state).End(footprint);
        }
    }

    /// <summary>One visit. Every later method is about it: this is the object the engine carries.</summary>
    public sealed class Session
    {
        /// <summary>
        /// This is the session folder that holds session.json and the Data subfolder.
        /// </summary>
        private string _dir;
        /// <summary>
        /// The lock guards the event list and the replacement of State, so Save never serializes a
        /// list that is being changed.
        /// </summary>
        private readonly object _gate = new();
        public Session(PortableKit kit, string dir, State state) { _dir = dir; State = state; Kit = kit; DataDirectory = Path.Combine(dir, "Data"); }

        public State State { get; private set; }

        public PortableKit Kit { get; }
        /// <summary>The folder Dalrovan keeps its data in for this visit.</summary>
        public string DataDirectory { get; }
        /// <summary>Where the report goes: the stick while there is one, otherwise the desktop; never the host's AppData.</summary>
        public string ReportsDirectory =>
            Kit.OnStick ? Path.Combine(Kit.Root, "Reports") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>Minutes so far (at the end: the whole visit).</summary>
        public int Minutes => (int)((State.EndedUtc ?? DateTime.UtcNow) - State.StartedUtc).TotalMinutes;

        /// <summary>Record something that happened.</summary>
        public void Note(PortableVisit.EventKind kind, string title, bool ok = true, DateTime? atUtc = null)
        {
            // Each note is saved at once, so a crash loses at most the note being written.
            lock (_gate) { State.Events.Add(new PortableVisit.Event(kind, title, ok, atUtc ?? DateTime.UtcNow)); Save(); }
        }

        /// <summary>Everything that happened this visit, in the order it happened in (the recording order is not the clock's).</summary>
        public IReadOnlyList<PortableVisit.Event> Events
        { get { lock (_gate) { return [.. State.Events.OrderBy(e => e.AtUtc)]; } } }

        internal void Save()
        {
            // Save failures are swallowed so that a pulled stick does not stop the visit. The file
            // then keeps the last state that was written.
            try { File.WriteAllText(Path.Combine(_dir, "session.json"), JsonSerializer.Serialize(State, Json)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// What closing now would leave behind: the same verdict <see cref="End"/> acts on.
        /// </summary>
        public IReadOnlyList<string> PredictedLeftBehind(VisitFootprint footprint) =>
            PortableVisit.Plan(footprint.Read(State.Before)).LeftBehind;

        /// <summary>End the visit: remove what we added, report what stays, and forget nothing about what we saw.</summary>
        public IReadOnlyList<string> End(VisitFootprint footprint)
        {
            // Reading with the baseline gives each item both its start and current existence, and
            // Plan decides what to remove and what to report.
            var plan = PortableVisit.Plan(footprint.Read(State.Before));
            foreach (var id in plan.Remove) footprint.Remove(id);
            // After removal the footprint is read again, and any planned item that still exists is
            // reported by its label. For example, if the data folder is locked, Delete fails
            // quietly, the folder still exists, and "Dalrovan's data" is added.
            var left = plan.LeftBehind.Concat(footprint.Read(State.Before)
                .Where(i => plan.Remove.Contains(i.Id) && i.After).Select(i => i.Label)).ToList();
            // On the stick, Data lives on the stick, so a failed delete leaves nothing on the
            // host. Off the stick it is host temp and must be reported.
            if (!VisitFootprint.Delete(DataDirectory) && !Kit.OnStick) left.Add("This visit's temporary folder");
            // The final state is saved before the folder is deleted. Off the stick, that save
            // lands in a folder that is removed on the next line.
            lock (_gate) { State = State with { EndedUtc = DateTime.UtcNow, LeftBehind = left }; Save(); }
            // Off the stick, the whole temp folder, including session.json, is removed.
            if (!Kit.OnStick) VisitFootprint.Delete(_dir);
            return left;
        }
    }
}
