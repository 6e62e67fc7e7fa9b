/*
 * Drives LicenseService against LicenseServerStub, a loopback server that refuses every call, and
 * an in-memory ILicenseStore, so each outcome comes from a refusal or an unreachable server. The
 * tests cover five paths: an update check with no licence, a refused activation, a refresh for an
 * unknown activation, the status of a missing or unverifiable token, and project slots under
 * LicensingHost and a limited ProjectRegistry.
 */
using FuelMapTuner.Licensing;
using FuelMapTuner.Services;
using FuelMapTuner.Stubs;
using Xunit;

namespace FuelMapTuner.Tests;

public class LicensingTests
{
    [Fact]
    public async Task UpdateCheck_WithoutALicence_StopsBeforeTheFeed()
    {
        // The test sets up no licence, so the check must end with NotLicensed.
        var check = await UpdateService.CheckAndStageAsync();

        Assert.Equal(UpdateService.UpdateOutcome.NotLicensed, check.Outcome);
    }

    [Fact]
    public async Task Activation_RefusedByServer_StoresNothingAndStaysNotActivated()
    {
        // The server answers v1/activate with 403 and invalid_key, which the client must map to
        // LicenseApiError.InvalidKey.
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
        // The store starts holding a token that can't be verified; the server answers refresh with
        // 404 and activation_not_found, and the service must then clear both the store and its
        // current token.
        var store = new MemoryStore(Stored("not-a-token"));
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
    public void Status_WithoutVerifiableToken_IsNotActivated(string stored)
    {
        // The "none" case starts with an empty store and the "malformed" case with an unverifiable
        // token; both must give NotActivated, no claims, and no editing.
        var state = StartedState(stored == "none" ? null : Stored("not-a-token"));

        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.Null(state.Claims);
        Assert.False(state.IsEditingAllowed);
    }

    [Fact]
    public void ProjectSlots_UnlicensedRecordsEdits_ALimitOfOneHoldsOneActiveProject()
    {
        var dir = Directory.CreateTempSubdirectory("ftt-licensing-");
        // LicensingHost.Projects is shared static state, so the test saves its path here and the
        // finally block restores it.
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
            // With a limit of 1, "a" takes the only slot and "b" is refused. SwitchTo("b", 1)
            // leaves only "b" active, so "a" can then neither hold nor claim a slot.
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
        => new(api, store, SigningKeys.ByKeyId, "m_test_machine", "test-pc", "1.0.0", agreedDisclaimerVersion: () => "1");

    /// <summary>Start a service over <paramref name="stored"/> whose refresh can't reach any
    /// server (a loopback port nothing listens on), so the state is the stored token's own.</summary>
    private static LicenseState StartedState(StoredLicense? stored)
    {
        string url;
        // Disposing the stub stops its listener, so the URL points at a loopback port nothing
        // answers, and the refresh in Start can't connect.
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

    /// <summary>In-memory stand-in for the DPAPI store.</summary>
    private sealed class MemoryStore(StoredLicense? stored = null) : ILicenseStore
    {
        /// <summary>
        /// Save always replaces the license and reports success; Clear sets it to null, which the
        /// tests read as nothing stored.
        /// </summary>
        public StoredLicense? Stored { get; private set; } = stored;
        public StoredLicense? Load() => Stored;
        public bool Save(StoredLicense license) { Stored = license; return true; }
        public void Clear() => Stored = null;
    }
}
