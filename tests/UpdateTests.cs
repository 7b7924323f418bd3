/*
 * Runs UpdateService against a local HTTP server that serves a release JSON and an archive,
 * checking which releases are offered, that a download is checked against its sha256 digest, and
 * that PendingUpdateStore saves and clears a staged update. The server is one fixture shared by
 * the class, so each test sets ReleaseJson before calling CheckAsync.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PWOpener.Models;
using PWOpener.Services;
using Xunit;

namespace PWOpener.Tests
{
    /// <summary>
    /// Стенд сервера релизов на 127.0.0.1: отдаёт JSON последнего релиза и архив обновления.
    /// UpdateService направляется на него переменной PWOPENER_RELEASES_API.
    /// </summary>
    public sealed class ReleasesServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Address { get; }
        public string ReleaseJson { get; set; } = "{}";
        public byte[] Zip { get; } = Encoding.ASCII.GetBytes("PK stand-in update archive");

        /// <summary>
        /// Port 0 makes the system pick a free port, which is released for HttpListener; the
        /// environment variable is set before any check so UpdateService asks this address.
        /// </summary>
        public ReleasesServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("PWOPENER_RELEASES_API", Address);
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Loops until the listener closes, when GetContextAsync throws and the task ends. Only the
        /// latest-release path and the single archive path answer 200; any other, notes.txt
        /// included, gets 404.
        /// </summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                byte[] body = path == "/repos/" + UpdateService.ReleasesRepository + "/releases/latest" ? Encoding.UTF8.GetBytes(ReleaseJson)
                    : path == "/download/PWOpener-9.9.9.zip" ? Zip : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Builds a release with a notes asset and the zip asset; the digest defaults to sha256:
        /// plus the lowercase hex hash of Zip, which the download test expects to match.
        /// </summary>
        public string Release(string tag, bool prerelease = false, string digest = null)
        {
            digest ??= "sha256:" + BitConverter.ToString(SHA256.Create().ComputeHash(Zip)).Replace("-", "").ToLowerInvariant();
            return "{\"tag_name\":\"" + tag + "\",\"body\":\"**Новое**\\nисправления\",\"html_url\":\"" + Address + "/page\"," +
                   "\"prerelease\":" + (prerelease ? "true" : "false") + ",\"assets\":[" +
                   "{\"name\":\"notes.txt\",\"browser_download_url\":\"" + Address + "/notes.txt\",\"size\":1}," +
                   "{\"name\":\"PWOpener-9.9.9.zip\",\"browser_download_url\":\"" + Address + "/download/PWOpener-9.9.9.zip\"," +
                   "\"size\":" + Zip.Length + ",\"digest\":\"" + digest + "\"}]}";
        }

        public void Dispose() => _listener.Close();
    }

    public class UpdateTests : IClassFixture<ReleasesServer>
    {
        private readonly ReleasesServer _server;

        public UpdateTests(ReleasesServer server) => _server = server;

        [Fact]
        public async Task NewerReleaseWithAZipAssetIsOffered()
        {
            // The zip asset is chosen over notes.txt, and the tag v9.9.9 yields Version 9.9.9.
            _server.ReleaseJson = _server.Release("v9.9.9");
            UpdateInfo update = await UpdateService.CheckAsync();

            Assert.NotNull(update);
            Assert.Equal(("v9.9.9", new Version(9, 9, 9), "**Новое**\nисправления", _server.Address + "/page"),
                (update.Tag, update.Version, update.Notes, update.HtmlUrl));
            Assert.Equal(("PWOpener-9.9.9.zip", _server.Address + "/download/PWOpener-9.9.9.zip", (long)_server.Zip.Length),
                (update.AssetName, update.DownloadUrl, update.Size));
            Assert.StartsWith("sha256:", update.Digest);
        }

        [Fact]
        public async Task ReleaseThatIsNotNewerOrIsAPreReleaseIsNotOffered()
        {
            // A tag equal to the running version, the prerelease flag, or a suffix such as -beta
            // each make CheckAsync return null.
            _server.ReleaseJson = _server.Release("v" + AppChannel.NumericVersion.ToString(3));
            Assert.Null(await UpdateService.CheckAsync());
            _server.ReleaseJson = _server.Release("v9.9.9", prerelease: true);
            Assert.Null(await UpdateService.CheckAsync());
            _server.ReleaseJson = _server.Release("v9.9.9-beta");
            Assert.Null(await UpdateService.CheckAsync());
        }

        [Fact]
        public async Task DownloadIsCheckedAgainstTheDigest()
        {
            using var folder = new TestFolder();
            _server.ReleaseJson = _server.Release("v9.9.9");
            UpdateInfo update = await UpdateService.CheckAsync();
            string target = folder.File("update.zip");

            await UpdateService.DownloadAsync(update, target, null, default);
            Assert.Equal(_server.Zip, File.ReadAllBytes(target));

            // A digest that does not match the archive makes the same download throw
            // InvalidDataException.
            update.Digest = "sha256:" + new string('0', 64);
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(update, target, null, default));
        }

        [Fact]
        public void PendingUpdateIsSavedLoadedAndCleared()
        {
            using var folder = new TestFolder();
            // The store writes under the data folder, so it is pointed at the test folder; Load
            // returns null both before any save and after Clear.
            AppPaths.UseDataFolder(folder.Path);
            Assert.Null(PendingUpdateStore.Load());

            PendingUpdateStore.Save(@"C:\Temp\PWOpenerUpdate-1", "9.9.9");
            PendingUpdate pending = PendingUpdateStore.Load();
            Assert.Equal((@"C:\Temp\PWOpenerUpdate-1", "9.9.9"), (pending.StagingDirectory, pending.Version));

            PendingUpdateStore.Clear();
            Assert.Null(PendingUpdateStore.Load());
        }
    }
}
