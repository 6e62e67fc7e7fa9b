using System;
using System.Windows;
using System.Windows.Controls;

namespace FuelMapTuner.Controls
{
    /// <summary>
    /// One expression text box plus an "fx" button that opens the Formula Editor.
    /// </summary>
    public partial class FormulaBox : UserControl
    {
        public FormulaBox()
        {
            InitializeComponent();
        }

        #region Properties

        /// <summary>TwoWay: the expression as typed.</summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(FormulaBox),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Two-way by default, so a plain binding writes typed text back to its source on every
        /// keystroke.
        /// </summary>
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        /// <summary>Multi-line: the box grows to several lines (filters) instead of one.</summary>
        public static readonly DependencyProperty MultiLineProperty = DependencyProperty.Register(
            nameof(MultiLine), typeof(bool), typeof(FormulaBox), new PropertyMetadata(false));
        public bool MultiLine { get => (bool)GetValue(MultiLineProperty); set => SetValue(MultiLineProperty, value); }

        /// <summary>Boolean mode: the expression is expected to yield a bool — filters and gates.</summary>
        public static readonly DependencyProperty BooleanProperty = DependencyProperty.Register(
            nameof(Boolean), typeof(bool), typeof(FormulaBox), new PropertyMetadata(false));
        public bool Boolean { get => (bool)GetValue(BooleanProperty); set => SetValue(BooleanProperty, value); }

        /// <summary>Which names the expression can read.</summary>
        public static readonly DependencyProperty ScopeProperty = DependencyProperty.Register(
            nameof(Scope), typeof(FormulaScope), typeof(FormulaBox), new PropertyMetadata(FormulaScope.Channels));
        public FormulaScope Scope { get => (FormulaScope)GetValue(ScopeProperty); set => SetValue(ScopeProperty, value); }

        /// <summary>Read-only: no editor — the fx button is disabled.</summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            nameof(IsReadOnly), typeof(bool), typeof(FormulaBox),
            new PropertyMetadata(false, (d, e) => ((FormulaBox)d).FxButton.IsEnabled = !(bool)e.NewValue));
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        #endregion

        private void Fx_Click(object sender, RoutedEventArgs e) => OpenEditor();

        private void Box_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenEditor();
            e.Handled = true;   // don't also select a word
        }

        private void OpenEditor()
        {
            // Double-click reaches here too, and disabling fx alone would not stop it.
            if (IsReadOnly) return;
            var owner = Window.GetWindow(this);
            if (!(owner?.DataContext is ViewModels.MainViewModel vm)) return;   // needs channel context
            // A null result means the editor was cancelled, so Text is left as it was.
            var result = FormulaEditorWindow.Edit(owner, vm, Text ?? "", Boolean, Scope);
            if (result != null) Text = result;
        }
    }

    /// <summary>
    /// F1 help: an attached Topic marks a screen region; F1 in a window opens the help topic
    /// of the element under the mouse, else of the focused element.
    /// </summary>
    public static class HelpLink
    {
        /// <summary>The help topic of a screen region; the F1 handler looks for the nearest ancestor carrying it.</summary>
        public static readonly DependencyProperty TopicProperty = DependencyProperty.RegisterAttached(
            "Topic", typeof(string), typeof(HelpLink), new PropertyMetadata(null));
        public static string GetTopic(DependencyObject d) => (string)d.GetValue(TopicProperty);
        public static void SetTopic(DependencyObject d, string value) => d.SetValue(TopicProperty, value);

        /// <summary>Registered once at startup: F1 anywhere in a window opens the help topic of that area.</summary>
        public static void RegisterF1() =>
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
                new System.Windows.Input.KeyEventHandler(OnPreviewKeyDown));

        private static void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // An F1 already marked handled is left alone, so help opens once per key press.
            if (e.Key != System.Windows.Input.Key.F1 || e.Handled) return;
            if (!(sender is Window window)) return;
            // hover wins over focus: the mouse position is the clearer statement of intent
            var topic = FindTopic(System.Windows.Input.Mouse.DirectlyOver as DependencyObject, window)
                     ?? FindTopic(System.Windows.Input.Keyboard.FocusedElement as DependencyObject, window);
            // Topic can be null when neither the hover nor the focus chain carries one.
            HelpWindow.ShowTopic(window, topic);
            e.Handled = true;
        }

        /// <summary>
        /// The topic of the nearest Topic-carrying ancestor of a screen hit, up to the window.
        /// A HelpButton element — or one of its children, which receive the hit — yields its
        /// own Topic property.
        /// </summary>
        public static string FindTopic(DependencyObject start, Window window)
        {
            // The first non-blank topic on the way up wins; whitespace-only counts as none.
            string found = null;
            for (var d = start; d != null; d = Parent(d))
            {
                if (found == null)
                {
                    // HelpButton has its own Topic property, separate from the attached one, so it
                    // is read directly.
                    var topic = d is HelpButton hb ? hb.Topic : GetTopic(d);
                    if (!string.IsNullOrWhiteSpace(topic)) found = topic;
                }
                // Stop at the window so nothing outside it is walked.
                if (ReferenceEquals(d, window)) break;
            }
            return found;
        }

        // walk through popups/menus too: they are not part of the visual tree
        private static DependencyObject Parent(DependencyObject d)
        {
            DependencyObject p = null;
            // VisualTreeHelper.GetParent throws for non-visuals such as content elements, so the
            // type is checked first.
            if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                p = System.Windows.Media.VisualTreeHelper.GetParent(d);
            // A popup's root has no visual parent; the logical or templated parent bridges to the
            // owner.
            if (p == null && d is FrameworkElement fe) p = fe.Parent ?? fe.TemplatedParent;
            if (p == null && d is FrameworkContentElement fce) p = fce.Parent;
            return p ?? System.Windows.LogicalTreeHelper.GetParent(d);
        }
    }
}
