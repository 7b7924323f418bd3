/*
 * Displays one release's change list in a read-only rich text box. Plain text is turned into a
 * FlowDocument with one paragraph per non-blank line, and heading lines are shown in bold. A
 * button opens the release page through the shell. The UpdateInfo is kept so the click handler can
 * reuse its HtmlUrl.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PWOpener.Models;
using Serilog;

namespace PWOpener.Views
{
    /// <summary>
    /// Окно со списком изменений выпуска.
    /// </summary>
    public partial class ReleaseNotesWindow : Window
    {
        private readonly UpdateInfo _update;

        public ReleaseNotesWindow(UpdateInfo update)
        {
            InitializeComponent();

            _update = update;

            Title = "Что нового — " + Services.AppChannel.Title;
            VersionText.Text = "Версия " + update.Version;

            // Blank or missing notes are replaced by a placeholder line; the ! only tells the
            // compiler that Notes is non-null after the check.
            BuildDocument(string.IsNullOrWhiteSpace(update.Notes) ? "Список изменений не указан." : update.Notes!);

            // The button is hidden when there is no URL, and the click handler repeats the check.
            if (string.IsNullOrWhiteSpace(update.HtmlUrl))
            {
                GitHubButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Выводит список изменений построчно: строки вида «**Заголовок**» и «# Заголовок»
        /// идут полужирным, остальные - обычным текстом.
        /// </summary>
        private void BuildDocument(string notes)
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13
            };

            // CRLF is normalised to LF before splitting so lines carry no trailing '\r'. Blank
            // lines are skipped, so all spacing comes from paragraph margins.
            foreach (var raw in notes.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // "**Fixes**" becomes heading "Fixes"; "## New" becomes heading "New". A line with
                // only a leading "**" stays plain text, stars included.
                var isHeading = (line.StartsWith("**", StringComparison.Ordinal) && line.EndsWith("**", StringComparison.Ordinal)) || line.StartsWith("#", StringComparison.Ordinal);
                var text = isHeading ? line.Trim('*').TrimStart('#').Trim() : line;

                // Headings get 12 above and 5 below; ordinary lines get 0 above and 4 below.
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0, isHeading ? 12 : 0, 0, isHeading ? 5 : 4)
                };
                paragraph.Inlines.Add(new Run(text)
                {
                    FontWeight = isHeading ? FontWeights.Bold : FontWeights.Normal
                });
                document.Blocks.Add(paragraph);
            }

            NotesBox.Document = document;
        }

        private void GitHubButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_update.HtmlUrl))
            {
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the shell's default handler. Any failure is
                // logged as a warning instead of propagating to the UI.
                Process.Start(new ProcessStartInfo(_update.HtmlUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Не удалось открыть страницу релиза");
            }
        }
    }
}
