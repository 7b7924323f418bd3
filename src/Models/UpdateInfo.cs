/*
 * A newer release found by UpdateService.CheckAsync: its version, notes and the zip to download.
 */
using System;

namespace PWOpener.Models
{
    /// <summary>Найденное обновление.</summary>
    public sealed class UpdateInfo
    {
        public string Tag { get; set; } = "";
        public Version Version { get; set; }
        public string Notes { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public long Size { get; set; }
        /// <summary>SHA-256 архива в виде «sha256:hex»; пусто — не проверяется.</summary>
        public string Digest { get; set; } = "";
        public string HtmlUrl { get; set; } = "";
        public string AssetName { get; set; } = "";
    }
}
