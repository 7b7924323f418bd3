using System;
using System.IO;

// DPAPI в Mono создаёт ключ пользователя при первом вызове; параллельные тесты создали бы
// два ключа, и пароль, защищённый первым, уже не расшифровать.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PWOpener.Tests
{
    /// <summary>Временная папка теста, удаляется после него.</summary>
    public sealed class TestFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pwopener-test-" + Guid.NewGuid().ToString("N"));

        public TestFolder() => Directory.CreateDirectory(Path);

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
