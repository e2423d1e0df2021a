/*
 * Checks a fixed endpoint for a newer version, downloads the installer to the temp folder, then
 * runs it and closes the app. CheckForUpdateAsync returns info only when the remote version
 * parses, is higher than the current one, and comes with an absolute HTTPS download link;
 * otherwise it returns null. DownloadUpdateAsync streams the file to a fixed temp path and reports
 * progress as a percentage. LaunchInstallerAndExit starts a given file and shuts the app down on
 * the UI thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Evnoro.Services
{
/// <summary>
/// Shape of the version JSON; missing fields stay empty strings.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
}

    public class UpdateService
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private const string VersionCheckUrl = "https://updates.example/api/version";
        private readonly string _currentVersion;

        public UpdateService(string currentVersion)
        {
            _currentVersion = currentVersion;
        }

        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                // Raw bytes are decoded as UTF-8, whatever charset the response declares.
                var bytes = await _http.GetByteArrayAsync(VersionCheckUrl);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                var info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                if (info == null)
                    return null;

                // The installer is run once downloaded, so it is taken only over HTTPS.
                if (IsNewerVersion(info.Version, _currentVersion)
                    && Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var download) && download.Scheme == Uri.UriSchemeHttps)
                    return info;
            }
            catch
            {
                // 무시
            }

            return null;
        }

        public async Task<string?> DownloadUpdateAsync(string downloadUrl, Action<int>? onProgress = null)
        {
            try
            {
                // The name is fixed, so each download overwrites the one before it.
                var tempPath = Path.Combine(Path.GetTempPath(), "Evnoro_Update.exe");
                using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // -1 when the server sends no length; progress is then never reported.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                using var stream = await response.Content.ReadAsStreamAsync();
                using var fileStream = File.Create(tempPath);

                var buffer = new byte[81920];
                long downloaded = 0;
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    downloaded += bytesRead;
                    // Percent so far, computed in long: 40960 of 163840 bytes gives 25.
                    if (totalBytes > 0) onProgress?.Invoke((int)(downloaded * 100 / totalBytes));
                }
                return tempPath;
            }
            catch
            {
                // Any network, status or file error gives null instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// Starts the installer through the shell, then closes on the UI thread: through RealClose
        /// when the main window is a MainWindow, otherwise through Application.Shutdown.
        /// </summary>
        public static void LaunchInstallerAndExit(string installerPath)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            });

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                    mw.RealClose();
                else
                    System.Windows.Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// Compares as System.Version, so 1.10 is newer than 1.9; an unparsable string on either
        /// side counts as not newer.
        /// </summary>
        private static bool IsNewerVersion(string remote, string local)
        {
            if (Version.TryParse(remote, out var r) && Version.TryParse(local, out var l))
                return r > l;
            return false;
        }
    }
}
