/*
 * Drives a WPF window that prepares a removable drive and fills it with files from chosen
 * subfolders of a source folder. Removable drives are listed from DriveInfo, detailed with a WMI
 * model lookup, and can be formatted as exFAT through a hidden PowerShell Format-Volume process.
 * Copying collects every file under the checked platform folders into filesToCopy. RunCopy then
 * walks that list on a worker thread from currentFileIndex and sends each progress update back
 * through the Dispatcher. Pausing cancels the current CancellationTokenSource while the list,
 * index and byte counters stay in fields, so Resume or Copy continues at the interrupted file;
 * ResetCopyState clears them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ROMForge.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced at the start of each RunCopy; cancelling it is how Stop pauses the worker.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Index of the next file to process. It moves past each file that is copied, skipped or
        /// fails, and it survives a pause so the worker restarts there.
        /// </summary>
        private int currentFileIndex = 0;
        /// <summary>
        /// Built once per fresh start by btnCopy_Click and kept while paused.
        /// </summary>
        private string[] filesToCopy = [];
        /// <summary>
        /// Set by the worker when it stops on a cancel. It decides whether btnCopy_Click enumerates
        /// again and whether btnStop resumes or pauses.
        /// </summary>
        private bool isPaused = false;
        /// <summary>
        /// Started only on a fresh start and never stopped on pause, so overall speed and ETA
        /// include time spent paused.
        /// </summary>
        private Stopwatch? overallStopwatch;
        private Stopwatch? fileStopwatch;
        /// <summary>
        /// Bytes written in this job; the bytes of a file that a pause cut short are taken back
        /// out.
        /// </summary>
        private long totalBytesCopied = 0;
        /// <summary>
        /// Sum of every enumerated file's size, the base of the ETA and the GB summary.
        /// </summary>
        private long totalBytesAllFiles = 0;
        // The destination file that a pause cut short; it is copied again in full on resume.
        private string? partialFile;

        public MainWindow()
        {
            InitializeComponent();

            // In the designer the Loaded and Closing handlers are not attached, so no drive
            // enumeration or WMI query runs at design time.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += MainWindow_Loaded;
                Closing += MainWindow_Closing;
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadDrives();
            btnStop.IsEnabled = false;
            btnStop.Content = "Stop";

            // LoadDrives already selects the first drive; the explicit UpdateDriveInfo call makes
            // sure the info panel is filled once loading is done.
            if (cmbDrives.Items.Count > 0)
            {
                cmbDrives.SelectedIndex = 0;
                UpdateDriveInfo();
            }

            SetStatus("Ready.");
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Cancelling on close makes a running copy loop stop at its next token check; any
            // exception from Cancel is ignored.
            try { cts?.Cancel(); } catch { }
        }
        
        /// <summary>
        /// Called with true by RunCopy before the worker starts and with false when the loop
        /// completes; a pause re-enables the controls directly instead.
        /// </summary>
        private void LockUiForCopy(bool isCopying)
        {
            cmbDrives.IsEnabled = !isCopying;
            btnRefreshDrives.IsEnabled = !isCopying;
            btnFormat.IsEnabled = !isCopying;
            txtLabel.IsEnabled = !isCopying;
            btnBrowse.IsEnabled = !isCopying;
            chkOverwrite.IsEnabled = !isCopying;
            btnCopy.IsEnabled = !isCopying;
            btnStop.IsEnabled = isCopying; // This allows the 'Stop' button to cancel the copy
            LockPlatformSelection(isCopying);
        }
        
        /// <summary>
        /// Same control set as LockUiForCopy, except that Stop is disabled in both directions and
        /// the platform checkboxes are not touched.
        /// </summary>
        private void LockUiForFormat(bool isFormatting)
        {
            cmbDrives.IsEnabled = !isFormatting;
            btnRefreshDrives.IsEnabled = !isFormatting;
            btnFormat.IsEnabled = !isFormatting;
            txtLabel.IsEnabled = !isFormatting;
            btnBrowse.IsEnabled = !isFormatting;
            chkOverwrite.IsEnabled = !isFormatting;
            btnCopy.IsEnabled = !isFormatting;
            btnStop.IsEnabled = false; // Formatting is typically not cancellable like a copy job
        }


        /// <summary>
        /// Clears the file list, index and pause flag so the next Copy click is a fresh start that
        /// enumerates again, and blanks every progress bar and label.
        /// </summary>
        private void ResetCopyState()
        {
            // Reset file-level copy progress
            filesToCopy = [];
            currentFileIndex = 0;
            isPaused = false;
            // Reset UI elements
            pbCopy.Value = 0;
            pbFile.Value = 0;
            txtCopyPercent.Text = "";
            txtFilePercent.Text = "";

            // Reset speed/time displays
            totalBytesCopied = 0;
            totalBytesAllFiles = 0;

            lblFileSpeed.Text = "0 MB/s";
            lblOverallSpeed.Text = "0 MB/s";
            lblEta.Text = "--:--:--";
            lblProgressSummary.Text = "";
        }


        private void SetStatus(string message)
        {
            // Called from the worker thread during copy and format, so calls from other threads go
            // through a blocking Invoke. Any exception from that Invoke is swallowed and the
            // message is dropped.
            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    Dispatcher.Invoke(() => lblFooter.Text = message);
                }
                catch { }
            }
            else
            {
                lblFooter.Text = message;
            }
        }

        private void Log(string msg)
        {
            // Same thread handling as SetStatus; the box scrolls to the end after each append so
            // the newest line stays visible.
            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    Dispatcher.Invoke(() =>
                    {
                        txtLog.AppendText(msg + Environment.NewLine);
                        txtLog.ScrollToEnd();
                    });
                }
                catch { }
            }
            else
            {
                txtLog.AppendText(msg + Environment.NewLine);
                txtLog.ScrollToEnd();
            }
        }

        // ----------------------------------------------------
        // Drive enumeration / info
        // ----------------------------------------------------

        private void LoadDrives()
        {
            // Each item's text starts with the drive root followed by a space, e.g. "E:\ (MYCARD)
            // - 29 GB". UpdateDriveInfo, btnFormat_Click, btnCopy_Click and RunCopy recover the
            // root by splitting on spaces and taking the first part.
            cmbDrives.Items.Clear();

            foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable))
            {
                // A drive without media, such as an empty card reader slot, has no label or size.
                if (!d.IsReady)
                {
                    cmbDrives.Items.Add($"{d.Name} (Not Ready)");
                    continue;
                }

                var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "No Label" : d.VolumeLabel;
                // Integer division truncates the size, so a 31.9 GB card shows as 31 GB.
                cmbDrives.Items.Add($"{d.Name} ({label}) - {d.TotalSize / (1024 * 1024 * 1024)} GB");
            }

            if (cmbDrives.Items.Count > 0)
            {
                // After Clear the selection is -1, so setting index 0 raises SelectionChanged and
                // refreshes the info panel.
                cmbDrives.SelectedIndex = 0;
            }

            SetStatus("Drives list refreshed.");
        }

        private void btnRefreshDrives_Click(object sender, RoutedEventArgs e)
        {
            LoadDrives();
        }

        private void cmbDrives_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDriveInfo();
        }

        private void UpdateDriveInfo()
        {
            if (cmbDrives.SelectedItem == null)
                return;

            // A "(Not Ready)" item yields the same root, e.g. "E:\", and IsReady then sends it to
            // the not-ready branch.
            string path = cmbDrives.SelectedItem.ToString()!.Split(' ')[0];
            var info = new DriveInfo(path);

            if (info.IsReady)
            {
                // Get model/device name
                string model = GetDriveModel(path.Substring(0, Math.Min(2, path.Length)));

                // Five lines: model, label, file system, total size and free space, with the sizes
                // truncated to whole GB.
                lblDriveInfo.Text =
                    $"{model}\r\n" +
                    $"{info.VolumeLabel}\r\n" +
                    $"{info.DriveFormat}\r\n" +
                      $"{info.TotalSize / (1024 * 1024 * 1024)} GB\r\n" +
                    $"{info.TotalFreeSpace / (1024 * 1024 * 1024)} GB";

                SetStatus(path + " ready.");
            }
            else
            {
                lblDriveInfo.Text = "Drive not ready.";
                SetStatus(path + " not ready.");
            }
        }

        /// <summary>
        /// Resolves a logical drive such as "E:" to the model of its physical disk by following WMI
        /// associations from Win32_LogicalDisk to Win32_DiskPartition to Win32_DiskDrive. No match,
        /// a null Model or any WMI exception gives "Unknown".
        /// </summary>
        private string GetDriveModel(string driveLetter)
        {
            try
            {
                // Ensure trailing colon for WMI
                if (!driveLetter.EndsWith(":"))
                    driveLetter += ":";

                // Backslashes and single quotes are escaped so the value stays inside the quoted
                // WQL literal; "E:" passes through unchanged.
                string escapedDeviceId = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");

                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_LogicalDisk WHERE DeviceID='{escapedDeviceId}'"))
                {
                    foreach (ManagementObject logicalDisk in searcher.Get())
                    {
                        foreach (ManagementObject partition in logicalDisk.GetRelated("Win32_DiskPartition"))
                        {
                            foreach (ManagementObject drive in partition.GetRelated("Win32_DiskDrive"))
                            {
                                // Returns on the first disk reached; any further partitions or
                                // disks are not examined.
                                return drive["Model"]?.ToString() ?? "Unknown";
                            }
                        }
                    }
                }
            }
            catch
            {
                return "Unknown";
            }

            return "Unknown";
        }

        // ----------------------------------------------------
        // Format ExFAT
        // ----------------------------------------------------

        private async void btnFormat_Click(object sender, RoutedEventArgs e)
        {
            if (cmbDrives.SelectedItem == null)
            {
                MessageBox.Show("Please select a drive first.");
                return;
            }

            // Keeps only the letter, so "E:\ (MYCARD) - 29 GB" becomes "E", the form Format-Volume
            // -DriveLetter takes.
            string driveLetter = cmbDrives.SelectedItem.ToString()!.Split(' ')[0];
            driveLetter = driveLetter.Substring(0, 1);
            string label = txtLabel.Text.Trim();

            if (string.IsNullOrEmpty(driveLetter))
            {
                MessageBox.Show("Invalid drive selection.");
                return;
            }

            try
            {
                // Cancels a running copy, whose worker then pauses at its next check.
                // ResetCopyState then drops its file list, so a later Copy starts over.
                cts?.Cancel();
            }
            catch { }
            ResetCopyState();
            
            Log($"[INFO] Formatting {driveLetter}: as ExFAT...");
            SetStatus($"Formatting {driveLetter}:...");

            LockUiForFormat(true);

            try
            {
                // PowerShell runs on a pool thread so the window stays responsive during the
                // format; results go back to the UI with Dispatcher.Invoke.
                await Task.Run(() =>
                {
                    // -Confirm:$false and -Force let Format-Volume run without prompting in the
                    // hidden window.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-Command \"Format-Volume -DriveLetter {driveLetter} -FileSystem exFAT -NewFileSystemLabel ([string]$env:FORMAT_LABEL) -Confirm:$false -Force\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Verb = "runas"
                    };
                    // Pass the label as data rather than as part of the command text
                    psi.Environment["FORMAT_LABEL"] = label;

                    using var process = Process.Start(psi);
                    if (process != null)
                    {
                        // Both streams are read to the end before WaitForExit, so the logged
                        // output and error are complete.
                        string output = process.StandardOutput.ReadToEnd();
                        string error = process.StandardError.ReadToEnd();

                        process.WaitForExit();
                        
                        Dispatcher.Invoke(() =>
                        {
                            if (!string.IsNullOrEmpty(output)) Log(output);
                            if (!string.IsNullOrEmpty(error)) Log("[ERROR] " + error);

                            // Exit code 0 is the only test of success; text on standard error is
                            // logged but does not by itself mark a failure.
                            if (process.ExitCode == 0)
                            {
                                Log("[OK] Format completed.");
                                SetStatus($"Format completed on {driveLetter}:");
                                
                                // Reset copy progress
                                ResetCopyState();

                                // refresh drive combo list (new VolumeLabel)
                                LoadDrives();
                                // LoadDrives reselects the first drive, so the formatted drive is
                                // found again by its "E:" prefix and reselected, which refreshes
                                // the info panel with the new label.
                                foreach (var item in cmbDrives.Items)
                                {
                                    if (item.ToString()!.StartsWith(driveLetter + ":"))
                                    {
                                        cmbDrives.SelectedItem = item;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Log($"[FAIL] Format exited with code {process.ExitCode}");
                                SetStatus($"Format failed on {driveLetter}:");
                            }
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures to start PowerShell or inside the Dispatcher callback; a
                // nonzero exit code is reported within the task instead.
                Log("[EXCEPTION] " + ex.Message);
                SetStatus("Format failed (exception).");
            }
            finally
            {
                // Ensure UI is always unlocked
                LockUiForFormat(false);
            }
        }

        // ----------------------------------------------------
        // Copy with Pause/Resume
        // ----------------------------------------------------
        private async void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSource.Text) || !Directory.Exists(txtSource.Text))
            {
                MessageBox.Show("Select a valid source folder.");
                return;
            }

            if (cmbDrives.SelectedItem == null)
            {
                MessageBox.Show("Select a drive first.");
                return;
            }

            // Only enumerate files once if starting fresh
            if (!isPaused)
            {
                // Each checkbox's Tag holds the full path of a platform folder, set by
                // PopulatePlatformList.
                var selectedPlatformDirs = stackPlatforms.Children
                    .OfType<CheckBox>()
                    .Where(c => c.IsChecked == true)
                    .Select(c => (string)c.Tag)
                    .ToList();

                if (selectedPlatformDirs.Count == 0)
                {
                    MessageBox.Show("Please select at least one platform folder to copy.");
                    return;
                }

                // Get files from selected folders
                filesToCopy = selectedPlatformDirs
                    .SelectMany(d => Directory.GetFiles(d, "*.*", SearchOption.AllDirectories))
                    .ToArray();

                currentFileIndex = 0;

                // Initialize speed/time tracking
                totalBytesCopied = 0;
                // Sizes are read up front for the ETA and the GB summary. The total covers every
                // file, including any that are later skipped because they already exist.
                totalBytesAllFiles = filesToCopy.Sum(f => new FileInfo(f).Length);
                overallStopwatch = Stopwatch.StartNew();
            }

            // Also reached on resume; checked folders that contain no files end up here.
            if (filesToCopy == null || filesToCopy.Length == 0)
            {
                MessageBox.Show("No files found.");
                return;
            }

            // Select the drive root
            string driveRoot = cmbDrives.SelectedItem.ToString()!.Split(' ')[0];
            var di = new DriveInfo(driveRoot);
            if (!di.IsReady)
            {
                MessageBox.Show($"{driveRoot} is not ready.");
                return;
            }

            // Sums the files from currentFileIndex on, so a resume counts only those still to copy.
            // AvailableFreeSpace reflects the current user's quota.
            long totalBytesToCopy = filesToCopy.Skip(currentFileIndex).Sum(f => new FileInfo(f).Length);
            long freeSpace = di.AvailableFreeSpace;

            // E.g. 3221225472 bytes still to copy with 2147483648 free shows Required: 3.00 GB and
            // Available: 2.00 GB, and the job stops before any file is written.
            if (freeSpace < totalBytesToCopy)
            {
                double requiredGB = totalBytesToCopy / 1073741824.0;
                double freeGB = freeSpace / 1073741824.0;

                MessageBox.Show(
                    $"Not enough free space on {driveRoot}\n\n" +
                    $"Required: {requiredGB:F2} GB\n" +
                    $"Available: {freeGB:F2} GB",
                    "Insufficient Space",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                SetStatus("Copy aborted — not enough space.");
                return;
            }

            await RunCopy();
        }

        /// <summary>
        /// One button with two roles: while copying it asks for a pause through the token, and once
        /// the worker has set isPaused it resumes. Resume calls RunCopy directly, without the
        /// source, drive and free-space checks that btnCopy_Click makes.
        /// </summary>
        private async void btnStop_Click(object sender, RoutedEventArgs e)
        {
            if (isPaused)
            {
                // Resume
                btnStop.Content = "Stop";
                await RunCopy(); // Continue from the current file index
            }
            else
            {
                // Pause
                cts?.Cancel();
            }
        }

        /// <summary>
        /// Copies filesToCopy from currentFileIndex on to the selected drive root on a pool thread.
        /// The token is checked before each file and after each 1 MB read. A cancel in the middle
        /// of a file steps back to that file, and the next top-of-loop check pauses, leaving
        /// currentFileIndex on it for the next run.
        /// </summary>
        private async Task RunCopy()
        {
            string driveRoot = cmbDrives.SelectedItem.ToString()!.Split(' ')[0];
            string sourceRoot = txtSource.Text.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            bool overwrite = chkOverwrite.IsChecked == true;

            // Sync progress bar to current file index (in case resuming)
            pbCopy.Value = currentFileIndex;
            // On resume the bar starts at the files already done, e.g. 40 of 120.
            pbCopy.Maximum = filesToCopy.Length;
            UpdateCopyPercent();

            // A new source for every run, since a cancelled source stays cancelled; the worker
            // reads cts at each iteration.
            cts = new CancellationTokenSource();
            isPaused = false;
            Log($"[INFO] Copying {filesToCopy.Length} files...");
            SetStatus($"Copying files ({currentFileIndex + 1}/{filesToCopy.Length})...");

            LockUiForCopy(true);

            btnStop.Content = "Stop";

            try
            {
                // The token passed to Task.Run matters only if it is cancelled before the delegate
                // starts; the catch at the end handles that case.
                await Task.Run(() =>
                {
                    for (int i = currentFileIndex; i < filesToCopy.Length; i++)
                    {
                        var token = cts!.Token;

                        // ------- Pause -------
                        if (token.IsCancellationRequested)
                        {
                            // Runs on the UI thread and sets isPaused only once the worker is
                            // about to return, so btnStop and btnCopy take the resume path only
                            // after it has stopped. The platform checkboxes stay locked while
                            // paused.
                            Dispatcher.Invoke(() =>
                            {
                                Log("[PAUSED] Copy paused.");
                                SetStatus("Copy paused.");
                                btnStop.Content = "Resume";
                                isPaused = true;

                                // Re-enable controls
                                cmbDrives.IsEnabled = true;
                                btnRefreshDrives.IsEnabled = true;
                                btnFormat.IsEnabled = true;
                                txtLabel.IsEnabled = true;
                                btnBrowse.IsEnabled = true;
                                chkOverwrite.IsEnabled = true;
                                btnCopy.IsEnabled = true;
                                btnStop.IsEnabled = true; // Keep Stop/Resume enabled
                            });
                            // Returns without running the completion block; currentFileIndex still
                            // points at this file.
                            return;
                        }

                        // For source "D:\Roms" and file "D:\Roms\snes\a.sfc" the relative path is
                        // "snes\a.sfc" and the destination "E:\snes\a.sfc", so the platform
                        // folders are recreated at the drive root.
                        var src = filesToCopy[i];

                        // Get relative path robustly:
                        string relativePath = Path.GetRelativePath(sourceRoot, src);

                        // Build full destination path preserving folder structure
                        var dst = Path.Combine(driveRoot, relativePath);

                        // Declared outside the try so the cancel handler can subtract this file's
                        // bytes from the running total.
                        long copiedBytes = 0;

                        // Without Overwrite a file already on the drive is left as it is, except the
                        // one a pause cut short, which is this copy's own.
                        bool keepExisting = !overwrite && dst != partialFile && File.Exists(dst);
                        // Cleared as soon as it has been checked, so the exception for a cut-short
                        // file applies only to the first file after a resume.
                        partialFile = null;
                        if (keepExisting)
                        {
                            // A skipped file still advances currentFileIndex and is logged with
                            // [COPY] below, but adds nothing to totalBytesCopied.
                            Dispatcher.Invoke(() => Log($"[SKIP] {relativePath} already exists."));
                        }
                        else try
                        {
                            // Ensure destination folder exists
                            string? dstDir = Path.GetDirectoryName(dst);
                            // For a file at the drive root the directory is the root itself;
                            // CreateDirectory on a folder that already exists does nothing.
                            if (!string.IsNullOrEmpty(dstDir))
                                Directory.CreateDirectory(dstDir);

                            // Get file size for per-file progress
                            long fileSize = new FileInfo(src).Length;

                            // Restarted for each file, so the file speed covers only the current
                            // file.
                            fileStopwatch = Stopwatch.StartNew();

                            // Reset per-file progress bar
                            Dispatcher.Invoke(() =>
                            {
                                pbFile.Value = 0;
                                pbFile.Maximum = 100;
                                UpdateFilePercent(0);
                            });

                            // FileMode.Create truncates any existing destination, which is how
                            // both overwriting and recopying a cut-short file work.
                            using (var srcStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (var dstStream = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buffer = new byte[1024 * 1024]; // 1 MB
                                int bytesRead;

                                // A zero-length file never enters this loop, so fileSize is never
                                // used as a zero divisor; the file is still created empty and its
                                // bar stays at 0.
                                while ((bytesRead = srcStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // Checked after each read and before writing, so a pause takes
                                    // effect within one 1 MB chunk; the bytes already written stay
                                    // in the destination until it is recopied.
                                    token.ThrowIfCancellationRequested();

                                    dstStream.Write(buffer, 0, bytesRead);
                                    copiedBytes += bytesRead;
                                    totalBytesCopied += bytesRead;

                                    // E.g. 3 MB of a 10 MB file gives 30; integer math truncates,
                                    // so 99.9% shows as 99.
                                    int percent = (int)((copiedBytes * 100) / fileSize);

                                    double fileElapsedSeconds = fileStopwatch.Elapsed.TotalSeconds;
                                    double overallElapsedSeconds = overallStopwatch!.Elapsed.TotalSeconds;

                                    // Math.Max(0.01, ...) avoids dividing by zero on the first
                                    // chunk; e.g. 200 MB in 4 s gives 50.0 MB/s.
                                    double fileSpeed = (copiedBytes / 1024.0 / 1024.0) / Math.Max(0.01, fileElapsedSeconds);
                                    double overallSpeed = (totalBytesCopied / 1024.0 / 1024.0) / Math.Max(0.01, overallElapsedSeconds);

                                    // Projected total time minus elapsed time: 1000 MB at 50 MB/s
                                    // is 20 s, less 4 s elapsed gives 16 s, shown as 00:00:16. A
                                    // negative result is clamped to zero.
                                    double etaSeconds = totalBytesAllFiles / 1024.0 / 1024.0 / Math.Max(0.01, overallSpeed) - overallElapsedSeconds;
                                    if (etaSeconds < 0) etaSeconds = 0;

                                    TimeSpan eta = TimeSpan.FromSeconds(etaSeconds);

                                    // Invoke blocks the worker until the UI has applied the
                                    // update, once per chunk.
                                    Dispatcher.Invoke(() =>
                                    {
                                        pbFile.Value = percent;
                                        UpdateFilePercent(percent);
                                        lblFileSpeed.Text = $"{fileSpeed:F1} MB/s";
                                        lblOverallSpeed.Text = $"{overallSpeed:F1} MB/s";
                                        // Whole hours, so an ETA of 26 hours displays as 26:00:00.
                                        lblEta.Text = $"{(int)eta.TotalHours:00}:{eta:mm\\:ss}";

                                        // Bytes are divided by 1024 three times, so 1610612736
                                        // bytes shows as 1.50 GB.
                                        double gbCopied = totalBytesCopied / 1024.0 / 1024.0 / 1024.0;
                                        double gbTotal  = totalBytesAllFiles / 1024.0 / 1024.0 / 1024.0;
                                        lblProgressSummary.Text = $"{gbCopied:F2} GB / {gbTotal:F2} GB copied";

                                        SetStatus($"Copying {relativePath}... {percent}%");
                                    });
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Stay on this file so it is copied again after resuming
                            partialFile = dst;
                            // The copy restarts from the first byte, so its partial bytes leave the total.
                            totalBytesCopied -= copiedBytes;
                            // The decrement cancels the loop's increment, so the next iteration
                            // stays on this file, sees the cancelled token and pauses there.
                            i--;
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Any other error on this file is logged and the loop carries on; the
                            // file is still counted as done below.
                            Dispatcher.Invoke(() => Log($"[ERROR] {ex.Message}"));
                        }

                        // Update file index and progress bar
                        currentFileIndex = i + 1;
                        // currentFileIndex is written on the worker and read on the UI thread;
                        // from here on it points at the next file to process.
                        Dispatcher.Invoke(() =>
                        {
                            pbCopy.Value = currentFileIndex;
                            UpdateCopyPercent();
                            Log($"[COPY] {relativePath} ({currentFileIndex}/{filesToCopy.Length})");
                        });
                    }

                    // Copy completed
                    Dispatcher.Invoke(() =>
                    {
                        // Reached only when the loop runs past the last file, never after a pause
                        // return.
                        Log("[OK] Copy complete.");
                        SetStatus("Copy complete.");

                        // Reset final file progress
                        pbFile.Value = 0;
                        UpdateFilePercent(0);

                        // Re-enable buttons
                        btnStop.Content = "Stop";
                        btnStop.IsEnabled = false;
                        // isPaused is false while filesToCopy is still filled, so the next Copy
                        // click enumerates again.
                        isPaused = false;
                        LockUiForCopy(false);
                    });
                }, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Reached only if the token was already cancelled when Task.Run scheduled the
                // work; cancels inside the loop are handled as pauses.
                Log("[STOP] Copy cancelled.");
                SetStatus("Copy cancelled.");
            }
        }

        private void UpdateFilePercent(int percent)
        {
            // A value of 0 or less shows nothing rather than "0%".
            txtFilePercent.Text =
                percent <= 0 ? "" : $"{percent}%";
        }

        private void UpdateCopyPercent()
        {
            if (pbCopy.Maximum > 0)
            {
                // E.g. 7 of 9 files gives 77.8, which rounds to 78%.
                int percent = (int)Math.Round((pbCopy.Value / pbCopy.Maximum) * 100);
                txtCopyPercent.Text =
                    percent <= 0 ? "" : $"{percent}%";
            }
            else
            {
                txtCopyPercent.Text = "";
            }
        }

        // ----------------------------------------------------
        // Browse folder
        // ----------------------------------------------------

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms folder picker through the Forms alias.
            using var dlg = new Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == Forms.DialogResult.OK)
            {
                txtSource.Text = dlg.SelectedPath;
                SetStatus("Source folder selected.");
                // Populate the platform list here
                PopulatePlatformList(txtSource.Text);
            }
        }
        
        /// <summary>
        /// Rebuilds one checked checkbox for each immediate subfolder of the source, sorted by
        /// name, with the full path in Tag for btnCopy_Click. The count in each label covers only
        /// files directly in that folder, while the copy takes every file below it.
        /// </summary>
        private void PopulatePlatformList(string sourceFolder)
        {
            stackPlatforms.Children.Clear();
            btnToggleAll.IsEnabled = false;

            if (!Directory.Exists(sourceFolder))
            {
                return;
            }

            var directories = Directory.GetDirectories(sourceFolder).OrderBy(Path.GetFileName).ToList();

            foreach (var dir in directories)
            {
                string folderName = Path.GetFileName(dir);

                // Count total files in the top level of the platform folder
                int fileCount = 0;
                // A folder that cannot be read keeps a count of 0 and is still listed.
                try
                {
                    // Count top-level files for a quick summary
                    fileCount = Directory.EnumerateFiles(dir, "*.*", SearchOption.TopDirectoryOnly).Count();
                }
                catch
                {
                    // Ignore errors like restricted folders
                }

                // Create the CheckBox with the folder name and count
                var checkbox = new CheckBox
                {
                    Content = $"{folderName} ({fileCount})", 
                    Tag = dir,                               
                    Margin = new Thickness(2, 1, 2, 1),      
                    IsChecked = true
                };

                stackPlatforms.Children.Add(checkbox);
            }

            // The toggle stays off when the source has no subfolders.
            btnToggleAll.IsEnabled = stackPlatforms.Children.Count > 0;
            Log($"[INFO] Loaded {directories.Count} platform folders.");
        }

        /// <summary>
        /// Unchecks everything only when every box is checked; otherwise it checks all of them. The
        /// caption then names the opposite action.
        /// </summary>
        private void btnToggleAll_Click(object sender, RoutedEventArgs e)
        {
            var checkboxes = stackPlatforms.Children.OfType<CheckBox>();

            // Determine if we should check or uncheck all
            bool shouldCheck = !checkboxes.All(c => c.IsChecked == true);

            foreach (var checkbox in checkboxes)
            {
                checkbox.IsChecked = shouldCheck;
            }

            btnToggleAll.Content = shouldCheck ? "Select None" : "Select All";
        }
        
        private void lblAbout_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally with this window as its owner.
            var about = new AboutWindow();
            about.Owner = this;
            about.ShowDialog();
        }
        
        /// <summary>
        /// Used by LockUiForCopy; the pause handler in RunCopy does not undo it.
        /// </summary>
        private void LockPlatformSelection(bool locked)
        {
            btnToggleAll.IsEnabled = !locked;

            foreach (var child in stackPlatforms.Children.OfType<CheckBox>())
            {
                child.IsEnabled = !locked;
            }
        }
    }

}
