using System.Collections.Generic;

namespace PWOpener.Services {
    /// <summary>Итог импорта резервной копии.</summary>
    public sealed class ImportResult {
        /// <summary>Имена добавленных серверов.</summary>
        public List<string> ServerNames { get; } = new();
        public int CharacterCount { get; set; }
        public int TemplateCount { get; set; }
    }
}
