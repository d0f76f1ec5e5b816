// A stand-in for Caliburn.Micro's WPF platform assembly (Caliburn.Micro.Platform), written from the callers: View attached properties.
using System.Windows;

namespace Caliburn.Micro
{
    public static class View
    {
        public static readonly DependencyProperty IsGeneratedProperty =
            DependencyProperty.RegisterAttached("IsGenerated", typeof(bool), typeof(View), new PropertyMetadata(false));
    }
}
