/*
 * Calls Polar's customer-portal license-key API to activate, validate and deactivate a key on this
 * machine, turning each reply into one of the closed outcome types. Every call builds a JSON body,
 * posts it through PostWithBackoffAsync, which retries HTTP 429 along the backoff schedule, and
 * then switches on the final status inside a using block. Transport failures, client timeouts and
 * a 429 that outlasts the retries become PolarUnreachable, while unmapped statuses and success
 * bodies lacking required fields throw. The gateway owns its HttpClient and disposes it in
 * Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Quaviren.Licensing.PaidLicense;

namespace Quaviren.Licensing.Polar;

public sealed class PolarLicenseGateway : IDisposable
{
    /// <summary>
    /// Waits before the first, second and third retry of a 429; a request is therefore posted at
    /// most four times, waiting 7 s in total before the last attempt.
    /// </summary>
    private static readonly IReadOnlyList<TimeSpan> DefaultBackoffSchedule =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
    ];

    /// <summary>
    /// Applied as HttpClient.Timeout; an expired request surfaces as TaskCanceledException while
    /// the caller's token is still uncancelled.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    ///     The Polar license condition every activate and validate call is evaluated against. Polar only matches calls whose
    ///     conditions equal the ones bound when the key was activated.
    /// </summary>
    private const string MachineBindingConditionName = "machine_binding";

    /// <summary>
    /// Relative paths, resolved against the BaseAddress taken from ApiBaseUrl, and also quoted in
    /// UnexpectedStatus messages.
    /// </summary>
    private const string ActivateEndpoint = "v1/customer-portal/license-keys/activate";
    private const string ValidateEndpoint = "v1/customer-portal/license-keys/validate";
    private const string DeactivateEndpoint = "v1/customer-portal/license-keys/deactivate";

    private readonly HttpClient _http;
    private readonly PolarEnvironment _environment;
    private readonly IReadOnlyList<TimeSpan> _backoffSchedule;

    private PolarLicenseGateway(HttpClient http, PolarEnvironment environment, IReadOnlyList<TimeSpan> backoffSchedule)
    {
        _http = http;
        _environment = environment;
        _backoffSchedule = backoffSchedule;
    }

    /// <summary>
    /// Each gateway gets its own HttpClient with the environment's base address and the request
    /// timeout, released by Dispose.
    /// </summary>
    public static PolarLicenseGateway For(PolarEnvironment environment) =>
        new(
            new HttpClient
            {
                BaseAddress = environment.ApiBaseUrl,
                Timeout = RequestTimeout,
            },
            environment,
            DefaultBackoffSchedule);

    /// <summary>Test seam: injects both the transport and the backoff schedule so retry can run with zero delay.</summary>
    internal static PolarLicenseGateway BackedBy(
        HttpClient http,
        PolarEnvironment environment,
        IReadOnlyList<TimeSpan> backoffSchedule) => new(http, environment, backoffSchedule);

    /// <summary>
    /// Only the POST sits inside the try, so a failure while reading a 200 body, such as an id that
    /// is not a Guid, propagates instead of becoming PolarUnreachable; ValidateAsync splits its
    /// work the same way.
    /// </summary>
    public async Task<LicenseActivationOutcome> ActivateAsync(
        LicenseKey key,
        MachineBinding binding,
        CancellationToken cancellation = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await PostWithBackoffAsync(ActivateEndpoint, ActivateBody(key, binding), cancellation);
        }
        catch (Exception exception) when (IsPolarUnreachable(exception, cancellation))
        {
            return new LicenseActivationOutcome.PolarUnreachable(exception.Message);
        }

        using (response)
        {
            // A 429 here has already survived every retry and is reported as unreachable; any
            // other unmapped status throws, and the using block still disposes the response.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => new LicenseActivationOutcome.Activated(
                    new LicenseActivation(key, await ReadActivationId(response, cancellation))),
                HttpStatusCode.Forbidden => new LicenseActivationOutcome.ActivationLimitReached(),
                HttpStatusCode.NotFound => new LicenseActivationOutcome.LicenseKeyNotRecognized(),
                HttpStatusCode.TooManyRequests => new LicenseActivationOutcome.PolarUnreachable(
                    "Polar is rate-limiting (HTTP 429)."),
                _ => throw await UnexpectedStatus(response, ActivateEndpoint, cancellation),
            };
        }
    }

    /// <summary>
    /// A 200 can still mean LicenseNoLongerValid when the status is revoked or disabled; a 404
    /// carries Polar's detail text or a fixed fallback.
    /// </summary>
    public async Task<LicenseValidationOutcome> ValidateAsync(
        LicenseActivation activation,
        MachineBinding binding,
        CancellationToken cancellation = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await PostWithBackoffAsync(ValidateEndpoint, ValidateBody(activation, binding), cancellation);
        }
        catch (Exception exception) when (IsPolarUnreachable(exception, cancellation))
        {
            return new LicenseValidationOutcome.PolarUnreachable(exception.Message);
        }

        using (response)
        {
            return response.StatusCode switch
            {
                HttpStatusCode.OK => await ReadValidation(response, cancellation),
                HttpStatusCode.NotFound => new LicenseValidationOutcome.LicenseNoLongerValid(
                    LicenseInvalidReason.RejectedByPolar,
                    await PolarRejectionMessage(response, cancellation)),
                HttpStatusCode.TooManyRequests => new LicenseValidationOutcome.PolarUnreachable(
                    "Polar is rate-limiting (HTTP 429)."),
                _ => throw await UnexpectedStatus(response, ValidateEndpoint, cancellation),
            };
        }
    }

    /// <summary>
    /// Sends only the activation id and no binding condition; transport failures and a persistent
    /// 429 return PolarUnreachable so that deactivation can be retried.
    /// </summary>
    public async Task<LicenseDeactivationOutcome> DeactivateAsync(
        LicenseActivation activation,
        CancellationToken cancellation = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await PostWithBackoffAsync(DeactivateEndpoint, DeactivateBody(activation), cancellation);
        }
        catch (Exception exception) when (IsPolarUnreachable(exception, cancellation))
        {
            return new LicenseDeactivationOutcome.PolarUnreachable(exception.Message);
        }

        using (response)
        {
            return response.StatusCode switch
            {
                HttpStatusCode.NoContent or HttpStatusCode.NotFound =>
                    // Polar answers 204 for a binding it removed. 404 means there was already no such binding —
                    // either an earlier release that never sent the binding condition, or one whose response was
                    // lost in transit. Treating that as a failure would strand either one on this machine's only
                    // server-side activation, so 404 must land in the same terminal branch as 204.
                    new LicenseDeactivationOutcome.Deactivated(),
                HttpStatusCode.TooManyRequests => new LicenseDeactivationOutcome.PolarUnreachable(
                    "Polar is rate-limiting (HTTP 429)."),
                _ => throw await UnexpectedStatus(response, DeactivateEndpoint, cancellation),
            };
        }
    }

    /// <summary>
    /// Also disposes an HttpClient injected through BackedBy, since the gateway treats it as its
    /// own.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The organization id goes out in the Guid's default hyphenated form; label is the machine
    /// name, and conditions is the binding that later validate calls repeat.
    /// </summary>
    private JsonObject ActivateBody(LicenseKey key, MachineBinding binding) =>
        new()
        {
            ["key"] = key.Value,
            ["organization_id"] = _environment.OrganizationId.ToString(),
            ["label"] = Environment.MachineName,
            ["conditions"] = BindingConditions(binding),
        };

    /// <summary>
    /// Adds the activation id Polar returned at activation to the key, the organization and the
    /// same conditions.
    /// </summary>
    private JsonObject ValidateBody(LicenseActivation activation, MachineBinding binding) =>
        new()
        {
            ["key"] = activation.Key.Value,
            ["organization_id"] = _environment.OrganizationId.ToString(),
            ["activation_id"] = activation.ActivationId.ToString(),
            ["conditions"] = BindingConditions(binding),
        };

    /// <summary>
    /// Sends key, organization and activation id only, with no conditions object.
    /// </summary>
    private JsonObject DeactivateBody(LicenseActivation activation) =>
        new()
        {
            ["key"] = activation.Key.Value,
            ["organization_id"] = _environment.OrganizationId.ToString(),
            ["activation_id"] = activation.ActivationId.ToString(),
        };

    /// <summary>
    /// A new object per body matters: a JsonNode can have only one parent, so one shared instance
    /// could not be attached to a second body.
    /// </summary>
    private static JsonObject BindingConditions(MachineBinding binding) =>
        new() { [MachineBindingConditionName] = binding.HashValue };

    /// <summary>
    ///     Posts the request, then re-posts on HTTP 429 by walking <see cref="_backoffSchedule" />. Only 429 is worth
    ///     retrying — 4xx verdicts are Polar's final answer, not a transient condition — so any other status is returned
    ///     to the caller on the first attempt.
    /// </summary>
    private async Task<HttpResponseMessage> PostWithBackoffAsync(
        string endpoint,
        JsonObject body,
        CancellationToken cancellation)
    {
        // The first POST is outside the loop, so an empty schedule means exactly one attempt.
        var response = await _http.PostAsJsonAsync(endpoint, body, cancellation);
        // Each pass checks the latest status first: with replies 429, 429, 200, it waits 1 s,
        // reposts, waits 2 s, reposts, then breaks and returns the 200.
        foreach (var delay in _backoffSchedule)
        {
            if (response.StatusCode != HttpStatusCode.TooManyRequests)
                break;

            // The throttled response is disposed before retrying; only the final one reaches the
            // caller, whose using block disposes it.
            response.Dispose();
            await Task.Delay(delay, cancellation);
            response = await _http.PostAsJsonAsync(endpoint, body, cancellation);
        }

        return response;
    }

    /// <summary>
    ///     Only a transport-level failure — Polar unreachable, DNS, connection refused, or the 10 s request timeout —
    ///     means "try again later". Any other exception propagates honestly instead of being disguised as a network
    ///     problem. A cancellation the caller asked for is not Polar being unreachable either, hence the token argument.
    /// </summary>
    private static bool IsPolarUnreachable(Exception exception, CancellationToken cancellation) =>
        exception is HttpRequestException || exception is TaskCanceledException && !cancellation.IsCancellationRequested;

    /// <summary>
    /// A missing or null id throws InvalidOperationException, and a string that is not a Guid makes
    /// Guid.Parse throw FormatException.
    /// </summary>
    private static async Task<Guid> ReadActivationId(HttpResponseMessage response, CancellationToken cancellation)
    {
        var body = await ReadObject(response, cancellation);
        return Guid.Parse(RequiredString(body, "id"));
    }

    /// <summary>
    /// String matching is exact and case-sensitive, so any status other than the three lowercase
    /// values shown throws rather than being guessed at.
    /// </summary>
    private static async Task<LicenseValidationOutcome> ReadValidation(
        HttpResponseMessage response,
        CancellationToken cancellation)
    {
        var body = await ReadObject(response, cancellation);
        return RequiredString(body, "status") switch
        {
            "granted" => new LicenseValidationOutcome.LicenseValid(ExpiryUtc(body), MachineLimit(body)),
            "revoked" => new LicenseValidationOutcome.LicenseNoLongerValid(
                LicenseInvalidReason.Revoked, "This license has been revoked."),
            "disabled" => new LicenseValidationOutcome.LicenseNoLongerValid(
                LicenseInvalidReason.Disabled, "This license has been disabled."),
            var status => throw new InvalidOperationException(
                $"Polar returned an unknown license status '{status}'."),
        };
    }

    /// <summary>
    /// A missing or null expires_at gives null; otherwise the DateTimeOffset is normalized, so a
    /// timestamp carrying +02:00 comes out two hours earlier with DateTimeKind.Utc.
    /// </summary>
    private static DateTime? ExpiryUtc(JsonObject body) =>
        body["expires_at"]?.GetValue<DateTimeOffset>().UtcDateTime;

    /// <summary>
    /// A missing or null limit_activations gives null, the unlimited case.
    /// </summary>
    private static int? MachineLimit(JsonObject body) =>
        body["limit_activations"]?.GetValue<int>();

    /// <summary>
    /// Falls back to one fixed sentence when the body is not valid JSON, is not an object, or has
    /// no detail or a null one.
    /// </summary>
    private static async Task<string> PolarRejectionMessage(HttpResponseMessage response, CancellationToken cancellation)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellation);
        try
        {
            return (JsonNode.Parse(raw) as JsonObject)?["detail"]?.GetValue<string>()
                   ?? "Polar rejected this license for this machine.";
        }
        catch (JsonException)
        {
            return "Polar rejected this license for this machine.";
        }
    }

    /// <summary>
    /// Reads the body as text first so it can be quoted in the error; JSON that parses to an array,
    /// a scalar or null throws here, and invalid JSON throws JsonException from Parse.
    /// </summary>
    private static async Task<JsonObject> ReadObject(HttpResponseMessage response, CancellationToken cancellation)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellation);
        return JsonNode.Parse(raw) as JsonObject
               ?? throw new InvalidOperationException($"Polar returned a non-object JSON body where an object was expected: {raw}");
    }

    /// <summary>
    /// Missing and null fields both throw with the whole body quoted; a present value that is not a
    /// string makes GetValue throw instead.
    /// </summary>
    private static string RequiredString(JsonObject body, string field) =>
        body[field]?.GetValue<string>()
        ?? throw new InvalidOperationException(
            $"Polar response is missing the expected '{field}' field: {body.ToJsonString()}");

    /// <summary>
    /// Returns the exception instead of throwing it, which lets each switch arm use it in a throw
    /// expression; for example, a 500 from validate gives "Polar
    /// v1/customer-portal/license-keys/validate returned an unexpected HTTP 500:" followed by the
    /// raw body.
    /// </summary>
    private static async Task<Exception> UnexpectedStatus(
        HttpResponseMessage response,
        string endpoint,
        CancellationToken cancellation)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellation);
        return new InvalidOperationException($"Polar {endpoint} returned an unexpected HTTP {(int)response.StatusCode}: {raw}");
    }
}
