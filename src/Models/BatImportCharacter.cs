/*
 * A character found on a launch line of a bat file. The password is plain text until MainWindow
 * protects it when adding the character.
 */
namespace PWOpener.Models
{
    /// <summary>Персонаж, найденный в bat-файле.</summary>
    public sealed class BatImportCharacter
    {
        public string Nick { get; set; } = "";
        public string Login { get; set; } = "";
        /// <summary>Пароль в открытом виде, как в bat-файле.</summary>
        public string Password { get; set; } = "";
        /// <summary>Имя bat-файла.</summary>
        public string SourceName { get; set; } = "";
        /// <summary>Полный путь к bat-файлу.</summary>
        public string SourceFile { get; set; } = "";
        /// <summary>Клиент, который запускает bat-файл.</summary>
        public string ElementClientPath { get; set; } = "";
    }
}
