/*
 * Holds the small types nested in the main view model. Axis and grid records describe the live
 * grid's axes, while other records carry options, formula checks, a decoded map with its grid, and
 * channel names. Two disposable scopes undo state on the view model: BusyScope lowers the busy
 * depth and clears busy state once it reaches zero, and GridScope pops the grid scope stack.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Velopack;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    public sealed partial record AxisSpec(
        string Channel,
        string? Units,
        string DisplayName,   // nice name for the landmark label
        int Decimals,         // decimal places when formatting the value
        bool IsLoad,
        bool HighLoadAtLowEnd, // true: low cell index = high value
        IReadOnlyList<double>? Breakpoints = null
    );

    /// <summary>The LIVE grid's X/Y axes plus the inverted-Y flag.</summary>
    public sealed record GridAxes(AxisSpec X, AxisSpec Y, bool ReverseY, bool ReverseX = false);

    /// <summary>
    /// Each scope undoes one nesting level. With two nested scopes, the first dispose takes the
    /// depth from 2 to 1 and the view stays busy; the second takes it to 0 and clears the text and
    /// cursor.
    /// </summary>
    private sealed class BusyScope : IDisposable
    {
        private MainViewModel _vm;

        public BusyScope(MainViewModel vm) => _vm = vm;

        public void Dispose()
        {
            if (_vm == null) return;
            int next = _vm._busyDepth - 1;
            _vm._busyDepth = next;
            // Resets the depth to zero if extra disposals drove it negative.
            if (next <= 0)
            {
                _vm._busyDepth = 0;
                _vm.IsBusy = false;
                _vm.BusyText = _vm.BusyDetail = "";
                Mouse.OverrideCursor = null;
            }

            // Once cleared, a repeated Dispose returns at the null check instead of decrementing
            // twice.
            _vm = null!;
        }
    }

    public sealed record TimeUnitOption(string Value, string Label)
    {
        /// <summary>
        /// Lets a control that displays the object as text show its Label.
        /// </summary>
        public override string ToString() => Label;
    }

    public readonly record struct FormulaPreview(bool Valid, string Message);

    private sealed class GridScope : IDisposable
    {
        private MainViewModel? _vm;

        public GridScope(MainViewModel vm) => _vm = vm;

        public void Dispose()
        {
            // Pops exactly once, because the reference is cleared after it.
            _vm?._gridScope.Pop();
            _vm = null;
        }
    }

    /// <summary>A decoded table and the grid it belongs on.</summary>
    public sealed record MapOnGrid(
        double?[,]? Values,
        GridDefinition Grid,
        List<string> RowLabels,
        bool IsDisplayedGrid
    );

    /// <summary>
    /// Live-data channel names used for load display.
    /// </summary>
    public sealed record ElectricalChannels(
        string Rpm,
        string? DwellMs = null,
        string? InjPulseMs = null,
        string? InjDutyPct = null,
        string? Volts = null,
        string? Fan = null
    );
}
