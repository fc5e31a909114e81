/*
 * Wraps one PlanService, built in the constructor from a licence vault, the usage and recovery
 * meters in the data directory and an optional licence client, and exposes its state as bindable
 * properties and commands. Every way into the paywall ends in Open, which records the triggering
 * feature, refreshes the reason text and loads the prices once. The checkout, key,
 * browser-approval and sign-in flows set Busy while they run, then call Changed so plan-dependent
 * bindings and the PlanChanged event update, and close the paywall once the plan is Pro. A
 * dispatcher timer refreshes the licence in the background and shows any note it returns as
 * Message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dalrovan.Core.Models;
using Dalrovan.Core.Plans;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>Shows licence state and drives the purchase, activation and restore commands.</summary>
public sealed class PlanViewModel : ObservableObject
{
    /// <summary>
    /// The single source of plan state that every property and command reads. It is created once in
    /// the constructor.
    /// </summary>
    readonly PlanService _plan;
    /// <summary>
    /// Its first tick comes 20 seconds after start; the tick handler then switches the interval to
    /// one hour.
    /// </summary>
    readonly DispatcherTimer _refresh;

    /// <summary>The feature the visitor asked for, or null if they opened the paywall themselves.</summary>
    ProFeature? _feature;
    bool _show;
    bool _waiting;
    bool _enteringKey;
    bool _signingIn;
    string? _busy;
    string? _message;
    /// <summary>
    /// Claim token of the checkout now being waited on, or null when there is none. BuyAsync
    /// compares its own claim against this to notice that the wait was stopped or replaced.
    /// </summary>
    string? _claim;

    /// <summary>The recovery offer behind the paywall when it was opened from a recovery over the free allowance.</summary>
    RecoveryOffer? _offer;
    /// <summary>
    /// Set by NoteRecoverable and used for the search hint and for new recovery offers.
    /// </summary>
    long _foundBytes;
    int _foundItems;

    /// <summary>
    /// Built once from PlanLimits.All, giving one row per feature with its title and detail.
    /// </summary>
    public IReadOnlyList<ProFeatureRow> Features { get; } =
        PlanLimits.All.Select(f => new ProFeatureRow(PlanLimits.Title(f), PlanLimits.Detail(f))).ToList();

    /// <summary>
    /// Read by SignInAsync. It raises no change notification, so the view only writes it.
    /// </summary>
    public string EmailInput { get; set; } = "";

    public PlanViewModel(string dataDirectory)
    {
        // The environment variable takes precedence over the entry assembly's metadata. If neither
        // is set, url is null and the TryCreate below fails.
        var url = Environment.GetEnvironmentVariable("DALROVAN_LICENCE_URL")
            ?? Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "DalrovanLicenceURL")?.Value;
        LicenceClient? client = null;
        // The client is created only for an absolute https URL that does not contain the literal
        // shown. In every other case it stays null, Available is false, and the service-backed
        // commands report the problem or do nothing.
        if (Uri.TryCreate(url, UriKind.Absolute, out var baseUri) && baseUri.Scheme == Uri.UriSchemeHttps && !url!.Contains("YOUR-PROJECT"))
        {
            // Redirects are not followed, and each request gives up after 20 seconds.
            var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
            client = new LicenceClient(http, baseUri, "windows");
        }
        _plan = new PlanService(
            LicenceVault.Open(dataDirectory),
            new UsageMeter(Path.Combine(dataDirectory, "usage.json")),
            client,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgjPPZ3oWCE7SZhTj1py1BRmaa+iFhySWT3lmQ4CMQdMZxgLEAhNyyqP1/wahDDztXzISXyL6QApbZFaVdN0PmA==",
            null)
        {
            // Recovery allowances are kept in recovery.json, next to usage.json in the same
            // directory.
            ForcePro = false,
            Recovery = new RecoveryMeter(Path.Combine(dataDirectory, "recovery.json")),
        };

        // Buy is enabled only when nothing is busy and no checkout is awaited. The command
        // parameter picks the period and falls back to yearly when it is not a string.
        BuyCommand = new AsyncCommand(p => BuyAsync(p as string ?? "yearly"), _ => _busy is null && !_waiting);
        ActivateCommand = new AsyncCommand(ActivateAsync, () => _busy is null);
        EnterKeyCommand = new RelayCommand(() => EnteringKey = true);
        // Browser approval needs the licence client, so it is disabled when the service URL is
        // missing.
        RequestDeviceApprovalCommand = new AsyncCommand(RequestDeviceApprovalAsync, () => _plan.Client is not null && _busy is null);
        // Trips the token of a running approval, which RequestDeviceApprovalAsync treats as a
        // quiet stop. Nothing happens when no approval is running.
        CancelDeviceApprovalCommand = new RelayCommand(() => _deviceApproval?.Cancel());
        StartSignInCommand = new RelayCommand(() => SigningIn = true);
        // The PasswordBox itself is the parameter, because SignInAsync reads the password from the
        // box and clears it afterwards.
        SignInCommand = new AsyncCommand(p => SignInAsync(p as PasswordBox), _ => _busy is null);
        // Clearing _claim as well makes BuyAsync's loop stop at its next check.
        StopWaitingCommand = new RelayCommand(() => { Waiting = false; _claim = null; });
        CloseCommand = new RelayCommand(() =>
        {
            // Closing also abandons any pending browser approval, so it stops polling in the
            // background.
            _deviceApproval?.Cancel();
            ShowPaywall = false;
            Message = null;
        });
        SeeProCommand = new RelayCommand(() => Open(null));
        // Manage and Deactivate both need a stored licence key.
        ManageCommand = new AsyncCommand(ManageAsync, () => _plan.Key is not null);
        DeactivateCommand = new AsyncCommand(DeactivateAsync, () => _plan.Key is not null);

        // First check shortly after start, then hourly.
        _refresh = new DispatcherTimer(TimeSpan.FromSeconds(20), DispatcherPriority.Background, async (_, _) =>
        {
            // After the first tick, every later tick comes an hour apart.
            _refresh.Interval = TimeSpan.FromHours(1);
            // Shows the refresh's note only when one is returned. Changed runs on every tick, so
            // an expiry or renewal appears without any other action.
            if (await _plan.RefreshIfDueAsync(default) is { } note) Message = note;
            Changed();
        }, Dispatcher.CurrentDispatcher);
        _refresh.Start();
    }

    public PlanService Service => _plan;

    public bool IsPro => _plan.IsPro;
    public bool IsFree => !_plan.IsPro;

    /// <summary>Whether subscriptions can be taken in this build. False without a licence service URL.</summary>
    public bool Available => _plan.Client is not null;

    /// <summary>Whether a purchase can be started: the service is present and no checkout is already open.</summary>
    public bool CanBuy => Available && !_waiting;

    public string PlanName => IsPro ? "Dalrovan Pro" : "Free plan";

    public string? Key => _plan.Key;
    public bool HasKey => _plan.Key is not null;

    /// <summary>The licence key as typed. Typing clears any earlier rejection.</summary>
    string _keyInput = "";
    public string KeyInput
    {
        get => _keyInput;
        // Every write clears the refusal, including the reset that follows a successful
        // activation.
        set { Set(ref _keyInput, value); KeyProblem = null; }
    }

    /// <summary>Why the key just submitted was refused before it was sent: it was empty, or not shaped like a key.</summary>
    string? _keyProblem;
    /// <summary>
    /// Also raises HasKeyProblem so the visibility of the error line follows the text.
    /// </summary>
    public string? KeyProblem { get => _keyProblem; private set { Set(ref _keyProblem, value); OnPropertyChanged(nameof(HasKeyProblem)); } }
    public bool HasKeyProblem => _keyProblem is not null;

    public string? Busy { get => _busy; private set => Set(ref _busy, value); }

    /// <summary>
    /// HasMessage treats an empty string the same as no message.
    /// </summary>
    public string? Message { get => _message; private set { Set(ref _message, value); OnPropertyChanged(nameof(HasMessage)); } }
    public bool HasMessage => !string.IsNullOrEmpty(_message);

    /// <summary>The price line for each period. Empty until the prices have loaded.</summary>
    public string MonthlyPrice => PriceText("monthly") ?? "";
    public string YearlyPrice  => PriceText("yearly") ?? "";

    /// <summary>The button names the trial when the period has one, and otherwise just the period.</summary>
    public string MonthlyLabel => _prices.GetValueOrDefault("monthly")?.TrialDays is int d and > 0 ? "Start monthly trial" : "Monthly";
    public string YearlyLabel  => _prices.GetValueOrDefault("yearly")?.TrialDays  is int d and > 0 ? "Start yearly trial"  : "Yearly";

    /// <summary>The catalogue, keyed by period. Loaded once and kept.</summary>
    Dictionary<string, LicenceClient.Price> _prices = new();

    public AsyncCommand BuyCommand { get; }
    public AsyncCommand ActivateCommand { get; }
    public RelayCommand EnterKeyCommand { get; }
    public AsyncCommand RequestDeviceApprovalCommand { get; }
    public RelayCommand CancelDeviceApprovalCommand { get; }
    public RelayCommand StartSignInCommand { get; }
    public AsyncCommand SignInCommand { get; }
    public RelayCommand StopWaitingCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand SeeProCommand { get; }
    public AsyncCommand ManageCommand { get; }
    public AsyncCommand DeactivateCommand { get; }

    /// <summary>Raised whenever the plan changes, so the shell can refresh what it shows.</summary>
    public event Action? PlanChanged;

    void Changed()
    {
        // Re-raises every property derived from the licence state, then notifies the shell.
        foreach (var p in new[] { nameof(IsPro), nameof(IsFree), nameof(SignedInAs), nameof(PlanName), nameof(PlanDetail), nameof(Key), nameof(HasKey) }) OnPropertyChanged(p);
        PlanChanged?.Invoke();
    }

    public string? Reason
    {
        get
        {
            // A recovery over the allowance shows the offer's own explanation in place of the
            // generic feature text. Opening the paywall with no feature gives null.
            if (_feature == ProFeature.UnlimitedRecovery && _offer is { } o) return o.Detail(Formatting.Bytes);
            if (_feature is not { } f) return null;
            return $"{PlanLimits.Title(f)} is part of Pro. {PlanLimits.Detail(f)}";
        }
    }

    /// <summary>
    /// Only the recovery paywall has a headline. It is null when no offer is held.
    /// </summary>
    public string? OfferHeadline => _feature == ProFeature.UnlimitedRecovery ? _offer?.Headline(Formatting.Bytes) : null;

    public bool ShowPaywall
    {
        get => _show;
        set => Set(ref _show, value);
    }

    /// <summary>True from the moment the checkout opens until the licence arrives, the wait runs out or the visitor stops waiting.</summary>
    public bool Waiting
    {
        get => _waiting;
        private set { Set(ref _waiting, value); OnPropertyChanged(nameof(CanBuy)); }
    }

    /// <summary>Whether the licence key panel is open. It starts closed and opens only when asked for.</summary>
    public bool EnteringKey
    {
        get => _enteringKey;
        private set { Set(ref _enteringKey, value); OnPropertyChanged(nameof(ShowLinks)); }
    }

    /// <summary>The links under the Buy button. They step aside while a key is being typed or a direct TorneRia account login is being collected, so the paywall is one door at a time.</summary>
    public bool ShowLinks => !_enteringKey && !_signingIn;

    string? _approvalCode;
    public string? ApprovalCode { get => _approvalCode; private set { Set(ref _approvalCode, value); OnPropertyChanged(nameof(HasApprovalCode)); } }
    public bool HasApprovalCode => ApprovalCode is not null;
    CancellationTokenSource? _deviceApproval;

    string? _accountName;

    /// <summary>Whether the direct TorneRia login panel is open. A password field opened without asking would look like a second login wall, so it opens only when asked for.</summary>
    public bool SigningIn
    {
        get => _signingIn;
        private set { Set(ref _signingIn, value); OnPropertyChanged(nameof(ShowLinks)); }
    }

    string? _accountEmail;

    /// <summary>Who is signed in on this PC.</summary>
    public string? AccountTitle => _accountEmail is null ? "Not signed in" : string.IsNullOrWhiteSpace(_accountName) ? _accountEmail : _accountName;
    public string? AccountEmail => string.IsNullOrWhiteSpace(_accountName) ? null : _accountEmail;
    public string AccountInitials => _accountEmail is null ? "?" : string.IsNullOrWhiteSpace(_accountName)
        ? _accountEmail[..1].ToUpperInvariant()
        : string.Concat(_accountName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0])).ToUpperInvariant();

    public void SetAccount(string? name, string? email)
    {
        if (_accountName == name && _accountEmail == email) return;
        _accountName = name;
        _accountEmail = email;
        foreach (var p in new[] { nameof(AccountTitle), nameof(AccountEmail), nameof(AccountInitials), nameof(SignedInAs) }) OnPropertyChanged(p);
    }

    /// <summary>"Signed in as you@example.com", shown only while the signed-in account is on the Free plan.</summary>
    public string? SignedInAs => _accountEmail is not null && !IsPro ? $"Signed in as {_accountEmail} · Free plan" : null;

    /// <summary>The licence's validity, today's free assistant allowance, or a note that Pro was unlocked without a licence.</summary>
    public string PlanDetail
    {
        get
        {
            var token = _plan.Token;
            // With no token, Pro means it was unlocked without a licence. Otherwise the line shows
            // the remaining assistant messages against a total written as the literal 15.
            if (token is null) return _plan.IsPro ? "Pro (development build)." : $"Assistant messages left today: {_plan.Meter.Remaining(null)} of {15}.";
            // Shows the expiry in local time, in the current culture's short date format.
            return $"Active until at least {token.ExpiresUtc.ToLocalTime():d}; renews automatically when online.";
        }
    }

    void Open(ProFeature? feature)
    {
        _feature = feature;
        // The offer is kept only for the recovery paywall, so an old offer never appears under
        // another feature.
        if (feature != ProFeature.UnlimitedRecovery) _offer = null;
        OnPropertyChanged(nameof(CanBuy));
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(OfferHeadline));
        OnPropertyChanged("HasReason");
        ShowPaywall = true;
        // Not awaited. LoadPricesAsync handles its own network failures.
        _ = LoadPricesAsync();
    }

    /// <summary>Opens the paywall if this is not a Pro plan.</summary>
    public bool Allow(ProFeature feature)
    {
        // Pro passes straight through. Free opens the paywall for the feature and refuses.
        if (IsPro) return true;
        Open(feature);
        return false;
    }

    /// <summary>Spends one of today's assistant messages, or opens the paywall when none are left.</summary>
    public bool AllowAssistantMessage()
    {
        // A spent message changes the remaining count, so PlanDetail is re-raised.
        if (_plan.TryUseAssistantMessage())
        {
            OnPropertyChanged(nameof(PlanDetail));
            return true;
        }
        Open(ProFeature.UnlimitedAssistant);
        return false;
    }

    public bool AllowRecovery(long bytes, int items = 1)
    {
        // Within the free allowance the call passes. Otherwise the offer is built from the
        // requested size and the call refuses.
        if (_plan.CanRecover(bytes)) return true;
        ShowRecoveryOffer(bytes, items);
        return false;
    }

    /// <summary>Remembers how much the last search found, for the hint and the offer.</summary>
    public void NoteRecoverable(long bytes, int items)
    {
        _foundBytes = bytes;
        _foundItems = items;
    }

    /// <summary>
    /// Null on Pro, because RecoveryLeft is null there.
    /// </summary>
    public string? RecoverableHint => RecoveryLeft is { } left
        ? RecoveryOffer.SearchHint(_foundBytes, _foundItems, left, Formatting.Bytes)
        : null;

    public void ShowRecoveryOffer(long wanted = 0, int items = 0)
    {
        // Does nothing on Pro, because there is no allowance to exceed.
        if (IsPro) return;
        // With no recovery meter, the remaining allowance counts as zero.
        _offer = new RecoveryOffer(wanted, items, _foundBytes, _foundItems, _plan.Recovery?.Remaining ?? 0);
        Open(ProFeature.UnlimitedRecovery);
    }

    public void RecordRecovery(long bytes) => _plan.RecordRecovery(bytes);

    /// <summary>What the free plan may still recover; null on Pro.</summary>
    public long? RecoveryLeft => IsPro ? null : _plan.Recovery?.Remaining;

    static void OpenUrl(Uri u)
    {
        // Only https addresses are opened, through the shell's default handler. Any other scheme
        // is ignored without a message.
        if (u.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    }

    async Task LoadPricesAsync()
    {
        // Prices are fetched only once. After a failed or empty load _prices stays empty, so the
        // next Open tries again.
        if (_plan.Client is null || _prices.Count > 0) return;
        try
        {
            _prices = await _plan.Client.PlansAsync(default);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Without prices the buttons keep their plain labels.
        }
        // These are raised whether or not loading succeeded, so the buttons always settle on some
        // text.
        OnPropertyChanged(nameof(MonthlyLabel));
        OnPropertyChanged(nameof(YearlyLabel));
        OnPropertyChanged(nameof(MonthlyPrice));
        OnPropertyChanged(nameof(YearlyPrice));
    }

    /// <summary>The price for a period in its own currency, with the trial in front when there is one.</summary>
    string? PriceText(string period)
    {
        // Amount is a string in hundredths: "1999" becomes 19.99. An unknown period or an
        // unparsable amount gives null, which the price properties turn into an empty string.
        if (!_prices.TryGetValue(period, out var price) || !decimal.TryParse(price.Amount, out var cents)) return null;
        var culture = CultureFor(price.Currency);
        // For example, EUR under the en-US culture uses the first specific culture whose region
        // uses EUR. If no culture matches, the result is "EUR 19.99".
        var amount = culture is not null
            ? (cents / 100m).ToString("C", culture)
            : $"{price.Currency} {cents / 100m:0.00}";
        var text = amount + (period == "yearly" ? " a year" : " a month");
        // With a 14-day trial the text reads "14 days free, then " followed by the amount and
        // period.
        return price.TrialDays is int days and > 0 ? $"{days} days free, then {text}" : text;
    }

    /// <summary>A culture that writes the given currency, preferring the visitor's own.</summary>
    static CultureInfo? CultureFor(string iso)
    {
        var current = CultureInfo.CurrentCulture;
        // The visitor's own culture wins whenever its region uses the currency, so the familiar
        // number format is kept.
        if (UsesCurrency(current, iso)) return current;
        return CultureInfo.GetCultures(CultureTypes.SpecificCultures).FirstOrDefault(c => UsesCurrency(c, iso));
    }

    async Task BuyAsync(string period)
    {
        if (_plan.Client is null)
        {
            Message = "Subscriptions aren't available in this build yet.";
            return;
        }
        // Each checkout gets a fresh claim, which ties the licence collected later to this
        // purchase.
        var claim = PlanService.NewClaim();
        _claim = claim;
        Busy = "Opening checkout…";
        try
        {
            // The service returns the checkout address, which opens in the browser. A refusal from
            // the service shows its own message, and a network failure shows a generic one.
            OpenUrl(await _plan.Client.CheckoutAsync(period, claim, default));
        }
        catch (Exception e) when (e is LicenceException or HttpRequestException or TaskCanceledException)
        {
            Busy = null;
            Message = e is LicenceException ? e.Message : "Couldn't reach the licence service.";
            return;
        }
        Busy = null;
        // Waiting starts only after the checkout has opened, which also disables Buy through
        // CanBuy.
        Waiting = true;
        try
        {
            // Up to 360 polls, 5 seconds apart, which is about 30 minutes before the wait gives
            // up.
            for (var i = 0; i < 360 && Waiting && _claim == claim; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                // Checked again after the delay, because the visitor may have stopped waiting
                // while it ran.
                if (!Waiting || _claim != claim) return;
                if (await _plan.TryCollectAsync(claim, default))
                {
                    // The new key is shown in the message so it can be used on other devices.
                    Message = $"Welcome to Dalrovan Pro. Your licence key is {_plan.Key}: keep it to activate Dalrovan on your other devices.";
                    Changed();
                    return;
                }
            }
        }
        finally
        {
            // Clears Waiting only when this checkout still owns the claim, so a stop that already
            // ran is left alone.
            if (_claim == claim) Waiting = false;
        }
    }

    async Task ActivateAsync()
    {
        // A blank key and a badly shaped key get different hints. LicenceKey.Normalise returning
        // empty marks the badly shaped case.
        if (KeyInput.Trim().Length == 0)
        {
            KeyProblem = "Paste the licence key from your receipt email.";
            return;
        }
        if (LicenceKey.Normalise(KeyInput).Length == 0)
        {
            KeyProblem = "That doesn't look like a Dalrovan key. It starts with HZ and has four groups of five letters or numbers.";
            return;
        }
        Busy = "Activating…";
        try
        {
            // The service returns the text to show. The finally block clears Busy even if
            // activation throws.
            Message = await _plan.ActivateAsync(KeyInput, default);
        }
        finally
        {
            Busy = null;
        }
        Changed();
        // The key panel is reset only on success, so a refused key stays editable.
        if (IsPro)
        {
            KeyInput = "";
            EnteringKey = false;
        }
        CloseIfUnlocked();
    }

    void CloseIfUnlocked()
    {
        if (IsPro) ShowPaywall = false;
    }

    /// <summary>Shows a code to approve in the browser and waits for the account service to hand over a licence.</summary>
    async Task RequestDeviceApprovalAsync()
    {
        var client = _plan.Client;
        // Returns early when another operation is already busy, which keeps two flows from running
        // at once.
        if (client is null || Busy is not null) return;
        // The source is disposed at the end of the method, after the finally block has cleared
        // _deviceApproval.
        using var approval = new CancellationTokenSource();
        _deviceApproval = approval;
        Busy = "Starting device approval…";
        Message = null;
        var cancellation = approval.Token;
        try
        {
            var device = _plan.DeviceId;
            var start = await client.StartApprovalAsync(device, cancellation);
            // Both the code to show and the device code to poll with are required. Otherwise this
            // counts as a service error.
            if (start.Code is not { } code || start.DeviceCode is not { } deviceCode)
                throw new LicenceException("The account service gave no device code.");
            // Honours a cancel that arrived while the start request was in flight, before any code
            // is shown.
            cancellation.ThrowIfCancellationRequested();
            ApprovalCode = code;
            Busy = "Waiting for browser approval…";
            OpenUrl(new Uri("https://torneria.example/account/activate/"));
            // Up to 120 polls, 5 seconds apart, which is about ten minutes before the code counts
            // as expired.
            for (var attempt = 0; attempt < 120; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellation);
                var poll = await client.PollApprovalAsync(device, deviceCode, cancellation);
                // While approval is pending, polling continues. Any other reply must carry a
                // licence key.
                if (poll.Pending == true) continue;
                if (poll.Key is not { } key) throw new LicenceException("The account service gave no licence.");
                ApprovalCode = null;
                Busy = "Activating…";
                // The received key is activated like a typed one, and the same token still allows
                // cancelling.
                Message = await _plan.ActivateAsync(key, cancellation);
                Changed();
                CloseIfUnlocked();
                return;
            }
            Message = "The device code expired. Request a new code to try again.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (LicenceException e)
        {
            // A refusal from the service is shown as the service worded it.
            Message = e.Message;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or Win32Exception)
        {
            // A cancel from the visitor's own token ends quietly in the filter above. Here land
            // network, parsing and browser-launch failures, and cancellations that did not come
            // from that token.
            Message = "Couldn't complete device approval. Check your browser and connection, then try again.";
        }
        finally
        {
            // Whatever the outcome, the code is hidden and the flow releases Busy.
            ApprovalCode = null;
            _deviceApproval = null;
            Busy = null;
        }
    }

    async Task SignInAsync(PasswordBox? box)
    {
        var password = box?.Password ?? "";
        // A missing box counts as an empty password, so the prompt is shown.
        if (EmailInput.Trim().Length == 0 || password.Length == 0)
        {
            Message = "Enter your TorneRia email and password.";
            return;
        }
        Busy = "Signing in…";
        try
        {
            Message = await _plan.SignInAsync(EmailInput, password, default);
        }
        finally
        {
            Busy = null;
            // The password is wiped from the box whether sign-in succeeded or failed.
            box?.Clear();
        }
        Changed();
        // The login panel stays open after a sign-in that did not unlock Pro, so the details can
        // be corrected.
        if (IsPro) SigningIn = false;
        CloseIfUnlocked();
    }

    public async Task<LicenceClient.VisitCode?> MakeVisitCodeAsync()
    {
        // A visit code needs both the service and a key activated on this PC.
        if (_plan.Client is null || _plan.Key is null)
        {
            Message = "Enter your licence key on this PC first.";
            return null;
        }
        try
        {
            // Failures are turned into Message and a null result, so callers only need to check
            // for null.
            return await _plan.Client.VisitCodeAsync(_plan.Key, _plan.DeviceId, default);
        }
        catch (Exception e) when (e is LicenceException or HttpRequestException or TaskCanceledException)
        {
            Message = e is LicenceException ? e.Message : "Couldn't reach the licence service.";
            return null;
        }
    }

    public async Task<string> RedeemVisitAsync(string code)
    {
        // Returns the service's text to the caller and re-raises the plan state, because a
        // redeemed visit may change it.
        var result = await _plan.RedeemVisitAsync(code, default);
        Changed();
        return result;
    }

    async Task ManageAsync()
    {
        if (_plan.Client is null || _plan.Key is null) return;
        try
        {
            // Opens the billing page that the service returns for this key.
            OpenUrl(await _plan.Client.PortalAsync(_plan.Key, default));
        }
        catch (Exception e) when (e is LicenceException or HttpRequestException or TaskCanceledException)
        {
            Message = e is LicenceException ? e.Message : "Couldn't reach the licence service.";
        }
    }

    async Task DeactivateAsync()
    {
        // Asks for confirmation first. Declining returns without changing anything.
        if (!Dialogs.Confirm("Deactivate this PC",
                "This PC goes back to the Free plan and its device slot is freed. You can activate it again later with your licence key.",
                "Deactivate"))
            return;
        await _plan.DeactivateAsync(default);
        Message = "This PC is back on the Free plan, and its device slot is free.";
        Changed();
    }

    internal static bool UsesCurrency(CultureInfo culture, string iso)
    {
        try
        {
            // RegionInfo is built from the culture's name. Neutral or invariant names throw
            // ArgumentException, which counts as not using the currency.
            return new RegionInfo(culture.Name).ISOCurrencySymbol == iso;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
