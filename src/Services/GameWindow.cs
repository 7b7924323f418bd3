namespace PWOpener.Services {
    /// <summary>Видимое окно запущенного клиента игры.</summary>
    public sealed class GameWindow {
        public nint Handle { get; set; }
        public string Title { get; set; } = "";
        public int ProcessId { get; set; }
        /// <summary>Путь к exe клиента; пусто, если его не удалось узнать.</summary>
        public string ExecutablePath { get; set; } = "";
    }
}
