/*
 * Decides whether this PC is on the free or paid plan from a signed token kept in the secret
 * store, and runs the licence actions that change that token. Load reads the stored token and key
 * and checks the token against this device's hash, the current time and the public key. Plan is
 * worked out again from that token on every read. Activation, visit codes, sign-in, checkout
 * collection and refresh all write through Store, which reloads at once, so Token and Key always
 * match what is stored. Free-tier message and recovery allowances are counted through the meters
 * only when the plan is not Pro.
 */
using System.Text.Json;
using Dalrovan.Core.Tech;

namespace Dalrovan.Core.Plans;

/// <summary>
/// The subscription in this user's hands, and whether it lets them press on.
///
/// Being on Pro takes a stored token that verifies against the public key and
/// is bound to this PC's device hash, and that has not yet expired. A licence
/// is a plain key string that the licence service turns into such a token.
///
/// Anything failing the checks means Free. A missing or unreadable token is
/// just "not subscribed".
/// </summary>
public sealed class PlanService
{
    private readonly ISecretStore _store;
    private readonly string _publicKey;
    private readonly Func<DateTime> _now;

    public PlanService(ISecretStore store, UsageMeter meter, LicenceClient? client,
        string publicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgjPPZ3oWCE7SZhTj1py1BRmaa+iFhySWT3lmQ4CMQdMZxgLEAhNyyqP1/wahDDztXzISXyL6QApbZFaVdN0PmA==",
        Func<DateTime>? nowUtc = null)
    {
        _store = store;
        Meter = meter;
        Client = client;
        _publicKey = publicKey;
        // The same clock is used for token checks and for Plan, so tests can fix the time.
        _now = nowUtc ?? (() => DateTime.UtcNow);
        // Loading here means Token and Key are ready before any property is read; it reads
        // DeviceHash, which on first run creates and stores a device id.
        Load();
    }

    public UsageMeter Meter { get; }
    public LicenceClient? Client { get; }

    public LicenceToken? Token { get; private set; }
    public string? Key { get; private set; }

    /// <summary>Set by builds that are Pro whatever licence is stored.</summary>
    public bool ForcePro { get; init; }

    /// <summary>How much file recovery has been used today on the Free plan.
    /// Null means recovery is not limited.</summary>
    public RecoveryMeter? Recovery { get; init; }

    /// <summary>
    /// Pro if ForcePro is set, or if a token with an expiry later than now is held. Example: expiry
    /// 10:00 and now 10:00 gives e &lt;= now, so Free. A null token or null expiry gives Free, and
    /// a token that passes its expiry drops to Free without a reload.
    /// </summary>
    public Plan Plan => !ForcePro && (Token?.ExpiresUtc is not { } e || e <= _now()) ? Plan.Free : Plan.Pro;

    /// <summary>Whether another recovery can be started today. Pro is never held to it.</summary>
    public bool CanRecover(long bytes) => Plan == Plan.Pro || Recovery is null || Recovery.Allows(bytes);

    /// <summary>Counts a recovery against today's allowance. A Pro customer's are never
    /// counted — there is nothing to count them towards.</summary>
    public void RecordRecovery(long bytes)
    {
        // The plan is checked when recording, not when the recovery started.
        if (Plan != Plan.Pro) Recovery?.Record(bytes);
    }

    public bool IsPro => Plan == Plan.Pro;

    /// <summary>Stable per-install id, for device seats.</summary>
    public string DeviceId
    {
        get
        {
            var id = _store.Get("device");
            // A missing or empty value is treated as no id; a new 32-hex-digit Guid is then made
            // and kept, so later reads return the same id.
            if (id is { Length: > 0 }) return id;
            id = Guid.NewGuid().ToString("N");
            _store.Set("device", id);
            return id;
        }
    }

    /// <summary>The device id as the server sees it — hash, not raw.</summary>
    public string DeviceHash => LicenceKey.Hash(DeviceId);

    public void Load()
    {
        // Token is whatever Verify returns for the stored token, checked against this device's
        // hash, the current time and the public key.
        Token = LicenceToken.Verify(_store.Get("token"), DeviceHash, _now(), _publicKey);
        Key = _store.Get("key");
    }

    /// <summary>Stores whichever of key and token is given; null leaves the stored
    /// value as it is.</summary>
    private void Store(string? key, string? token)
    {
        if (key is not null) _store.Set("key", key);
        if (token is not null) _store.Set("token", token);
        // Reloading after the writes makes Token and IsPro show the new token to the callers that
        // check them straight after.
        Load();
    }

    /// <summary>True if there's a message left to use; counts one message against the total.
    /// Pro has no limit.</summary>
    public bool TryUseAssistantMessage()
    {
        if (IsPro) return true;
        // Remaining is checked before Record, so a used-up allowance is never counted further.
        if (Meter.Remaining() <= 0) return false;
        Meter.Record();
        return true;
    }

    /// <summary>
    /// Quietly refreshes the bearer token when due. Returns a banner message
    /// only when the licence was refused, e.g. revoked.
    /// </summary>
    public async Task<string?> RefreshIfDueAsync(CancellationToken ct = default)
    {
        if (Client is null || Key is null) return null;
        // A refresh is due when there is no token, or when it was issued 3 days or more ago.
        // Example: issued 2 days 23 hours ago, so nothing is sent.
        if (Token is not null && _now() - Token.IssuedUtc < TimeSpan.FromDays(3)) return null; // not due

        try
        {
            var issued = await Client.RefreshAsync(Key, DeviceId, ct);
            // Passing a null key keeps the stored key, so later refreshes can use it again.
            Store(null, issued.Token);
            return null;
        }
        catch (LicenceException e)
        {
            // Only the token is cleared, so Token becomes null and the next call is due again. The
            // key stays, so that call tries the refresh once more.
            _store.Set("token", null);
            Load();
            return e.Message; // revoked / seat reassigned
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Offline or the service hiccupped: keep using the signed token we have.
            return null;
        }
    }

    /// <summary>Activates a licence key on this PC. Returns a message to show the user.</summary>
    public async Task<string?> ActivateAsync(string rawKey, CancellationToken ct = default)
    {
        if (Client is null) return "Subscriptions aren't available in this build yet.";

        var key = LicenceKey.Normalise(rawKey);
        // An empty result from Normalise means the input was not accepted as a key.
        if (key.Length == 0) return "That doesn't look like a licence key (HZ-XXXXX-XXXXX-XXXXX-XXXXX).";

        try
        {
            var issued = await Client.ActivateAsync(key, DeviceId, ct);
            Store(key, issued.Token);
            // IsPro is read after Store, so a returned token that fails verification gives the
            // failure message even though the key is now stored.
            return IsPro ? "Dalrovan Pro is active on this PC." : "That licence didn't activate.";
        }
        catch (LicenceException e)
        {
            return e.Message;
        }
        catch (HttpRequestException)
        {
            return "Couldn't reach the licence service. Check the connection and try again.";
        }
    }

    /// <summary>Turns a HumLens visit code into a short, device-bound PRO licence.</summary>
    public async Task<string?> RedeemVisitAsync(string raw, CancellationToken ct = default)
    {
        if (Client is null) return "Subscriptions aren't available in this build yet.";

        var code = PortableVisit.NormaliseCode(raw);
        if (code.Length == 0) return "A visit code has 8 letters and digits, like 7K3M-Q9PX.";

        try
        {
            var issued = await Client.VisitAsync(code, DeviceId, ct);
            // No key is stored for a visit, so RefreshIfDueAsync stops early for this token unless
            // a key was already stored.
            Store(null, issued.Token);
            return IsPro ? "Dalrovan Pro is on for this visit." : "That code didn't work.";
        }
        catch (LicenceException e)
        {
            return e.Message;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return "Couldn't reach the licence service. Check the connection and try again.";
        }
    }

    /// <summary>Signs into HumLens account and activates any PRO licence on it.</summary>
    public async Task<string?> SignInAsync(string email, string password, CancellationToken ct = default)
    {
        if (Client is null) return "Subscriptions aren't available in this build yet.";

        LicenceClient.AccountLicence licence;
        try
        {
            licence = await Client.AccountLicenceAsync(email.Trim(), password, ct);
        }
        catch (LicenceException e)
        {
            return e.Message;
        }
        catch (HttpRequestException)
        {
            return "Couldn't reach HumLens. Check the connection and try again.";
        }

        // ActivateAsync reports its own failures as messages, and that message is returned unless
        // the result is Pro through a team.
        var issue = await ActivateAsync(licence.Key, ct);
        return IsPro && licence.Team is { } team ? $"Dalrovan Pro is active on this PC through {team}." : issue;
    }

    /// <summary>A fresh, unguessable claim for the browser checkout, generated on the PC
    /// so the purchase can be collected here afterwards.</summary>
    public static string NewClaim() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Picks up a key bought just now in the browser. True once it is on this PC — until
    /// then it is still being issued, which is not the same as it having failed.
    /// </summary>
    public async Task<bool> TryCollectAsync(string claim, CancellationToken ct = default)
    {
        if (Client is null) return false;

        try
        {
            var r = await Client.ClaimAsync(claim, DeviceId, ct);
            // A pending purchase or a reply with no key both mean the purchase has not been issued
            // yet; Pending is nullable, so only true counts as pending.
            if (r.Pending == true || r.Key is null) return false;

            // A null token leaves the stored token unchanged, and true is still returned once the
            // key is stored.
            Store(r.Key, r.Token);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false; // not collected yet; try again later
        }
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        if (Client is not null && Key is not null)
        {
            // Releasing the seat on the server is attempted, but its failures are ignored so the
            // local clear always runs.
            try { await Client.DeactivateAsync(Key, DeviceId, ct); }
            catch (Exception e) when (e is LicenceException or HttpRequestException or TaskCanceledException)
            {
                // Still clear locally.
            }
        }
        // Both values are cleared and then reloaded, so Token and Key become null and Plan is Free
        // unless ForcePro is set.
        _store.Set("token", null);
        _store.Set("key", null);
        Load();
    }
}
