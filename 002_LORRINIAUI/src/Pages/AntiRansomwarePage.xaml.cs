/*
 * Backs a page whose backup, honeypot and blocked-process buttons each answer with a modal message
 * box and change no other state. The refresh and restore buttons show one informational dialog.
 * The delete and allow-process buttons first ask a Yes/No question and show a second informational
 * dialog only when the user picks Yes.
 */
using System.Windows;
using System.Windows.Controls;

namespace LORRINIA.UI.Pages
{
    public partial class AntiRansomwarePage : Page
    {
        /// <summary>
        /// InitializeComponent loads the page's XAML markup and must run before any named element
        /// of the page is used.
        /// </summary>
        public AntiRansomwarePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MessageBox.Show is modal, so the handler waits until the user dismisses the dialog with
        /// OK. The bullet lines are joined with \n into a single message string.
        /// </summary>
        private void BtnRefreshBackups_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Función de backups próximamente disponible.\n\n" +
                "Esta característica permitirá:\n" +
                "• Ver backups automáticos\n" +
                "• Restaurar archivos\n" +
                "• Gestionar copias de seguridad",
                "Anti-Ransomware - Backups",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows one OK dialog and reads no selection from any list.
        /// </summary>
        private void BtnRestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Selecciona un backup de la lista para restaurarlo.\n\n" +
                "Próximamente disponible.",
                "Restaurar Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Passing MessageBoxResult.No as the default result makes No the preselected button, so a
        /// reflexive Enter does not confirm the deletion.
        /// </summary>
        private void BtnDeleteBackup_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "¿Estás seguro de que deseas eliminar este backup?\n\n" +
                "Esta acción no se puede deshacer.",
                "Confirmar Eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // A No answer ends the handler with nothing further shown.
            if (result == MessageBoxResult.Yes)
            {
                MessageBox.Show(
                    "Función próximamente disponible.",
                    "Info",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shows the same kind of OK-only dialog as the backup refresh, with its own title and
        /// bullet text.
        /// </summary>
        private void BtnRefreshHoneypots_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Función de honeypots próximamente disponible.\n\n" +
                "Esta característica permitirá:\n" +
                "• Ver archivos trampa activos\n" +
                "• Detectar actividad sospechosa\n" +
                "• Bloquear ransomware en tiempo real",
                "Anti-Ransomware - Honeypots",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows another OK-only informational dialog, with the same shape as the two refresh
        /// handlers above.
        /// </summary>
        private void BtnRefreshBlocked_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Función de procesos bloqueados próximamente disponible.\n\n" +
                "Esta característica permitirá:\n" +
                "• Ver procesos sospechosos bloqueados\n" +
                "• Analizar comportamiento\n" +
                "• Gestionar lista de bloqueo",
                "Anti-Ransomware - Procesos Bloqueados",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Follows the same confirm-then-inform pattern as the delete handler, with No preselected
        /// and the second dialog shown only after Yes.
        /// </summary>
        private void BtnAllowProcess_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "¿Estás seguro de que deseas permitir este proceso?\n\n" +
                "Solo hazlo si confías en el origen del programa.",
                "Confirmar Permitir Proceso",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result == MessageBoxResult.Yes)
            {
                MessageBox.Show(
                    "Función próximamente disponible.",
                    "Info",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
