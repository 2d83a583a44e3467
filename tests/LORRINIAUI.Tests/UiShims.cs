// Compile-time stand-ins for the WPF parts that the linked UI files name (a brush property, the
// toast service and the app that opens the Quarantine page). WPF does not run here; the tests
// assert nothing through these.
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

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void Invoke(Action callback) { }
    }

    public class DispatcherObject
    {
        public Dispatcher Dispatcher { get; } = new();
    }
}

namespace LORRINIA.UI
{
    public class App : System.Windows.Threading.DispatcherObject
    {
        public static App? AppInstance => null;
        public void ShowQuarantinePage() { }
    }
}

namespace LORRINIA.UI.Services
{
    public class NotificationService
    {
        public static NotificationService Instance { get; } = new();
        public void ShowSuccess(string title, string message, int durationSeconds = 5, Action? clickAction = null) { }
        public void ShowError(string title, string message, int durationSeconds = 10, Action? clickAction = null) { }
        public void ShowThreat(string title, string message, Action? clickAction = null) { }
    }
}
