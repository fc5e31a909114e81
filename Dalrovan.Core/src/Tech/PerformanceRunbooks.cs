/*
 * Holds a fixed, ordered list of performance runbooks and picks one for a slow-PC cause. Each
 * entry is built by Make from an id, title, summary, steps and closing advice. Say makes a step
 * that is an instruction to read, and Do makes a step that is a task id. All is built once, on
 * first use of the class. Find does an exact, case-sensitive id match and returns null on a miss.
 * ForCause maps a cause's rule id to one of these ids: "runaway_app" and "disk_busy" share the
 * busy-app runbook, and any unlisted rule gives null. The File Explorer and website runbooks are
 * reached only by id.
 */
namespace Dalrovan.Core.Tech;

/// <summary>
/// The Performance Lab's safe starting points, as named runbooks.
///
/// <para>
/// These are not special commands. They are ordinary custom runbooks that are
/// started by hand, and they ask before they run.
/// </para>
///
/// <para>
/// "Speed up this PC" comes first, then the targeted steps.
/// </para>
/// </summary>
public static class PerformanceRunbooks
{
    /// <summary>Every starting point, in order.</summary>
    public static readonly IReadOnlyList<CustomRunbook> All =
    [
        Make("custom-perfspeedup", "Speed up this PC",
            "A safe first pass when everything feels slow.",
            new[]
            {
                Say("Save your work, then close the apps and browser tabs you aren't using."),
                Say("Open Task Manager, Startup apps. Turn off anything you don't need to start with Windows."),
                Do("retrim"),
            },
            "Restart the PC. If it's still slow, run Why Is It Slow on the Activity page while it's happening."),

        Make("custom-perfbusyapp", "Calm a busy app",
            "For one app that keeps the processor or the disk busy.",
            new[]
            {
                Say("Open Task Manager and click the CPU column, so the busiest app is at the top. If CPU is quiet, click Disk."),
                Say("Save your work in that app, then close it and open it again. Leave it alone if it's a Windows process you don't recognise."),
                Say("Check for an update to that app and install it."),
            },
            "If it happens again, use Performance Optimizer on the Activity page to let background apps run at a lower priority."),

        Make("custom-perfmemory", "Free up memory",
            "For a PC that's short of memory.",
            new[]
            {
                Say("Open Task Manager and click the Memory column. The apps at the top use the most."),
                Say("Save your work, then close the ones you don't need. Browsers with many tabs are often the biggest."),
                Say("Look at Memory on Task Manager's Performance page. Below about 80% is comfortable."),
            },
            "Restart the PC. If it keeps running short with your usual apps open, they need more memory than it has."),

        Make("custom-perfstorage", "Make room on the disk",
            "For a disk that's almost full.",
            new[]
            {
                Say("In File Explorer, look through Downloads and move what you don't need to the Recycle Bin."),
                Say("Check the Recycle Bin for anything you want to keep, then empty it."),
                Do("systemTemp"),
            },
            "Run Smart Cleanup, then look at the Storage page to see what's taking the most space."),

        Make("custom-perfcooldown", "Cool it down",
            "For a PC that's hot and has slowed itself down.",
            new[]
            {
                Say("Move the PC to a hard, flat surface out of the sun, with nothing covering its vents."),
                Say("Save your work, then close games, video calls and anything exporting video."),
                Say("Give it ten minutes, then see whether it feels faster."),
            },
            "If it's often hot while doing little, or the fan never stops, have the fan and vents checked."),

        Make("custom-perffiles", "Fix slow File Explorer windows",
            "For slow folders, previews or file icons.",
            new[]
            {
                Do("iconCache"),
                Say("In Task Manager, right-click Windows Explorer and choose Restart. The taskbar disappears for a moment and comes back."),
            },
            "If one folder is still slow, it may hold thousands of files. Sort them into smaller folders."),

        Make("custom-perfwebsites", "Fix slow websites",
            "For pages that are slow to start loading.",
            new[]
            {
                Do("flushDns"),
                Say("Turn off any VPN for a moment and try the page again."),
                Say("Turn the router off, wait ten seconds and turn it back on. Then try the page again."),
            },
            "Try another network. If that one is fast, ask your internet provider to check the line."),
    ];

    /// <summary>
    /// A Do step carries only a task id and no text. In "Speed up this PC", Do("retrim") is listed
    /// after two Say steps, so it comes last in that runbook's step list.
    /// </summary>
    private static CustomStep Do(string task) => new(task, null);
    /// <summary>
    /// A Say step carries only its wording. Together with Do, this means every step has exactly one
    /// of task or text set and the other left null.
    /// </summary>
    private static CustomStep Say(string text) => new(null, text);

    /// <summary>
    /// Every runbook gets the same fixed arguments: "windows", "ask", a CustomWhen of "manual" with
    /// null as its second value, and another "ask". The runbooks therefore differ only in id,
    /// title, about text, steps and advice. The steps array is passed through as given, keeping its
    /// written order.
    /// </summary>
    private static CustomRunbook Make(string id, string title, string about,
        CustomStep[] steps, string advice)
        => new(id, title, about, "windows", "ask",
               new CustomWhen("manual", null), steps, "ask", advice);

    /// <summary>One starting point by id, or <c>null</c> if there is no such one.</summary>
    public static CustomRunbook? Find(string id)
        => All.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// The starting point to offer for a found cause's rule id, or <c>null</c>
    /// when no starting point fits it.
    /// </summary>
    public static CustomRunbook? ForCause(string rule) => rule switch
    {
        "runaway_app"     => Find("custom-perfbusyapp"),
        "disk_busy"       => Find("custom-perfbusyapp"),
        "memory_pressure" => Find("custom-perfmemory"),
        "disk_full"       => Find("custom-perfstorage"),
        "hot"             => Find("custom-perfcooldown"),
        "long_uptime"     => Find("custom-perfspeedup"),
        _                 => null,
    };
}
