/*
 * Wraps the licence and account HTTP endpoints in typed async calls. Every call funnels through
 * SendAsync. SendAsync posts a JSON body, turns a non-success status into a LicenceException
 * carrying the service's "error" text, and deserializes the reply. The callers then decide what a
 * null reply means. Paths come from one base address by At, and account pages resolve relative to
 * it. Links bound for a user pass through Https first.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrovan.Core.Plans;

/// <summary>
/// Talks to the licence endpoints. All it sends is a key and a device id; the service answers with a signed
/// licence or a reason to stop.
/// </summary>
public sealed class LicenceClient
{
    /// <summary>
    /// Web defaults write and read property names in camelCase, match them case-insensitively and
    /// accept numbers sent as strings, so record fields line up with the service's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Supplied by the caller and never disposed here, so its lifetime belongs to whoever created
    /// it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    /// <summary>
    /// Sent only in the start, claim, activate, refresh and visit bodies; deactivate, visit-code
    /// and portal leave it out.
    /// </summary>
    private readonly string _platform;

    /// <param name="platform">The platform name sent along with requests that carry one.</param>
    public LicenceClient(HttpClient http, Uri baseUri, string platform = "windows")
    {
        _http = http;
        _baseUri = baseUri;
        _platform = platform;
    }

    private Uri At(string path) => new(_baseUri.ToString().TrimEnd('/') + "/" + path);

    /// <summary>Where the account pages (picking a plan, managing a subscription) live.</summary>
    public Uri AccountBase => new(_baseUri, "../account");

    /// <summary>
    /// Checks an account's email + password with the account service and returns the licence it holds.
    /// </summary>
    public async Task<AccountLicence> AccountLicenceAsync(string email, string password, CancellationToken ct = default) =>
        await SendAsync<AccountLicence>(new Uri(AccountBase.ToString().TrimEnd('/') + "/app-licence"), new { email, password }, ct)
        ?? throw new LicenceException("The account service gave no licence.");

    /// <summary>
    /// Opens a device-code request. The reply carries a short code to show the user and a device code to poll
    /// <see cref="PollApprovalAsync"/> with until the device is approved.
    /// </summary>
    public Task<DeviceApproval> StartApprovalAsync(string device, CancellationToken ct) =>
        RequestApprovalAsync("device-start", new { product = "dalrovan", platform = _platform, device }, ct);

    /// <summary>
    /// Makes one request per call; the caller repeats it with the device code from
    /// StartApprovalAsync until the reply shows approval.
    /// </summary>
    public Task<DeviceApproval> PollApprovalAsync(string device, string deviceCode, CancellationToken ct) =>
        RequestApprovalAsync("device-poll", new { device, deviceCode }, ct);

    /// <summary>
    /// Posts to a fixed absolute account address rather than one built by At, so the base address
    /// passed in has no effect on approval.
    /// </summary>
    private async Task<DeviceApproval> RequestApprovalAsync(string route, object body, CancellationToken ct) =>
        await SendAsync<DeviceApproval>(new Uri("https://licensing.example/api/account/" + route), body, ct)
        ?? throw new LicenceException("Device approval is unavailable.");

    public sealed record AccountLicence(string Key, string Label, string Team);
    /// <summary>
    /// Pending is nullable, so a reply that omits it reads as null rather than false.
    /// </summary>
    public sealed record DeviceApproval(string Code, string DeviceCode, string Key, bool? Pending);

    /// <summary>Gets the checkout page for a plan.</summary>
    public async Task<Uri> CheckoutAsync(string plan, string? claim, CancellationToken ct = default) => Https((await PostAsync("checkout", new { plan, claim }, ct)).Url, "The checkout page isn't available right now.");

    /// <summary>
    /// Hands a claim back for a signed licence for the given device. When the service refuses, the reply carries
    /// a reason instead.
    /// </summary>
    public Task<Issued> ClaimAsync(string claim, string device, CancellationToken ct = default) => PostAsync("claim", new { claim, device, platform = _platform }, ct);

    /// <summary>Activates a pasted key on this device.</summary>
    public Task<Issued> ActivateAsync(string key, string device, CancellationToken ct = default) => PostAsync("activate", new { key, device, platform = _platform }, ct);

    /// <summary>Re-reads a key against the service.</summary>
    public Task<Issued> RefreshAsync(string key, string device, CancellationToken ct = default) => PostAsync("refresh", new { key, device, platform = _platform }, ct);

    /// <summary>
    /// Gets a short code that signs this device in on the website, which otherwise has no way to be handed a key. The code
    /// is all the user sees, and it expires.
    /// </summary>
    public async Task<VisitCode> VisitCodeAsync(string key, string device, CancellationToken ct = default) =>
        await SendAsync<VisitCode>(At("visit-code"), new { key, device }, ct) ?? throw new LicenceException("The licence service gave no code.");

    /// <summary>Trades a code for access.</summary>
    public Task<Issued> VisitAsync(string code, string device, CancellationToken ct = default) =>
        PostAsync("visit", new { code, device, platform = _platform }, ct);

    /// <summary>Frees a machine's seat, so its key works again somewhere else.</summary>
    public Task DeactivateAsync(string key, string device, CancellationToken ct = default) =>
        PostAsync("deactivate", new { key, device }, ct);

    /// <summary>Where to send a subscriber to change plan or amount, or update their card.</summary>
    public async Task<Uri> PortalAsync(string key, CancellationToken ct = default) => Https((await PostAsync("portal", new { key }, ct)).Url, "The subscription page isn't available right now.");

    private static Uri Https(string? s, string otherwise)
    {
        // Whatever a user is handed has to come from the service and go to a secure page; anything else is read as a
        // malformed or hostile response and dismissed rather than opened.
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u : throw new LicenceException(otherwise);
    }

    /// <summary>
    /// What the service charges, read at runtime. null arrives as an empty table.
    /// </summary>
    public async Task<Dictionary<string, Price>> PlansAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<Dictionary<string, Price>>(At("plans"), Json, ct) ?? new Dictionary<string, Price>();

    /// <summary>
    /// Amount stays as the service's text; TrialDays is null when a plan sends no trial field.
    /// </summary>
    public sealed record Price(string Amount, string Currency, string Interval, int? TrialDays);

    /// <summary>
    /// One shape covers every PostAsync route, so every field is optional; CheckoutAsync and
    /// PortalAsync read only Url, and DeactivateAsync discards the reply.
    /// </summary>
    public sealed record Issued(string? Token, string? Key, bool? Pending, string? Url);

    public sealed record VisitCode(string Code, DateTime Expires);

    /// <summary>
    /// Sends the request and reads the answer. A refusal still comes back in JSON with an error message, so that is
    /// what gets shown.
    /// </summary>
    private async Task<T?> SendAsync<T>(Uri url, object body, CancellationToken ct)
    {
        // Declaring the body as object makes the serializer use its runtime type, so all of an
        // anonymous type's properties are written.
        using var r = await _http.PostAsJsonAsync<object>(url, body, Json, ct);
        // The body is read once as text so both the error path and the success path can use it.
        var text = await r.Content.ReadAsStringAsync(ct);

        if (!r.IsSuccessStatusCode)
        {
            string? message = null;
            try
            {
                // A reply such as a 503 with a plain-text body fails to parse and is caught below,
                // leaving message null so the result is "The licence service answered 503."
                message = (string?)JsonNode.Parse(text)?["error"];
            }
            catch (JsonException) { }

            throw new LicenceException(message ?? $"The licence service answered {(int)r.StatusCode}.");
        }

        // A literal null reply yields null, which each caller turns into an exception or an empty
        // Issued.
        return JsonSerializer.Deserialize<T>(text, Json);
    }

    /// <summary>Sends a JSON body; a missing answer reads as an empty one.</summary>
    private async Task<Issued> PostAsync(string path, object body, CancellationToken ct) =>
        await SendAsync<Issued>(At(path), body, ct) ?? new Issued(null, null, null, null);
}
