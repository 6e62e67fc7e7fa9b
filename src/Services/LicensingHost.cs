using System.Linq;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using FuelMapTuner.Licensing;

namespace FuelMapTuner.Services
{
    // The one place the app talks to the licence server.
    //
    // Everything the tuning view needs is synchronous ("may I edit?", "may I compare?"),
    // so the app asks a plain question and this class answers from the statement the
    // licence service already holds. The answer is never hard-coded: every gate reads the
    // features and limits of that statement.
    public static class LicensingHost
    {
        /// The statement the app treats as its licence when there is none.
        ///
        /// Not "most permissive": a machine without a licence is unlicensed, and the message
        /// tells the user they can still open, view and save their work.
        private static readonly LicenseState DormantState = new()
        {
            Status = LicenseStatus.Unlicensed,
            Message = "This build has no signing key, so no licence can be verified. The app is "
                    + "read-only — you can still open, view, and save your work.",
        };

        public const string ApiBaseUrl = "https://tuning-portal.example";
        public const string BuyUrl = "https://tuning-portal.example/pricing";
        public const string DefaultPortalUrl = "https://tuning-portal.example/app";

        // Feature / limit names the tuning view asks about.
        public const string ProjectLimitName = "projects";
        public const string TuneReportFeature = "tune_report";
        public const string RemoteConnectFeature = "remote_connect";
        public const string MacrosFeature = "macros";
        public const string LogsAtOnceLimitName = "logs_at_once";
        public const string LogMinutesLimitName = "log_minutes";

        private static LicenseApiClient? _api;

        /// The live service once started; null before that.
        public static LicenseService? Service { get; private set; }

        /// True once a signing key is compiled in — activation then really is needed.
        public static bool IsProvisioned => SigningKeys.ByKeyId.Count > 0;

        /// The statement in force, to *display*: the last one the service recorded, not a
        /// fresh derivation, so drawing it costs nothing.
        ///
        /// Not a gate for editing: gates ask `Live` / `IsEditingPermittedNow()`.
        public static LicenseState Current =>
            !IsProvisioned
                ? DormantState
                : Service?.Current ?? DormantState;

        /// The statement derived for right now, so a statement that has aged out of its own
        /// window stops editing on time.
        public static LicenseState Live =>
            !IsProvisioned
                ? DormantState
                : Service?.DeriveNow() ?? DormantState;

        public static bool IsEditingPermittedNow() => Live.IsEditingAllowed;

        /// False while the current statement requires the renewal wall.
        public static bool IsOperable() => !Live.RequiresRenewalWall;

        /// What the tuning view asks before it unlocks a feature (tune report, macros) or
        /// remote connect.
        public static bool HasFeatureNow(string feature) => Live.HasFeature(feature);

        /// How far a meter counts, as the current statement sets it.
        public static int? LimitNow(string name) => Live.Limit(name);

        /// Load the project registry, then create the service and start its background work.
        /// Called once on launch. Throws when no signing key is compiled in.
        public static void Start()
        {
            // Loaded first, so the registry is there whether or not the service starts.
            Projects = ProjectRegistry.Load();

            // With no compiled-in signing key nothing can verify, and the whole product would
            // ship free. Fail before anything is stood up.
            if (!IsProvisioned)
                throw new System.InvalidOperationException(
                    "SigningKeys.ByKeyId is empty in a Release build. A client with no "
                    + "public signing key cannot verify any token, so licensing stays dormant "
                    + "and the whole product ships free. Generate a key with "
                    + "`node web/scripts/generate-signing-key.ts k1` and paste the SPKI into "
                    + "FuelMapTuner/Licensing/SigningKeys.cs before cutting a release.");
            // Unreachable when unprovisioned, since that case threw above; the Service check makes
            // a second Start a no-op instead of replacing a running service.
            if (!IsProvisioned || Service != null) return;

            // The client is kept in a field so Shutdown can dispose it after the service that uses
            // it.
            _api = new LicenseApiClient(ApiBaseUrl);
            Service = new LicenseService(
                _api,
                new DpapiLicenseStore(),
                SigningKeys.ByKeyId,
                MachineIdentity.Current,
                MachineIdentity.MachineName,
                AppVersion,
                onStateChanged: null,
                agreedDisclaimerVersion: () => Disclaimer.AcceptedVersion);

            // Started only after the assignment, so anything reading Service during start-up
            // already finds it.
            Service.Start();
        }

        /// Tear down the service (and its API client). Call on app exit; also clears the
        /// static references.
        public static void Shutdown()
        {
            // The service goes first: it holds the API client, so disposing the client first could
            // leave the service using a disposed client.
            Service?.Dispose();
            Service = null;
            _api?.Dispose();
            _api = null;
        }

        /// App version sent to the licence service: the entry assembly's version as
        /// major.minor.build, "0.0.0" when there is none.
        public static string AppVersion
        {
            get
            {
                var version = Assembly.GetEntryAssembly()?.GetName().Version;
                return version?.ToString(3) ?? "0.0.0";
            }
        }

        /// Refresh now (awaited), so a new statement lands immediately rather than waiting for
        /// the timer. Resolves to whether a token is held afterwards that differs from before.
        public static async Task<bool> RefreshNowAsync()
        {
            // Without a key or a started service there is nothing to refresh, so the answer is
            // false rather than an exception.
            if (!IsProvisioned || Service is not LicenseService service) return false;
            string? before = service.CurrentToken;
            await service.RefreshAsync().ConfigureAwait(false);
            string? after = service.CurrentToken;
            // True only for a new non-null token: a refresh that keeps the same token, or ends
            // with none, reports false.
            return after is not null && after != before;
        }

        // ----------------------------------------------------------------- Projects

        /// The registry of projects this machine has opened. Always present, licensed or not.
        public static ProjectRegistry Projects { get; private set; } = new ProjectRegistry();

        /// May the project with this id be edited under the licence's project limit?
        public static bool IsProjectEditingAllowed(string projectId)
            => Projects.HoldsOrCanClaimSlot(projectId, Current.Limit(ProjectLimitName));

        /// Claim a slot for the project under the licence's project limit.
        public static bool ClaimProjectSlot(string projectId)
            => Projects.TryClaimSlot(projectId, Current.Limit(ProjectLimitName));

        /// Switch the registry's active project to `projectId`. Blank ids are ignored.
        public static void SwitchActiveProject(string projectId)
        {
            // Blank ids would otherwise take a slot in the registry under no real project.
            if (string.IsNullOrWhiteSpace(projectId)) return;
            Projects.SwitchTo(projectId, Current.Limit(ProjectLimitName));
        }

        /// The project the app is currently working in.
        ///
        /// Null where no positive project limit applies, or nothing has been opened yet.
        public static string? ActiveProjectId
            => (Current.Limit(ProjectLimitName) is > 0)
                ? Projects.ActiveProjectIds.LastOrDefault()
                : null;

        /// Open `url` in the default browser. False if the OS could not.
        public static bool OpenUrl(string url)
        {
            // ProcessStartInfo with an empty file name throws, so blank input is answered here
            // without a try.
            if (string.IsNullOrWhiteSpace(url)) return false;
            // UseShellExecute is needed on .NET 8 for a URL to open in the default browser rather
            // than being run as a file; any failure to launch becomes false.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
            catch (Exception) { return false; }
        }
    }
}
