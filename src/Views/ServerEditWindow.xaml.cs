/*
 * Edits a copy of a Server. The constructor builds a fresh Server from the given one, or blank
 * values plus an optional suggested path, so the caller's object is untouched. The caller reads
 * Server after ShowDialog returns true. Browse fills the path box from a file dialog that opens in
 * the current path's folder. Save requires a name, writes the trimmed values back and assigns a
 * new GUID Id when none exists.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PWOpener.Models;

namespace PWOpener.Views
{
    public partial class ServerEditWindow : Window
    {
        public Server Server { get; }

        /// <summary>
        /// Delegates with no server, so the window opens as "new server" with no suggested path.
        /// </summary>
        public ServerEditWindow() : this(null)
        {
        }

        public ServerEditWindow(Server? server, string? suggestedPath = null)
        {
            InitializeComponent();

            // suggestedPath is used only when the path from the server is null, which covers a new
            // server and an existing server with a null path. An existing empty-string path is
            // kept.
            Server = new Server
            {
                Id = server?.Id ?? string.Empty,
                Name = server?.Name ?? string.Empty,
                ElementClientPath = server?.ElementClientPath ?? suggestedPath ?? string.Empty
            };

            // The title depends only on whether a server object was passed, not on its Id.
            Title = server == null ? "Новый сервер" : "Редактирование сервера";

            NameTextBox.Text = Server.Name;
            PathTextBox.Text = Server.ElementClientPath;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Выберите elementclient.exe",
                Filter = "Клиент Perfect World (elementclient*.exe)|elementclient*.exe|Программы (*.exe)|*.exe|Все файлы (*.*)|*.*",
                CheckFileExists = true
            };

            // The dialog starts in the folder of the typed path only if that folder exists;
            // otherwise it uses its own default.
            var currentDir = GetCurrentDirectory();
            if (!string.IsNullOrEmpty(currentDir))
            {
                dialog.InitialDirectory = currentDir;
            }

            // ShowDialog returns bool?, and only true means a file was chosen, so cancelling
            // leaves the path box unchanged.
            if (dialog.ShowDialog(this) == true)
            {
                PathTextBox.Text = dialog.FileName;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text.Trim();
            // The name is trimmed before the check, so a name made only of spaces is rejected. The
            // path is not validated and may be saved empty.
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "Название сервера не может быть пустым.",
                    "PW Opener", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var path = (PathTextBox.Text ?? string.Empty).Trim();

            Server.Name = name;
            Server.ElementClientPath = path;

            // Existing Ids are kept. A new server gets its Id only on Save, so cancelling leaves
            // the Id empty.
            if (string.IsNullOrWhiteSpace(Server.Id))
            {
                Server.Id = System.Guid.NewGuid().ToString();
            }

            DialogResult = true;
        }

        /// <summary>
        /// Returns the existing folder of the typed path, or null. On .NET Framework,
        /// Path.GetDirectoryName throws for illegal path characters; the empty catch turns that
        /// into null, and a root such as "C:\" also yields null.
        /// </summary>
        private string? GetCurrentDirectory()
        {
            try
            {
                var path = PathTextBox.Text;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        return dir;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
