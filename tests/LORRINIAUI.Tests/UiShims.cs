// Compile-time stand-ins for the WPF parts that the linked UI files name (a brush property and
// the toast service). WPF does not run here; the tests assert nothing through these.
namespace System.Windows.Media
{
    public struct Color
    {
        public static Color FromRgb(byte r, byte g, byte b) => default;
    }

    public class SolidColorBrush
    {
        public SolidColorBrush(Color color) { }
    }
}

namespace LORRINIA.UI.Services
{
    public class NotificationService
    {
        public static NotificationService Instance { get; } = new();
        public void ShowSuccess(string title, string message, int durationSeconds = 5, Action? clickAction = null) { }
        public void ShowError(string title, string message, int durationSeconds = 10, Action? clickAction = null) { }
    }
}
