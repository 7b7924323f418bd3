/*
 * Checks the latest published GitHub release over its REST API and downloads the release's ZIP
 * asset. CheckAsync fetches the latest release, rejects prereleases and suffixed tags, and
 * compares the tag's version with the running one. It returns an UpdateInfo built from the first
 * matching ZIP asset, or null whenever there is nothing to offer or anything fails. DownloadAsync
 * streams that asset to a file while reporting progress, then compares its SHA-256 with the asset
 * digest when one was given. Both methods share one static HttpClient with a 30 s timeout and
 * GitHub headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PWOpener.Models;
using Serilog;

namespace PWOpener.Services {
    /// <summary>
    /// Проверяет и скачивает обновления из последнего релиза GitHub.
    /// </summary>
    public static class UpdateService {
        /// <summary>Репозиторий с релизами. Ассет ищется без привязки к версии.</summary>
        public const string ReleasesRepository = "telrano/pw-opener-releases";

        /// <summary>
        /// Адрес API релизов. Переменная окружения PWOPENER_RELEASES_API подменяет его, например на
        /// стенд на этом компьютере; читается один раз.
        /// </summary>
        static readonly string ReleasesApi =
            Environment.GetEnvironmentVariable("PWOPENER_RELEASES_API")?.TrimEnd('/') ?? "https://api.github.com";

        /// <summary>
        /// A single client serves every request, so connections are reused. It is built by
        /// CreateClient when the class is first used.
        /// </summary>
        static readonly HttpClient Client = CreateClient();

        static UpdateService() {
            try {
                // This adds TLS 1.2 to the allowed protocols without removing the others, and any
                // exception is ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch {
            }
        }

        /// <summary>
        /// Возвращает опубликованный релиз, только если его версия новее текущей.
        /// Возвращает null и при недоступности сети: проверку не должно быть заметно.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default) {
            // Тестовые сборки не обновляются из опубликованных выпусков.
            if (AppChannel.IsTestBuild) return null;

            try {
                // The cache parameter holds the current ticks, so every URL is unique and no
                // intermediate cache returns an older answer.
                var requestUrl = ReleasesApi + "/repos/" + ReleasesRepository + "/releases/latest?cache=" +
                                 DateTime.UtcNow.Ticks.ToString();
                using var response = await Client.GetAsync(requestUrl, cancellationToken).ConfigureAwait(false);
                // A 404 from this endpoint means no release exists yet and is not treated as an
                // error.
                if (response.StatusCode == HttpStatusCode.NotFound) {
                    Log.Debug("Релизов обновлений пока нет");
                    return null;
                }

                // Any other non-success status throws, and the general catch below turns it into
                // null.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var release = Deserialize<GitHubRelease>(json);
                if (release == null || release.Prerelease || string.IsNullOrWhiteSpace(release.TagName)) return null;

                // A leading v or V is removed, so "v1.2.3" gives "1.2.3". A tag such as
                // "1.2.3-beta" still contains '-' and is rejected below.
                var tag = release.TagName.Trim().TrimStart('v', 'V');
                if (tag.IndexOf('-') >= 0) {
                    // Теги с меткой предварительного выпуска не предлагаются.
                    return null;
                }

                if (!Version.TryParse(tag, out var version)) {
                    Log.Warning("Не удалось разобрать версию релиза {Tag}", release.TagName);
                    return null;
                }

                version = Normalize(version);
                if (version <= Normalize(AppChannel.NumericVersion)) return null;

                // Picks the first asset whose name starts with PWOpener- and ends with .zip,
                // ignoring case. Other assets are skipped.
                var asset = release.Assets?.Find(a =>
                    a != null &&
                    !string.IsNullOrWhiteSpace(a.Name) &&
                    a.Name.StartsWith("PWOpener-", StringComparison.OrdinalIgnoreCase) &&
                    a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
                if (asset == null || string.IsNullOrWhiteSpace(asset.BrowserDownloadUrl)) {
                    Log.Warning("В релизе {Tag} нет ZIP-ассета", release.TagName);
                    return null;
                }

                return new UpdateInfo {
                    Tag = release.TagName,
                    Version = version,
                    Notes = release.Body ?? "",
                    DownloadUrl = asset.BrowserDownloadUrl,
                    Size = asset.Size,
                    Digest = asset.Digest ?? "",
                    HtmlUrl = release.HtmlUrl ?? "",
                    AssetName = asset.Name ?? ""
                };
            }
            catch (OperationCanceledException) {
                return null;
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось проверить обновления");
                return null;
            }
        }

        /// <summary>
        /// Скачивает ZIP обновления и проверяет его SHA-256, если GitHub отдал поле digest.
        /// </summary>
        public static async Task DownloadAsync(UpdateInfo updateInfo, string targetPath,
            IProgress<double> progress, CancellationToken cancellationToken) {
            if (updateInfo == null) throw new ArgumentNullException(nameof(updateInfo));

            var directory = Path.GetDirectoryName(targetPath);
            // For a bare file name the directory part is empty, so no folder is created.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            using (var response = await Client.GetAsync(updateInfo.DownloadUrl,
                       HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();

                // Content-Length is preferred and the size from the release is the fallback. When
                // the total is 0, no progress is reported.
                long total = response.Content.Headers.ContentLength ?? updateInfo.Size;
                long received = 0;
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write,
                           FileShare.None, 81920, true)) {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0) {
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        received += read;
                        if (total > 0)
                            progress?.Report(Math.Min(1.0, (double)received / total));
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(updateInfo.Digest)) {
                var expected = updateInfo.Digest.Trim();
                // The digest may carry a "sha256:" prefix. It is removed, and the hex is then
                // compared ignoring case.
                if (expected.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                    expected = expected.Substring("sha256:".Length);

                var actual = ComputeSha256(targetPath);
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма обновления не совпала. Скачивание отменено.");
            }
            else {
                Log.Warning("GitHub не вернул SHA-256 для обновления, проверка целостности пропущена");
            }
        }

        public static bool CanWriteInstallFolder() {
            try {
                // The probe name is random so it cannot clash with an existing file. Actually
                // creating, writing and deleting a file tests real write access to the folder.
                var probe = Path.Combine(AppPaths.InstallFolder, ".write-test-" + Guid.NewGuid().ToString("N"));
                using (var stream = File.Create(probe)) {
                    stream.WriteByte(0);
                }
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) {
                Log.Warning(ex, "Папка программы недоступна для записи");
                return false;
            }
        }

        static HttpClient CreateClient() {
            var handler = new HttpClientHandler();
            // Gzip and deflate responses are decompressed before the content is read.
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(30);
            // Every request carries a User-Agent with the program version, and the Accept header
            // asks for the GitHub JSON media type.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PWOpener/" + AppChannel.DisplayVersion);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
            return client;
        }

        static Version Normalize(Version version) {
            return new Version(
                Math.Max(0, version.Major),
                Math.Max(0, version.Minor),
                Math.Max(0, version.Build));
        }

        static string ComputeSha256(string path) {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            // Produces lowercase hex without dashes, the same form as the digest once its prefix
            // is stripped.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Any parse error is logged and returns null, which CheckAsync treats as no update.
        /// </summary>
        static T Deserialize<T>(string json) where T : class {
            try {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось разобрать ответ GitHub");
                return null;
            }
        }

        /// <summary>
        /// Only the release fields read above are mapped, and other JSON members are skipped by the
        /// serializer.
        /// </summary>
        [DataContract]
        sealed class GitHubRelease {
            [DataMember(Name = "tag_name")] public string TagName { get; set; }
            [DataMember(Name = "body")] public string Body { get; set; }
            [DataMember(Name = "html_url")] public string HtmlUrl { get; set; }
            [DataMember(Name = "prerelease")] public bool Prerelease { get; set; }
            [DataMember(Name = "assets")] public List<GitHubAsset> Assets { get; set; }
        }

        [DataContract]
        sealed class GitHubAsset {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "browser_download_url")] public string BrowserDownloadUrl { get; set; }
            /// <summary>
            /// Used by DownloadAsync as the total when the response has no Content-Length.
            /// </summary>
            [DataMember(Name = "size")] public long Size { get; set; }
            [DataMember(Name = "digest")] public string Digest { get; set; }
        }
    }
}
