/*
 * Defines a WPF attached boolean property, IsMoving, defaulting to false, with the static getter
 * and setter pair that lets XAML set it on any UIElement.
 */
using System.Windows;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    internal class Movement
    {
        public static readonly DependencyProperty IsMovingProperty =
            DependencyProperty.RegisterAttached("IsMoving", typeof(bool), typeof(Movement), new PropertyMetadata(false));

        public static void SetIsMoving(UIElement element, bool value)
        {
            element.SetValue(IsMovingProperty, value);
        }

        public static bool GetIsMoving(UIElement element)
        {
            return (bool) element.GetValue(IsMovingProperty);
        }
    }
}
