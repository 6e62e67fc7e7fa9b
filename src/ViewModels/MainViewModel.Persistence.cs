/*
 * Coalesces channel-list refreshes behind one DispatcherTimer and wraps channel editing in a
 * session that snapshots state when it opens, then records diffs and refreshes everything when it
 * closes. It also decides which maps have their contents saved to the config, and under which key.
 * Refreshes, session close and map recompute all run on the UI thread through the timer and the
 * caller.
 */
using FuelMapTuner.Help;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Microsoft.Win32;
using Velopack;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel
    {
        /// <summary>
        /// Every call stops and restarts the same timer, so a burst of calls produces one refresh,
        /// delayMs after the last call. A negative delay is clamped to 0.
        /// </summary>
        private void ScheduleChannelListRefresh(int delayMs = 400)
        {
            if (_channelListRefreshTimer == null)
            {
                _channelListRefreshTimer = new System.Windows.Threading.DispatcherTimer();
                _channelListRefreshTimer.Tick += (_, __) =>
                {
                    // Stopping inside Tick makes the timer fire once per scheduling instead of
                    // repeating.
                    _channelListRefreshTimer.Stop();
                    RefreshAvailabilityState();
                    InvalidateChannelMeta();
                    RefreshGraphChannels();
                };
            }
            _channelListRefreshTimer.Stop();
            _channelListRefreshTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));
            _channelListRefreshTimer.Start();
        }

        public void BeginChannelEditSession()
        {
            // A second Begin while a session is open is ignored, so the snapshot taken at session
            // start is not replaced partway through.
            if (_channelEditSessionActive) return;
            _channelEditSessionActive = true;
            CaptureEditSessionSnapshots();
        }

        public void EndChannelEditSession()
        {
            if (!_channelEditSessionActive) return;
            _channelEditSessionActive = false;
            RecordEditSessionDiffs();
            // Any pending debounced refresh is cancelled, because the same refresh steps run
            // immediately below.
            _channelListRefreshTimer?.Stop();
            RefreshAvailabilityState();
            InvalidateChannelMeta();
            RefreshGraphChannels();
            InvalidatePreparedRows();
            ScheduleRecomputeMaps(0, "Channel editor closed");
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so formula "[Base]*1.1" lists map id
        /// "Base", and also any other map whose id occurs anywhere in the text.
        /// </summary>
        private List<string> GetMapDependencies(string formula)
        {
            var deps = new List<string>();
            if (string.IsNullOrWhiteSpace(formula) || Workspace?.Maps == null) return deps;
            foreach (var m in Workspace.Maps)
                if (!string.IsNullOrWhiteSpace(m.MapId) && formula.Contains(m.MapId, StringComparison.OrdinalIgnoreCase))
                    deps.Add(m.MapId);
            return deps;
        }

        private static bool UsesFormula(MapDefinition map) => !string.IsNullOrWhiteSpace(map.Formula);

        private static bool ShouldPersistMapContents(MapDefinition map)
            => map.SourceKind == MapSourceKind.ConfigStored || (map.SourceKind == MapSourceKind.Workspace && map.SaveContentsToConfig);

        /// <summary>
        /// Key precedence: ConfigMapId for config-stored maps that have one, then MapId, then Name.
        /// </summary>
        private static string GetPersistedMapKey(MapDefinition map)
        {
            if (map.SourceKind == MapSourceKind.ConfigStored && !string.IsNullOrWhiteSpace(map.ConfigMapId))
                return map.ConfigMapId;
            if (!string.IsNullOrWhiteSpace(map.MapId))
                return map.MapId;
            return map.Name;
        }

        /// <summary>
        /// Returns null when no stored table has that key, compared case-insensitively.
        /// </summary>
        private static MapTable GetPersistedMapTable(AppConfig cfg, string key)
            => cfg.WorkspaceMapTables.FirstOrDefault(m =>
                string.Equals(m.MapId, key, StringComparison.OrdinalIgnoreCase))?.Table;
    }
}
