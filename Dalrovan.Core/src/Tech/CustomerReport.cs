/*
 * Builds a plain-language health report from a device check and renders it as Markdown or HTML.
 * Build grades each measured value into a row with a status and adds a need for every non-Good row
 * that carries advice. It then appends reported problems and slowdown causes that no row already
 * covers. The overall status and headline come from counting needs, not rows. Markdown and Html
 * only read a finished Report, and Html encodes every text field and embeds a logo only when
 * ImageType recognises it.
 */
using System.Net;
using System.Text;

namespace Dalrovan.Core.Tech;

public static class CustomerReport
{
    public enum Status { Good, Attention, Action }
    /// <summary>
    /// A null check value makes Build skip that row entirely, and a DiskTotal of zero or less skips
    /// storage, which also keeps the percentage from dividing by zero.
    /// </summary>
    public sealed record Input(string DeviceKind, string DeviceName, string Model, string Os,
        string Technician, string Business, string? Contact, string? Customer,
        long DiskFree, long DiskTotal, int? BatteryHealth, int? BatteryCycles, string? DriveWarning,
        int? Crashes7d, int? StartupItems, bool? BackupConfigured, double? BackupDays,
        IReadOnlyList<Cause> Slowdown, IReadOnlyList<Problem> Problems, IReadOnlyList<Done> Fixes);
    /// <summary>Why it is slow; <see cref="Rule"/> names the check behind it,
    /// so a cause the storage row already covers is left out.</summary>
    public sealed record Cause(string Title, string Severity, string? Rule = null);

    public sealed record Problem(string Id, string Title, string? Advice);

    public sealed record Done(string Title, string Result);

    public sealed record Row(string Label, string Value, Status Status);

    public sealed record Need(string Text, Status Status);

    public sealed record Report(string Title, string Subtitle, Status Status, string Headline,
        IReadOnlyList<Row> Rows, IReadOnlyList<Need> Needs, IReadOnlyList<string> Done, string PreparedBy);

    /// <summary>
    /// Pluralises a headline count: 1 gives "1 thing", 3 gives "3 things".
    /// </summary>
    private static string Things(int n) => n == 1 ? "1 thing" : $"{n} things";

    /// <summary>Turn what was scanned and what was done into a customer-facing
    /// report. Pure, so it can be tested without a device.</summary>
    public static Report Build(Input i, DateTime date, Func<long, string> size)
    {
        var rows = new List<Row>();
        var needs = new List<Need>();

        // All rows pass through here so rows and needs stay in step; a Good row never adds a need
        // even when advice is given, which lets Storage and Startup pass advice unconditionally.
        void Add(string label, string value, Status s, string? advice)
        {
            rows.Add(new Row(label, value, s));
            if (s != Status.Good && advice != null) needs.Add(new Need(advice, s));
        }

        if (i.DiskTotal > 0)
        {
            // Example: 15 free of 100 gives 15%, under 20 but not under 10, so the row is
            // Attention with the keep-an-eye advice.
            var pct = (double)i.DiskFree / i.DiskTotal * 100.0;
            var s = pct < 10 ? Status.Action : pct < 20 ? Status.Attention : Status.Good;
            Add("Storage", $"{size(i.DiskFree)} free of {size(i.DiskTotal)} ({(int)Math.Round(pct)}%)", s,
                s == Status.Action ? "Free up space: less than 10% of the storage is left." : "Keep an eye on space: less than 20% of the storage is left.");
        }
        // Phones get no drive row, so a drive-health problem on a phone is not treated as covered
        // below and stays in the needs list.
        if (i.DeviceKind != "phone")
        {
            if (i.DriveWarning is { } w)
                Add("Drive", w, Status.Action, $"Back up now and replace the drive: {w}.");
            else
                Add("Drive", "No warnings", Status.Good, null);
        }
        if (i.BatteryHealth is { } b)
        {
            // Example: 85% health is Attention and 79% is Action; cycles are appended only when
            // known.
            var s = b < 80 ? Status.Action : b < 90 ? Status.Attention : Status.Good;
            Add("Battery", $"{b}% of its original capacity" + (i.BatteryCycles is { } c ? $", {c} charge cycles" : ""), s,
                s == Status.Action ? $"Replace the battery: it holds {b}% of its original charge." : $"The battery is wearing ({b}%); plan a replacement.");
        }
        if (i.Crashes7d is { } cr)
        {
            // Zero crashes is Good, 1 to 4 Attention, 5 or more Action; one crash reads "1 app
            // crash this week".
            var s = cr < 1 ? Status.Good : cr < 5 ? Status.Attention : Status.Action;
            Add("App crashes", cr == 0 ? "None in the last 7 days" : $"{cr} in the last 7 days", s,
                s == Status.Action ? $"Apps crashed {cr} times this week: update or reinstall the ones that crash." : $"{cr} app crash{(cr == 1 ? "" : "es")} this week; watch for more.");
        }
        if (i.StartupItems is { } st)
            Add("Startup apps", $"{st} open at startup", st >= 15 ? Status.Attention : Status.Good,
                $"Turn off apps that don't need to open at startup ({st} do now).");
        // An explicit false wins over any BackupDays value; null or true falls through to the age
        // check, and with BackupDays also null no backup row is added.
        if (i.BackupConfigured == false)
            Add("Backup", "No backup set up", Status.Action, "Set up a backup so files can be brought back.");
        else if (i.BackupDays is { } d)
        {
            // Truncated only for display while grading uses the exact value, so 7.5 days shows as
            // 7 days yet is graded Attention.
            var age = (int)d;
            var s = d > 30 ? Status.Action : d > 7 ? Status.Attention : Status.Good;
            Add("Backup", age == 0 ? "Last backup today" : $"Last backup {age} day{(age == 1 ? "" : "s")} ago", s,
                s == Status.Action ? $"The last backup was {age} days ago: run one now." : $"The last backup was {age} days ago.");
        }

        // Problem ids duplicated by a row already shown; a matching problem is dropped so it
        // doesn't appear twice, so these ids must match those the problems carry.
        var covered = new HashSet<string>();
        if (rows.Any(r => r.Label == "App crashes")) covered.Add("app-crashes");
        if (rows.Any(r => r.Label == "Drive")) covered.Add("drive-health");
        if (rows.Any(r => r.Label == "Battery")) covered.Add("battery-wear");

        var storageRow = rows.Any(r => r.Label == "Storage");
        foreach (var p in i.Problems.Where(p => !covered.Contains(p.Id ?? "")))
            needs.Add(new Need(p.Title + (p.Advice == null ? "." : ": " + p.Advice), Status.Action));
        // A disk_full cause is dropped only when a storage row exists; causes whose severity is
        // neither high nor medium add nothing.
        foreach (var w in i.Slowdown.Where(w => !storageRow || w.Rule != "disk_full"))
        {
            if (w.Severity == "high") needs.Add(new Need("Slowdown: " + w.Title + ".", Status.Action));
            else if (w.Severity == "medium") needs.Add(new Need("Slowdown: " + w.Title + ".", Status.Attention));
        }

        // Counted over needs, so a problem or slowdown cause can raise the overall status even
        // when every row is Good.
        var action = needs.Count(x => x.Status == Status.Action);
        var attention = needs.Count(x => x.Status == Status.Attention);
        var status = action > 0 ? Status.Action : attention > 0 ? Status.Attention : Status.Good;

        // Example: one Action need gives "1 thing needs fixing", three give "3 things need
        // fixing"; Attention needs shape the headline only when there is no Action.
        var headline = action > 0 ? Things(action) + " need" + (action == 1 ? "s" : "") + " fixing"
            : attention > 0 ? "In good shape, with " + Things(attention) + " to keep an eye on"
            : "In good shape";

        // Unknown result codes are shown as they are rather than dropped.
        var results = new Dictionary<string, string> { ["fixed"] = "fixed", ["failed"] = "didn't work", ["didnt_help"] = "done, but didn't help", ["dry_run"] = "practised, not changed" };
        var done = i.Fixes.Select(f => f.Title + " (" + results.GetValueOrDefault(f.Result, f.Result) + ")").ToList();

        // Null or empty parts are skipped so the separator never doubles.
        var who = string.Join(" · ", new[] { i.Technician, i.Business, i.Contact }.Where(x => !string.IsNullOrEmpty(x)));
        // The "D" format uses the current culture's long date pattern, so the subtitle follows the
        // thread culture.
        return new Report(
            "Health report: " + i.DeviceName + (i.Customer == null ? "" : " for " + i.Customer),
            $"{i.Model} · {i.Os} · {date.ToString("D")}", status, headline, rows, needs, done,
            "Prepared by " + who + ", with Dalrovan");
    }

    private static string Mark(Status s) => s == Status.Good ? "OK" : s == Status.Attention ? "Watch" : "Fix";
    private static string Color(Status s) => s == Status.Good ? "#107c10" : s == Status.Attention ? "#ca5010" : "#d13438";

    public static string Markdown(Report r)
    {
        // Only the Value cell has pipes replaced, since labels are fixed strings and a pipe in a
        // value would split the table cell.
        var sb = new StringBuilder($"# {r.Title}\n\n{r.Subtitle}\n\n**{r.Headline}**\n\n## Checks\n\n| Check | Result | Status |\n|---|---|---|\n");
        foreach (var row in r.Rows) sb.Append($"| {row.Label} | {row.Value.Replace("|", "/")} | {Mark(row.Status)} |\n");
        sb.Append("\n## What needs doing\n\n").Append(r.Needs.Count == 0 ? "Nothing right now.\n" : string.Join("\n", r.Needs.Select(n => "- " + Mark(n.Status) + ": " + n.Text)) + "\n");
        sb.Append("\n## What was done\n\n").Append(r.Done.Count == 0 ? "Nothing changed.\n" : string.Join("\n", r.Done.Select(d => "- " + d)) + "\n");
        return sb.Append($"\n{r.PreparedBy}\n").ToString();
    }

    public static string Html(Report r, byte[]? logo = null, IReadOnlyList<string>? visit = null)
    {
        var sb = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(Encode(r.Title)).Append("</title><style>");
        sb.Append("body{font:14px/1.5 'Segoe UI',-apple-system,Roboto,sans-serif;max-width:760px;margin:32px auto;padding:0 20px;color:#1b1b1b}");
        sb.Append("h1{font-size:22px;margin:0}h2{font-size:16px;margin-top:28px}.muted{color:#666}.head{display:flex;justify-content:space-between;align-items:center;gap:16px}");
        sb.Append(".logo{max-height:64px;max-width:200px}.sum{padding:12px 16px;border-radius:8px;font-weight:600;margin-top:16px}");
        sb.Append("table{border-collapse:collapse;width:100%}td,th{text-align:left;padding:6px 8px;border-bottom:1px solid #ddd}.st{font-weight:600}</style></head><body>");
        sb.Append("<div class=\"head\"><div><h1>").Append(Encode(r.Title)).Append("</h1><div class=\"muted\">").Append(Encode(r.Subtitle)).Append("</div></div>");
        // The logo is embedded as a base64 data URI only when its type is recognised; other bytes
        // are left out without error.
        if (logo is not null) { var mime = ImageType(logo); if (mime is not null) sb.Append($"<img class=\"logo\" alt=\"\" src=\"data:{mime};base64,{Convert.ToBase64String(logo)}\">"); }
        // Appending 1a to the six-digit colour forms an eight-digit CSS colour with low alpha,
        // giving a faint tint behind text in the full colour.
        sb.Append($"</div><div class=\"sum\" style=\"background:{Color(r.Status)}1a;color:{Color(r.Status)}\">").Append(Encode(r.Headline)).Append("</div>");
        sb.Append("<h2>Checks</h2><table><tr><th>Check</th><th>Result</th><th>Status</th></tr>");
        foreach (var row in r.Rows) sb.Append("<tr><td>").Append(Encode(row.Label)).Append("</td><td>").Append(Encode(row.Value)).Append($"</td><td class=\"st\" style=\"color:{Color(row.Status)}\">{Mark(row.Status)}</td></tr>");
        sb.Append("</table><h2>What needs doing</h2>");
        sb.Append(r.Needs.Count == 0 ? "<p>Nothing right now.</p>" : "<ul>" + string.Concat(r.Needs.Select(n => $"<li><b style=\"color:{Color(n.Status)}\">{Mark(n.Status)}:</b> {Encode(n.Text)}</li>")) + "</ul>");
        sb.Append("<h2>What was done</h2>").Append(r.Done.Count == 0 ? "<p>Nothing changed.</p>" : "<ul>" + string.Concat(r.Done.Select(d => "<li>" + Encode(d) + "</li>")) + "</ul>");
        // The visit section appears only when a non-empty list is passed; Markdown has no
        // counterpart.
        if (visit != null && visit.Count > 0) sb.Append("<h2>This visit</h2><ul>").Append(string.Concat(visit.Select(v => "<li>" + Encode(v) + "</li>"))).Append("</ul>");
        return sb.Append("<p class=\"muted\" style=\"margin-top:32px\">").Append(Encode(r.PreparedBy)).Append("</p></body></html>").ToString();
    }

    /// <summary>
    /// Compares only the leading signature bytes listed and returns the matching MIME type, else
    /// null; the length checks run first, so short arrays are never indexed out of range.
    /// </summary>
    public static string? ImageType(byte[] d)
    {
        if (d.Length >= 4 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return "image/png";
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg";
        return null;
    }

    internal static string Encode(string s) => WebUtility.HtmlEncode(s);
}
