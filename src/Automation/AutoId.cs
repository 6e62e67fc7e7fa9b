/*
 * Defines an attached string property named Id that any DependencyObject can carry, with static
 * get and set accessors around it.
 */
using System.Windows;
using System.Windows.Automation;

namespace FuelMapTuner.Automation
{
    public static class AutoId
    {
        /// <summary>
        /// Elements on which SetId was never called read back null, from this default metadata.
        /// </summary>
        public static readonly DependencyProperty IdProperty =
            DependencyProperty.RegisterAttached(
                "Id",
                typeof(string),
                typeof(AutoId),
                new PropertyMetadata(null));

        public static void SetId(DependencyObject element, string? value)
            => element.SetValue(IdProperty, value);

        public static string? GetId(DependencyObject element)
            => (string?)element.GetValue(IdProperty);
    }
}
