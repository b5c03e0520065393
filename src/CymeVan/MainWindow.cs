/*
 * Launches an installed program after updating it from a TCP server. The constructor starts a
 * BackgroundWorker whose DoWork asks the server for the update zip's size and downloads the zip
 * only when the local copy is missing or differs in length. It then unpacks the zip over the
 * install folder. The worker is passed as its own argument so the download loop can report
 * progress to the progress bar. When the worker finishes, the executable is started whether or not
 * the update succeeded, and this process ends. Failures are retried by recursive calls that carry
 * an attempt counter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using System.Configuration;
using System.IO.Compression;
using System.Linq;

namespace CymeVan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Install folder that holds the downloaded zip, the extraction folder and the executable
        /// that is started.
        /// </summary>
        string folderPath = @"C:\Program Files (x86)\ProfitChart";

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // Only a count above one stops here, so a single running process of that name is
                // tolerated.
                if (Process.GetProcessesByName
                    ("ProfitChartStart").Length > 1)
                {
                    ErrorLabel.Content = "'Profit-Chart' already running";
                    // Errors are shown by switching to a bordered window style so the user can see
                    // and close the window.
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    return;
                }

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += CheckForUpdate;
                bw.WorkerReportsProgress = true;
                bw.ProgressChanged += DownloadProgress;
                bw.RunWorkerCompleted += CheckForUpdateCompleted;
                // The worker is its own argument because DoWork only receives the event args and
                // needs the worker to call ReportProgress.
                bw.RunWorkerAsync(bw);
            }
            catch
            { }
        }

        private void CheckForUpdate(object sender, DoWorkEventArgs e)
        {
            CheckForUpdate(e, 0);
        }

        /// <summary>
        /// Recursion from the catch block is the retry mechanism. The counter is incremented before
        /// the check, so at most two attempts run, and the third call returns at once.
        /// </summary>
        private void CheckForUpdate(DoWorkEventArgs e, 
            int connectCounter)
        {
            string zipPath = folderPath + "\\UpdateFile.zip";
            // The completed handler reads the folderPath field directly rather than this result.
            e.Result = folderPath;
            TcpClient tcpClient = null;
            bool unpacking = false;

            try
            {
                var bgw = (BackgroundWorker)e.Argument;
                connectCounter++;
                if (connectCounter > 2) return;

                // Connect to server.
                tcpClient = ConnectToServer();
                NetworkStream networkStream = tcpClient.GetStream();

                // Get file size
                string message = "UpdateFileSize";
                SendMessage(networkStream, message);
                // Starting the wait counter at 25 against a limit of 50 gives at most 25 sleeps of
                // 200 ms, about five seconds.
                WaitResponse(networkStream, 25);

                if (networkStream.DataAvailable && networkStream.CanRead)
                {
                    var readBuffer = new byte[1024];
                    // The size reply is read with a single Read of up to 1024 bytes as ASCII
                    // digits. A non-numeric reply makes Convert.ToInt32 throw, which leads to the
                    // retry in the catch.
                    int numberOfBytesRead = networkStream.Read(readBuffer, 
                        0, readBuffer.Length);
                    string response = Encoding.ASCII.GetString(
                        readBuffer, 0, numberOfBytesRead);

                    if (response != "" && response != "NoFile,")
                    {
                        int fileSize = Convert.ToInt32(response);

                        // A matching length counts as already updated. If the server reports 5000
                        // and the local zip has 5000 bytes, nothing is downloaded or unpacked and
                        // the program is simply launched.
                        if (File.Exists(zipPath) == false || 
                            new FileInfo(zipPath).Length != fileSize)
                        {
                            // Get zip file
                            message = "UpdateFile";
                            SendMessage(networkStream, message);
                            WaitResponse(networkStream, 25);

                            if (networkStream.DataAvailable)
                            {
                                SaveFile(tcpClient, networkStream,
                                    zipPath, fileSize, bgw);
                                unpacking = true;
                                UnpackAndCopyFiles(zipPath, folderPath);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including a receive timeout or a failed unpack, closes this
                // connection before the next attempt reconnects.
                if (tcpClient != null) tcpClient.Close();
                // An update that was not unpacked whole is fetched again.
                if (unpacking) File.Delete(zipPath);
                CheckForUpdate(e, connectCounter);
            }
            if (tcpClient != null) tcpClient.Close();
        }

        private TcpClient ConnectToServer()
        {
            // The host comes from the app config. The 3000 ms receive timeout makes a stalled Read
            // throw instead of blocking the worker.
            string ip = ConfigurationManager.AppSettings["UpdateServerAddress"];
            int port = 7615;
            TcpClient tcpClient = new TcpClient();
            tcpClient.ReceiveTimeout = 3000;
            tcpClient.Connect(ip, port);
            return tcpClient;
        }

        private void SendMessage(NetworkStream networkStream, string message)
        {
            // The command is sent as raw ASCII with no delimiter or length prefix.
            Byte[] cmd = Encoding.ASCII.GetBytes(message);
            networkStream.Write(cmd, 0, cmd.Length);
        }

        /// <summary>
        /// Polls every 200 ms until data arrives or i reaches 50, so the caller's starting value
        /// sets the maximum wait.
        /// </summary>
        private void WaitResponse(NetworkStream stream, int i)
        {
            while (stream.DataAvailable == false && i < 50)
            {
                Thread.Sleep(200);
                i++;
            }
        }

        private void SaveFile(TcpClient tcpClient, NetworkStream networkStream,
            string filePath, int fileSize, BackgroundWorker bgw)
        {
            if (File.Exists(filePath)) File.Delete(filePath);
            else
            {
                string folderPath = System.IO.Path.GetDirectoryName(filePath);
                if (Directory.Exists(folderPath) == false)
                    Directory.CreateDirectory(folderPath);
            }

            // The socket buffer is sized to the whole file plus 1024 bytes of slack.
            tcpClient.ReceiveBufferSize = fileSize + 1024;
            using (FileStream fileStream = new FileStream(filePath,
                FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                int numberOfBytesRead = 0;
                var streamData = new Byte[fileSize];

                // Reads continue until fileSize bytes arrive or Read returns 0 because the peer
                // closed. A timeout throws out of this method instead.
                while (numberOfBytesRead < fileSize &&
                    networkStream.CanRead)
                {
                    var bytesRead = networkStream.Read(streamData, 0, streamData.Length);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    numberOfBytesRead += bytesRead;
                    fileStream.Write(streamData, 0, bytesRead);
                    // Progress is a whole percentage: 2500 of 10000 bytes reports 25.
                    bgw.ReportProgress((int)(((double)numberOfBytesRead / fileSize) * 100));
                }
            }

            if (File.Exists(filePath))
            {
                FileInfo file = new FileInfo(filePath);
                // A short download is removed, so the later unpack fails to find the zip and the
                // caller retries with a fresh download.
                if (file.Length < fileSize)
                    File.Delete(filePath);
            }

            // This closes the connection that CheckForUpdate also closes when it finishes.
            if (tcpClient != null) tcpClient.Close();
        }

        private void UnpackAndCopyFiles(string zipPath, 
            string appPath)
        {
            string extractPath = appPath + "\\UpdateFileExtract";
            // ExtractToDirectory throws if a target file already exists, so any leftover
            // extraction folder is removed first.
            if (Directory.Exists(extractPath))
            {
                DirectoryDelete(extractPath, 0);
                Directory.Delete(extractPath, true);
            }

            ZipFile.ExtractToDirectory(zipPath, extractPath);

            // Copy files
            var directoryInfo = new DirectoryInfo(extractPath);
            var files = directoryInfo.GetFiles();
            // Top-level files overwrite their installed counterparts one by one.
            foreach (var file in files) file.CopyTo(Path.Combine(appPath, file.Name), true);

            // Copy directories
            string[] directories = Directory.GetDirectories(extractPath);
            // Each top-level folder in the package replaces the installed folder of the same name
            // entirely, so files absent from the package are gone afterwards.
            foreach (var directory in directories)
            {
                // Delete directory
                string folderName = directory.Split('\\').Last();
                string pathTo = Path.Combine(appPath, folderName);
                if (Directory.Exists(pathTo))
                {
                    DirectoryDelete(pathTo, 0);
                    Directory.Delete(pathTo, true);
                }

                // Copy all files
                DirectoryCopy(directory, pathTo, 0);
            }

            if (Directory.Exists(extractPath))
            {
                DirectoryDelete(extractPath, 0);
                Directory.Delete(extractPath, true);
            }
        }

        /// <summary>
        /// Deletes the files in this folder and, recursively, in its subfolders. The folders
        /// themselves are left for the caller's recursive Directory.Delete. A failure retries the
        /// same folder once, and each subfolder starts its own count at zero.
        /// </summary>
        private void DirectoryDelete(string directoryPath, int counter)
        {
            counter++;
            if (counter < 3)
            {
                if (Directory.Exists(directoryPath))
                {
                    try
                    {
                        var files = Directory.GetFiles(directoryPath);
                        foreach (var file in files) File.Delete(file);
                        var directories = Directory.GetDirectories(directoryPath);
                        foreach (var directory in directories) DirectoryDelete(
                            directory, 0);
                    }
                    catch
                    {
                        DirectoryDelete(directoryPath, counter);
                    }
                }
            }
            else Convert.ToInt32("");
        }

        private void DirectoryCopy(string sourceDirectory,
            string destDirectory, int counter)
        {
            counter++;
            var directoryInfo = new DirectoryInfo(sourceDirectory);

            // A missing source also reaches the throwing branch, on the first call.
            if (directoryInfo.Exists && counter < 3)
            {
                try
                {
                    if (!Directory.Exists(destDirectory))
                        Directory.CreateDirectory(destDirectory);

                    FileInfo[] files = directoryInfo.GetFiles();
                    foreach (FileInfo file in files)
                        file.CopyTo(Path.Combine(destDirectory, file.Name), true);
                    DirectoryInfo[] directories = directoryInfo.GetDirectories();
                    foreach (DirectoryInfo directory in directories)
                        DirectoryCopy(directory.FullName,
                            Path.Combine(destDirectory, directory.Name), 0);
                }
                catch
                {
                    // A retry recopies the whole folder; earlier copies are overwritten because
                    // CopyTo is called with overwrite enabled.
                    DirectoryCopy(sourceDirectory, destDirectory, counter);
                }
            }
            else Convert.ToInt32("");
        }

        private void DownloadProgress(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // BackgroundWorker raises ProgressChanged on the thread that started it, so the
                // bar is updated from the UI thread.
                DownLoadProgressBar.Value = e.ProgressPercentage;
            }
            catch
            {
            }
        }

        private void CheckForUpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (File.Exists(folderPath + "\\ProfitChart.exe"))
                {
                    // The launched program receives the argument "True".
                    Process.Start(folderPath + "\\ProfitChart.exe", "True");
                    // Kill ends the launcher at once, once the program has been started.
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    ErrorLabel.Content = "No file ProfitChart.exe";
                    WindowStyle = WindowStyle.SingleBorderWindow;
                }
            }
            catch
            {
                ErrorLabel.Content = "Run error";
                WindowStyle = WindowStyle.SingleBorderWindow;
            }
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            try
            {
                // Kill ends the process even while the worker thread is still downloading or
                // copying.
                Process.GetCurrentProcess().Kill();
            }
            catch
            {
            }
        }
    }
}
