/*
 * Keeps a signed-in account session for the desktop app. It loads a saved session through the
 * caller's load delegate, checks it against the account service, signs in and out, and fetches
 * licence keys and runbook actions using the session token as a bearer. Every network call goes
 * through Request, which posts JSON and turns a non-success reply into an AccountException
 * carrying the service's error text. Refresh, SignIn and SignOut share one semaphore, and all
 * state changes go through SetState. The saved form is the JSON of the private Session record, and
 * saving null erases it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalrovan.Platform.Windows;

public sealed class NativeAccess
{
    /// <summary>
    /// Receives the serialized session, or null to erase it; its IO, access and cryptography
    /// failures are swallowed at each call so a storage fault never breaks the in-memory state.
    /// </summary>
    private readonly Action<string?> _save;
    private Session? _session;
    /// <summary>
    /// Refresh and SignIn take it with Wait(0) and simply return when another operation holds it,
    /// while SignOut waits its turn.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1);
    /// <summary>
    /// Starts true so the UI can show a check in progress until the first Refresh or SignIn settles
    /// the state.
    /// </summary>
    public bool Checking { get; private set; } = true;

    public NativeAccess(Func<string?> load, Action<string?> save)
    {
        _save = save;
        // A missing, unreadable or corrupt saved session leaves _session null, so the user starts
        // signed out; the constructor never calls the service.
        try
        {
            var text = load();
            if (text is not null) _session = JsonSerializer.Deserialize<Session>(text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException or JsonException) { }
    }

    public event Action? Changed;
    public bool SignedIn { get; private set; }
    public string? Message { get; private set; }
    public string? Name => SignedIn ? _session?.Name : null;
    public string? Email => SignedIn ? _session?.Email : null;

    public async Task Refresh()
    {
        if (!_operation.Wait(0)) return;
        try
        {
            var session = _session;
            // An expired or absent session is dropped and erased without a network call.
            if (session is null || !session.Valid) { Clear(); return; }
            using var reply = await Request("native-session", new { }, session.SessionToken);
            var (name, email) = Person(reply);
            var changed = false;
            // _session may have been replaced or cleared during the await, so the name and email
            // are updated only if it is still the captured session, the reply carries an email,
            // and one of the two values differs.
            if (_session == session && email is not null
                && (name != session.Name || email != session.Email))
            {
                changed = true;
                _session = session with { Name = name, Email = email };
                try { _save(JsonSerializer.Serialize(_session)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException) { }
            }
            // Passing changed makes Changed fire even when SignedIn and Checking stay the same, so
            // listeners pick up a new name or email.
            SetState(false, true, null, changed);
        }
        catch (AccountException e) when (e.Status is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden) { Clear(e.Message); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or JsonException or AccountException)
        {
            // A 401 or 403, caught above, signs the user out; any other failure, such as no
            // connection or a timeout, keeps them signed in as long as the saved token has not
            // expired.
            SetState(false, _session?.Valid == true);
        }
        finally { _operation.Release(); }
    }

    public async Task SignIn(string email, string password)
    {
        // A second sign-in while already signed in, or while another operation runs, is ignored.
        if (SignedIn || !_operation.Wait(0)) return;
        try
        {
            // Checking stays raised for the duration of the request so the UI can show progress.
            SetState(true, false);
            using var reply = await Request("native-signin", new { email, password });
            var session = new Session(reply.RootElement.GetProperty("session").GetString()
                    ?? throw new JsonException(),
                reply.RootElement.GetProperty("expires").GetInt64(),
                Person(reply).Name, Person(reply).Email);
            // A null session string or an already expired session is treated as a malformed reply.
            if (!session.Valid) throw new JsonException();
            // The session is saved before _session is assigned, so a storage failure leaves the
            // user signed out with the generic message rather than signed in without a saved
            // session.
            _save(JsonSerializer.Serialize(session));
            _session = session;
            SetState(false, true);
        }
        catch (AccountException e) { SetState(false, false, e.Message); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or JsonException or IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            SetState(false, false, "Couldn’t sign in. Check your connection and try again.");
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// A missing user object or a non-string field yields null instead of throwing, so sign-in
    /// still succeeds when the reply has no profile details.
    /// </summary>
    private static (string? Name, string? Email) Person(JsonDocument reply)
    {
        if (!reply.RootElement.TryGetProperty("user", out var user) ||
            user.ValueKind != JsonValueKind.Object) return (null, null);
        var name = user.TryGetProperty("name", out var n) &&
            n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        var email = user.TryGetProperty("email", out var m) &&
            m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        return (name, email);
    }

    public async Task<string?> Licence(string product)
    {
        // No request is made without a live session, and null covers both this case and any
        // failure.
        if (!SignedIn || _session is not { } session || !session.Valid) return null;
        try
        {
            using var reply = await Request("native-licence", new { product }, session.SessionToken);
            // A key is returned only if the session was not replaced during the call, so a licence
            // fetched for one account never reaches another.
            return _session == session && reply.RootElement.TryGetProperty("key", out var key)
                ? key.GetString() : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or JsonException or AccountException) { return null; }
    }

    /// <summary>Calls a team runbook action with the signed-in account. Unlike <see cref="Licence"/>
    /// a failure hands back its reason instead of a silent null.</summary>
    public async Task<(JsonDocument? Reply, string? Message)> Runbooks(string action, object body)
    {
        if (!SignedIn || _session is not { } session || !session.Valid)
            return (null, "Sign in to TorneRia to use your team's runbooks.");
        try
        {
            // The leading .. makes the route resolve one folder above the base address's last
            // folder. The returned document is not disposed here, so the caller owns it.
            var reply = await Request("../dalrovan/runbooks/" + action, body, session.SessionToken);
            return (reply, null);
        }
        catch (AccountException e) { return (null, e.Message); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or JsonException) { return (null, "Couldn't reach TorneRia. Check your connection and try again."); }
    }

    public async Task SignOut()
    {
        // Waits instead of skipping, so a sign-out is never dropped because a refresh or sign-in
        // is in flight.
        await _operation.WaitAsync();
        try
        {
            var session = _session;
            // The local session is erased before the service is told, so the user is signed out on
            // this machine even when the request fails.
            Clear();
            if (session is null) return;
            using var reply = await Request("native-signout", new { }, session.SessionToken);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or
            JsonException or AccountException) { }
        finally { _operation.Release(); }
    }

    private void Clear(string? message = null)
    {
        // Storage is only rewritten when a session was actually held.
        if (_session is not null)
        {
            _session = null;
            try { _save(null); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                System.Security.Cryptography.CryptographicException) { }
        }
        SetState(false, false, message);
    }

    private void SetState(bool checking, bool signedIn, string? message = null,
        bool changed = false)
    {
        // Example: SetState(false, true) while already not checking, signed in and with no message
        // returns without raising Changed.
        if (!changed && Checking == checking && SignedIn == signedIn && Message == message) return;
        Checking = checking; SignedIn = signedIn; Message = message; Changed?.Invoke();
    }

    /// <summary>
    /// Shared by every instance; redirects are refused, and a call running past 12 seconds is
    /// cancelled and surfaces as OperationCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri("https://accounts.example/api/account/"),
        Timeout = TimeSpan.FromSeconds(12)
    };

    private static async Task<JsonDocument> Request(string route, object body,
        string? bearer = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, route)
        { Content = JsonContent.Create(body) };
        if (bearer is not null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
        using var response = await Http.SendAsync(request);
        if (response.IsSuccessStatusCode)
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        string? message = null;
        // An error body that is not JSON, or that has no error field, falls back to the generic
        // message.
        try
        {
            using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (error.RootElement.TryGetProperty("error", out var value))
                message = value.GetString();
        }
        catch (JsonException) { }
        throw new AccountException(response.StatusCode, message ?? "TorneRia is unavailable. Try again.");
    }

    private sealed record Session(string SessionToken, long Expires, string? Name = null,
        string? Email = null)
    {
        /// <summary>
        /// Expires is in Unix milliseconds: with Expires 1000 the session is valid at 999 and
        /// expired from 1000 on.
        /// </summary>
        public bool Valid => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < Expires;
    }

    private sealed class AccountException : Exception
    {
        /// <summary>
        /// Status lets Refresh tell a rejected token (401 or 403) apart from other service errors.
        /// </summary>
        public AccountException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }

        public HttpStatusCode Status { get; }
    }
}
