/*
 * Scores a window title against a nick, case-insensitively and after trimming both.
 */
using System;

namespace PWOpener.Services {
    /// <summary>
    /// Оценивает, насколько заголовок окна клиента подходит персонажу.
    /// 0 — не подходит; 100 — заголовок равен нику; 50 — ник отдельным словом; 10 — внутри слова.
    /// </summary>
    public static class CharacterMatcher {
        public static int Score(string title, string nick) {
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(nick)) return 0;
            title = title.Trim();
            nick = nick.Trim();
            if (string.Equals(title, nick, StringComparison.OrdinalIgnoreCase)) return 100;

            int score = 0;
            // Every occurrence is checked: in "Bobby Bob" with the nick Bob, the first hit is
            // inside a word (10) and the second is whole, so the result is 50.
            for (int index = title.IndexOf(nick, StringComparison.OrdinalIgnoreCase); index >= 0;
                 index = title.IndexOf(nick, index + 1, StringComparison.OrdinalIgnoreCase)) {
                int end = index + nick.Length;
                // A boundary is the string edge or any character that is not a letter or digit,
                // such as a space or a bracket.
                bool wholeWord = (index == 0 || !char.IsLetterOrDigit(title[index - 1])) &&
                                 (end == title.Length || !char.IsLetterOrDigit(title[end]));
                if (wholeWord) return 50;
                score = 10;
            }
            return score;
        }
    }
}
