/*
 * Edits one character. For an existing character the constructor fills the fields and unprotects
 * its stored password for display; for a new one it starts empty. Saving validates the fields and
 * builds a new Character with the password protected again. The password can be shown as plain
 * text by swapping a PasswordBox for a TextBox, and the description box uses placeholder text that
 * is never saved.
 */
using System.Windows;
using System.Windows.Controls;
using PWOpener.Models;
using PWOpener.Services;

namespace PWOpener.Views
{
    /// <summary>
    /// Диалог добавления/редактирования персонажа. Ник, логин и пароль передаются клиенту
    /// игры аргументами командной строки, поэтому пробелы в них запрещены.
    /// </summary>
    public partial class CharacterEditWindow : Window
    {
        private const string DescriptionPlaceholder = "Класс / уровень / назначение";

        public Character Character { get; private set; }

        private readonly string _serverName;
        private bool _passwordVisible;

        public CharacterEditWindow(string serverName, Character character = null)
        {
            InitializeComponent();

            _serverName = serverName;
            ServerLabel.Text = "Сервер: " + serverName;

            if (character != null)
            {
                Title = "Редактирование персонажа";
                NameTextBox.Text = character.Name;
                LoginTextBox.Text = character.Login;
                PasswordBox.Password = PasswordProtector.Unprotect(character.Password);
                DescriptionTextBox.Text = character.Description;
            }
            else
            {
                Title = "Новый персонаж";
                DescriptionTextBox.Text = string.Empty;
            }

            // The placeholder is not filled in on open; it first appears when the description box
            // loses focus while blank.
            DescriptionTextBox.GotFocus += DescriptionTextBox_GotFocus;
            DescriptionTextBox.LostFocus += DescriptionTextBox_LostFocus;

            // Без ника курсор ставится в поле логина, иначе — в поле ника.
            Loaded += (_, _) =>
            {
                if (string.IsNullOrEmpty(NameTextBox.Text))
                    LoginTextBox.Focus();
                else
                    NameTextBox.Focus();
            };
        }

        private void DescriptionTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (DescriptionTextBox.Text == DescriptionPlaceholder)
                DescriptionTextBox.Text = string.Empty;
        }

        private void DescriptionTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as blank and is replaced by the placeholder.
            if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
                DescriptionTextBox.Text = DescriptionPlaceholder;
        }

        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // Each switch copies the password into the box that becomes visible, so the hidden box
            // holds a stale copy until the next switch. For that reason SaveButton_Click reads
            // whichever box _passwordVisible points to.
            if (!_passwordVisible)
            {
                VisiblePasswordBox.Text = PasswordBox.Password;
                VisiblePasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Visibility = Visibility.Collapsed;
                TogglePasswordButton.Content = "🔒";
                _passwordVisible = true;
            }
            else
            {
                PasswordBox.Password = VisiblePasswordBox.Text;
                VisiblePasswordBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "👁";
                _passwordVisible = false;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Name and login are trimmed before the checks, but the password is not. A login "
            // user " is saved as "user", while a password "abc " fails the whitespace check. An
            // empty password passes both checks.
            string name = NameTextBox.Text.Trim();
            string login = LoginTextBox.Text.Trim();
            string password = _passwordVisible ? VisiblePasswordBox.Text : PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(login))
            {
                MessageBox.Show(this, "Заполните ник и логин.", "PW Opener",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ContainsWhitespace(name) || ContainsWhitespace(login) || ContainsWhitespace(password))
            {
                MessageBox.Show(this,
                    "Ник, логин и пароль не должны содержать пробелов: клиент игры получает их " +
                    "аргументами командной строки.\n\nУберите пробелы и сохраните ещё раз.",
                    "PW Opener", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string description = DescriptionTextBox.Text;
            // A description typed exactly as the placeholder text is saved as empty as well.
            if (description == DescriptionPlaceholder)
                description = string.Empty;

            // A new Character is built on every save, and the caller gets it through the Character
            // property once DialogResult is true.
            Character = new Character
            {
                Name = name,
                Login = login,
                Password = PasswordProtector.Protect(password),
                Description = description.Trim()
            };
            DialogResult = true;
        }

        /// <summary>true, если в строке есть хоть один пробельный символ.</summary>
        private static bool ContainsWhitespace(string value)
        {
            // Null and empty strings give false. char.IsWhiteSpace also counts tabs, line breaks
            // and non-breaking spaces.
            if (string.IsNullOrEmpty(value)) return false;
            foreach (char ch in value)
                if (char.IsWhiteSpace(ch)) return true;
            return false;
        }
    }
}
