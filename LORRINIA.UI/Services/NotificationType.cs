/*
 * The toast picks its icon and border color from each kind.
 */
namespace LORRINIA.UI.Services
{
    public enum NotificationType
    {
        Success,
        Info,
        Warning,
        Error
    }
}
