/*
 * Builds two code-only WPF dialogs: one edits a stored custom runbook, the other signs in to the
 * online account and shares, imports or removes team runbooks. Both use the same helpers: Make
 * wraps the content in a scrolling owned window, Action makes click buttons, and Labelled and
 * Combo add captioned controls to a panel. Edit works on copies and returns a new StoredRunbook
 * only after Problems finds nothing, so Cancel leaves the caller's runbook unchanged. Team runs
 * each network call through Guard, which disables the window meanwhile, and redraws its body from
 * the latest "list" response after sign-in or removal.
 */
namespace Dalrovan.App;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalrovan.App.ViewModels;
using Dalrovan.Core.Tech;

/// <summary>
/// Editing a custom runbook, and sharing one with a team. A runbook is a trigger, steps you
/// already know by name, and how much leeway it has, and none of that takes a new kind of step.
/// 
/// Saving checks the whole thing once, so a runbook that would be refused isn't saved in the
/// first place.
/// </summary>
internal static class RunbookWindows
{
    /// <summary>
    /// Pairs a stored value with the caption shown for it, so a combo's choice can be read back by
    /// Id whatever its wording.
    /// </summary>
    private sealed record Choice(string Id, string Title)
    {
        /// <summary>
        /// The combo boxes show their items by calling ToString, so this is what makes the caption
        /// appear instead of the record's default text.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>A window to fill in.</summary>
    private static Window Make(string title, double height, UIElement content) => new()
    {
        Title = title, Owner = Application.Current.MainWindow,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        Width = 560, Height = Math.Min(height, SystemParameters.WorkArea.Height * 0.9),
        UseLayoutRounding = true,
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content }
    };

    /// <summary>
    /// Async lambdas passed in here become async void handlers, which is why the network work
    /// inside them goes through Guard.
    /// </summary>
    private static Button Action(string text, Action act, bool accent = false)
    {
        var b = new Button { Content = text, Margin = new(0, 0, 8, 0) };
        // Linked as a dynamic resource, so the style is looked up from the application's resources
        // when the button is shown.
        if (accent) b.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>Puts a label above what it describes; <see cref="Make"/> doesn't automatically.</summary>
    private static T Labelled<T>(Panel to, string label, T control) where T : Control
    {
        to.Children.Add(new TextBlock { Text = label, Margin = new(0, 10, 0, 4) });
        // Gives screen readers the same caption that sighted users see above the control.
        AutomationProperties.SetName(control, label);
        to.Children.Add(control);
        // Returns the control with its own type, so callers can keep a typed reference to it.
        return control;
    }

    /// <summary>
    /// Falls back to the first choice when the stored Id matches none, so an unknown saved value
    /// shows as the first option; an empty choice list would throw here.
    /// </summary>
    private static ComboBox Combo(Panel to, string label, IReadOnlyList<Choice> choices, string selected) =>
        Labelled(to, label, new ComboBox
        {
            ItemsSource = choices,
            SelectedItem = choices.FirstOrDefault(c => c.Id == selected) ?? choices[0]
        });

    /// <summary>
    /// Relies on every combo holding a Choice, which Combo guarantees by always setting
    /// SelectedItem.
    /// </summary>
    private static string Id(ComboBox c) => ((Choice)c.SelectedItem).Id;

    /// <summary>The window, or null when it's cancelled.</summary>
    public static StoredRunbook? Edit(StoredRunbook stored)
    {
        CustomRunbook r = stored.Runbook;
        var panel = new StackPanel { Margin = new(20) };
        var title = Labelled(panel, "Name", new TextBox { Text = r.Title, MaxLength = 60 });
        var about = Labelled(panel, "What it's for (optional)", new TextBox { Text = r.About, MaxLength = 200 });
        ComboBox when = Combo(panel, "Starts",
            new List<Choice>(CustomRunbook.Triggers.Select(t => new Choice(t.Kind, t.Title))),
            r.When.Kind);
        var number = Labelled(panel, "Number", new TextBox { Text = r.When.Value?.ToString() ?? "" });
        // The label Labelled just added sits second from the end, right before the number box, and
        // Refit needs it to retitle and hide it.
        TextBlock numberLabel = (TextBlock)panel.Children[^2];

        // The steps are edited on a copy so Cancel really cancels.
        var steps = r.Steps.ToList();
        StackPanel list = new();
        panel.Children.Add(new TextBlock
        {
            Text = "Steps", FontWeight = FontWeights.SemiBold, Margin = new(0, 14, 0, 4)
        });
        panel.Children.Add(list);
        // Rebuilds every row from scratch, so row numbers and the indexes the buttons capture
        // always match the list after each change.
        void Draw()
        {
            list.Children.Clear();
            for (int n = 0; n < steps.Count; n++)
            {
                // Copies the loop counter so each button's lambda keeps its own index instead of
                // the final value of n.
                int at = n;
                var row = new DockPanel { Margin = new(0, 0, 0, 6) };
                Button remove = Action("Remove", () => { steps.RemoveAt(at); Draw(); });
                // Swaps the step with the one above; the button is disabled on the first row, so
                // at - 1 is never negative.
                Button up = Action("Up", () => { (steps[at - 1], steps[at]) = (steps[at], steps[at - 1]); Draw(); });
                up.IsEnabled = at > 0;
                AutomationProperties.SetName(remove, $"Remove step {at + 1}");
                AutomationProperties.SetName(up, $"Move step {at + 1} up");
                // Docked right in the order added, so Remove sits at the far right, Up to its
                // left, and the last child fills the rest of the row.
                DockPanel.SetDock(remove, Dock.Right);
                DockPanel.SetDock(up, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(up);
                row.Children.Add(new TextBlock { Text = $"{at + 1}. ", VerticalAlignment = VerticalAlignment.Center });
                string? said = steps[at].Say;
                // A step with Say text is a manual instruction and gets an editable box; a task
                // step shows read-only text from StepText.
                if (said is not null)
                {
                    var box = new TextBox { Text = said, MaxLength = 300, Margin = new(0, 0, 8, 0) };
                    AutomationProperties.SetName(box, $"Step {at + 1}");
                    // Replaces the step in the copy on every keystroke, so it stays a manual step
                    // with the new wording.
                    box.TextChanged += (_, _) => steps[at] = new CustomStep(null, box.Text);
                    row.Children.Add(box);
                }
                else
                    row.Children.Add(new TextBlock
                    {
                        Text = CustomRunbook.StepText(steps[at]), VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    });
                list.Children.Add(row);
            }
        }
        Draw();
        ComboBox add = Combo(panel, "Add a step",
        [
            new Choice("", "Choose…"),
            new Choice("say", "Something to do by hand"),
            ..Dalrovan.Core.Maintenance.MaintenanceTasks.All.Select(t => new Choice("task:" + t.Id, t.Title))
        ], "");
        // Picking "Choose…" (empty Id) does nothing; "say" adds an empty manual step, and
        // "task:abc" adds a task step with Id "abc". No more than 10 steps are ever added.
        add.SelectionChanged += (_, _) =>
        {
            if (add.SelectedItem is not Choice c || (c.Id ?? "").Length == 0) return;
            if (steps.Count < CustomRunbook.MaxSteps)
                steps.Add(c.Id == "say" ? new CustomStep(null, "") : new CustomStep(c.Id["task:".Length..], null));
            // Going back to "Choose…" fires this handler again, and the empty Id makes that second
            // call return at once.
            add.SelectedIndex = 0;
            Draw();
        };

        // Always finds a match, because the Starts combo is filled from this same Triggers list.
        RunbookTrigger Trigger() => CustomRunbook.Triggers.First(t => t.Kind == Id(when));
        ComboBox level = Combo(panel, "Before it runs", new[]
        {
            new Choice("ask", "Ask first"),
            new Choice("guided", "Ask, and make a restore point first"),
            new Choice("auto", "Run by itself when it's harmless")
        }, r.Level);
        var note = new TextBlock
        {
            Text = "It runs by itself only if it's your own, starts from a problem, has no steps to do by hand and needs no administrator or warning. Autopilot also has to be on for Fixes. Otherwise it asks.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new(0, 4, 0, 0)
        };
        panel.Children.Add(note);
        ComboBox check = Combo(panel, "Afterwards", new[]
        {
            new Choice("again", "Measure the problem again"),
            new Choice("ask", "Ask whether it's fixed"),
            new Choice("none", "Don't check")
        }, r.Check);
        var advice = Labelled(panel, "If it didn't work, what to try next (optional)",
            new TextBox { Text = r.Advice, MaxLength = 300, TextWrapping = TextWrapping.Wrap });

        // Shows the number box only for triggers that have a Min, puts the allowed range in its
        // caption, and shows the autopilot note only while "auto" is chosen.
        void Refit()
        {
            Visibility show = Trigger().Min is null ? Visibility.Collapsed : Visibility.Visible;
            number.Visibility = numberLabel.Visibility = show;
            numberLabel.Text = $"Number ({Trigger().Min} to {Trigger().Max})";
            note.Visibility = Id(level) == "auto" ? Visibility.Visible : Visibility.Collapsed;
        }
        // Subscribed after Combo set the initial selection, so opening a runbook keeps its saved
        // number, and only a trigger change by the user fills in the preset (crashes 10, busy-app
        // 15, battery-below 80, otherwise empty).
        when.SelectionChanged += (_, _) =>
        {
            number.Text = Id(when) switch { "crashes" => "10", "busy-app" => "15", "battery-below" => "80", _ => "" };
            // With a manual start, "Measure the problem again" is switched to the second choice,
            // "Ask whether it's fixed".
            if (Id(when) == "manual" && Id(check) == "again") check.SelectedIndex = 1;
            Refit();
        };
        level.SelectionChanged += (_, _) => Refit();

        var wrong = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            Margin = new(0, 12, 0, 0)
        };
        // A polite live region, so screen readers read out the validation messages when they
        // appear.
        AutomationProperties.SetLiveSetting(wrong, AutomationLiveSetting.Polite);
        panel.Children.Add(wrong);
        // Run once so the initial visibility and caption match the runbook as loaded.
        Refit();

        StoredRunbook? saved = null;
        Window window = Make(r.Title.Length == 0 ? "New Runbook" : "Edit Runbook", 760, panel);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 16, 0, 0)
        };
        // IsCancel closes the dialog on Escape or click without setting saved, so Edit returns
        // null.
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Margin = new(0, 0, 8, 0) });
        buttons.Children.Add(Action("Save", () =>
        {
            // No number when the trigger takes none; text that doesn't parse becomes 0 and is left
            // for Problems to judge, e.g. " 12 " gives 12 and "abc" gives 0.
            int? n = Trigger().Min is null ? null : int.TryParse(number.Text.Trim(), out int v) ? v : 0;
            // Built with 'with' from the original, so fields this window doesn't edit carry over
            // unchanged.
            CustomRunbook changed = r with
            {
                Title = title.Text.Trim(), About = about.Text.Trim(),
                When = new CustomWhen(Id(when), n), Steps = steps.ToArray(),
                Level = Id(level), Check = Id(check), Advice = advice.Text.Trim()
            };
            // Checked here, so a wrong runbook doesn't wait until it's run to be caught.
            List<string> wrongWhy = changed.Problems(stored.Source);
            if (wrongWhy.Count > 0)
            {
                // Lists every problem on its own line and keeps the window open, so the user can
                // fix them all before trying again.
                wrong.Text = string.Join("\n", wrongWhy.Select(CustomRunbook.Explain));
                wrong.BringIntoView();
                return;
            }
            saved = stored with { Runbook = changed };
            // Setting DialogResult closes the modal window, and ShowDialog then returns.
            window.DialogResult = true;
        }, accent: true));
        panel.Children.Add(buttons);

        window.ShowDialog();
        return saved;
    }

    /// <summary>
    /// Signing in, and putting runbooks in a team, from the window, against the same service
    /// Dalrovan uses for updates and Pro. You may need to already have an account on the website;
    /// that part only those pages do.
    /// </summary>
    public static void Team(AppModel app, CustomRunbook? sharing)
    {
        // Here, from the Tools list, you manage your teams. From Edit, or the runbooks
        // window, you pick one for THIS runbook, and nothing is saved until you do.
        if (!app.Plan.Allow(Dalrovan.Core.Plans.ProFeature.CustomRunbooks)) return;
        if (Dalrovan.Platform.Windows.PortableSession.Current is not null)
        {
            // A portable session stops here without touching the account.
            Dialogs.Info("Team runbooks", "On a visit, Dalrovan doesn't sign in to your account. Add team runbooks on your own PC before making the stick, and they come with you.");
            return;
        }

        var account = app.Account;
        if (account is null) return;

        var root = new StackPanel { Margin = new(20) };
        root.Children.Add(new TextBlock
        {
            Text = sharing is null ? "Team Runbooks" : $"Share “{sharing.Title}”",
            FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new TextBlock
        {
            Text = "Runbooks shared here are stored on torneria.example, where everyone in the team "
                + "can see and add them. Each person's copy starts switched off and always asks "
                + "before it runs.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new(0, 6, 0, 12)
        });
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        root.Children.Add(message);
        var body = new StackPanel();
        root.Children.Add(body);

        // Disables the whole window while the work runs so nothing is clicked twice. It turns
        // unreadable replies into one message: JsonException from parsing,
        // InvalidOperationException from a value of the wrong kind, KeyNotFoundException from a
        // missing property. Any other exception passes on to the caller.
        async Task Guard(Func<Task> work)
        {
            root.IsEnabled = false;
            try { await work(); }
            catch (Exception e) when (e is System.Text.Json.JsonException
                                       or InvalidOperationException or KeyNotFoundException)
            {
                message.Text = "TorneRia answered in a way this version of Dalrovan can't read.";
            }
            finally { root.IsEnabled = true; }
        }

        // Shows the service's error text in the message line and returns the document, which may
        // be null; the caller owns it and disposes it.
        async Task<System.Text.Json.JsonDocument?> Call(string action, object? send)
        {
            var (doc, error) = await account.Runbooks(action, send);
            if (error is not null) message.Text = error;
            return doc;
        }

        void SignIn()
        {
            body.Children.Clear();
            var email = Labelled(body, "TorneRia email", new TextBox());
            var password = Labelled(body, "Password", new PasswordBox());
            var go = Action("Sign In", async () =>
            {
                await Guard(async () =>
                {
                    // The password is read and the box cleared before the request is awaited, so
                    // it isn't left in the box while signing in.
                    string pass = password.Password;
                    password.Clear();
                    await account.SignIn(email.Text.Trim(), pass);
                    message.Text = account.Message ?? "";
                    // Draw shows the sign-in form again if the account still isn't signed in.
                    await Draw();
                });
            }, accent: true);
            go.IsDefault = true; go.Margin = new(0, 12, 0, 0); go.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(go);
        }

        async Task Draw()
        {
            // Also reached after a failed sign-in, when it rebuilds the form with fresh, empty
            // boxes.
            if (!account.SignedIn) { SignIn(); return; }
            using var doc = await Call("list", new { });
            // On an error the existing body stays as it was, and Call has already shown why.
            if (doc is null) return;
            body.Children.Clear();
            // Every value is copied out as a string or bool before 'using' disposes the document
            // at the end of Draw, so the button lambdas never touch the disposed JSON.
            var teams = doc.RootElement.GetProperty("teams").EnumerateArray()
                .Select(t => (Id: t.GetProperty("id").GetString()!, Name: t.GetProperty("name").GetString()!)).ToList();
            if (teams.Count == 0)
                body.Children.Add(new TextBlock { Text = "You aren't in a team yet. Make one at torneria.example/account." });

            var all = doc.RootElement.GetProperty("runbooks").EnumerateArray()
                .Select(x => (
                    Team: x.GetProperty("team").GetString()!, Runbook: x.GetProperty("id").GetString()!,
                    Title: x.GetProperty("title").GetString()!, Platform: x.GetProperty("platform").GetString()!,
                    Author: x.GetProperty("author").GetString()!, CanRemove: x.GetProperty("canRemove").GetBoolean(),
                    Body: x.GetProperty("body").GetString()!))
                .ToList();

            foreach (var team in teams)
            {
                body.Children.Add(new TextBlock
                {
                    Text = team.Name, FontWeight = FontWeights.SemiBold, Margin = new(0, 10, 0, 6)
                });

                // When sharing, each team gets only a Share button, and its existing runbooks
                // aren't listed.
                if (sharing is not null)
                {
                    var share = Action("Share Here", async () => await Guard(async () =>
                    {
                        // Validated as a shared-account runbook before upload; only the first
                        // problem is shown.
                        List<string> why = sharing.Problems(RunbookSource.Shared);
                        if (why is { Count: >= 1 }) { message.Text = CustomRunbook.Explain(why[0]); return; }

                        using var ok = await Call("share", new
                        {
                            team = team.Id,
                            runbook = sharing.Encoded()
                        });
                        if (ok is not null) message.Text = $"Shared with {team.Name}.";
                    }));
                    share.HorizontalAlignment = HorizontalAlignment.Left;
                    AutomationProperties.SetName(share, $"Share with {team.Name}");
                    body.Children.Add(share);
                    continue;
                }

                // Only this team's Windows runbooks are listed; other platforms are skipped.
                var here = all.Where(i => i.Team == team.Id && i.Platform == "windows").ToList();
                if (here.Count == 0)
                    body.Children.Add(new TextBlock { Text = "Nothing for Windows yet.", Opacity = 0.75 });

                foreach (var item in here)
                {
                    var row = new DockPanel { Margin = new(0, 0, 0, 6) };
                    // Remove appears only where the service says this user may remove the runbook;
                    // after a removal the whole list is fetched and drawn again.
                    if (item.CanRemove)
                    {
                        var remove = Action("Remove", async () => await Guard(async () =>
                        {
                            using var ok = await Call("remove", new { team = item.Team, id = item.Runbook });
                            if (ok is null) return;
                            message.Text = "Removed from the team.";
                            await Draw();
                        }));
                        AutomationProperties.SetName(remove, $"Remove {item.Title}");
                        DockPanel.SetDock(remove, Dock.Right);
                        row.Children.Add(remove);
                    }
                    // Imports synchronously from the text already fetched, outside Guard. Import
                    // returns null on success or a reason it refused, and the source label reads
                    // "From author, team".
                    var add = Action("Add", () =>
                    {
                        try
                        {
                            string? why = app.CustomRunbooks.Import(item.Body,
                                $"From {item.Author}, {team.Name}");
                            message.Text = why ?? $"Added “{item.Title}”.";
                        }
                        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                        { message.Text = e.Message; }
                    });
                    AutomationProperties.SetName(add, $"Add {item.Title}");
                    DockPanel.SetDock(add, Dock.Right);
                    row.Children.Add(add);
                    row.Children.Add(new TextBlock
                    {
                        Text = $"{item.Title}\n{item.Author}", TextWrapping = TextWrapping.Wrap
                    });
                    body.Children.Add(row);
                }
            }
        }

        Window window = Make("Team Runbooks", 520, root);
        // The window stays disabled until the account is refreshed and the first view is drawn.
        window.Loaded += async (_, _) => await Guard(async () =>
        {
            await account.Refresh();
            await Draw();
        });
        window.ShowDialog();
    }
}
