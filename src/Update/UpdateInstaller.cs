using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SimHub.Logging;

namespace DorriVio.Update
{
    /// <summary>
    /// Downloads, verifies and starts an announced installer. Only ever
    /// handed a <see cref="LatestRelease"/> that UpdateChecker.Parse
    /// validated. The installer is downloaded into a per-user temp folder and
    /// must match the announced size and lowercase SHA-256 before it is
    /// started with administrator rights. The verified file is held open,
    /// sharing read access only, until the installer has been started.
    /// </summary>
    internal static class UpdateInstaller
    {
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(120);
        private const int BufferSize = 64 * 1024;

        /// <summary>
        /// ERROR_CANCELLED: the UAC prompt was refused.
        /// </summary>
        private const int ErrorCancelledByUser = 1223;

        public const string StatusCancelled = "Update cancelled";
        public const string StatusFailed = "Update failed, see SimHub log";
        public const string StatusStarted = "Installer started, SimHub will restart";

        public static string TempFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "RallaRen"); }
        }

        /// <summary>
        /// Downloads the announced installer into the per-user temp folder,
        /// verifies it and starts it elevated, on a worker thread. Progress
        /// and every verdict are reported only through
        /// <paramref name="status"/>, which the caller is
        /// expected to marshal onto the UI thread; a failure leaves the file
        /// deleted.
        /// </summary>
        public static Task<bool> BeginInstall(LatestRelease release, string baseOrigin, Action<string> status)
        {
            return Task.Run(async () =>
            {
                // FilePattern admits no path separators, so the file lands directly in TempFolder.
                // A leftover file of the same name is overwritten by the download.
                string path = Path.Combine(TempFolder, release.File);
                FileStream verified = null;
                try
                {
                    UpdateChecker.EnsureTls();
                    Directory.CreateDirectory(TempFolder);
                    // The address is rebuilt from baseOrigin and the validated file name;
                    // release.Url is not used for the download.
                    string url = baseOrigin + "/plugin/" + release.File;
                    // Reported before the first byte, since DownloadAsync only reports when the
                    // percentage moves off 0.
                    status("Downloading 0 %");
                    if (!await DownloadAsync(url, path, release.Size, status).ConfigureAwait(false))
                    {
                        // A failed download can leave a partial file, which is removed here.
                        DeleteQuietly(path);
                        status(StatusFailed);
                        return false;
                    }
                    // Only a file matching both size and hash is kept open for launch.
                    verified = OpenVerified(path, release.Size, release.Sha256);
                    if (verified == null)
                    {
                        // OpenVerified has already deleted the file on any mismatch.
                        Current.Error("DorriVio: update download rejected (size or SHA-256 mismatch), file deleted");
                        status(StatusFailed);
                        return false;
                    }

                    status("Waiting for administrator approval");
                    // UseShellExecute is required for the runas verb, which raises the UAC prompt.
                    var start = new ProcessStartInfo(path, "/S /RELAUNCH")
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    try
                    {
                        // The verified handle stays open across the start, so the file cannot be
                        // rewritten between hashing and launch.
                        Process.Start(start);
                    }
                    catch (Win32Exception e)
                    {
                        // Refusing UAC keeps SimHub and the current bridge running.
                        verified.Dispose();
                        verified = null;
                        DeleteQuietly(path);
                        if (e.NativeErrorCode == ErrorCancelledByUser)
                        {
                            Current.Info("DorriVio: update cancelled (administrator approval refused)");
                            status(StatusCancelled);
                            return false;
                        }
                        // Any other start failure goes to the outer catch, which deletes again and
                        // reports failure. verified is null, so nothing is disposed twice.
                        throw;
                    }
                    Current.Info("DorriVio: update installer started (" + release.Version + ")");
                    status(StatusStarted);
                    return true;
                }
                catch (Exception e)
                {
                    if (verified != null)
                    {
                        verified.Dispose();
                        verified = null;
                    }
                    DeleteQuietly(path);
                    Current.Error("DorriVio: update failed: " + e.GetType().Name + ": " + e.Message);
                    status(StatusFailed);
                    return false;
                }
                finally
                {
                    // On success the handle is released only after the start, and the file is left
                    // for the installer.
                    if (verified != null)
                    {
                        verified.Dispose();
                    }
                }
            });
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                // Already gone or still held: nothing further to do here.
            }
        }

        /// <summary>
        /// Streams the installer to disk and reports progress. The client
        /// timeout is disabled in favour of one CancellationTokenSource over
        /// the whole download, so a stalled transfer surfaces as
        /// OperationCanceledException. Redirects are refused like the
        /// checker's, and only a 200 response is accepted.
        /// </summary>
        private static async Task<bool> DownloadAsync(string url, string path, long size, Action<string> status)
        {
            // The token covers headers and body together, 120 seconds in all.
            using (var cts = new CancellationTokenSource(DownloadTimeout))
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Current.Error("DorriVio: update download failed: HTTP " + (int)response.StatusCode);
                    return false;
                }
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[BufferSize];
                    long total = 0;
                    int lastPercent = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // Never accept more bytes than announced.
                        if (total > size)
                        {
                            Current.Error("DorriVio: update download larger than announced, aborted");
                            return false;
                        }
                        await output.WriteAsync(buffer, 0, read, cts.Token).ConfigureAwait(false);
                        // size is at least 1 from Parse and total never exceeds it, so percent
                        // stays within 0 to 100. For example, 65,536 of 4,823,040 bytes gives
                        // 6,553,600 / 4,823,040 = 1 %.
                        int percent = (int)(total * 100 / size);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            status("Downloading " + percent + " %");
                        }
                    }
                }
                // A body that ends early also returns true; OpenVerified's size check rejects it.
                return true;
            }
        }

        /// <summary>
        /// Verify a downloaded file against its announced size and SHA-256,
        /// deleting it on any mismatch. Public so the check can be exercised
        /// without a network.
        /// </summary>
        public static bool Verify(string path, long size, string sha256)
        {
            FileStream keep = OpenVerified(path, size, sha256);
            if (keep == null)
            {
                return false;
            }
            keep.Dispose();
            return true;
        }

        /// <summary>
        /// Opens the file for reading and checks its size and SHA-256. On a
        /// match the open stream is returned; it shares read access only, so
        /// the file cannot be written or replaced while it is held. The caller
        /// disposes it. On any mismatch or error the file is deleted and null
        /// is returned.
        /// </summary>
        private static FileStream OpenVerified(string path, long size, string sha256)
        {
            FileStream verified = null;
            try
            {
                verified = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The length test short-circuits, so a wrong-sized file is never hashed. The
                // compare is ordinal, so only a lowercase announced hash can match.
                if (verified.Length == size && string.Equals(Hash(verified), sha256, StringComparison.Ordinal))
                {
                    return verified;
                }
            }
            catch (Exception e)
            {
                // A missing file lands here too, and DeleteQuietly then has nothing to remove.
                Current.Error("DorriVio: update verify failed: " + e.Message);
            }
            if (verified != null)
            {
                verified.Dispose();
            }
            DeleteQuietly(path);
            return null;
        }

        /// <summary>SHA-256 of the whole stream, lowercase hex.</summary>
        private static string Hash(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes from the current position, which is 0 on a freshly opened stream.
                byte[] raw = sha.ComputeHash(stream);
                var hex = new char[raw.Length * 2];
                for (int i = 0; i < raw.Length; i++)
                {
                    // High nibble first: byte 0xBA becomes "ba".
                    hex[i * 2] = "0123456789abcdef"[raw[i] >> 4];
                    hex[i * 2 + 1] = "0123456789abcdef"[raw[i] & 0xF];
                }
                return new string(hex);
            }
        }

        /// <summary>
        /// Self-test: verification accepts a file that matches and refuses
        /// (and deletes) one that does not.
        /// </summary>
        public static bool SelfTest()
        {
            // A unique folder per run, removed afterwards whatever the outcome.
            string dir = Path.Combine(Path.GetTempPath(), "rallaren-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                byte[] data = Encoding.ASCII.GetBytes("abc");
                string path = Path.Combine(dir, "a.exe");
                File.WriteAllBytes(path, data);

                // SHA-256 of "abc".
                if (!Verify(path, 3, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad") || !File.Exists(path))
                {
                    return false;
                }
                // The size mismatch deletes the file, so it is written again before the next case.
                if (Verify(path, 4, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad") || File.Exists(path))
                {
                    return false;
                }
                File.WriteAllBytes(path, data);
                // The last hex digit is changed, so the size matches and the hash does not.
                if (Verify(path, 3, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad".Substring(0, 63) + "0") || File.Exists(path))
                {
                    return false;
                }
                return !Verify(Path.Combine(dir, "missing.exe"), 3, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
            }
            finally
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
