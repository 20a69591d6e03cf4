/*
 * Defines the attached WPF boolean property "IsMoving" with default false, plus the standard
 * static get and set accessors that let any UIElement carry the flag.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Tobii.EyeX.Common.Extensions;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    internal class Movement
    {
        public static readonly DependencyProperty IsMovingProperty =
            DependencyProperty.RegisterAttached("IsMoving", typeof(bool), typeof(Movement),
                new PropertyMetadata(false));

        public static void SetIsMoving(UIElement element, bool value)
        {
            element.SetValue(IsMovingProperty, value);
        }

        public static bool GetIsMoving(UIElement element)
        {
            // The cast always succeeds because the property is registered as bool with a bool
            // default.
            return (bool)element.GetValue(IsMovingProperty);
        }
    }
}
