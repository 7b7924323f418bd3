/*
 * Shows a modal password prompt. Constructor flags decide whether the current-password field, the
 * repeat field and the hint are shown or collapsed. The OK handler checks the entries in a fixed
 * order and stops at the first failure. Only when every check passes does it copy the entries into
 * Password and OldPassword and set DialogResult to true. Callers read those properties after
 * ShowDialog returns true; otherwise both stay empty strings.
 */
using System;
using System.Windows;
using PWOpener.Services;

namespace PWOpener.Views
{
    /// <summary>
    /// Окно ввода пароля в содержательном виде: вопрос, показ/скрытие пароля, подтверждение.
    /// Возвращает пароль (и при askOld - текущий) после нажатия «ОК».
    /// </summary>
    public partial class PasswordPromptWindow : Window
    {
        /// <summary>
        /// The flags are stored so the OK handler checks exactly the fields the constructor made
        /// visible.
        /// </summary>
        private readonly bool _askOld;
        private readonly bool _confirm;
        private readonly bool _requireMinLength;

        /// <summary>
        /// Введённый пароль (новый или новый для смены). Пустая строка - отменено/не задан.
        /// </summary>
        public string Password { get; private set; } = "";

        /// <summary>
        /// Текущий пароль - только при askOld. Пустая строка - не задавался.
        /// </summary>
        public string OldPassword { get; private set; } = "";

        /// <param name="title">Заголовок окна.</param>
        /// <param name="prompt">Поясняющий текст сверху.</param>
        /// <param name="confirmPassword">Запрашивать подтверждение (повторный ввод) - для создания/смены пароля.</param>
        /// <param name="askOld">Запрашивать текущий пароль - для смены пароля.</param>
        /// <param name="requireMinLength">Требовать минимальную длину - для создания/смены.</param>
        /// <param name="hint">Необязательная подсказка под полями, например про восстановление пароля.</param>
        public PasswordPromptWindow(string title, string prompt, bool confirmPassword = false, bool askOld = false, bool requireMinLength = false, string? hint = null)
        {
            InitializeComponent();

            Title = title;
            PromptTextBlock.Text = prompt;
            _confirm = confirmPassword;
            _askOld = askOld;
            _requireMinLength = requireMinLength;

            // Collapsed panels take no layout space, and the window sizes its height to its
            // content, so it shrinks to fit the fields in use.
            OldPasswordPanel.Visibility = _askOld ? Visibility.Visible : Visibility.Collapsed;
            ConfirmPasswordPanel.Visibility = _confirm ? Visibility.Visible : Visibility.Collapsed;
            // With confirm, the main box holds the new password and the panel below holds its
            // repeat.
            PasswordLabel.Content = _confirm ? "Новый пароль:" : "Пароль:";

            if (!string.IsNullOrWhiteSpace(hint))
            {
                HintTextBlock.Text = hint;
            }
            else
            {
                // A null, empty or whitespace-only hint is collapsed rather than left as an empty
                // gap under the fields.
                HintTextBlock.Visibility = Visibility.Collapsed;
            }

            // Focus is set once the window has loaded, so the first visible field receives it: the
            // current password with askOld, otherwise the main box.
            Loaded += (_, _) =>
            {
                if (_askOld)
                {
                    OldPasswordBox.Focus();
                }
                else
                {
                    PasswordBox.Focus();
                }
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: current password, non-empty new password, match, then minimum
            // length. A failure shows a message, focuses the offending box and returns without
            // setting DialogResult, so the window stays open.
            if (_askOld && string.IsNullOrEmpty(OldPasswordBox.Password))
            {
                MessageBox.Show(this, "Введите текущий пароль.",
                    AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                OldPasswordBox.Focus();
                return;
            }

            var newPassword = PasswordBox.Password;
            if (string.IsNullOrEmpty(newPassword))
            {
                MessageBox.Show(this, "Пароль не может быть пустым.",
                    AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                PasswordBox.Focus();
                return;
            }

            // Ordinal comparison is exact and case-sensitive, so "Abc" and "abc" do not match.
            if (_confirm && !string.Equals(newPassword, ConfirmPasswordBox.Password, StringComparison.Ordinal))
            {
                MessageBox.Show(this, "Пароли не совпадают.",
                    AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ConfirmPasswordBox.Focus();
                return;
            }

            // Length counts UTF-16 chars: "abc12345" (8) passes and "abc1234" (7) is rejected. A
            // short password that also mismatches its repeat reports the mismatch first.
            if (_requireMinLength && newPassword.Length < 8)
            {
                MessageBox.Show(this, $"Пароль должен быть не короче {8} символов.",
                    AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                PasswordBox.Focus();
                return;
            }

            Password = newPassword;
            // Without askOld the box sits in a collapsed panel the user cannot reach, so this
            // normally stores an empty string.
            OldPassword = OldPasswordBox.Password;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
