using System.Net.Http;
using System.Text;
using System.Text.Json;
using FuelMapTuner.Licensing;

namespace FuelMapTuner.Services;

public readonly record struct SeatReleaseResult(bool Released, string Message);

// Releases a machine's licence seat server-side by POSTing {activation_id, license_key} to /v1/deactivate. Failures are reported back rather than thrown so the caller can still finish the local sign-out.
public static class SeatReleaseClient
{
    // Licence API base address.
    private const string ApiBaseUrl = "https://licence-server.example";

    // A fresh HttpClient per call: release runs once, off a user action, so the socket-reuse cost is negligible.
    public static async Task<SeatReleaseResult> ReleaseAsync(string licenseKey, string activationId, CancellationToken cancellationToken = default)
    {
        // A server slower than this timeout ends in the generic catch below.
        using var http = new HttpClient { Timeout = LicenseApiClient.DefaultTimeout };
        // Only a cancellation requested by the caller escapes. A timeout also surfaces as
        // OperationCanceledException but is returned as an unreachable-server result.
        try
        {
            // Serialises to {"activation_id": ..., "license_key": ...}.
            string bodyJson = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["activation_id"] = activationId,
                ["license_key"] = licenseKey
            });
            using var payload = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http
                .PostAsync(ApiBaseUrl.TrimEnd('/') + "/v1/deactivate", payload, cancellationToken)
                .ConfigureAwait(false);
            // The body is read for error statuses too, so the server's own message can be shown.
            string responseJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return Interpret(response.IsSuccessStatusCode, (int)response.StatusCode, responseJson);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation requested by the caller propagates.
            throw;
        }
        catch (Exception ex)
        {
            // The caller shows the message and still completes the sign-out — failing to free the seat server-side doesn't block signing out here.
            return new SeatReleaseResult(false, "Couldn't reach the licence server: " + ex.Message);
        }
    }

    // Malformed JSON never throws out of here — the caller still needs to finish the local sign-out.
    private static SeatReleaseResult Interpret(bool isSuccess, int statusCode, string payload)
    {
        JsonElement root;
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            // Clone lets the root outlive the document, which is disposed when this block ends.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return new SeatReleaseResult(false, "The licence server returned an unexpected response. Please try again.");
        }

        // Only a success status with released:true counts as the seat released.
        if (isSuccess && root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("released", out JsonElement released) &&
            released.ValueKind == JsonValueKind.True)
        {
            // A released seat carries an empty message.
            return new SeatReleaseResult(true, "");
        }

        // Otherwise surface the server's own `message` when present.
        string? message = root.ValueKind == JsonValueKind.Object &&
                          root.TryGetProperty("message", out JsonElement messageElement) &&
                          messageElement.ValueKind == JsonValueKind.String
            ? messageElement.GetString()
            : null;
        return new SeatReleaseResult(false, string.IsNullOrWhiteSpace(message)
            ? $"The licence server couldn't release that seat ({statusCode})."
            : message);
    }
}
