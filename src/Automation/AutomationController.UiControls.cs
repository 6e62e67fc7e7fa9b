using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FuelMapTuner.Models;
using FuelMapTuner.Services;

namespace FuelMapTuner.Automation;

/// <summary>
/// Drives the application's own surfaces — menus, ribbon, dialogs and fields — as though the user
/// had chosen the corresponding item, highlighting each step so it can be watched.
/// </summary>
public sealed partial class AutomationController
{
    // =============================================================================================
    // THE APP'S OWN CONTROLS
    // =============================================================================================

    /// <summary>A map of the areas and controls on screen — call this first.</summary>
    private AutoResponse UiMap(string? area)
    {
        if (Main is null) return AutoResponse.Fail("The main window isn't open.");

        // Things are listed as AREAS so a person can see the shape of the application.
        var areas = new List<(string Name, List<FrameworkElement> Items)>();
        var seen = new HashSet<FrameworkElement>();
        var walked = new HashSet<DependencyObject>();

        // ---- the ribbon, tab by tab ----
        if (Main.FindName("RibbonTabs") is TabControl ribbon)
            foreach (var tab in ribbon.Items.OfType<TabItem>())
                Gather($"Ribbon: {ShownText(tab.Header)} tab", tab.Content);
        // The tab strip itself is gathered after every tab's content, so the tabs' own headers get
        // their own area.
        if (Main.FindName("RibbonTabs") is TabControl ribbon2) Gather("Ribbon tabs", ribbon2);

        if (Main.FindName("MainViewTabs") is TabControl views)
            foreach (var tab in views.Items.OfType<TabItem>())
                Gather($"Main area: {ShownText(tab.Header)} view", tab.Content);

        // ---- the window's own layout: left panel, the arrows, the main area, the right panel ----
        if (Main.FindName("LeftPanelColumn") is ColumnDefinition cd &&
            cd.Parent is Grid layout)
        {
            string[] cols = { "Left panel", "Left panel arrow", "Main area", "Right panel arrow", "Right panel" };
            foreach (UIElement child in layout.Children)
            {
                int col = Grid.GetColumn(child);
                // Children in columns beyond the five named ones are filed under the main window.
                string areaName = col < cols.Length ? cols[col] : "Main window";
                // Column 2 holds what sits under every view, so it is named apart from the
                // per-view areas gathered above.
                if (col == 2) areaName = "Main area: tabs and timeline (under every view)";
                Gather(areaName, child);
            }
        }

        // ---- what's left on the window itself, apart from the menu ----
        Gather("Main window (other)", Main, fe => fe is Menu);

        // ---- the menu, flattened to paths people can use ----
        var menu = UiAutomationHelpers.FindVisualChild<Menu>(Main)
                ?? LogicalTreeHelper.GetChildren(Main).OfType<DependencyObject>()
                       .Select(FindLogical<Menu>)
                       .FirstOrDefault(m => m != null);
        var menuPaths = new List<string>();
        if (menu != null) FlattenMenu(menu, "");

        if (string.IsNullOrWhiteSpace(area))
        {
            return Ok(
                $"{areas.Count} areas. Call again with area (or part of its name) for what each control does. " +
                $"Dialogs aren't listed: open one, then ui_list_targets (no 'everywhere') shows its controls.",
                null,
                new
                {
                    areas = areas.Select(a => new
                    {
                        name     = a.Name,
                        controls = a.Items.Select(TargetId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    }).ToArray(),
                    menu = menuPaths,
                });
        }

        // A substring match can select several areas at once, for example "panel" picks both the
        // left and right panels.
        var pick = areas.Where(a => a.Name.Contains(area, StringComparison.OrdinalIgnoreCase)).ToList();
        if (pick.Count == 0)
        {
            // The menu list is returned only when no area name matches the text and the text
            // mentions "menu".
            if (!area.Contains("menu", StringComparison.OrdinalIgnoreCase))
                return AutoResponse.Fail($"No area '{area}'. Areas: {string.Join("; ", areas.Select(a => a.Name))}");
            return Ok("Menu items (ui_click_menu with the path).", null, menuPaths);
        }

        return Ok(
            "Drive these with ui_click (buttons, checkboxes, tabs) or ui_set_field (dropdowns, text boxes, "
          + "sliders): the pointer goes to them like a hand, opens a dropdown and picks from it.",
            null,
            pick.Select(a => new
            {
                area     = a.Name,
                controls = a.Items.Select(TargetId).Distinct(StringComparer.OrdinalIgnoreCase)
                               .Select(id =>
                               {
                                   // Controls that share an id are shown once, described by the
                                   // first of them.
                                   var fe   = a.Items.First(f => TargetId(f) == id);
                                   string type = KindWord(fe);
                                   string name = DescribedBy(fe);
                                   var cb = fe as ComboBox;
                                   return new
                                   {
                                       id,
                                       type,
                                       name,
                                       options = cb is null ? null
                                                 : cb.Items.Cast<object>().Take(15).Select(i => ItemText(i, cb)).ToArray(),
                                       value   = UiAutomationHelpers.ReadValue(fe),
                                   };
                               })
                               .ToArray(),
            }).ToArray());

        // Files every nameable control under content into one area, in tree order. A control
        // already filed elsewhere stays there, and a node is walked once, so an area gathered
        // later gets only what the earlier ones left. skip keeps a control and all under it out.
        void Gather(string name, object? content, Func<FrameworkElement, bool>? skip = null)
        {
            var items = new List<FrameworkElement>();
            void Walk(DependencyObject node)
            {
                if (node is FrameworkElement f && skip?.Invoke(f) == true) return;
                if (!walked.Add(node)) return;
                if (node is FrameworkElement fe && TargetId(fe) is not null && seen.Add(fe)) items.Add(fe);
                // The logical tree reaches pages that are not shown; the visual tree reaches
                // what templates draw.
                foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Walk(child);
                if (node is System.Windows.Media.Visual)
                    for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
                        Walk(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
            }
            if (content is DependencyObject root) Walk(root);
            if (items.Count > 0) areas.Add((name, items));
        }

        // Lists every leaf of the menu as a path ui_click_menu takes, e.g. "Workspace/Filters…".
        void FlattenMenu(ItemsControl level, string prefix)
        {
            foreach (var mi in level.Items.OfType<MenuItem>())
            {
                var path = prefix.Length == 0 ? StripMnemonic(mi.Header) : prefix + "/" + StripMnemonic(mi.Header);
                if (mi.Items.Count > 0) FlattenMenu(mi, path);
                else menuPaths.Add(path);
            }
        }
    }

    private static T? FindLogical<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first through the logical tree; the root itself counts, and the first match wins.
        if (root is T t) return t;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            var hit = FindLogical<T>(child);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Opens the dropdown and puts the pointer to the entry: it is scrolled into view and framed with
    /// the glow, long enough to be seen, THEN chosen.
    /// </summary>
    private static async Task<string?> PickVisiblyAsync(ComboBox cb, object item)
    {
        try
        {
            cb.IsDropDownOpen = true;
            // A quarter second gives the popup time to open and generate its item containers;
            // until it has, ContainerFromItem can return null.
            await Task.Delay(250);                       // let the list open and lay itself out
            UiAutomationHelpers.Pump();
            // With no container (not yet generated or virtualized away), the glow and the disabled
            // check are skipped but the item is still selected below.
            var container = cb.ItemContainerGenerator.ContainerFromItem(item);
            if (container is FrameworkElement entry)
            {
                // A disabled option can't be chosen, so TELL the person rather than report a pick
                // that did nothing.
                if (!entry.IsEnabled)
                    return $"'{ItemText(item, cb)}' can't be chosen right now"
                         + (entry.ToolTip is string tip ? $": {tip}" : ".");

                entry.BringIntoView();
                await Task.Delay(120);
                await UiAutomationHelpers.HighlightAsync(entry, engage: true);
            }
            cb.SelectedItem = item;
            return null;
        }
        finally { cb.IsDropDownOpen = false; }
    }

    /// <summary>Types or picks a value in anything that takes one (the catch-all for this group).</summary>
    private async Task<AutoResponse> SetFieldGenericAsync(JsonElement a)
    {
        string? id       = ArgStr(a, "id");
        if (string.IsNullOrWhiteSpace(id)) return AutoResponse.Fail("id is required (see ui_list_targets).");
        // A non-string JSON value is passed on as its raw text, so true becomes "true" and 42.5
        // becomes "42.5", which the checkbox and slider parsers below accept.
        string? value = a.TryGetProperty("value", out var v)
                        ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
                        : null;
        // An empty string is still a value; only a missing "value" is refused.
        if (value is null) return AutoResponse.Fail("value is required.");

        var (el, win) = FindTarget(id, ArgStr(a, "window"));
        if (el == null) return AutoResponse.Fail($"No visible control '{id}'. Call ui_list_targets to see what's on screen.");
        if (!el.IsEnabled) return AutoResponse.Fail($"'{id}' is disabled right now.");

        UiAutomationHelpers.BringToFront(win);
        await UiAutomationHelpers.HighlightAsync(el, engage: true);

        switch (el)
        {
            case TextBox tb:
                tb.Text = value;
                // Pushing the binding explicitly matters for bindings that would otherwise update
                // only on lost focus, which never happens here.
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                break;

            // ToggleButton covers CheckBox and RadioButton as well.
            case ToggleButton tgl:
                if (!bool.TryParse(value, out var on)) return AutoResponse.Fail($"'{id}' is a checkbox — value must be true or false.");
                tgl.IsChecked = on;
                tgl.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
                break;

            case ComboBox cb:
            {
                // Pick by what the choice SAYS, not by where it sits.
                var pickItem = cb.Items.Cast<object>()
                                 .FirstOrDefault(i => string.Equals(ItemText(i, cb), value, StringComparison.OrdinalIgnoreCase));
                if (pickItem != null)
                {
                    // Open the dropdown, bring the choice into view and put the glow on it, THEN
                    // choose — so the person watches it being picked rather than seeing the value
                    // change under the pointer.
                    if (await PickVisiblyAsync(cb, pickItem) is string why)
                        return AutoResponse.Fail(why);
                }
                else if (cb.IsEditable)
                {
                    // An editable box takes free text only when no listed option matches it by its
                    // shown text.
                    cb.Text = value;
                }
                else
                {
                    return AutoResponse.Fail($"'{value}' isn't an option. Options: " +
                        string.Join(", ", cb.Items.Cast<object>().Select(i => ItemText(i, cb))));
                }
                break;
            }

            case Slider sl:
                // Invariant culture means the decimal point is always '.', so "0.5" parses but
                // "0,5" does not, whatever the machine's locale.
                if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out var d))
                    return AutoResponse.Fail("Slider value must be a number.");
                // WPF coerces the value into the slider's Minimum..Maximum range, so the value
                // reported afterwards can differ from the one asked for.
                sl.Value = d;
                break;

            case TabItem ti:
                ti.IsSelected = true;
                break;

            default:
                // ui_set_field covers only these control types; buttons and other controls go
                // through ui_click.
                return AutoResponse.Fail($"'{id}' is a {el.GetType().Name}; ui_set_field supports text boxes, checkboxes, combo boxes, sliders and tabs. Try ui_click.");
        }

        UiAutomationHelpers.Pump();
        return Ok($"Set '{id}' = {value}{(win != null ? $" in '{win.Title}'" : "")}.", GetState(),
                  new { id, value = UiAutomationHelpers.ReadValue(el) });
    }

    /// <summary>The text a dropdown entry SHOWS, whatever the list holds.</summary>
    private static string ItemText(object? item, ComboBox? cb) => UiAutomationHelpers.ItemText(item, cb);

    /// <summary>Activates a button/menu item/checkbox/tab (and expands/collapses or drops a list).</summary>
    private async Task<AutoResponse> ClickGenericAsync(JsonElement a)
    {
        string? id = ArgStr(a, "id");
        if (string.IsNullOrWhiteSpace(id)) return AutoResponse.Fail("id is required (see ui_list_targets).");

        var (el, win) = FindTarget(id, ArgStr(a, "window"));
        if (el == null) return AutoResponse.Fail($"No visible control '{id}'. Call ui_list_targets to see what's on screen.");
        if (!el.IsEnabled) return AutoResponse.Fail($"'{id}' is disabled right now.");

        UiAutomationHelpers.BringToFront(win);
        await UiAutomationHelpers.HighlightAsync(el, engage: true);

        // Arm the file dialog BEFORE it's opened, whatever opens it (a button, a menu item, an
        // expander).
        var saveTo = ArgStr(a, "save_to");
        // Armed before the click because the dialog opens inside the deferred action, after this
        // method has moved on.
        if (!string.IsNullOrEmpty(saveTo)) SaveAs.Next(saveTo);

        switch (el)
        {
            // Checkboxes are OPERATED, not invoked, so the control's own bindings see the change.
            case ToggleButton tgl:
                // An indeterminate (null) state counts as unchecked, so a click from it always
                // checks the box.
                tgl.IsChecked = tgl is RadioButton && tgl.IsChecked == true ? true : !(tgl.IsChecked ?? false);
                tgl.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
                break;

            case Button btn:
                // If the peer can't invoke the button, it raises its own routed Click.
                InvokeLater(new System.Windows.Automation.Peers.ButtonAutomationPeer(btn), () => btn.RaiseEvent(
                    new RoutedEventArgs(Button.ClickEvent)));
                break;

            case ButtonBase ob:
                // Other buttons (repeat buttons, for instance) have no invoking peer here: raise Click.
                InvokeLater(null, () => ob.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)));
                break;

            case TabItem ti:
                ti.IsSelected = true;
                break;

            case MenuItem mi:
                // A submenu header (e.g. Segments, Files) holds the actual commands, so expand
                // it instead of doing nothing.
                if (mi.Items.Count > 0) { mi.IsSubmenuOpen = true; break; }

                // Close the context menu the item sits in, so it doesn't stay open over whatever
                // the command opens.
                DependencyObject? ancestor = mi;
                // The logical parent can be null inside a popup, so the walk falls back to the
                // visual parent to reach the ContextMenu.
                while (ancestor != null && ancestor is not ContextMenu)
                    ancestor = LogicalTreeHelper.GetParent(ancestor) ?? System.Windows.Media.VisualTreeHelper.GetParent(ancestor);
                if (ancestor is ContextMenu ctx)
                    ctx.IsOpen = false;

                InvokeLater(new System.Windows.Automation.Peers.MenuItemAutomationPeer(mi),
                            () => mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)));
                break;

            case Expander exp:
                exp.IsExpanded = !exp.IsExpanded;
                break;

            case ComboBox cb:
                // The dropdown is only toggled, and the method returns at once without the settle
                // delay the other cases get.
                cb.IsDropDownOpen = !cb.IsDropDownOpen;
                return Ok(
                    $"{(cb.IsDropDownOpen ? "Opened" : "Closed")} '{id}'. Choices: {string.Join(", ", cb.Items.Cast<object>().Select(i => ItemText(i, cb)))}. " +
                    "Pick one with ui_set_field.", GetState());

            default:
                return AutoResponse.Fail($"'{id}' is a {el.GetType().Name}, not a button/checkbox/tab. Try ui_set_field.");
        }

        // The delay lets the Input-priority deferred action run before the state is read back.
        await Task.Delay(150);
        UiAutomationHelpers.Pump();
        return Ok($"Clicked '{id}'{(win != null ? $" in '{win.Title}'" : "")}. If it opened a window, call ui_list_targets.", GetState());
    }

    /// <summary>
    /// Clicks an item in the main menu by its path — "Check My Setup", "Datalog/▶ Load" or
    /// "Workspace/Saved layouts/Save current layout as …". First name that matches wins.
    /// </summary>
    private async Task<AutoResponse> ClickMenuAsync(JsonElement a)
    {
        string? path = ArgStr(a, "path");
        if (string.IsNullOrWhiteSpace(path)) return AutoResponse.Fail("path is required, e.g. 'Workspace/Check My Setup'.");

        var menu = UiAutomationHelpers.FindVisualChild<Menu>(Main!);
        if (menu == null) return AutoResponse.Fail("The main menu isn't available.");

        // '/', '>' and '→' all separate levels, and "..." is stripped, so "Workspace > Check My
        // Setup..." becomes ["Workspace", "Check My Setup"]. A single '…' character is not
        // stripped.
        var parts = path.Split(['/', '>', '→']).Select(p => p.Replace("...", "").Trim()).Where(p => p.Length > 0).ToArray();
        System.Windows.Controls.ItemsControl level = menu;

        // Walk down the path level by level; each level is then opened as it is highlighted below,
        // so a person watches the path being taken rather than the result appearing.
        MenuItem? item = null;
        var chain = new List<MenuItem>();
        foreach (var part in parts)
        {
            // Headers are compared without their access-key underscore; when two items match, the
            // first one is used.
            item = level.Items.OfType<MenuItem>().FirstOrDefault(m => Eq(StripMnemonic(m.Header), part));
            if (item is null)
                return AutoResponse.Fail($"No menu item '{part}'. Options here: " +
                    string.Join(", ", level.Items.OfType<MenuItem>().Select(m => StripMnemonic(m.Header))));
            chain.Add(item);
            level = item;
        }
        // Only a leaf can be invoked; a path that ends on a submenu is refused.
        if (item!.Items.Count > 0)
            return AutoResponse.Fail($"'{path}' is a submenu — name a leaf item.");
        // Exit is refused even as a leaf, so automation can't close the application.
        if (StripMnemonic(item.Header).Equals("Exit", StringComparison.OrdinalIgnoreCase))
            return AutoResponse.Fail("Exiting the app isn't allowed from automation.");

        UiAutomationHelpers.BringToFront(Main);
        for (int i = 0; i < chain.Count; i++)
        {
            await UiAutomationHelpers.HighlightAsync(chain[i], engage: true);
            if (i == chain.Count - 1) break;                       // leave the leaf for the click below
            // A submenu's children exist as controls only once it has been opened, so each level
            // is opened before the next one is highlighted.
            chain[i].IsSubmenuOpen = true;                         // open the next level so it exists as a peer
            await Task.Delay(220);
            UiAutomationHelpers.Pump();
        }
        // Closing the top-level item closes every submenu opened under it.
        chain[0].IsSubmenuOpen = false;                            // close the whole menu before the deferred action runs

        var leaf = item;
        // When the peer invokes the item, the fallback is not run. The fallback raises Click and
        // then runs the bound command itself, because raising the routed event alone does not
        // execute the Command.
        InvokeLater(new System.Windows.Automation.Peers.MenuItemAutomationPeer(leaf), () =>
        {
            leaf.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            if (leaf.Command?.CanExecute(leaf.CommandParameter) == true) leaf.Command.Execute(leaf.CommandParameter);
        });
        await Task.Delay(150);
        UiAutomationHelpers.Pump();
        return Ok($"Clicked menu {string.Join(" → ", parts)}. If it opened a window, call ui_list_targets (and ui_close_window when done).", GetState());
    }

    /// <summary>Closes an open app dialog by (part of) its title — never the main window.</summary>
    private AutoResponse CloseWindow(JsonElement a)
    {
        string? title = ArgStr(a, "window");
        if (string.IsNullOrWhiteSpace(title)) return AutoResponse.Fail("window (title, or part of it) is required.");
        // The main window is never chosen here, even when its title matches.
        var win = WindowsFor(title).FirstOrDefault(x => x != Main);
        if (win is null) return AutoResponse.Fail($"No open dialog matching '{title}'. Open: {string.Join(", ", OpenWindows().Select(x => x.Title))}");
        // The window held in _mgr is not closed directly; it goes through Cancel instead.
        if (win == _mgr) return Cancel();
        string closed = win.Title;
        win.Close();
        return Ok($"Closed '{closed}'.", GetState());
    }

    // =============================================================================================
    // OTHER HELPERS
    // =============================================================================================

    /// <summary>What a control says it does: its tooltip, else its accessible help text or name,
    /// else the text it shows or the label before it.</summary>
    private static string DescribedBy(FrameworkElement fe)
        => ShownText(fe.ToolTip)
           ?? NonBlank(System.Windows.Automation.AutomationProperties.GetHelpText(fe))
           ?? NonBlank(System.Windows.Automation.AutomationProperties.GetName(fe))
           ?? ShownTextOf(fe)
           ?? LabelBefore(fe)
           ?? "";

    /// <summary>A menu header as it reads on screen: "_File" gives "File", and "__" a single '_'.</summary>
    private static string StripMnemonic(object? header)
    {
        var text = header as string ?? ShownText(header) ?? "";
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '_') { sb.Append(text[i]); continue; }
            if (i + 1 < text.Length && text[i + 1] == '_') { sb.Append('_'); i++; }
        }
        return sb.ToString().Trim();
    }

    private static void InvokeLater(System.Windows.Automation.Peers.AutomationPeer? peer, Action fallback)
    {
        // Deferred: the current click finishes first, then the command runs, as a user's click would.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            try
            {
                // Any failure from the peer, for instance an element that refuses invocation, is
                // swallowed and the fallback runs instead.
                if (peer?.GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)
                        is System.Windows.Automation.Provider.IInvokeProvider inv) { inv.Invoke(); return; }
            }
            catch { /* fall through */ }
            fallback();
        }));
    }

    /// <summary>Highlights one of the main window's own fields by its AutomationId, sets it and records the step.</summary>
    private async Task SetMainField(string autoId, Action set, List<string> steps, string stepMessage)
    {
        await HighlightMain(autoId);
        set();
        UiAutomationHelpers.Pump();
        steps.Add(stepMessage);
        await UiAutomationHelpers.StepPause();
    }
}
