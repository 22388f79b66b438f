/*
 * Checks subscription keys and registers device trials by sending HTTP GET requests to a license
 * server and turning the JSON replies into result objects. Both public calls share one HttpClient
 * and build their URLs from a base address that is read again on every use. Neither call throws on
 * network or reply problems; failures come back as results with Valid or Allowed false and a
 * message. Validation hands its reply body to Parse, while trial registration reads its JSON
 * inline.
 */
using System.Net.Http;
using System.Text.Json;

namespace EthernetBridgeConnector.Licensing;

/// <summary>Validates subscription keys and registers device trials with the license server.</summary>
public static class LicenseService
{
    /// <summary>
    /// Each read rebuilds the URL from ServerBase, so a change to EBC_LICENSE_SERVER takes effect
    /// on the next request.
    /// </summary>
    public static string ValidateUrl => ServerBase + "/validate-subscription-http.php";
    public static string TrialUrl => ServerBase + "/register-device-trial.php";
    public static string PricingUrl => ServerBase + "/pricing.php";

    /// <summary>The license server's base address; EBC_LICENSE_SERVER, when set, points it at another server.</summary>
    private static string ServerBase =>
        Environment.GetEnvironmentVariable("EBC_LICENSE_SERVER") is { Length: > 0 } server
            ? server.TrimEnd('/')
            : "https://lorrovan.com";

    public const string ProductName = "EthernetBridgeConnector/1.2";

    /// <summary>
    /// One client serves every request; a request that runs past 12 seconds throws, and the
    /// callers' catch blocks report that as a network error.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    static LicenseService()
    {
        // The static constructor runs before any member of the class is first used, so every
        // request carries this User-Agent.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(ProductName);
    }

    public static async Task<LicenseValidationResult> ValidateAsync(
        string key,
        CancellationToken ct = default)
    {
        // A null key counts as empty, and a key of only whitespace is rejected without any network
        // request.
        string trimmed = (key ?? "").Trim();
        if (trimmed.Length == 0)
            return new LicenseValidationResult { Valid = false, Message = "No subscription key provided" };

        try
        {
            // Validation sends ShortId as machine_id, while RegisterTrialAsync sends the value
            // from Get.
            string machineId = DeviceFingerprint.ShortId();
            string url = $"{ValidateUrl}?key={Uri.EscapeDataString(trimmed)}&machine_id={Uri.EscapeDataString(machineId)}";
            using HttpResponseMessage response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The HTTP status code is not checked, so the body of any response, whatever its
            // status, goes through Parse.
            return Parse(json);
        }
        catch (Exception ex)
        {
            // Parse catches its own errors, so this catch handles request failures, timeouts and
            // cancellation through ct; cancellation also comes back as a result instead of an
            // exception.
            return new LicenseValidationResult
            {
                Valid = false,
                NetworkError = true,
                Message = $"Could not reach license server: {ex.Message}",
            };
        }
    }

    public sealed class TrialServerResult
    {
        public bool Allowed { get; init; }
        /// <summary>The server could not be reached.</summary>
        public bool NetworkError { get; init; }
        public string? Message { get; init; }
        public DateTime? StartsUtc { get; init; }
        public DateTime? EndsUtc { get; init; }
        public bool AlreadyUsed { get; init; }
    }

    /// <summary>
    /// Registers a trial for this device with the server.
    /// </summary>
    public static async Task<TrialServerResult> RegisterTrialAsync(CancellationToken ct = default)
    {
        try
        {
            string fingerprint = DeviceFingerprint.Get();
            string url = $"{TrialUrl}?fingerprint={Uri.EscapeDataString(fingerprint)}&product={Uri.EscapeDataString("EthernetBridgeConnector")}&days=3";
            using HttpResponseMessage response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using JsonDocument root = JsonDocument.Parse(json);
            JsonElement r = root.RootElement;

            // A flag is set only by the JSON literal true, so "true" as a string or the number 1
            // reads as false.
            bool allowed = r.TryGetProperty("allowed", out JsonElement ok) && ok.ValueKind == JsonValueKind.True;
            bool alreadyUsed = r.TryGetProperty("already_used", out JsonElement used) && used.ValueKind == JsonValueKind.True;
            DateTime? starts = null;
            DateTime? ends = null;
            // RoundtripKind keeps a trailing Z or offset, and ToUniversalTime then converts it; a
            // timestamp with an offset of +02:00 becomes UTC two hours earlier, and one with no
            // zone is taken as local time.
            if (r.TryGetProperty("starts_at", out JsonElement s) && s.ValueKind == JsonValueKind.String
                && DateTime.TryParse(s.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime st))
                starts = st.ToUniversalTime();
            if (r.TryGetProperty("ends_at", out JsonElement e) && e.ValueKind == JsonValueKind.String
                && DateTime.TryParse(e.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime en))
                ends = en.ToUniversalTime();

            return new TrialServerResult
            {
                Allowed = allowed,
                AlreadyUsed = alreadyUsed,
                Message = r.TryGetProperty("message", out JsonElement msg) && msg.ValueKind == JsonValueKind.String
                    ? msg.GetString() : null,
                StartsUtc = starts,
                EndsUtc = ends,
            };
        }
        catch (Exception ex)
        {
            // This catch also receives errors from a body that is not JSON or whose root is not an
            // object, and those are reported as NetworkError as well.
            return new TrialServerResult { Allowed = false, NetworkError = true, Message = ex.Message };
        }
    }

    private static LicenseValidationResult Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new LicenseValidationResult { Valid = false, Message = "Empty response from server" };

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            return new LicenseValidationResult
            {
                Valid = root.TryGetProperty("valid", out JsonElement v) && v.ValueKind == JsonValueKind.True,
                Message = GetString(root, "message"),
                PlanType = GetString(root, "plan_type"),
                CreatedAt = GetString(root, "created_at"),
                ExpiresAt = GetString(root, "expires_at"),
                CurrentStatus = GetString(root, "current_status"),
                Device = GetString(root, "device"),
                MachineMismatch = root.TryGetProperty("machine_mismatch", out JsonElement mm)
                    && mm.ValueKind == JsonValueKind.True,
            };
        }
        catch
        {
            // This branch handles non-JSON bodies and JSON whose root is not an object. If the
            // pattern finds no quoted message, Groups[1].Value is an empty string, not null.
            return new LicenseValidationResult
            {
                Valid = false,
                Message = System.Text.RegularExpressions.Regex
                    .Match(json, "\"message\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value,
            };
        }
    }

    /// <summary>
    /// A field that is missing or holds a number or null gives null.
    /// </summary>
    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
}
