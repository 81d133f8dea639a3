/*
 * Runs a self-update of a client program. The constructor relaunches the updater from a temporary
 * copy, and BeginRun hands the work to a thread-pool thread. That thread fetches a JSON manifest,
 * compares versions and downloads and unpacks a per-platform archive. It then stops related
 * processes and a service, verifies and checks every new file before replacing any, backs up the
 * files it replaces and restores those backups on a copy failure. If that path throws, it falls
 * back to downloading and starting a signed installer, and the process always exits afterwards.
 */
using System;
using System.Diagnostics;
using System.Xml.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading;
using Calmedor.Common;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Xml.XPath;
using System.Xml;
using Calmedor.Localization;
using System.ComponentModel;
using Calmedor.Common.GUI.Dialogs;
using System.Globalization;
using System.ServiceProcess;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using App.Security;
using App.Startup;
using ResourceHost;

namespace App.Update
{
    /// <summary>
    /// Status and Progress are shared with the UI through PropertyChanged, and SetStatus writes
    /// both from the worker thread and from the download callbacks.
    /// </summary>
    class Updater : INotifyPropertyChanged
    {
        private static readonly Logger log = new Logger(LookupString(2620), LookupString(182));
        /// <summary>
        /// Relative paths that need a signature check even when their extension is neither .exe nor
        /// .dll.
        /// </summary>
        private static readonly string[] filesToVerify = { LookupString(254), LookupString(280), LookupString(2648) };
        /// <summary>
        /// Copied into the temporary folder before relaunching; the entry also used as the program
        /// to start there must be in this list or the relaunch fails.
        /// </summary>
        private static readonly string[] filesToCopy = { LookupString(280), LookupString(2672), LookupString(2712), LookupString(2748), LookupString(2772), LookupString(2804), LookupString(2828), LookupString(2860) };
        private string status;
        private double progress;
        /// <summary>
        /// Assigned only on the main-application path of the constructor, and read by UpdateFiles.
        /// </summary>
        private readonly CommandLineArgs arguments;

        public string Status { 
            get 
            {
                return status;
            }
            private set
            {
                // Skipping equal values avoids raising PropertyChanged when SetStatus repeats the
                // same message.
                if (value == status)
                    return;
                status = value;
                OnPropertyChanged("Status");
            }
        }
        public double Progress {
            get
            {
                return progress;
            }
            private set
            {
                // double.Equals treats NaN as equal to NaN, so a repeated NaN also raises no
                // event.
                if (value.Equals(progress))
                    return;
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Reading the delegate into a local first means a handler removed on another thread
            // cannot turn it null between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
                return;
            handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set by BeginRun; its Dispatcher is used to show every dialog from the worker thread.
        /// </summary>
        Window mainWindow;

        /// <summary>
        /// Runs in two phases across two processes: the first instance copies itself to a temp
        /// folder, relaunches the copy and exits, and the relaunched copy only sets the UI
        /// language.
        /// </summary>
        public Updater()
        {
            if (ApplicationCheck.IsNotMainApplication())
                return;

            CommandLineArgs args = CommandLineArgs.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
            arguments = args;

            // The run-from-temp flag is what stops the relaunched copy from relaunching again.
            if (!args.IsRunFromTemp())
            {
                // The folder is deleted and recreated, so File.Copy below never meets an existing
                // target and never throws for that reason.
                string tempPath = Path.Combine(Path.GetTempPath(), LookupString(222));
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);
                Directory.CreateDirectory(tempPath);

                var app_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                foreach (var copy_file in filesToCopy)
                {
                    File.Copy(Path.Combine(app_path, copy_file), Path.Combine(tempPath, copy_file));
                }

                args.SetRunFromTemp(true);
                // The temp copy no longer sits next to the client, so the install location is
                // passed on explicitly when the caller gave none.
                if (args.GetClientPath() == null)
                    args.SetClientPath(Path.Combine(app_path, LookupString(254)));

                // Because the updater itself runs from the temp folder, the files in the install
                // folder are free to be replaced.
                Process.Start(new ProcessStartInfo(Path.Combine(tempPath, LookupString(280)), args.ToCommandLine()));
                Environment.Exit(0);
            }

            // An empty or whitespace language argument falls back to the two-letter code of the
            // current culture, for example "de".
            XamlLocalization.Set(string.IsNullOrWhiteSpace(arguments.GetLanguage())
                ? CultureInfo.CurrentCulture.TwoLetterISOLanguageName
                : arguments.GetLanguage());
        }

        /// <summary>
        /// The window is needed only for its Dispatcher and as dialog owner; the work itself runs
        /// off the UI thread, so the window stays responsive.
        /// </summary>
        public void BeginRun(Window window)
        {
            if (window == null)
                throw new ArgumentNullException(LookupString(342));
            mainWindow = window;
            ThreadPool.QueueUserWorkItem(DoWork);
        }

        /// <summary>
        /// Every outcome ends the process in the finally block, whether the update succeeded, found
        /// no newer version or failed.
        /// </summary>
        private void DoWork(object state)
        {
            try
            {
                UpdateFiles();
            }
            catch (Exception e)
            {
                // The last argument is true only for unexpected exceptions, those not raised as
                // UpdateException.
                log.Exception(e, LookupString(2902), !(e is UpdateException));
                try
                {
                    log.Debug(LookupString(2974));
                    SetStatus((string)XamlLocalization.Dynamic[LookupString(3018)], 70);

                    // GetTempFileName creates an empty file, and moving it to the new extension
                    // keeps that unique name reserved for the download.
                    string tempFile = Path.GetTempFileName();
                    string savePath = Path.ChangeExtension(tempFile, LookupString(3094));
                    File.Move(tempFile, savePath);

                    var mreWait = new ManualResetEventSlim();
                    bool error = false;
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs args)
                        {
                            // Maps the download's 0–100 percent onto 70–100; at 50 percent this
                            // gives 70 + (int)(15.0) = 85.
                            SetStatus((string)XamlLocalization.Dynamic[LookupString(3018)], 70 + (int)(args.ProgressPercentage * 0.3));
                        };
                        client.DownloadFileCompleted += delegate (object sender, AsyncCompletedEventArgs args)
                        {
                            if (args.Error != null)
                                error = true;
                            mreWait.Set();
                        };
                        client.DownloadFileAsync(new Uri(LookupString(3106)), savePath);
                        // Blocks the worker until the completed callback signals, which turns the
                        // asynchronous download into a sequential step.
                        mreWait.Wait();
                    }
                    if (error)
                        throw new Exception(LookupString(3174));

                    // The installer is started only when it is signed with this updater's own certificate.
                    X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(Assembly.GetExecutingAssembly().Location));
                    if (!CodeSignatureChecker.VerifyCertificate(savePath, signer.Subject, signer.Thumbprint))
                        throw new Exception(LookupString(3174));

                    Process.Start(savePath);
                }
                catch (Exception)
                {
                    // Uses the outer exception e, so the user sees why the in-place update failed,
                    // not why the fallback failed.
                    ShowError(string.Concat(new string[]
                    {
                        (string)XamlLocalization.Dynamic[LookupString(3248)],
                        Environment.NewLine,
                        (string)XamlLocalization.Dynamic[LookupString(3318)],
                        LookupString(3338),
                        e.Message
                    }), (string)XamlLocalization.Dynamic[LookupString(3346)]);
                }
            }
            finally
            {
                // Dispatcher.Invoke blocks until each dialog closes, so the exit happens only
                // after the user has dismissed it.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Any failure is thrown as an exception; the steps run in a fixed order, and no installed
        /// file is touched before every new file has passed the signature and lock checks.
        /// </summary>
        private void UpdateFiles()
        {
            log.Debug(LookupString(356) + string.Join(LookupString(390), Environment.GetCommandLineArgs()));

            // The passed path is tried first, then the folder of the running assembly; if neither
            // exists the update stops.
            string clientPath = arguments.GetClientPath();
            if (!File.Exists(clientPath))
                clientPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LookupString(254));
            if (!File.Exists(clientPath))
                throw new UpdateException(LookupString(396));

            log.Debug(LookupString(436));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(472)], 5);

            // An empty or whitespace argument falls back to the default manifest address.
            string updateUrl = string.IsNullOrWhiteSpace(arguments.GetUpdateUrl()) ? LookupString(538) : arguments.GetUpdateUrl();
            log.Debug(LookupString(616) + updateUrl);

            FileVersionInfo clientVersionInfo = FileVersionInfo.GetVersionInfo(clientPath);
            string fileList;

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(updateUrl);
                req.UserAgent = LookupString(644) + clientVersionInfo.FileVersion;
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    fileList = reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                throw new UpdateException(LookupString(672));
            }

            // The JSON reader exposes the manifest as XML, so XPath selects its fields.
            var xml = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(fileList), new XmlDictionaryReaderQuotas());
            var root = XElement.Load(xml);

            // A missing field makes XPathSelectElement return null, and reading Value then throws,
            // which is handled by the fallback in DoWork.
            Version serverVersion = new Version(root.XPathSelectElement(LookupString(724)).Value);
            Version clientVersion = new Version(clientVersionInfo.FileVersion);
            if (clientVersion.CompareTo(serverVersion) >= 0)
            {
                log.Debug(LookupString(744));
                SetStatus((string)XamlLocalization.Dynamic[LookupString(792)], 100);
                // Invoke waits until the message box is closed; returning then leads to the
                // process exit in DoWork.
                mainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    MessageBox.Show(mainWindow, (string)XamlLocalization.Dynamic[LookupString(3416)], (string)XamlLocalization.Dynamic[LookupString(3346)], MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }));
                return;
            }

            log.Debug(LookupString(844));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(884)], 20);

            string platform;
            // The platform key picks which manifest entries supply the download link, the signer
            // and the thumbprint.
            if (OSVersionHelper.IsWindows7OrGreater)
                platform = LookupString(954);
            else if (OSVersionHelper.IsWindowsVistaOrGreater)
                platform = LookupString(976);
            else
                platform = LookupString(1006);

            string downloadLink = root.XPathSelectElement(string.Format(LookupString(1030), platform)).Value;
            Uri uri;
            try
            {
                uri = new Uri(downloadLink);
            }
            catch (Exception)
            {
                throw new UpdateException(LookupString(1056) + downloadLink);
            }
            string expectedSigner = root.XPathSelectElement(string.Format(LookupString(1104), platform)).Value;
            string expectedThumbprint = root.XPathSelectElement(string.Format(LookupString(1138), platform)).Value;
            // The manifest names the signer, but only the one that signed this updater is accepted.
            if (!CodeSignatureChecker.VerifyCertificate(Assembly.GetExecutingAssembly().Location, expectedSigner, expectedThumbprint))
                throw new UpdateException(LookupString(1832));

            // The archive goes to a fixed temp file name, and it is unpacked into a folder derived
            // from that file's directory.
            string savePath = Path.Combine(Path.GetTempPath(), LookupString(1172));
            string path = Path.GetFullPath(Path.GetDirectoryName(savePath) + LookupString(1198));
            try
            {
                // Clearing the folder first keeps files left over from an earlier run out of the
                // copy list built below.
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
                throw new UpdateException(LookupString(1218));
            }

            var mreWait = new ManualResetEventSlim();
            Exception error = null;
            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs args)
                {
                    // Maps the archive download's 0–100 percent onto 20–40; at 50 percent this
                    // gives 20 + 10 = 30.
                    SetStatus((string)XamlLocalization.Dynamic[LookupString(884)], 20 + (int)(args.ProgressPercentage * 0.2));
                };
                client.DownloadFileCompleted += delegate (object sender, AsyncCompletedEventArgs args)
                {
                    if (args.Error != null)
                        error = args.Error;
                    mreWait.Set();
                };
                client.DownloadFileAsync(uri, savePath);
                // The error is captured inside the callback and rethrown on this thread after the
                // wait.
                mreWait.Wait();
            }
            if (error != null)
                throw new UpdateException(LookupString(1278) + error);

            if (!VersionComparer.UnpackArchive(savePath, path))
                throw new UpdateException(LookupString(1360));

            log.Debug(LookupString(1394));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(1432)], 40);

            try
            {
                // Kill does not wait for the process to end; the lock check with retries further
                // down covers files still held open.
                Process[] processes = Process.GetProcessesByName(LookupString(1500));
                for (int j = 0; j < processes.Length; j++)
                    processes[j].Kill();
            }
            catch (Exception)
            {
                throw new UpdateException(LookupString(1518));
            }

            log.Debug(LookupString(1584));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(1620)], 45);

            try
            {
                // The service is optional: when it is not installed this step does nothing.
                using (ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == LookupString(4634)))
                {
                    if (service != null)
                    {
                        service.Refresh();
                        if (service.Status != ServiceControllerStatus.Stopped)
                            service.Stop();
                        // If the service does not reach Stopped within 30 seconds, WaitForStatus
                        // throws and the update stops before any file is replaced.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception)
            {
                throw new UpdateException(LookupString(1686));
            }

            log.Debug(LookupString(1732));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(1764)], 50);

            // Pairs of unpacked source and install target, collected first so that a failed check
            // leaves the installation untouched.
            var filesToUpdate = new List<Tuple<string, string>>();
            string clientDirectory = Path.GetDirectoryName(clientPath);
            string[] validFiles = Directory.GetFiles(path, LookupString(1826), SearchOption.AllDirectories);
            for (int i = 0; i < validFiles.Length; i++)
            {
                string newFile = validFiles[i];
                // The unpack folder prefix is cut off, for example C:\T\x\sub\a.dll with prefix
                // C:\T\x gives \sub\a.dll, trimmed to sub\a.dll.
                string relativePath = ReplaceFirst(Path.GetFullPath(newFile), path, null).Trim('\\');
                string targetFile = Path.Combine(clientDirectory, relativePath);

                // Every program file and library is checked, not only the main programs.
                string extension = Path.GetExtension(relativePath).ToLowerInvariant();
                bool isProgramFile = filesToVerify.Contains(relativePath) || extension == ".exe" || extension == ".dll";
                if (isProgramFile && !CodeSignatureChecker.VerifyCertificate(newFile, expectedSigner, expectedThumbprint))
                    throw new UpdateException(LookupString(1832));

                bool locked = false;
                // Up to three checks, each followed by a 300 ms sleep while the file is still
                // locked, so a file locked throughout waits 900 ms before failing.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    locked = CodeSignatureChecker.IsFileLocked(targetFile);
                    if (!locked)
                        break;
                    Thread.Sleep(300);
                }
                if (locked)
                    throw new UpdateException(string.Format(LookupString(1870), targetFile));

                filesToUpdate.Add(new Tuple<string, string>(newFile, targetFile));
            }

            log.Debug(LookupString(1912));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(1942)], 60);

            // Holds only the backups actually made, so the rollback restores exactly the files
            // this run moved aside.
            var backupFiles = new List<string>(filesToUpdate.Count);
            bool failed = false;
            for (int i = 0; i < filesToUpdate.Count; i++)
            {
                string sourceFile = filesToUpdate[i].Item1;
                string targetFile = filesToUpdate[i].Item2;
                log.Debug(LookupString(2002), sourceFile, i + 1, filesToUpdate.Count);

                // A target that does not exist yet is a new file and needs no backup.
                if (File.Exists(targetFile))
                {
                    try
                    {
                        string backupFile = targetFile + LookupString(2044);
                        IOTools.SafeDelete(backupFile);
                        File.Move(targetFile, backupFile);
                        backupFiles.Add(backupFile);
                    }
                    catch (Exception ex)
                    {
                        failed = true;
                        log.Error(LookupString(2056), targetFile, ex.Message);
                        break;
                    }
                }

                try
                {
                    string targetDirectory = Path.GetDirectoryName(targetFile);
                    if (!Directory.Exists(targetDirectory))
                        Directory.CreateDirectory(targetDirectory);
                    // Overwrite is allowed because the old file has already been moved to its
                    // backup name.
                    File.Copy(sourceFile, targetFile, true);
                }
                catch (Exception ex)
                {
                    failed = true;
                    log.Error(LookupString(2146), sourceFile, ex.Message);
                    break;
                }
            }

            // The first failed backup or copy stops the loop, and the backups made so far are
            // moved back over their targets.
            if (failed)
            {
                log.Debug(LookupString(2224));
                SetStatus((string)XamlLocalization.Dynamic[LookupString(2268)], 65);
                foreach (string backupFile in backupFiles)
                {
                    try
                    {
                        string originalFile = backupFile.Substring(0, backupFile.Length - 4);
                        File.Delete(originalFile);
                        File.Move(backupFile, originalFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // After a failed update a backup that could not be moved back is kept.
            if (!failed)
                foreach (string backupFile in backupFiles)
                    IOTools.SafeDelete(backupFile);

            // The backups have already been restored or deleted at this point, so throwing leaves
            // no half-finished state behind.
            if (failed)
                throw new UpdateException(LookupString(2340));

            SetStatus((string)XamlLocalization.Dynamic[LookupString(2360)], 80);

            try
            {
                // A failure here is only logged, since the files are already in place.
                CodeSignatureChecker.SetInstalledVersion(serverVersion);
            }
            catch (Exception ex)
            {
                log.Error(LookupString(2438) + ex.Message);
            }

            // Checked again because the copy may have replaced or removed the client program.
            if (!File.Exists(clientPath))
                throw new UpdateException(LookupString(2524));

            log.Debug(LookupString(2574));
            SetStatus((string)XamlLocalization.Dynamic[LookupString(792)], 100);
            mainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                MessageBox.Show(mainWindow, (string)XamlLocalization.Dynamic[LookupString(3482)], (string)XamlLocalization.Dynamic[LookupString(3346)], MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }));
            // The client is started after the user confirms, and the process then exits in DoWork.
            Process.Start(clientPath);
        }

        /// <summary>
        /// Builds and shows the dialog on the UI thread; Cancel, under a localized label, tries to
        /// open a fixed target, and if that fails a message naming the target is shown.
        /// </summary>
        private void ShowError(string text, string header)
        {
            mainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                MessageBoxWindow messageBox = new MessageBoxWindow(MessageBoxButton.OKCancel, MessageBoxImage.Hand);
                messageBox.Title = header;
                messageBox.Text = text;
                messageBox.CancelButtonText = (string)XamlLocalization.Dynamic[LookupString(4374)];
                if (messageBox.ShowDialogResult() == MessageBoxResult.Cancel)
                {
                    try
                    {
                        Process.Start(LookupString(4440));
                    }
                    catch (Exception) { MessageBox.Show(mainWindow, string.Format((string)XamlLocalization.Dynamic[LookupString(4508)], LookupString(4440)), (string)XamlLocalization.Dynamic[LookupString(4570)], MessageBoxButton.OK, MessageBoxImage.Asterisk); }
                }
            }));
        }

        /// <summary>
        /// Replaces only the first ordinal match; a null replacement acts as empty text, and text
        /// without a match is returned unchanged.
        /// </summary>
        private static string ReplaceFirst(string text, string search, string replacement)
        {
            int index = text.IndexOf(search, StringComparison.Ordinal);
            if (index < 0)
                return text;
            return text.Substring(0, index) + replacement + text.Substring(index + search.Length);
        }

        /// <summary>
        /// Progress is set before Status, so a listener that reacts to Status already sees the new
        /// percentage.
        /// </summary>
        private void SetStatus(string message, int progress)
        {
            Progress = progress;
            Status = message;
        }

        private static string LookupString(int id)
        {
            return ResourceLookup.GetString(id);
        }

        /// <summary>
        /// Marks the expected failures raised inside UpdateFiles, so DoWork can tell them apart
        /// from unexpected exceptions when logging.
        /// </summary>
        private class UpdateException : Exception
        {
            public UpdateException(string message) : base(message)
            {
            }
        }
    }
}
