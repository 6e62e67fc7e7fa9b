using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Controls;

/// <summary>Hover descriptions for channels wherever a channel name appears — text boxes, text
/// blocks, list items and combo boxes. One shared tooltip, shown after a short delay.</summary>
public static class ChannelHover
{
    /// <summary>
    /// State for the single shared tip. Only one element owns it at a time, and these fields are
    /// cleared together in Hide.
    /// </summary>
    static FrameworkElement owner;
    static string ownToken;
    static string ownText;
    static bool ownTipMuted;
    static bool registered;

    static readonly ToolTip Tip = new ToolTip
    {
        Placement = PlacementMode.Mouse,
        HasDropShadow = true,
    };

    public static bool IsOpen => Tip.IsOpen;

    /// <summary>What the tip says right now; null while it's closed.</summary>
    public static string OpenText => Tip.IsOpen ? Tip.Content as string : null;

    static readonly DispatcherTimer Delay = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(450),
    };

    static FuelMapTuner.ViewModels.MainViewModel Vm =>
        System.Windows.Application.Current?.MainWindow?.DataContext as FuelMapTuner.ViewModels.MainViewModel;

    public static string Describe(string token)
    {
        try
        {
            // When there is no main view model, or DescribeChannel throws, the result is null,
            // which callers treat as "nothing to describe".
            return Vm?.DescribeChannel(token, 0);
        }
        catch
        {
            return null;
        }
    }

    public static void Register()
    {
        // Class handlers are process-wide and cannot be removed, so registering twice would fire
        // every handler twice.
        if (registered) return;
        registered = true;
        Delay.Tick += (_, __) =>
        {
            Delay.Stop();
            Open();
        };

        // One class handler per control type that can show a channel name.
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.MouseMoveEvent,
            new MouseEventHandler(TextBox_MouseMove), true);
        EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.MouseMoveEvent,
            new MouseEventHandler(TextBlock_MouseMove), true);
        // Passing true as the last argument delivers events even after a control has marked them
        // handled. Items and combo boxes use enter because their whole content is one name; text
        // controls use move to follow the token under the pointer.
        EventManager.RegisterClassHandler(typeof(ListBoxItem), UIElement.MouseEnterEvent,
            new MouseEventHandler(Item_MouseEnter), true);
        EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.MouseEnterEvent,
            new MouseEventHandler(ComboBox_MouseEnter), true);

        foreach (var type in new[] { typeof(TextBox), typeof(TextBlock), typeof(ListBoxItem), typeof(ComboBox) })
        {
            EventManager.RegisterClassHandler(type, UIElement.MouseLeaveEvent,
                new MouseEventHandler(Any_MouseLeave), true);
            // A click on the element that owns the tip hides it as well.
            EventManager.RegisterClassHandler(type, UIElement.PreviewMouseDownEvent,
                new MouseButtonEventHandler((s, _) => { if (s == (object)owner) Hide(); }), true);
        }
    }

    static void TextBox_MouseMove(object sender, MouseEventArgs e)
    {
        HoverTextBox((TextBox)sender, e.GetPosition((TextBox)sender));
    }

    /// <summary>The hover <see cref="TextBox_MouseMove"/> applies: the [Token] under the pointer,
    /// or the whole text when the box belongs to a combo box listing channels.</summary>
    public static void HoverTextBox(TextBox tb, Point p)
    {
        string token = null;
        var text = tb.Text;
        if (!string.IsNullOrEmpty(text))
        {
            if (text.IndexOf('[') >= 0)
            {
                // With snapping off, a point outside the text gives -1, which BracketTokenAt
                // rejects.
                token = BracketTokenAt(text, tb.GetCharacterIndexFromPoint(p, false));
            }
            else if (tb.TemplatedParent is ComboBox box
                     && IsChannelList(box.ItemsSource))
            {
                // Here the whole trimmed text is the channel name; no brackets are expected.
                token = text.Trim();
            }
        }

        Hover(tb, token);
    }

    static void TextBlock_MouseMove(object sender, MouseEventArgs e)
    {
        var tb = (TextBlock)sender;
        // Cheap exit that avoids a hit test on text that has no bracketed token.
        if (string.IsNullOrEmpty(tb.Text) || tb.Text.IndexOf('[') < 0) return;
        HoverTextBlock(tb, e.GetPosition(tb));
    }

    /// <summary>The hover <see cref="TextBlock_MouseMove"/> applies: the [Token] under the
    /// pointer.</summary>
    public static void HoverTextBlock(TextBlock tb, Point p)
    {
        string token = null;
        var hit = tb.GetPositionFromPoint(p, false);
        if (hit != null)
        {
            var range = new TextRange(tb.ContentStart, hit);
            token = BracketTokenAt(tb.Text, range.Text.Length);
        }

        Hover(tb, token);
    }

    /// <returns>the [Token] containing character <paramref name="i"/>, or null.</returns>
    public static string BracketTokenAt(string text, int i)
    {
        // Example: in "a [RPM] b", i = 4 or i = 6 (the closing bracket) gives "RPM". For i = 8, a
        // ']' lies between the '[' and i, so the result is null.
        if (i < 0 || i >= text.Length) return null;
        var open = text.LastIndexOf('[', i);
        if (open < 0) return null;
        var before = text.LastIndexOf(']', i);
        if (before > open && before < i) return null;
        var close = text.IndexOf(']', open + 1);
        // An unclosed '[' yields null.
        return close < 0 || close < i ? null : text.Substring(open + 1, close - open - 1);
    }

    static void Item_MouseEnter(object sender, MouseEventArgs e)
    {
        // List items holding a plain string or a channel item.
        var item = (ListBoxItem)sender;
        Hover(item, item.Content as string ?? (item.Content as IChannelItem)?.Token);
    }

    static void ComboBox_MouseEnter(object sender, MouseEventArgs e)
    {
        var box = (ComboBox)sender;
        if (!IsChannelList(box.ItemsSource)) return;
        // The selected string or channel item comes first; the typed text is used only for
        // editable boxes.
        Hover(box, box.SelectedItem as string ?? (box.SelectedItem as IChannelItem)?.Token
            ?? (box.IsEditable ? box.Text : null));
    }

    static bool IsChannelList(System.Collections.IEnumerable source) =>
        source is IEnumerable<string> || source is IEnumerable<IChannelItem>;

    static void Any_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender == (object)owner) Hide();
    }

    public static void Hover(FrameworkElement el, string token)
    {
        var text = string.IsNullOrWhiteSpace(token) ? null : Describe(token);
        if (text == null)
        {
            // Nothing to describe here: hide the tip if this element owns it.
            if (owner == el) Hide();
            return;
        }

        // Same element and same token (ignoring case) leaves things as they are, so moving within
        // one token neither restarts the delay nor reopens the tip.
        if (owner == el && string.Equals(ownToken, token, StringComparison.OrdinalIgnoreCase)) return;

        // An already-open tip repositions instantly; otherwise the 450 ms delay applies.
        var wasOpen = Tip.IsOpen;
        // Hiding first restores the previous owner's own tooltip before ownership moves to the new
        // element.
        Hide();
        owner = el;
        ownToken = token;
        ownText = text;
        MuteOwnTip(el, true);

        if (wasOpen)
        {
            Open();
        }
        else
        {
            Delay.Start();
        }
    }

    public static void Open()
    {
        // A delay tick that arrives after Hide finds no owner and does nothing.
        if (owner == null || ownText == null) return;
        Tip.Content = ownText;
        Tip.PlacementTarget = owner;
        Tip.IsOpen = true;
    }

    public static void Hide()
    {
        Delay.Stop();
        if (Tip.IsOpen) Tip.IsOpen = false;
        if (owner != null) MuteOwnTip(owner, false);
        owner = null;
        ownToken = null;
        ownText = null;
    }

    static void MuteOwnTip(FrameworkElement el, bool mute)
    {
        // Suppresses the element's own tooltip while the shared tip is showing for it.
        if (mute)
        {
            // Muting happens only when the element has an enabled tooltip, so ClearValue later
            // undoes only this change.
            if (el.ToolTip != null && ToolTipService.GetIsEnabled(el))
            {
                ToolTipService.SetIsEnabled(el, false);
                ownTipMuted = true;
            }
        }
        else if (ownTipMuted)
        {
            el.ClearValue(ToolTipService.IsEnabledProperty);
            ownTipMuted = false;
        }
    }
}

public sealed class ChannelInfoConverter : IValueConverter
{
    public static readonly ChannelInfoConverter Instance = new ChannelInfoConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // When no description is available, the converter parameter is shown as fallback text.
        return ChannelHover.Describe(value as string) ?? (parameter as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing; // display-only
}
