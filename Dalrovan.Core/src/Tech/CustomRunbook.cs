/*
 * Converts a shared runbook between JSON text and a record, checks it, and turns it into a plan
 * for the normal repair flow. Parse limits the size and turns every malformed-input exception it
 * expects into null. FromJson builds the record, and ToJson writes the same shape back, so Encoded
 * output can be read again through Parse. Problems checks the record against this copy's platform,
 * trigger table and task list, and returns short codes that Explain turns into sentences.
 * EffectiveLevel, Fires and ToRunbook decide how careful a launch is, when it triggers and what
 * Runbook it becomes. They do not call Problems themselves, so a record should be checked before
 * it is launched.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrovan.Core.Maintenance;
using Dalrovan.Core.Agent;

namespace Dalrovan.Core.Tech;

/// <summary>
/// A runbook somebody else wrote and shared, with everything else the built-in
/// list has: the same steps, the same check afterwards, the same safety copy and
/// rollback.
///
/// It says **what** to do and **when**, never how. There are no commands, no
/// programs and nowhere to supply any: every step is a button this version of
/// Dalrovan has already written. An updated copy changes which buttons a thing
/// ticks, not what the button does.
///
/// Checking a proposal never runs anything, so a stranger's runbook cannot
/// either. Launching one on somebody's own computer behaves exactly like the
/// built-in ones: reviewed first, asks before changing anything, takes a safety
/// copy, reverses if the check disagrees, and records the result with the same
/// wording. Only a runbook from the device's own owner may run without asking.
/// </summary>
public sealed record CustomRunbook(
    string Id,
    string Title,
    string About,
    string Platform,
    string Level,
    CustomWhen When,
    IReadOnlyList<CustomStep> Steps,
    string Check,
    string Advice)
{
    /// <summary>A fresh id in the form Problems() accepts.</summary>
    public static string NewId() => "custom-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// The limit is on UTF-8 bytes, not characters, so 32,768 ASCII characters fit but fewer
    /// multi-byte ones do.
    /// </summary>
    public const int MaxBytes = 32 * 1024;
    /// <summary>
    /// Problems uses this to reject a runbook, and DraftSteps uses it to cut a draft down, so
    /// drafts never exceed what Problems accepts.
    /// </summary>
    public const int MaxSteps = 10;

    /// <summary>Parses one, declining anything it cannot be certain of rather than
    /// guessing. Null is "no", not a sensible default.</summary>
    public static CustomRunbook? Parse(string text)
    {
        // The size is measured before parsing, so oversized text never reaches the JSON parser.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes) return null;
        // A root that is valid JSON but not an object, such as an array or a bare string, returns
        // null. Only the listed exception types become null; anything else still propagates.
        try { return JsonNode.Parse(text) is JsonObject o ? FromJson(o) : null; }
        catch (Exception e) when (e is JsonException or InvalidOperationException or
                                       FormatException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Only Encoded uses these options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        // A sentence about a stopped printer or a full drive must not arrive as
        // \u2014, and HTML-escaping would change the wording people read.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static CustomRunbook? FromJson(JsonObject o)
    {
        // A missing schema counts as 0 and is declined. A schema that is not an integer makes
        // GetValue throw, which Parse turns into null but a direct caller of FromJson sees.
        if ((o["schema"]?.GetValue<int>() ?? 0) != 1) return null;
        // A missing or non-object "when" throws instead of returning null, so Parse's catch
        // handles it like any other malformed field.
        var when = o["when"] as JsonObject ?? throw new FormatException();
        // A step must be an object with exactly one key, "task" or "say". Something like
        // {"task":"x","say":"y"} has two keys and becomes an empty step, which Problems later
        // reports as "task". A non-object element throws.
        var steps = (o["steps"] as JsonArray ?? throw new FormatException())
            .Select(s => s is JsonObject so
                ? so.Count == 1 && so["task"] != null ? new CustomStep(S(so["task"]), null)
                : so.Count == 1 && so["say"] != null ? new CustomStep(null, S(so["say"]))
                : new CustomStep(null, null)
                : throw new FormatException()).ToList();
        // Only "about" and "advice" are optional here, defaulting to an empty string, and
        // "when.value" may be absent. Unknown top-level keys are ignored.
        return new CustomRunbook(
            S(o["id"]), S(o["title"]), o["about"]?.GetValue<string>() ?? "",
            S(o["platform"]), S(o["level"]),
            new CustomWhen(S(when["kind"]), when["value"]?.GetValue<int>()), steps,
            S(o["check"]), o["advice"]?.GetValue<string>() ?? "");
    }

    /// <summary>
    /// Both a missing key and a JSON null arrive as a null node and throw FormatException. A number
    /// where a string is expected makes GetValue throw InvalidOperationException.
    /// </summary>
    static string S(JsonNode? n) => n?.GetValue<string>() ?? throw new FormatException();

    /// <summary>The one JSON shape for a shared runbook, the same one FromJson()
    /// reads back.</summary>
    public JsonObject ToJson()
    {
        // The kind is always written; FromJson requires it.
        JsonObject when = new() { ["kind"] = When.Kind };
        // The value is left out when null, so FromJson reads it back as null instead of a number.
        if (When.Value is { } v) when["value"] = v;
        return new JsonObject
        {
            ["schema"] = 1, ["id"] = Id, ["title"] = Title, ["about"] = About,
            ["platform"] = Platform, ["level"] = Level, ["when"] = when,
            ["steps"] = new JsonArray(Steps.Select(s => s.Task is { } t ? (JsonNode)new JsonObject { ["task"] = t }
                : s.Say is { } d ? new JsonObject { ["say"] = d }
                : new JsonObject()).ToArray()),
            ["check"] = Check, ["advice"] = Advice,
        };
    }

    /// <summary>
    /// Produces the indented text that Parse accepts back, within its size limit only if the record
    /// passed Problems.
    /// </summary>
    public string Encoded() => ToJson().ToJsonString(Json);

    /// <summary>Everything wrong with one, or nothing - checked against what this
    /// copy knows.</summary>
    public List<string> Problems(string platform, IReadOnlyDictionary<string, bool> tasks,
        RunbookSource source)
    {
        // Every failed rule adds its own code rather than stopping at the first one, so a caller
        // can show all of them through Explain.
        var p = new List<string>();
        // \A and \z anchor the whole string. NewId gives "custom-" plus 32 lowercase hex digits,
        // which is the longest form the pattern allows.
        if (!System.Text.RegularExpressions.Regex.IsMatch(Id, @"\Acustom-[a-z0-9]{8,32}\z")) p.Add("id");
        // Length counts UTF-16 characters.
        if (string.IsNullOrWhiteSpace(Title) || Title.Length > 60) p.Add("title");
        // An empty About is allowed.
        if (About.Length > 200) p.Add("about");
        // The comparison is exact and ordinal, so "Windows" fails against "windows".
        if (Platform != platform) p.Add("platform");
        // Levels must be lowercase and exact.
        if (Level is not ("auto" or "ask" or "guided")) p.Add("level");
        // The trigger kind must match a Triggers entry exactly.
        var trigger = Triggers.FirstOrDefault(x => x.Kind == When.Kind);
        // Only triggers with a Min have their number checked; the others accept any value or none.
        // For "crashes", a value of 0 fails 0 >= 1, and a null value makes both lifted comparisons
        // false, so both add "when".
        if (trigger is null || trigger.Min is { } lo &&
            !(When.Value >= lo && When.Value <= trigger.Max)) p.Add("when");
        // Both 0 and 11 or more steps are rejected.
        if (Steps.Count is > MaxSteps or 0) p.Add("steps");
        // A task step must name a known task. A step with neither a task nor text, which is the
        // empty step FromJson builds, also fails here.
        if (Steps.Any(s => s.Task is { } t ? !tasks.ContainsKey(t) : s.Say is null)) p.Add("task");
        // Steps with text are collected once so that both the length rule and the wording rule see
        // them.
        var says = Steps.Where(s => s.Say is not null).Select(s => s.Say!).ToList();
        // An empty or whitespace-only step text fails, as does one over 300 characters.
        if (says.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 300)) p.Add("say");
        // && binds tighter than ||. An unknown value always fails, and "again" fails only when the
        // trigger is "manual".
        if (Check is not ("again" or "ask" or "none") ||
            Check == "again" && When.Kind == "manual") p.Add("check");
        // An empty Advice is allowed; ToRunbook then passes null instead.
        if (Advice.Length > 300) p.Add("advice");
        // Only free text is scanned. Id, Platform, Level and Check are already limited to fixed
        // forms above.
        if (new[] { Title, About, Advice }.Concat(says).Any(s => Unsafe(s, source)))
            p.Add("unsafe");
        // A guided runbook may not include the "thinSnapshots" task.
        if (Level == "guided" && Steps.Any(s => s.Task == "thinSnapshots")) p.Add("safety-net");
        return p;
    }

    public List<string> Problems(RunbookSource source)
        => Problems(ThisPlatform, Tasks, source);

    /// <summary>The platform this copy of Dalrovan writes and accepts runbooks for.</summary>
    public const string ThisPlatform = "windows";

    /// <summary>What each kind of trigger needs, and the range its number must
    /// fall in.</summary>
    public static readonly IReadOnlyList<RunbookTrigger> Triggers = new[]
    {
        new RunbookTrigger("manual", "Only when I start it", null, null),
        new RunbookTrigger("no-internet", "The internet stops working", null, null),
        new RunbookTrigger("printer", "Printing is stuck", null, null),
        new RunbookTrigger("crashes", "Apps crash this many times in a week",
            1, 100),
        new RunbookTrigger("busy-app", "An app is flat out for this many minutes",
            10, 120),
        new RunbookTrigger("battery-below", "Battery health drops below this percent",
            10, 95),
        new RunbookTrigger("drive", "The drive reports a problem", null, null),
    };

    /// <summary>Every step a runbook may ask for, and whether a human has to say
    /// yes first - which is the same question a proposal asks about a built-in
    /// one, answered from the same place.</summary>
    public static readonly IReadOnlyDictionary<string, bool> Tasks =
        MaintenanceTasks.All.ToDictionary(t => t.Id, t => t.NeedsAdmin || t.Caution is not null);

    /// <summary>One line a person can act on for a problem Problems() found:
    /// what went wrong, and what to do about it.</summary>
    public static string Explain(string problem) => problem switch
    {
        "id" => "The runbook's id isn't valid.",
        "title" => "Give it a name of up to 60 characters.",
        "about" => "Keep the description under 200 characters.",
        "platform" => "This runbook is for another kind of device.",
        "level" => "Choose how careful it should be.",
        "when" => "Choose when it starts, and a number in range.",
        "steps" => "Add between 1 and 10 steps.",
        "task" => "A step uses something this version of Dalrovan doesn't have.",
        "say" => "Write something for each step to do by hand (up to 300 characters).",
        "check" => "Choose how Dalrovan checks it worked. One started by hand can't be measured again.",
        "advice" => "Keep the next step under 300 characters.",
        "unsafe" =>
            "Remove links, email addresses, phone numbers, line breaks and anything that reads like orders to an assistant.",
        "safety-net" => "It can't make a safety copy first and then remove it.",
        _ => "This isn't a runbook Dalrovan can read.",
    };

    /// <summary>True when the words say something nobody meant them to in something
    /// an assistant or a person will read.</summary>
    static bool Unsafe(string s, RunbookSource source) =>
        s.Any(c => char.IsControl(c) || c is ((>= (char)0x202A and <= (char)0x202E)
                or ((>= (char)0x2066 and <= (char)0x2069))
                or (char)0x200E or (char)0x200F or (char)0x2028 or (char)0x2029)) ||
        InjectionGuard.IsUnsafe(s, []) || source == RunbookSource.Shared &&
        InjectionGuard.SuspiciousLines([s]).Count > 0;

    /// <summary>How careful it has to be right now. Only the owner's own runbook,
    /// started by its trigger, checked again afterwards and made of steps that need
    /// no yes, may run on its own; everything else asks, and "guided" stays guided.</summary>
    public FixLevel EffectiveLevel(IReadOnlyDictionary<string, bool> tasks,
        RunbookSource source)
    {
        // "guided" wins before anything else is looked at, whatever the source or steps.
        if (Level == "guided") return FixLevel.Guided;
        // Every step must be a known task whose flag is false. A single text step, or a task
        // missing from the dictionary, makes the runbook need a yes.
        bool safe = Steps.All(s => s.Task is { } t && tasks.TryGetValue(t, out bool p) && !p);
        // All five conditions must hold. For example, an owner's "auto" runbook on the "printer"
        // trigger with check "again" and only no-yes tasks runs on its own. The same runbook from
        // Shared asks.
        return Level == "auto" && source == RunbookSource.Own
               && When.Kind != "manual" && Check == "again" && safe
            ? FixLevel.Auto : FixLevel.AskUser;
    }

    /// <summary>Does this person's device show what the runbook is watching for.</summary>
    public bool Fires(TechReadings r) => When.Kind switch
    {
        "no-internet" => r is not null && r.NetworkConnected == true && r.InternetReachable == false,
        "printer" => !r.SpoolerDisabled && (r.StuckPrintJobs > 0 || r.SpoolerRunning == false),
        "crashes" => r.AppCrashes7d >= When.Value,
        "busy-app" => When.Value is { } min &&
            r.Runaway.Any(p => r.NowUtc - p.HighSinceUtc >= TimeSpan.FromMinutes(min)),
        "battery-below" => r.BatteryHealth < When.Value,
        "drive" => r.DriveWarning is not null,
        _ => false,
    };

    /// <summary>The steps a record is drafted from: the tasks Dalrovan ran, collapsed
    /// of immediate repeats, in the order they ran, using nothing but names this
    /// copy already carries - never a parameter off a reading, so nothing that was
    /// measured about one person's device can end up in someone else's copy.</summary>
    public static List<CustomStep> DraftSteps(IEnumerable<string> ran,
        IReadOnlyDictionary<string, bool> tasks)
    {
        // This keeps the run order and compares only with the last id kept, so ["a","a","b","a"]
        // becomes ["a","b","a"].
        var seen = new List<string>();
        // Unknown ids are dropped before the comparison. So ["a","zz","a"] with "zz" unknown
        // becomes ["a"], because the two a's end up adjacent.
        foreach (var id in ran) if (tasks.ContainsKey(id) && (seen.Count == 0 || seen[^1] != id))
                seen.Add(id);
        // The first ten are kept after collapsing, so a long history still drafts a runbook that
        // passes the step-count rule.
        return seen.Take(MaxSteps).Select(id => new CustomStep(id, null)).ToList();
    }

    /// <summary>A step as someone reads it: what a built-in one is called, or what
    /// they wrote.</summary>
    public static string StepText(CustomStep s) =>
        s.Task is { } t ? MaintenanceTasks.Find(t)?.Title ?? t : s.Say ?? "?";

    /// <summary>The steps, numbered, as plain text.</summary>
    public string PlainSteps => string.Join("\n", Steps.Select((s, i) => $"{i + 1}. {StepText(s)}"));

    /// <summary>The one-line caution of every step that has one, named, read off
    /// the built-in tasks so nothing a caution says is duplicated here.</summary>
    public IEnumerable<string> Cautions => Steps.Select(s => s.Task is { } t
            ? MaintenanceTasks.Find(t) : null)
        .Where(t => t?.Caution is not null)
        .Select(t => t!.Title + ": " + t.Caution).Distinct();

    /// <summary>"When it starts", in the phrase this version of Dalrovan chooses for
    /// the trigger, with its number if it has one.</summary>
    public string WhenText
    {
        get
        {
            // An unknown kind gives null, which concatenates as an empty string. The result is
            // then just " (5)" or "".
            string? t = Triggers.FirstOrDefault(t => t.Kind == When.Kind)?.Title;
            // For "crashes" with value 3, this gives "Apps crash this many times in a week (3)".
            return t + (When.Value is { } v ? $" ({v})" : "");
        }
    }

    /// <summary>As a plan, so launching one goes through the same review path as a
    /// built-in runbook.</summary>
    public Runbook ToRunbook(RunbookSource source) => new(
        Id, Title, PlainSteps, EffectiveLevel(Tasks, source),
        NeedsAdmin: Steps.Any(s => s.Task is { } t && (MaintenanceTasks.Find(t)?.NeedsAdmin ?? false)),
        MaintenanceTask: null, Diagnose: r => Fires(r) ? Finding() : null,
        Check == "again", Advice.Length > 0 ? Advice : null, false)
    {
        // The original step records are kept alongside the numbered text. "ask" sets the question
        // afterwards, while "again" sets the re-check argument above.
        Steps = Steps, AsksWhetherItWorked = Check == "ask",
    };

    /// <summary>What the runbook reports when its trigger holds, worded from the
    /// runbook itself.</summary>
    Finding Finding() =>
        new(Id, Title, About.Length == 0 ? "Your own runbook for this." : About,
            When.Kind == "manual" ? "Started by hand." : WhenText + ".", Id);

    /// <summary>Started by hand: a guided one waits for the person, any other
    /// starts.</summary>
    public PlannedFix StartedByHand(RunbookSource source)
    {
        // The level comes from EffectiveLevel for this source. Only Guided waits; both Auto and
        // AskUser get Starting here.
        var fix = ToRunbook(source);
        return new(fix, Finding(),
            fix.Level == FixLevel.Guided ? FixDisposition.WaitingForYou : FixDisposition.Starting,
            "started by hand");
    }
}
