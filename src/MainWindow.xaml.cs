/*
 * Runs a single-window WPF installer that takes the user from a welcome screen through download,
 * verification and extraction to a completion screen. Install_Click hands control to
 * RunInstallationAsync. That method reads a text manifest from a primary or fallback server and
 * downloads each listed file into a temporary folder under the install path, with resumable and
 * retried HTTP transfers. It checks each file's xxHash64 against the manifest, then starts
 * prerequisite installers on a background task, stops running copies of the app, extracts
 * setup.zip and writes registry and shortcut entries. The progress bar is shared by both phases:
 * downloading fills 0–80 and extraction fills 80–100. Instance fields carry state between these
 * steps and the window buttons, and Close_Click cancels downloads through the shared token source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using K4os.Hash.xxHash;

namespace MidaNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True from the start of RunInstallationAsync until the prerequisite task finishes.
        /// Close_Click reads it to decide whether to ask before exiting.
        /// </summary>
        private bool isInstalling = false;
        /// <summary>
        /// Set when the user confirms exiting during installation, alongside cancelling
        /// _downloadCts.
        /// </summary>
        private bool isCancelled = false;
        /// <summary>
        /// Target folder for extraction, registry values and shortcuts. Browse_Click and
        /// PathTextBox_OnTextChanged keep it in step with the path box.
        /// </summary>
        private string installationPath;
        /// <summary>
        /// Base URL for the manifest and files. RunInstallationAsync may switch it to a fallback
        /// mirror and then appends the version folder read from the manifest.
        /// </summary>
        private string serverDir = "https://dl3.installer-host.example/Setup/";
        /// <summary>
        /// Temporary download folder under installationPath. It stays null until
        /// RunInstallationAsync sets it, so an early Close_Click delete throws and is swallowed.
        /// </summary>
        private string installDataDlDir;

        /// <summary>
        /// First line of the server manifest. It is used both in the download URL and as the
        /// uninstall entry's DisplayVersion.
        /// </summary>
        private string selnonexVersion;
        /// <summary>
        /// One shared client whose automatic redirects are turned off. SendWithRedirectAsync
        /// follows redirects itself so each hop gets a freshly built request, including any Range
        /// header.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        /// <summary>
        /// Created just before downloads start; Close_Click cancels it to stop transfers in flight.
        /// </summary>
        private CancellationTokenSource _downloadCts;

        /// <summary>
        /// Maps prerequisite installer file names to a flag. InstallRedist skips entries whose flag
        /// is true, and only entries starting with "dotnet" are run.
        /// </summary>
        private Dictionary<string, bool> redistList;

        /// <summary>
        /// Loads the XAML, then prefills the path box from a per-user registry value when one is
        /// stored.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Copies the XAML default. The registry value set below reaches this field only
            // through PathTextBox_OnTextChanged, if that handler is attached to the box.
            installationPath = PathTextBox.Text;

            // Read default installation path logic
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SelnoNex", true))
            {
                // No stored key means the XAML default path stays in place.
                if (key == null) return;
                string defPathResult = key.GetValue("LocationSELNONEX") as string;

                // An empty or non-string value is ignored, so the default remains.
                if (!string.IsNullOrEmpty(defPathResult))
                {
                    PathTextBox.Text = defPathResult;
                }
            }
        }

        /// <summary>
        /// Lets the borderless window be dragged by pressing the left mouse button on the handling
        /// element.
        /// </summary>
        private void DragWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Asks for confirmation when an install is running, cancels downloads, removes the
        /// temporary folder and exits the application.
        /// </summary>
        private async void Close_Click(object sender, RoutedEventArgs e)
        {
            if (isInstalling)
            {
                // The last argument requests a yes/no style box; a false result keeps the
                // installer running.
                bool confirmed = CustomMessageBox.Show("نصب در حال انجام است.\nآیا از لغو نصب و خروج مطمئن هستید؟", "لغو نصب", this, true);
                if (!confirmed) return;
                isCancelled = true;
                // Null before downloads start, so the conditional call is needed here.
                _downloadCts?.Cancel();
                // Gives in-flight transfers a moment to observe cancellation and release the
                // temporary files before the folder is deleted.
                await Task.Delay(1000);
            }

            try
            {
                // Recursive delete. A null path, a missing folder or locked files all throw, and
                // the catch below ignores them.
                Directory.Delete(installDataDlDir, true);
                await Task.Delay(2000);
            }
            catch { }

            // Shutdown ends the app even if RunInstallationAsync is still awaiting something.
            Application.Current.Shutdown();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Uses the WinForms folder picker and normally installs into a fixed subfolder of the
        /// chosen folder.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string selectedPath = dialog.SelectedPath;
                    // The comparison is case-insensitive through ToLower. A folder already ending
                    // in "\gbaz" is used as chosen; any other folder gets the fixed subfolder
                    // appended, so "D:\Games" becomes "D:\Games" plus that subfolder.
                    if (!selectedPath.ToLower().EndsWith(@"\gbaz"))
                    {
                        selectedPath = System.IO.Path.Combine(selectedPath, "SELNONEX");
                    }
                    PathTextBox.Text = selectedPath;
                    // Set directly as well, so the field does not depend on the text-changed
                    // handler.
                    installationPath = selectedPath;
                }
            }
        }

        /// <summary>
        /// Opens the terms page in the default browser; UseShellExecute is required to open a URL.
        /// </summary>
        private void TermsLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://installer-host.example/page/terms") { UseShellExecute = true });
            // Marks the click handled so the link's own navigation does not run as well.
            e.Handled = true;
        }

        /// <summary>
        /// Entry point of the install flow. The hosts cleanup runs first, even when the terms box
        /// is unchecked and the method returns early.
        /// </summary>
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            CleanHostsFile();
            // A null IsChecked, the indeterminate state, counts as unchecked.
            if (!TermsCheckBox.IsChecked.GetValueOrDefault())
            {
                CustomMessageBox.Show("لطفاً ابتدا قوانین و شرایط را مطالعه و تایید کنید.", "قوانین", this, false);
                return;
            }

            ScreenWelcome.Visibility = Visibility.Collapsed;
            ScreenProgress.Visibility = Visibility.Visible;
            ((Storyboard)FindResource("FadeSlideIn")).Begin(ScreenProgress);
            // The welcome screen is already hidden, so a failure inside RunInstallationAsync has
            // no way back to it.
            await RunInstallationAsync();
        }

        /// <summary>
        /// Runs the whole install. The order matters: .NET check, manifest, downloads, hash repair,
        /// prerequisites started, processes stopped, extraction, registry and shortcuts, then
        /// waiting for prerequisites and cleaning up. Each fatal failure shows a message and shuts
        /// the application down.
        /// </summary>
        private async Task RunInstallationAsync()
        {
            isInstalling = true;
            // Rebuilt on every run so InstallRedist sees only this run's prerequisites.
            redistList = new Dictionary<string, bool>();

            // Check for an installed .NET 8 runtime
            bool dotNetInstallation = false;
            // RunAsync splits on '|' into executable and arguments. If dotnet cannot be started,
            // it returns an empty string, which counts as "not installed".
            string output = await RunAsync("dotnet|--list-runtimes");
            if (!string.IsNullOrEmpty(output))
            {
                // Any 8.0.x shared runtime line satisfies the check.
                if (output.Contains("Microsoft.NETCore.App 8.0."))
                {
                    dotNetInstallation = true;
                }
            }

            // Only a missing runtime adds the installer to redistList; the manifest loop below
            // skips it otherwise.
            if (!dotNetInstallation)
                // Add to the redist list
                redistList.Add("dotnet-runtime-8.0.25-win-x64.exe", false);

            // An empty result means any failure: network error, non-success status or too many
            // redirects. In that case the fallback mirror is tried once.
            var serverResponse = await DownloadStringAsync(serverDir + "install.selnonex");
            if (string.IsNullOrEmpty(serverResponse))
            {
                serverDir = "https://dl2.installer-host.example/Setup/";
                serverResponse = await DownloadStringAsync(serverDir + "install.selnonex");
            }

            if (string.IsNullOrEmpty(serverResponse))
            {
                CustomMessageBox.Show("برقراری ارتباط با سرور ناموفق بود.\r\nلطفا وضعیت اینترنت خود را بررسی کنید.", "خطای اتصال", this, false);
                Application.Current.Shutdown();
                return;
            }

            // Manifest format: the first non-empty line is the version; each later line is
            // "name|size" or "name|size|hash", with size in bytes. Blank lines are dropped by
            // RemoveEmptyEntries.
            string[] installFileList = serverResponse.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Calculate Installation Files size
            long totalSize = 0;
            var downloadItems = new List<DownloadFile>();
            selnonexVersion = installFileList[0];
            // Files are fetched from a version subfolder under the chosen server base.
            serverDir += "/" + selnonexVersion + "/";
            for (int i = 1; i < installFileList.Length; i++)
            {
                string line = installFileList[i];
                var parts = line.Split('|');
                string filename = parts[0];
                // A line without '|' or with a non-numeric size throws here; the exception is not
                // caught inside this method.
                long size = long.Parse(parts[1]);
                string hash = "";

                // The hash is optional. Files without one skip the verification step later.
                if (parts.Length > 2)
                {
                    hash = parts[2];
                }

                // skip redist list if it installed
                if (dotNetInstallation && filename.StartsWith("dotnet")) continue;

                downloadItems.Add(new DownloadFile
                {
                    name = filename,
                    size = size,
                    hash = hash
                });

                // Sum of manifest sizes. It is the denominator of overall download progress.
                totalSize += size;
            }

            // Integer division in two steps: 157,286,400 bytes gives 153,600 KB and then 150 MB,
            // and any remainder is dropped.
            long totalMB = totalSize / 1024 / 1024;
            // Progress<T> invokes this callback on the UI thread it was created on, so it can
            // touch the text and the bar.
            var totalProgress = new Progress<(long downloaded, long total)>(progress =>
            {
                double percent = (double)progress.downloaded / progress.total * 100;
                long currentMB = progress.downloaded / 1024 / 1024;
                // Download fills only the first 80% of the bar. For example, 50 MB of 100 MB gives
                // 50%, which shows as 40.
                double combinedPercent = percent * 0.8;
                SizeText.Text = $"{currentMB}/{totalMB}MB";
                UpdateProgressSmoothly(combinedPercent);
            });

            // Built with the byte total, the sink above and a 200 ms interval. Each file gets its
            // own reporter through CreateFileProgress.
            var multiProgress = new MultiFileDownloadProgress(totalSize, totalProgress, TimeSpan.FromMilliseconds(200));
            // The temporary folder sits inside the install path, so it is created before
            // extraction and removed at the end.
            installDataDlDir = Path.Combine(installationPath, "_instemp");
            Directory.CreateDirectory(installDataDlDir);

            StatusText.Text = "در حال دانلود ...";
            // One token source for all files; cancelling it affects the current and any later
            // transfer.
            _downloadCts = new CancellationTokenSource();
            // Files are downloaded one after another in manifest order.
            foreach (var it in downloadItems)
            {
                string fileUrl = serverDir + it.name;
                string outputPath = Path.Combine(installDataDlDir, it.name);

                // Sized by the manifest size, which may differ from the server's Content-Length
                // used for percentages.
                var progress = multiProgress.CreateFileProgress(it.size);

                int maxRetries = 5;
                // Up to 5 attempts with a 2-second pause after each failure. A partial .tmp file
                // left by a failed attempt is resumed by the next one.
                for (int attempt = 0; attempt < maxRetries; attempt++)
                {
                    if (await DownloadFileAsync(fileUrl, outputPath, progress, _downloadCts.Token))
                        break;
                    await Task.Delay(2000);
                }

                // All attempts failed: stop before the hash check and extraction need the file
                if (!File.Exists(outputPath) && !_downloadCts.IsCancellationRequested)
                {
                    // Reached only when the final file is missing and the user did not cancel; the
                    // installer then stops entirely.
                    CustomMessageBox.Show("برقراری ارتباط با سرور ناموفق بود.\r\nلطفا وضعیت اینترنت خود را بررسی کنید.", "خطای اتصال", this, false);
                    Application.Current.Shutdown();
                    return;
                }
            }

            // After a cancellation from Close_Click, nothing further is installed.
            if (_downloadCts.IsCancellationRequested)
                return;

            // Pushes the last accumulated value so the bar reaches the download share before
            // verification.
            multiProgress.ForceReport();

            // The repair tool is expected inside the temporary folder under this fixed name.
            string recTool = Path.Combine(installDataDlDir, "rec.exe");
            // Repair downloaded files
            foreach (var installFile in downloadItems)
            {
                if (string.IsNullOrEmpty(installFile.hash)) continue;

                string filePath = Path.Combine(installDataDlDir, installFile.name);
                // Formats the 64-bit hash as 16 lowercase hex digits. Manifest hashes must use the
                // same format, since the comparison is exact and case-sensitive.
                string fileHash = ComputeXXHash64(filePath).ToString("x16");
                if (installFile.hash == fileHash) continue;

                // The repair input for "a.pak" is "a.rev" in the same folder.
                string revFile = Path.ChangeExtension(filePath, "rev");
                // Passes the "r" command and the quoted .rev path. Success is judged only by the
                // tool's combined stdout and stderr containing the literal success text.
                var repairOutput = await RunAsync($"{recTool}|r \"{revFile}\"");
                if (string.IsNullOrEmpty(repairOutput) || !repairOutput.Contains("Repaired successfully"))
                {
                    CustomMessageBox.Show("صحت فایل های دانلود شده مورد تایید نیست. لطا دوباره تلاش کنید.", "دیتا آسیب دیده", this, false);
                    Application.Current.Shutdown();
                    return;
                }
            }

            // Pauses two seconds before the install phase starts.
            await Task.Delay(2000);

            // installation of redist files Task
            var redistTask = Task.Run(InstallRedist);

            // Starts prerequisite installers on a worker thread so they run alongside process
            // shutdown and extraction.
            StatusText.Text = "در حال نصب ...";

            // Extract zip file and create shortcuts
            var installProgress = new Progress<double>(progress =>
            {
                double percent = progress;
                // Extraction fills the last 20% of the bar. At 50% extracted, 10 is added to 80,
                // so the bar shows 90; the label shows the raw extraction percent.
                double remainingPercent = percent * 0.20;
                SizeText.Text = $"{(int)percent}%";
                UpdateProgressSmoothly(80 + (int)remainingPercent);
            });

            // Running copies of these processes can lock files that extraction must overwrite, so
            // they are stopped first.
            foreach (var processName in new[] { "Selnonex", "GBAZAPI", "Service_SELNONEX" })
            {
                int attempts = 0;
                // At most three kill rounds per name; a process that survives all three is left
                // running and extraction may then fail.
                while (Process.GetProcessesByName(processName).Length > 0 && attempts < 3)
                {
                    var processes = Process.GetProcessesByName(processName);
                    foreach (var process in processes)
                    {
                        try
                        {
                            process.Kill();
                            // Waits up to 3 seconds for each process to exit. Kill or wait errors,
                            // such as access denied or an already exited process, are ignored.
                            process.WaitForExit(3000);
                        }
                        catch { }
                    }
                    attempts++;
                }
            }

            string zipFilePath = Path.Combine(installDataDlDir, "setup.zip");
            // setup.zip must be among the downloaded files. Progress is reported at most every 100
            // ms.
            bool extractFeedBack = await ExtractZip(zipFilePath, installationPath, installProgress, 100);
            // A false result covers any extraction error, for example a file locked by another
            // program or a blocked write.
            if (!extractFeedBack)
            {
                CustomMessageBox.Show("نصب با مشکل مواجه شد. در صورت نیاز آنتی ویروس را موقتا غیرفعال کنید.", "خطا در نصب", this, false);
                Application.Current.Shutdown();
                return;
            }

            // The registry and shortcut helpers report their own errors to the console and never
            // stop the install.
            CreateUninstallEntry();
            CreateStartMenuShortcut();

            // The desktop shortcut is optional, while the Start menu shortcut is always attempted.
            bool isDesktopShortcutChecked = ShortcutCheckBox.IsChecked.GetValueOrDefault();
            if (isDesktopShortcutChecked)
            {
                CreateDesktopShortcut();
            }

            // Updates the status text only when prerequisites are still installing after
            // extraction.
            if (!redistTask.IsCompleted)
            {
                StatusText.Text = "در حال نصب پیش نیاز ها ...";
            }

            // The completion screen waits for the prerequisite installers, which may be showing an
            // elevation prompt.
            await redistTask;
            // From here on, Close_Click no longer asks for confirmation.
            isInstalling = false;

            await Task.Delay(1000);

            // Find and close the messagebox opened by multiple install in installation time
            foreach (Window win in Application.Current.Windows)
            {
                // Closes only the first CustomMessageBox found, for example a prompt left open
                // during installation.
                if (win is CustomMessageBox mbox)
                {
                    mbox.Close();
                    break;
                }
            }

            // Remove temp files
            try
            {
                // Removes downloaded archives and tools; locked files make this fail silently and
                // leave the folder behind.
                Directory.Delete(installDataDlDir, true);
            }
            catch (Exception) { }

            // Show complete message
            ScreenProgress.Visibility = Visibility.Collapsed;
            // Switches to the completion screen and plays its fade-in, then draws the check mark
            // after a short delay.
            ScreenComplete.Visibility = Visibility.Visible;
            ((Storyboard)FindResource("FadeSlideIn")).Begin(ScreenComplete);

            // Animate check mark
            await Task.Delay(500);
            ((Storyboard)FindResource("DrawCheckmarkAnimation")).Begin(this);
        }

        /// <summary>
        /// Follows 3xx responses by hand, up to 10 hops, because the shared client does not
        /// redirect. requestFactory builds a new request for each URL, since a sent
        /// HttpRequestMessage cannot be reused.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithRedirectAsync(Func<string, HttpRequestMessage> requestFactory,
            string url, HttpCompletionOption option, CancellationToken ct = default)
        {
            string currentUrl = url;
            for (int i = 0; i < 10; i++)
            {
                // Disposing the request does not dispose the returned response, which the caller
                // owns.
                using (HttpRequestMessage req = requestFactory.Invoke(currentUrl))
                {
                    HttpResponseMessage response = await httpClient.SendAsync(req, option, ct).ConfigureAwait(false);

                    int code = (int)response.StatusCode;
                    // A 3xx without a Location header is returned to the caller as the final
                    // response.
                    if (code >= 300 && code < 400 && response.Headers.Location != null)
                    {
                        currentUrl = response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location.ToString()
                            : new Uri(new Uri(currentUrl), response.Headers.Location).ToString();
                        // The intermediate response is released before the next hop.
                        response.Dispose();
                        continue;
                    }

                    return response; // final response
                }
            }
            // Reached after 10 consecutive redirects; callers turn this into a failed result.
            throw new InvalidOperationException("Too many redirects");
        }

        /// <summary>
        /// Returns the body as text, or an empty string on any failure. Callers therefore cannot
        /// tell an empty body from an error.
        /// </summary>
        private async Task<string> DownloadStringAsync(string url)
        {
            try
            {
                // Only headers are awaited first; the body is then read fully as a string.
                var response = await SendWithRedirectAsync(u => new HttpRequestMessage(HttpMethod.Get, u), url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Downloads to a ".tmp" sibling and renames it on success, so outputPath exists only when
        /// a transfer finished. It returns false instead of throwing.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string outputPath, IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Check if file already downloaded (fully)
            if (File.Exists(outputPath))
            {
                // An existing final file is treated as complete without checking its size or hash
                // here; the hash step runs later.
                progress?.Report(100);
                return true;
            }

            // A leftover .tmp from an earlier attempt is resumed from its current length.
            string tempFile = outputPath + ".tmp";
            long existingLength = 0;

            if (File.Exists(tempFile))
            {
                existingLength = new FileInfo(tempFile).Length;
            }

            try
            {
                // Opened asynchronously with a 64 KB buffer. Create truncates when nothing has
                // been downloaded yet.
                using (FileStream stream = new FileStream(tempFile,
                           existingLength > 0 ? FileMode.OpenOrCreate : FileMode.Create,
                           FileAccess.Write, FileShare.None, 65536, true))
                {
                    // Appends after the partial content so the ranged response continues the file.
                    if (existingLength > 0)
                        stream.Seek(0, SeekOrigin.End);

                    // The stream is closed before the rename below, which needs the file released.
                    await DownloadAsync(url, stream, existingLength, progress, cancellationToken)
                        .ConfigureAwait(false);
                }

                // Finalize: rename temp file to final name
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                // The rename happens only after DownloadAsync returned without throwing.
                File.Move(tempFile, outputPath);
                // Errors and cancellation fall to the catch and yield false, keeping the partial
                // .tmp for the next attempt.
                return true;
            }
            catch (Exception)
            {
                // Do not delete tempFile on cancel/fail — we can resume later
                return false;
            }
        }

        /// <summary>
        /// Requests the file, asking for bytes from existingLength onward when resuming, and copies
        /// the body into the given stream.
        /// </summary>
        private async Task DownloadAsync(string url, Stream stream, long existingLength, IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            // The factory adds the Range header on every redirect hop, not only on the first
            // request.
            var response = await SendWithRedirectAsync(u =>
            {
                var req = new HttpRequestMessage(HttpMethod.Get, u);
                // An open-ended range "bytes=N-" asks for everything from offset N.
                if (existingLength > 0)
                    req.Headers.Range = new RangeHeaderValue(existingLength, null);
                return req;
            }, url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

            try
            {
                // Non-success codes throw, and DownloadFileAsync reports that as a failed attempt.
                response.EnsureSuccessStatusCode();

                // If server ignored range (returned 200 OK without 206), start over
                if (response.StatusCode == HttpStatusCode.OK && existingLength > 0)
                {
                    // Server ignored range, start over by clearing the stream
                    stream.Position = 0;
                    // Truncates the partial file because a 200 reply carries the whole file from
                    // byte 0.
                    stream.SetLength(0);
                    // Reset so the total and progress below start from zero.
                    existingLength = 0;
                }

                // For a 206 reply, Content-Length is only the remaining part. Adding the resumed
                // bytes gives the full size: 30 MB already saved plus 70 MB sent gives 100 MB.
                long? totalBytes = response.Content.Headers.ContentLength;
                if (totalBytes.HasValue)
                {
                    totalBytes += existingLength;
                }

                // Without a length or a progress sink, a plain copy is used and no percentages are
                // reported.
                using (Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // copy, reporting totalBytes if known
                    if (progress != null && totalBytes.HasValue)
                    {
                        await CopyToWithProgressAsync(contentStream, stream, totalBytes.Value, existingLength, progress,
                            cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await contentStream.CopyToAsync(stream, 65536, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // The response is always disposed, including when the copy is cancelled or fails.
                response?.Dispose();
            }
        }

        /// <summary>
        /// Copies in 64 KB chunks and reports percent of totalBytes. Counting starts at
        /// existingLength so resumed files continue from their earlier percent. Any read that
        /// stalls longer than 30 seconds throws a TimeoutException.
        /// </summary>
        private async Task CopyToWithProgressAsync(Stream source, Stream destination, long totalBytes, long existingLength,
            IProgress<double> progress,
            CancellationToken cancellationToken = default)
        {
            byte[] buffer = new byte[65536];
            long totalRead = existingLength;
            // The first report comes once progress moves at least one point above zero.
            double lastReported = 0;

            int bytesRead;
            while (true)
            {
                // A fresh timer source for each read, so the delay can be cancelled once the read
                // wins.
                using (var cts = new CancellationTokenSource())
                {
                    var readTask = source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30), cts.Token); // 30 sec timeout

                    var resultTask = await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false);
                    // The pending read is not cancelled here; the exception ends the transfer and
                    // the caller keeps the partial file.
                    if (resultTask == timeoutTask)
                        throw new TimeoutException("The network connection timed out (Hard Timeout).");

                    // Stops the unused 30-second timer so timers do not pile up on each chunk.
                    cts.Cancel();

                    bytesRead = await readTask.ConfigureAwait(false);
                    // A read of 0 bytes marks the end of the response body.
                    if (bytesRead == 0) break;
                }

                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalRead += bytesRead;

                // With a 200 MB total, reports happen about every 2 MB, plus a final one at
                // exactly 100.
                double percent = (double)totalRead / totalBytes * 100;
                // The equality check ensures a last 100% report even when the step from the
                // previous report is under one point.
                if (percent - lastReported >= 1 || totalRead == totalBytes)
                {
                    progress.Report(percent);
                    lastReported = percent;
                }
            }
        }

        private void PathTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the field equal to whatever the path box shows, including typed edits.
            installationPath = PathTextBox.Text;
        }

        /// <summary>
        /// Streams the file through xxHash64 in 1 MB blocks, so large files are not loaded whole
        /// into memory.
        /// </summary>
        private static ulong ComputeXXHash64(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                var hasher = new XXH64();

                byte[] buffer = new byte[1024 * 1024];
                int bytesRead;

                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    hasher.Update(buffer, 0, bytesRead);
                }
                // Digest returns the 64-bit result that RunInstallationAsync formats as hex.
                return hasher.Digest();
            }
        }

        /// <summary>
        /// Runs "program|arguments" hidden and returns stdout followed by stderr. Any failure
        /// returns an empty string: a missing '|', a program that cannot start, and similar errors.
        /// </summary>
        private async Task<string> RunAsync(string command)
        {
            try
            {
                // Everything after the first '|' is parts[1]; a further '|' would move text into
                // parts[2], which is not passed on.
                var parts = command.Split(new[] { '|' });
                // A bare program name such as "dotnet" gives an empty working directory, so the
                // current one is used.
                string FileDir = System.IO.Path.GetDirectoryName(parts[0]);
                var psi = new ProcessStartInfo
                {
                    FileName = parts[0],
                    WorkingDirectory = FileDir,
                    Arguments = parts[1],
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = new Process { StartInfo = psi })
                {
                    var outputBuilder = new System.Text.StringBuilder();
                    var errorBuilder = new System.Text.StringBuilder();

                    // Both streams are drained through events, so a full stderr buffer cannot
                    // block the child while stdout is read.
                    process.OutputDataReceived += (_, e) =>
                    {
                        if (e.Data != null)
                            outputBuilder.AppendLine(e.Data);
                    };
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (e.Data != null)
                            errorBuilder.AppendLine(e.Data);
                    };

                    // The asynchronous reads must begin after Start; calling them before Start
                    // throws.
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // WaitForExit blocks, so it runs on a worker thread to keep the UI responsive.
                    await Task.Run(() => process.WaitForExit());

                    // The exit code is not checked; callers judge success by the text only.
                    return outputBuilder.ToString() + errorBuilder;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Extracts every entry with progress based on uncompressed bytes written. It returns false
        /// on any error instead of throwing.
        /// </summary>
        private async Task<bool> ExtractZip(string zipPath, string extractPath, IProgress<double> progress,
            int reportIntervalMs = 500)
        {
            try
            {
                Directory.CreateDirectory(extractPath);

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    // Total of the entries' uncompressed sizes, used as the progress denominator.
                    long total = 0;
                    foreach (var entry in archive.Entries)
                        total += entry.Length;

                    long processed = 0;

                    byte[] buffer = new byte[81920]; // 80 KB buffer
                    var stopwatch = Stopwatch.StartNew();

                    foreach (var entry in archive.Entries)
                    {
                        // Normalised so ".." segments are resolved before the containment check
                        // below.
                        string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                        // Keep every entry inside the extract folder
                        if (!destinationPath.StartsWith(Path.GetFullPath(extractPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Zip entry is outside the extract folder: " + entry.FullName);

                        // Entries with an empty Name are folder entries such as "data/" and only
                        // create the folder.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }

                        // Ensure directory exists
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                        // FileMode.Create overwrites files left by an earlier install.
                        using (Stream entryStream = entry.Open())
                        using (FileStream fileStream =
                               new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int bytesRead;
                            while ((bytesRead = await entryStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                processed += bytesRead;

                                // Only report progress every reportIntervalMs
                                if (progress != null && total > 0)
                                {
                                    // Time-based throttling: with an interval of 100 at most about
                                    // ten reports a second, however small the chunks.
                                    if (stopwatch.ElapsedMilliseconds >= reportIntervalMs)
                                    {
                                        double percent = (double)processed / total * 100;
                                        progress.Report(percent);
                                        stopwatch.Restart();
                                    }
                                }
                            }
                        }
                    }

                    // The final report makes the bar reach 100 even if the last interval never
                    // elapsed.
                    if (progress != null)
                        progress.Report(100);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on a worker thread from Task.Run and installs each pending prerequisite one after
        /// another, waiting for each to finish.
        /// </summary>
        private void InstallRedist()
        {
            try
            {
                foreach (var item in redistList)
                {
                    // Entries flagged true are skipped.
                    if (item.Value) continue;
                    // Only dotnet* installers are run; other keys would be ignored.
                    if (item.Key.StartsWith("dotnet"))
                    {
                        // Uses the temporary folder as the working directory for the installer,
                        // which is referenced by file name only.
                        Process process = new Process { StartInfo = { WorkingDirectory = installDataDlDir } };
                        process.StartInfo.FileName = item.Key;

                        // Quiet install arguments with no reboot prompt.
                        process.StartInfo.Arguments = "/install /quiet /norestart";

                        process.StartInfo.UseShellExecute = true;
                        // The runas verb asks for elevation and needs UseShellExecute. A declined
                        // prompt throws, and the empty catch ends the loop without telling the
                        // user.
                        process.StartInfo.Verb = "runas";

                        process.Start();
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Animates the bar from its current animated value to the new one over 250 ms. Each call
        /// replaces any animation still running on the bar's Value.
        /// </summary>
        private void UpdateProgressSmoothly(double newValue)
        {
            var animation = new DoubleAnimation
            {
                To = newValue,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            InstallProgress.BeginAnimation(ProgressBar.ValueProperty, animation);
        }

        /// <summary>
        /// Starts the installed executable from the install folder through the shell, then closes
        /// the installer.
        /// </summary>
        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("selnonex.exe") { WorkingDirectory = installationPath, UseShellExecute = true });
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Registers the app in the 32-bit view of the machine-wide Uninstall key. This needs
        /// administrator rights, and failures are only written to the console.
        /// </summary>
        private void CreateUninstallEntry()
        {
            // Define the display name for your software
            string appName = "SELNONEX";
            string appRegKey = "SELNONEX"; // Unique registry folder name
            string installDirValue = installationPath;

            // Paths and metadata
            string uninstallerPath = installationPath + @"\uninstall.exe";
            // The ",0" suffix picks the first icon in that executable.
            string iconPath = installationPath + @"\gbaz.exe,0";
            // The version read from the manifest's first line.
            string versionNumber = selnonexVersion;
            string publisher = "www.installer-host.example";

            // The registry path for 32-bit software on a 64-bit OS
            string registryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + appRegKey;

            try
            {
                // Use the 32-bit registry view
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey key = baseKey.CreateSubKey(registryPath, true))
                    {
                        // CreateSubKey opens the key if it exists, so a reinstall overwrites these
                        // values.
                        if (key != null)
                        {
                            // Set the standard registry values
                            key.SetValue("DisplayName", appName, RegistryValueKind.String);
                            // Quoted so an install path containing spaces is still read as one
                            // path.
                            key.SetValue("UninstallString", $"\"{uninstallerPath}\"", RegistryValueKind.String);
                            key.SetValue("DisplayIcon", iconPath, RegistryValueKind.String);
                            key.SetValue("DisplayVersion", versionNumber, RegistryValueKind.String);
                            key.SetValue("Publisher", publisher, RegistryValueKind.String);
                            key.SetValue("InstallLocation", installDirValue, RegistryValueKind.String);
                            key.SetValue("EstimatedSize", 358400, RegistryValueKind.DWord);

                            Console.WriteLine("Uninstall entry created successfully in the 32-bit registry.");
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine(
                    "Error: You must run this application as an Administrator to write to HKEY_LOCAL_MACHINE.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates an All Users Start menu folder and shortcut to the main executable through the
        /// WScript.Shell COM object, reporting errors only to the console.
        /// </summary>
        private void CreateStartMenuShortcut()
        {
            // Get the path for the "All Users" Start Menu Programs folder
            string commonStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

            // Define your software folder name and shortcut name
            string folderName = "SELNONEX";
            string shortcutName = "SELNONEX.lnk";

            // Combine them to get the final path
            string shortcutFolder = System.IO.Path.Combine(commonStartMenu, folderName);
            string shortcutPath = System.IO.Path.Combine(shortcutFolder, shortcutName);

            try
            {
                // Create the subfolder inside Start Menu if it doesn't exist yet
                if (!Directory.Exists(shortcutFolder))
                {
                    // Writing under the common Programs folder normally needs administrator
                    // rights; a denial is caught below.
                    Directory.CreateDirectory(shortcutFolder);
                }

                // Path to your installed application's main executable
                string exeTargetPath = System.IO.Path.Combine(installationPath, "selnonex.exe");
                string workingDir = installationPath;

                // Use COM to wire up the .lnk shortcut file
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));

                // Create the shortcut wrapper
                dynamic shortcut = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance, null, shell, new object[] { shortcutPath });

                // Set properties using a quick reflection call or helper syntax
                shortcut.GetType().InvokeMember("TargetPath", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { exeTargetPath });

                // Late-bound property set on the COM shortcut object; the other properties below
                // are set the same way.
                shortcut.GetType().InvokeMember("WorkingDirectory", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { workingDir });
                
                shortcut.GetType().InvokeMember("Description", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { "Launch SELNONEX" });

                // set the shortcut icon
                shortcut.GetType().InvokeMember("IconLocation", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { $"{exeTargetPath},0"});
                
                // Save the shortcut file
                shortcut.GetType().InvokeMember("Save", 
                    System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);

                // Save writes the .lnk file; nothing exists on disk before this call.
                Console.WriteLine("Start Menu shortcut created successfully.");
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine(
                    "Error: You need Administrator privileges to create shortcuts in the 'All Users' Start Menu.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Same shortcut steps as CreateStartMenuShortcut, but placed on the Public Desktop, which
        /// all users see.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            // Get the specific path for the "All Users" Public Desktop
            string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            // Define the final path and name for the shortcut file
            string shortcutName = "SELNONEX.lnk";
            // An existing shortcut with this name is replaced when the new one is saved.
            string shortcutPath = System.IO.Path.Combine(commonDesktopPath, shortcutName);

            // Path to the target executable you want the shortcut to point to
            string exeTargetPath = System.IO.Path.Combine(installationPath, "selnonex.exe");
            string workingDir = installationPath;

            try
            {
                // Use COM (WScript.Shell) to wire up the .lnk shortcut file
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));

                // Create the shortcut wrapper
                dynamic shortcut = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance, null, shell, new object[] { shortcutPath });

                // Configure shortcut targeting properties using reflection
                shortcut.GetType().InvokeMember("TargetPath", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { exeTargetPath });
                
                shortcut.GetType().InvokeMember("WorkingDirectory", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { workingDir });
                
                shortcut.GetType().InvokeMember("Description", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { "Launch SELNONEX" });

                // set the shortcut icon
                shortcut.GetType().InvokeMember("IconLocation", 
                    System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { $"{exeTargetPath},0"});
                
                // Commit and save the shortcut file to disk
                shortcut.GetType().InvokeMember("Save", 
                    System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);

                Console.WriteLine("Desktop shortcut created successfully.");
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine(
                    "Error: You need Administrator privileges to create shortcuts on the 'All Users' Public Desktop.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes every hosts-file line that mentions the download host's domain, so local entries
        /// cannot redirect or block it. The file is rewritten only when such a line was found, and
        /// any error, such as missing write rights, is ignored.
        /// </summary>
        private void CleanHostsFile()
        {
            try
            {
                // System neutral path to Windows Hosts file
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    @"drivers\etc\hosts");
                // Read all lines from the file
                var lines = File.ReadLines(hostsPath);

                // Filter out the entry we want to remove
                var updatedLines = new List<string>();
                bool entryFound = false;

                // ReadLines is lazy, so the file is read fully in this loop before any write
                // happens below.
                foreach (string line in lines)
                {
                    // The match is a case-insensitive substring test, so comment lines naming the
                    // domain are removed too.
                    if (line.ToLower().Contains("installer-host.example"))
                    {
                        entryFound = true;
                    }
                    else
                    {
                        updatedLines.Add(line);
                    }
                }

                // Save the file only if a change was made
                if (entryFound)
                {
                    File.WriteAllLines(hostsPath, updatedLines);
                }
            }
            catch
            {
            }
        }
    }
}
