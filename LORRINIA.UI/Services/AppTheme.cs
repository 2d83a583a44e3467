namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Light or dark colour theme for the app.
    /// </summary>
    public enum AppTheme
    {
        Light,  // Tema claro
        Dark    // Tema oscuro
    }
}
