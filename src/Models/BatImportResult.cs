/*
 * What BatImportWindow hands back: the target server, or a request to create one, and the chosen
 * characters.
 */
using System.Collections.Generic;

namespace PWOpener.Models
{
    /// <summary>Выбор пользователя в окне импорта из bat-файла.</summary>
    public sealed class BatImportResult
    {
        public Server TargetServer { get; set; }
        public bool CreateNewServer { get; set; }
        public string SuggestedElementClientPath { get; set; } = "";
        public List<BatImportCharacter> Characters { get; } = new();
    }
}
