using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FuelMapTuner.Licensing;
using FuelMapTuner.Services;
using FuelMapTuner.Stubs;
using Xunit;

namespace FuelMapTuner.Tests;

// Tokens here are signed with a key the test makes and hands to LicenseService; the shipped
// signing key accepts none of them.
public class LicensingTests
{
    private const string MachineId = "m_test_machine";

    private static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private static readonly IReadOnlyDictionary<string, string> TestKeys = new Dictionary<string, string>
    {
        ["t1"] = Convert.ToBase64String(TestKey.ExportSubjectPublicKeyInfo()),
    };

    [Fact]
    public async Task UpdateCheck_WithoutALicence_StopsBeforeTheFeed()
    {
        var check = await UpdateService.CheckAndStageAsync();

        Assert.Equal(UpdateService.UpdateOutcome.NotLicensed, check.Outcome);
    }

    [Fact]
    public async Task Activation_RefusedByServer_StoresNothingAndStaysNotActivated()
    {
        using var server = new LicenseServerStub();
        using var api = new LicenseApiClient(server.BaseUrl);
        var store = new MemoryStore();
        using var service = NewService(api, store);
        service.Start();

        var result = await service.ActivateAsync("FTT-00000-00000-00000-00000", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(LicenseApiError.InvalidKey, result.Error);
        Assert.Null(store.Stored);
        Assert.Null(service.CurrentToken);
        Assert.Equal(LicenseStatus.NotActivated, service.Current.Status);
    }

    [Fact]
    public async Task Refresh_SeatUnknownToServer_ClearsStoredLicence()
    {
        using var server = new LicenseServerStub();
        using var api = new LicenseApiClient(server.BaseUrl);
        var store = new MemoryStore(Stored(Token(TestKey)));
        using var service = NewService(api, store);
        service.Start();

        await service.RefreshAsync();

        Assert.Null(store.Stored);
        Assert.Null(service.CurrentToken);
        Assert.Equal(LicenseStatus.NotActivated, service.Current.Status);
    }

    [Theory]
    [InlineData("none")]
    [InlineData("malformed")]
    [InlineData("other key")]
    [InlineData("other machine")]
    public void Status_WithoutVerifiableToken_IsNotActivated(string stored)
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var license = stored switch
        {
            "none" => null,
            "malformed" => Stored("not-a-token"),
            "other key" => Stored(Token(otherKey)),
            _ => Stored(Token(TestKey, machineId: "m_another_machine")),
        };

        var state = StartedState(license);

        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.Null(state.Claims);
        Assert.False(state.IsEditingAllowed);
    }

    [Fact]
    public void Status_ClockSetBackBeforeLastCheck_IsTampered()
    {
        var license = Stored(Token(TestKey)) with { LastCheckedAt = DateTimeOffset.UtcNow.AddDays(1) };

        var state = StartedState(license);

        Assert.Equal(LicenseStatus.Tampered, state.Status);
        Assert.True(state.RequiresRenewalWall);
        Assert.False(state.IsEditingAllowed);
    }

    [Theory]
    [InlineData("active", 3600, 86400, LicenseStatus.Valid)]
    [InlineData("active", -60, 86400, LicenseStatus.Stale)]
    [InlineData("active", -7200, -60, LicenseStatus.Expired)]
    [InlineData("canceled", 3600, 86400, LicenseStatus.Expired)]
    [InlineData("revoked", 3600, 86400, LicenseStatus.Revoked)]
    public void Status_FollowsClaimTimesAndStatus(string claimStatus, long expiresIn, long graceEndsIn, LicenseStatus expected)
    {
        var state = StartedState(Stored(Token(TestKey, claimStatus, expiresIn, graceEndsIn)));

        Assert.Equal(expected, state.Status);
        Assert.Equal(expected is LicenseStatus.Valid or LicenseStatus.Stale, state.IsEditingAllowed);
    }

    [Fact]
    public void LicenseState_FeaturesAndLimitsComeFromVerifiedClaims()
    {
        var feat = new[] { "macros" };
        var lim = new Dictionary<string, int> { ["projects"] = 2 };

        var valid = StartedState(Stored(Token(TestKey, feat: feat, lim: lim)));
        var expired = StartedState(Stored(Token(TestKey, "canceled", feat: feat, lim: lim)));

        Assert.True(valid.HasFeature("macros"));
        Assert.False(valid.HasFeature("tune_report"));
        Assert.Equal(2, valid.Limit("projects"));
        Assert.Null(valid.Limit("log_minutes"));
        // A lapsed licence keeps its limits but grants no feature.
        Assert.False(expired.HasFeature("macros"));
        Assert.Equal(2, expired.Limit("projects"));
    }

    [Fact]
    public void ProjectSlots_UnlicensedRecordsEdits_ALimitOfOneHoldsOneActiveProject()
    {
        var dir = Directory.CreateTempSubdirectory("ftt-licensing-");
        var saved = LicensingHost.Projects.SavePath;
        try
        {
            // No licence here, so no project limit: editing is allowed and takes no slot.
            LicensingHost.Projects.SavePath = Path.Combine(dir.FullName, "projects.json");
            var id = Guid.NewGuid().ToString("D");
            Assert.True(LicensingHost.ClaimProjectSlot(id));
            Assert.Contains(id, LicensingHost.Projects.EditedProjectIds);
            Assert.DoesNotContain(id, LicensingHost.Projects.ActiveProjectIds);
            Assert.Null(LicensingHost.ActiveProjectId);

            // The plan's "projects" limit as LicensingHost hands it on: a second project waits
            // until the user switches to it, which frees the first one's slot.
            var registry = new ProjectRegistry { SavePath = Path.Combine(dir.FullName, "limited.json") };
            Assert.True(registry.TryClaimSlot("a", 1));
            Assert.False(registry.TryClaimSlot("b", 1));
            Assert.False(registry.HoldsOrCanClaimSlot("b", 1));
            registry.SwitchTo("b", 1);
            Assert.Equal(new[] { "b" }, registry.ActiveProjectIds);
            Assert.False(registry.HoldsOrCanClaimSlot("a", 1));
        }
        finally
        {
            LicensingHost.Projects.SavePath = saved;
            dir.Delete(true);
        }
    }

    // ---- helpers -----------------------------------------------------------

    private static LicenseService NewService(ILicenseApi api, ILicenseStore store)
        => new(api, store, TestKeys, MachineId, "test-pc", "1.0.0", agreedDisclaimerVersion: () => "1");

    /// <summary>Start a service over <paramref name="stored"/> whose refresh can't reach any
    /// server (a loopback port nothing listens on), so the state is the stored token's own.</summary>
    private static LicenseState StartedState(StoredLicense? stored)
    {
        string url;
        using (var closed = new LicenseServerStub()) url = closed.BaseUrl;
        using var api = new LicenseApiClient(url);
        using var service = NewService(api, new MemoryStore(stored));
        service.Start();
        return service.Current;
    }

    private static StoredLicense Stored(string token) => new()
    {
        Token = token,
        RefreshSecret = "secret",
        ActivationId = "act_1",
        LastCheckedAt = DateTimeOffset.UtcNow.AddMinutes(-1),
    };

    private static string Token(ECDsa key, string status = "active", long expiresIn = 3600, long graceEndsIn = 86400,
        string[]? feat = null, Dictionary<string, int>? lim = null, string machineId = MachineId)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string header = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = "t1", typ = "FTT" }));
        string claims = B64(JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1, mach = machineId, tier = "shop", status, feat, lim,
            iat = now - 60, exp = now + expiresIn, grace = now + graceEndsIn,
        }));
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return header + "." + claims + "." + B64(signature);
    }

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>In-memory stand-in for the DPAPI store.</summary>
    private sealed class MemoryStore(StoredLicense? stored = null) : ILicenseStore
    {
        public StoredLicense? Stored { get; private set; } = stored;
        public StoredLicense? Load() => Stored;
        public bool Save(StoredLicense license) { Stored = license; return true; }
        public void Clear() => Stored = null;
    }
}
