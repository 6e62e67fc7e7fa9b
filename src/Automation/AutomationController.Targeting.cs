/*
 * Automation commands for the power/torque estimate and the colour theme, plus the helpers that
 * give WPF controls stable text ids and find them again. PowerTorqueCmd copies optional JSON
 * arguments onto the view model's power settings, then computes the estimate either through a
 * shown window or directly. TargetId names a control from, in order, its AutoId, its row, its
 * x:Name, its shown text, its accessible name or a nearby label. ListTargets reports those ids per
 * window and pop-up, and FindTarget resolves them the same way. FindTarget searches open pop-ups
 * first, then visible windows, and finally switches ribbon tabs to reveal a control that is hidden
 * on an unselected page.
 */
using System.Text.Json;
using System.Windows;
using FuelMapTuner.Models;

#pragma warning disable CA1416 // Windows-only DLL; the EXE is net8.0-windows

namespace FuelMapTuner.Automation;

public sealed partial class AutomationController
{
    // ===================== tune tools (typed section properties) =====================

    private AutoResponse PowerTorqueCmd(JsonElement a)
    {
        var vm = VmOrThrow();
        var st = vm.PowerSettings;

        // a new fuel or induction resets BSFC to its typical value unless one is given (partial updates keep the rest)
        bool changed = false;

        // The fuel is checked first, so an unknown fuel fails before any other argument is
        // applied.
        string? fuel = ArgStr(a, "fuel");
        if (fuel is not null)
        {
            // The match trims the argument and ignores case, and the catalogue's own Id spelling
            // is stored, so "e85 " is saved as the catalogue writes it.
            var f = FuelMapTuner.Services.PowerTorque.Fuels.FirstOrDefault(x => string.Equals(x.Id, fuel.Trim(), StringComparison.OrdinalIgnoreCase));
            if (f is null)
                return AutoResponse.Fail($"Unknown fuel '{fuel}'. Use one of: {string.Join(", ", FuelMapTuner.Services.PowerTorque.Fuels.Select(x => x.Id))}.");
            st.Fuel = f.Id;
            changed = true;
        }
        string? induction = ArgStr(a, "induction");
        if (induction is not null)
        {
            // Unlike fuel, an unrecognised induction value is not rejected. Anything that is not a
            // turbo or supercharger keyword becomes naturally aspirated.
            st.Induction = induction.Trim().ToLowerInvariant() switch
            {
                "turbo" or "turbocharged" => Induction.Turbocharged,
                "supercharged" or "blower" => Induction.Supercharged,
                _ => Induction.NaturallyAspirated,
            };
            changed = true;
        }
        var bsfc = ArgDouble(a, "bsfc");
        // An explicit bsfc always wins. Otherwise, changing only the induction to "turbo"
        // recomputes BSFC from the kept fuel and Turbocharged.
        if (bsfc is not null) st.Bsfc = bsfc.Value;
        else if (changed) st.Bsfc = FuelMapTuner.Services.PowerTorque.TypicalBsfcMid(st.Fuel, st.Induction);

        // Each remaining argument is optional: an absent key leaves that setting as it was, and no
        // range check is made here.
        bool? firesEveryRev = ArgBool(a, "fires_every_rev");
        if (firesEveryRev is not null) st.FiresEveryRev = firesEveryRev.Value;
        string? flowUnit = ArgStr(a, "flow_unit");
        // Any value beginning "lb", such as "LBS" or "lb/hr", becomes "lb/hr". Every other value,
        // including "cc" or a typo, becomes "cc/min".
        if (flowUnit is not null) st.FlowUnit = flowUnit.Trim().ToLowerInvariant().StartsWith("lb") ? "lb/hr" : "cc/min";
        int? pc = ArgInt(a, "primary_count");
        if (pc is not null) st.PrimaryCount = pc.Value;
        double? pf = ArgDouble(a, "primary_flow");
        if (pf is not null) st.PrimaryFlow = pf.Value;
        double? pd = ArgDouble(a, "primary_dead_ms");
        if (pd is not null) st.PrimaryDeadTimeMs = pd.Value;
        bool? staged = ArgBool(a, "staged");
        if (staged is not null) st.Staged = staged.Value;
        int? sc = ArgInt(a, "secondary_count");
        if (sc is not null) st.SecondaryCount = sc.Value;
        double? sf = ArgDouble(a, "secondary_flow");
        if (sf is not null) st.SecondaryFlow = sf.Value;
        double? sd = ArgDouble(a, "secondary_dead_ms");
        if (sd is not null) st.SecondaryDeadTimeMs = sd.Value;
        double? rated = ArgDouble(a, "rated_psi");
        if (rated is not null) st.RatedPressurePsi = rated.Value;
        double? run = ArgDouble(a, "running_psi");
        if (run is not null) st.RunningPressurePsi = run.Value;
        bool? sae = ArgBool(a, "sae");
        if (sae is not null) st.SaeCorrection = sae.Value;
        double? hum = ArgDouble(a, "humidity");
        if (hum is not null) st.HumidityPct = hum.Value;
        double? airT = ArgDouble(a, "air_temp_f");
        // The argument is always read as Fahrenheit, so the unit is set with it and an earlier
        // Celsius value cannot be misread.
        if (airT is not null) { st.AirTemp = airT.Value; st.AirTempUnit = "F"; }
        double? baroV = ArgDouble(a, "baro_inhg");
        // Likewise the pressure argument is taken as inHg and the unit is forced to match.
        if (baroV is not null) { st.Baro = baroV.Value; st.BaroUnit = "inHg"; }
        double? mt = ArgDouble(a, "min_throttle");
        if (mt is not null) st.MinThrottlePct = mt.Value;
        double? step = ArgDouble(a, "rpm_step");
        if (step is not null) st.RpmStep = step.Value;
        bool? metric = ArgBool(a, "metric");
        if (metric is not null) st.Metric = metric.Value;

        // The window is shown unless show is explicitly false.
        bool show = ArgBool(a, "show") ?? true;

        Services.PowerTorque.Result r;
        if (show)
        {
            var win = PowerTorqueWindow.ShowFor(Main, vm);  // opens/focuses a live view
            UiAutomationHelpers.BringToFront(win);          // raise it even if the call arrived without focus
            r = win.Refresh();                     // compute with the just-set settings and display them
            UiAutomationHelpers.Pump();
        }
        else
        {
            // Headless path: the same estimate is computed without opening or refreshing any
            // window.
            r = vm.RunPowerTorque();
        }
        // Signal checks marked "Not used" are left out. Each remaining check is one line of icon,
        // id, need and status.
        var checks = vm.PowerSignalChecks().Where(c => c.Need != "Not used").Select(c => $"{c.Icon} {c.Id} ({c.Need}): {c.Status}").ToList();
        string report = FuelMapTuner.Services.PowerTorque.FormatText(r, st, "Power / Torque estimate");
        var rl = report.Split('\n');
        // With no error, the short message is the second and third lines of the formatted report
        // joined by "; ". The full report and checks go in the payload.
        return Ok(r.Error ?? (rl[1].Trim() + "; " + rl[2].Trim()), null, new
        {
            report,
            checks,
        });
    }

    private AutoResponse SetTheme(JsonElement a)
    {
        var dark = ArgBool(a, "dark");
        // The flag is required, so nothing changes when it is missing or not a boolean.
        if (dark is null) return AutoResponse.Fail("dark (true/false) is required.");
        ThemeManager.Apply(dark.Value ? ThemeManager.AppTheme.Dark : ThemeManager.AppTheme.Light);
        // keep the View ▸ Dark mode checkbox in step
        if (Main is FrameworkElement f && f.FindName("DarkModeMenuItem") is System.Windows.Controls.MenuItem mi) mi.IsChecked = dark.Value;
        // The reply carries the current state so the caller sees the applied theme.
        return Ok("Theme → " + (dark.Value ? "dark" : "light") + ".", GetState());
    }

    // ===================== window & tab targeting =====================

    private static void ShowModeless(System.Windows.Window w)
    {
        // An owned window stays above the main window and is closed along with it.
        w.Owner = Main;
        w.Show();
        UiAutomationHelpers.BringToFront(w);
    }

    /// <summary>
    /// Gives an empty sequence when there is no running Application, and only visible windows
    /// otherwise.
    /// </summary>
    private static IEnumerable<System.Windows.Window> OpenWindows() =>
        System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().Where(w => w.IsVisible) ?? Enumerable.Empty<System.Windows.Window>();

    private static IEnumerable<System.Windows.Window> WindowsFor(string? window)
    {
        // A title filter is a case-insensitive substring match, so "power" matches "Power /
        // Torque". Matching windows keep the Application's window order.
        if (!string.IsNullOrWhiteSpace(window))
            return OpenWindows().Where(w => (w.Title ?? "").Contains(window, StringComparison.OrdinalIgnoreCase));
        // false sorts before true, so the active window comes first and Main moves after any other
        // window of the same activity.
        return OpenWindows().OrderByDescending(w => w.IsActive).ThenBy(w => w == Main);  // active window first, the app window last
    }

    /// Stable name for a control: its AutoId, else (inside a list row, without shown text) the row plus
    /// its own name, else its x:Name, its shown text, its accessible name or the label before it.
    private static string? TargetId(FrameworkElement fe)
    {
        string? autoId = AutoId.GetId(fe);
        if (!string.IsNullOrEmpty(autoId)) return autoId;
        bool named = fe is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.TextBox
            or System.Windows.Controls.ComboBox or System.Windows.Controls.Slider or System.Windows.Controls.TabItem
            or System.Windows.Controls.ListBox or System.Windows.Controls.Expander or System.Windows.Controls.MenuItem;
        // Panels, borders and other non-interactive elements get no id, so ListTargets skips them
        // and FindTarget can never match them.
        if (!named) return null;   // don't name random panels/borders
        string? text = ShownTextOf(fe), aName = System.Windows.Automation.AutomationProperties.GetName(fe);
        // A blank accessible name counts as none, so it cannot beat the label fallbacks.
        if (string.IsNullOrWhiteSpace(aName)) aName = null;
        // a control without shown text inside a list row gets disambiguated by its row
        if (text is null && RowName(fe) is { } row)
            return row + " › " + (string.IsNullOrEmpty(fe.Name) ? aName ?? LabelBefore(fe) ?? TipWords(fe) ?? KindWord(fe) : fe.Name);
        if (!string.IsNullOrEmpty(fe.Name)) return fe.Name;
        if (text is not null) return text;
        if (aName is not null) return aName.Trim();   // icon-only buttons/toggles that gave us an accessible name
        // an empty text box / combo / slider: name it by the label before it (anonymous, but findable)
        return fe is System.Windows.Controls.ComboBox or System.Windows.Controls.TextBox or System.Windows.Controls.Slider ? LabelBefore(fe) : null;
    }

    /// The text a control shows in its content or header.
    private static string? ShownTextOf(FrameworkElement fe)
    {
        // MenuItem falls under HeaderedItemsControl, so menu entries are named by their header
        // text.
        string? t = fe switch
        {
            System.Windows.Controls.Primitives.ButtonBase b => ShownText(b.Content),
            System.Windows.Controls.TabItem ti => ShownText(ti.Header),
            System.Windows.Controls.HeaderedItemsControl hic => ShownText(hic.Header),
            System.Windows.Controls.Expander ex => ShownText(ex.Header),
            _ => null,
        };
        if (t is null && (fe is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Expander))
        {
            // a button or expander without plain content: combine its text blocks, skipping icon glyphs
            var words = Descendants(fe).OfType<System.Windows.Controls.TextBlock>()
                .Select(x => x.Text?.Trim()).Where(x => !string.IsNullOrEmpty(x) && !x.All(c => c >= '\uE000' && c <= '\uF8FF')).ToList();
            if (words.Count > 0) t = string.Join(" ", words);
        }
        return t;
    }

    /// For a control inside a list (not a drop-down or menu): which row/item it belongs to,
    /// so per-row controls get stable ids.
    private static string? RowName(FrameworkElement fe)
    {
        // Walks up the visual parents, falling back to the logical parent where the visual one is
        // missing.
        for (DependencyObject? node = fe; node is not null; node = System.Windows.Media.VisualTreeHelper.GetParent(node) ?? System.Windows.LogicalTreeHelper.GetParent(node))
        {
            var owner = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(node);
            // A node that is not an item container, or that sits in a combo box or menu, is
            // climbed past rather than treated as a row.
            if (owner is null || owner is System.Windows.Controls.ComboBox or System.Windows.Controls.Primitives.MenuBase) continue;
            var item = owner.ItemContainerGenerator.ItemFromContainer(node);
            // The search ends at the first real container: items declared directly as elements
            // have no data item to name a row, and the walk does not continue to outer lists.
            if (item is null || ReferenceEquals(item, System.Windows.DependencyProperty.UnsetValue) || item is System.Windows.UIElement) return null;
            var label = UiAutomationHelpers.ItemText(item, owner);
            // The item's text is used unless it is blank or just the type name that a default
            // ToString gives. In that case the 1-based position, such as "row 3", is used instead.
            return !string.IsNullOrWhiteSpace(label) && label != item.GetType().ToString() ? label : $"row {owner.Items.IndexOf(item) + 1}";
        }
        return null;
    }

    /// The first couple of words of a control's tooltip, as a poor person's name.
    private static string? TipWords(FrameworkElement fe)
    {
        var tip = fe.ToolTip as string;
        if (tip is null || string.IsNullOrWhiteSpace(tip)) return null;
        // Only string tooltips are used. "Delete this cylinder row now." gives "Delete this
        // cylinder row", at most four words with trailing punctuation removed.
        var words = tip.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Take(4);
        return string.Join(" ", words).TrimEnd('.', ',', ':', ';');
    }

    /// <summary>
    /// CheckBox and RadioButton derive from ToggleButton, which derives from ButtonBase, so the
    /// more specific cases must come first.
    /// </summary>
    private static string KindWord(FrameworkElement fe) => fe switch
    {
        System.Windows.Controls.CheckBox => "checkbox",
        System.Windows.Controls.RadioButton => "option",
        System.Windows.Controls.Primitives.ToggleButton => "toggle",
        System.Windows.Controls.Primitives.ButtonBase => "button",
        System.Windows.Controls.ComboBox => "dropdown",
        System.Windows.Controls.TextBox => "text box",
        System.Windows.Controls.Slider => "slider",
        System.Windows.Controls.Expander => "section",
        _ => fe.GetType().Name,
    };

    /// <summary>
    /// Strings and TextBlocks are used directly. Any other element, such as a panel holding an icon
    /// and a caption, has its TextBlocks joined, and glyph text is not filtered here.
    /// </summary>
    private static string? ShownText(object? content) => content switch
    {
        string s => NonBlank(s),
        System.Windows.Controls.TextBlock tb => NonBlank(tb.Text),
        DependencyObject dob => JoinText(dob),
        _ => null,
    };

    /// <summary>The text trimmed, or null when it is blank.</summary>
    private static string? NonBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static string? JoinText(DependencyObject root)
    {
        var words = new List<string>();
        void Collect(DependencyObject node)
        {
            if (node is System.Windows.Controls.TextBlock tb && NonBlank(tb.Text) is { } t) words.Add(t);
            // Depth-first over the logical tree in child order, so template-generated text is not
            // collected.
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Collect(child);
        }
        Collect(root);
        return words.Count > 0 ? string.Join(" ", words) : null;
    }

    private static string? LabelBefore(FrameworkElement fe)
    {
        DependencyObject? node = fe;
        // Searches up to three panel levels, checking earlier siblings from nearest to farthest at
        // each level.
        for (int hop = 0; hop < 3; hop++)
        {
            // The logical parent is preferred, and the visual parent is used when the logical one
            // is not a Panel.
            var panel = System.Windows.LogicalTreeHelper.GetParent(node!) as System.Windows.Controls.Panel
                ?? System.Windows.Media.VisualTreeHelper.GetParent(node!) as System.Windows.Controls.Panel;
            // The search stops as soon as the parent is not a Panel, so a control wrapped directly
            // in a Border gets no label.
            if (panel is null || node is not System.Windows.UIElement uie) return null;
            for (int i = panel.Children.IndexOf(uie) - 1; i >= 0; i--)
            {
                var sib = panel.Children[i];
                if (sib is System.Windows.Controls.TextBlock tb && NonBlank(tb.Text) is { } t) return t;
                // A preceding container counts as a label when any TextBlock in its logical tree
                // has text.
                if (sib is System.Windows.Controls.Panel or System.Windows.Controls.Decorator or System.Windows.Controls.ContentControl
                    && JoinText(sib) is { } t2) return t2;
            }
            node = panel;   // the label may be one grid/border up
        }
        return null;
    }

    private static IEnumerable<FrameworkElement> Descendants(DependencyObject? root)
    {
        // Yields elements lazily in depth-first pre-order over the visual tree.
        // Non-FrameworkElement nodes are not yielded but are still descended into.
        if (root is null) yield break;
        if (root is FrameworkElement fe) yield return fe;
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
            foreach (var d in Descendants(System.Windows.Media.VisualTreeHelper.GetChild(root, i))) yield return d;
    }

    /// The content tree of each non-window root shown in a separate HwndSource:
    /// context menus, combo drop-downs, tooltips and any other pop-up. A menu IS the UI
    /// while it's open — its items aren't in the window.
    private static IEnumerable<DependencyObject> PopupRoots() =>
        System.Windows.PresentationSource.CurrentSources.OfType<System.Windows.Interop.HwndSource>()
            .Select(s => s.RootVisual).Where(v => v is not null && v is not System.Windows.Window).Cast<DependencyObject>();

    private static (FrameworkElement? fe, System.Windows.Window? owner) FindTarget(string id, string? window)
    {
        // Open pop-ups are searched only when no window is named, and ahead of every window.
        if (string.IsNullOrWhiteSpace(window))
            foreach (var root in PopupRoots())   // a menu item is only findable while the menu is up
                foreach (var fe in Descendants(root))
                    if (fe.IsVisible && Eq(TargetId(fe), id)) return (fe, System.Windows.Window.GetWindow(fe) ?? Main);

        // The first visible match wins, so a duplicated id resolves by window order and then by
        // tree order.
        foreach (var w in WindowsFor(window))
        {
            foreach (var fe in Descendants(w))
                if (fe.IsVisible && Eq(TargetId(fe), id)) return (fe, w);
        }
        // ribbon tab panels each live in their own TabControl page: make the owning tab visible
        if (Main?.FindName("RibbonTabs") is System.Windows.Controls.TabControl tc
            && (window is null || Main.Title.Contains(window, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (System.Windows.Controls.TabItem ti in tc.Items.OfType<System.Windows.Controls.TabItem>())
            {
                // Content of an unselected tab is not in the visual tree, so the logical tree is
                // checked instead.
                if (!LogicalHas(ti.Content, id)) continue;
                tc.SelectedItem = ti;
                // Pumping lets the newly selected page build its visual tree before the search is
                // repeated.
                UiAutomationHelpers.Pump();
                // If the control is still not visible, the loop goes on to the next tab and leaves
                // this one selected.
                foreach (var fe in Descendants(Main))
                    if (fe.IsVisible && Eq(TargetId(fe), id)) return (fe, Main);
            }
        }
        return (null, null);
    }

    private static bool LogicalHas(object? node, string id)
    {
        // Uses the same TargetId naming as the visible search, so both agree on what counts as a
        // match.
        if (node is FrameworkElement fe && Eq(TargetId(fe), id)) return true;
        if (node is not DependencyObject dob) return false;
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(dob))
            if (LogicalHas(child, id)) return true;
        return false;
    }

    // ===================== diagnostic tools =====================

    private AutoResponse ListTargets(JsonElement a)
    {
        // "everywhere": map the whole visible UI (every window + open pop-ups) for writing scripts.
        if (ArgBool(a, "everywhere") ?? false) return UiMap(ArgStr(a, "area"));

        string? window = ArgStr(a, "window");
        // With no window named, pop-up roots are listed first under a placeholder title. With a
        // window filter, pop-ups are left out.
        var roots = string.IsNullOrWhiteSpace(window)
            ? PopupRoots().Select(r => (window: "(open menu or list, on top)", active: false, root: r))
                .Concat(WindowsFor(window).Select(w => (window: w.Title, active: w == Main, root: (DependencyObject)w)))
            : WindowsFor(window).Select(w => (window: w.Title, active: w == Main, root: (DependencyObject)w));
        // activeWindow is true for the main application window, not for whichever window has
        // focus. Within a group, ids that differ only by case are collapsed, keeping the first in
        // tree order.
        var groups = roots.Select(x => new
        {
            window = x.window,
            activeWindow = x.active,
            targets = Descendants(x.root)
                .Where(fe => fe.IsVisible && TargetId(fe) is not null)
                .Select(fe => new { id = TargetId(fe)!, kind = fe.GetType().Name, value = UiAutomationHelpers.ReadValue(fe), enabled = fe.IsEnabled })
                .GroupBy(t => t.id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToArray(),
        }).Where(x => x.targets.Length > 0 || !x.window.StartsWith("(")).ToArray();  // empty pop-up groups are dropped; every window stays, even without targets
        // The count covers every group kept, including open pop-up groups, not only real windows.
        return Ok($"{groups.Length} open window(s). Use ui_set_field / ui_click with a target id (and window title if ambiguous).", GetState(), groups);
    }
}
#pragma warning restore CA1416
