using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FuelMapTuner.Controls
{
    /// <summary>
    /// The (?) button: it opens the in-app help at its Topic, and its tooltip names that
    /// topic. The companion to HelpLink/F1.
    /// </summary>
    public class HelpButton : Button
    {
        /// <summary>The help topic the button jumps to.</summary>
        public static readonly DependencyProperty TopicProperty = DependencyProperty.Register(
            nameof(Topic), typeof(string), typeof(HelpButton),
            new PropertyMetadata(null, (d, _) => ((HelpButton)d).UpdateToolTip()));

        public string Topic { get => (string)GetValue(TopicProperty); set => SetValue(TopicProperty, value); }

        public HelpButton()
        {
            // Not focusable, so clicking it leaves keyboard focus on the field being worked on.
            Focusable = false;
            Cursor = Cursors.Hand;
            // The Topic callback fires only on change, so the constructor sets the tooltip for the
            // default null topic.
            UpdateToolTip();
        }

        private void UpdateToolTip()
        {
            var title = HelpWindow.TopicTitle(Topic);
            ToolTip = $"Open the instructions{(title == null ? "" : ": " + title)}\n(Tip: hover over anything and press F1.)";
        }

        protected override void OnClick()
        {
            base.OnClick();
            HelpWindow.ShowTopic(Window.GetWindow(this), Topic);
        }
    }
}
