using System;

namespace PWOpener.Services {
    /// <summary>
    /// Название, версия и канал сборки. Тестовая сборка собирается с -p:TestBuild=true.
    /// </summary>
    public static class AppChannel {
        public const string Title = "PW Opener";

        /// <summary>Версия сборки из свойства Version проекта.</summary>
        public static Version NumericVersion { get; } = typeof(AppChannel).Assembly.GetName().Version;

        public static string DisplayVersion => NumericVersion.ToString(3);

#if TEST_BUILD
        public static bool IsTestBuild => true;
#else
        public static bool IsTestBuild => false;
#endif

        /// <summary>Канал сборки: у тестовой и обычной сборки разные экземпляры программы.</summary>
        public static string ChannelName => IsTestBuild ? "test" : "release";
    }
}
