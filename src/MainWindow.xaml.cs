using Microsoft.Win32;

using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace UPDataHelper
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        public static string GetFullPath(string Path)
        {
            
            // StartupPath has no trailing separator, so Path must begin with a backslash.
            return System.Windows.Forms.Application.StartupPath + Path;
        }

        /// <summary>
        /// Retries without limit, pausing one second after any failure, and returns only once a
        /// download completes. SavePath must contain a backslash, because its parent folder is
        /// created from the text before the last one.
        /// </summary>
        public void HttpDownload(string Url, string SavePath)
        {
            while (true)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        string BasePath = SavePath.Substring(0, (SavePath.LastIndexOf("\\")));
                        if (!Directory.Exists(BasePath))
                        {
                            Directory.CreateDirectory(BasePath);
                        }
                        wc.DownloadFileTaskAsync(Url, SavePath).Wait();
                    }
                    break;
                }
                catch
                {
                    Thread.Sleep(1000);
                    continue;
                }
            }

        }
        /// <summary>
        /// Input is hex pairs, e.g. "4A6F" gives bytes 0x4A, 0x6F; an odd trailing character is
        /// ignored. Key and IV are both the first 8 characters of the MD5 hex string of sKey.
        /// Returns "ERROR" for null, and the text unchanged if decoding or decryption fails, so a
        /// plain URL passes straight through.
        /// </summary>
        public string Decrypt(string Text, string sKey = "YOUR_DES_KEY")
        {
            if (Text == null)
            {
                return "ERROR";
            }
            try
            {

                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                int len;
                len = Text.Length / 2;
                byte[] inputByteArray = new byte[len];
                int x, i;
                for (x = 0; x < len; x++)
                {
                    i = Convert.ToInt32(Text.Substring(x * 2, 2), 16);
                    inputByteArray[x] = (byte)i;
                }
                des.Key = ASCIIEncoding.ASCII.GetBytes(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
                des.IV = ASCIIEncoding.ASCII.GetBytes(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                return Encoding.Default.GetString(ms.ToArray());
            }
            catch
            {
                return Text;
            }

        }

        public string CurrentVersion = "";
        public string DownLoadUrl = "";
        public object LockerEffectTrd = new object();
        public MainWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Sleeps 1 ms only when the counter runs out, then reloads it. With Count 3 that is one
        /// pause every fourth call.
        /// </summary>
        public class SleepHelper
        {
            public int LoopCount;
            public void SleepByLoop(int Count)
            {
                if (LoopCount > 0)
                {
                    LoopCount--;
                }
                else
                {
                    LoopCount = Count;
                    Thread.Sleep(1);
                }
            }
        }
        /// <summary>
        /// Percent above 100 is clamped, so at 400 px width 25 gives a target of 100 px. The bar
        /// only grows, by 1 px per step on a worker thread.
        /// </summary>
        public void SetProcessBar(int Percent)
        {
            double Rate = Convert.ToDouble(Percent) / 100;
            if (Rate > 1)
            {
                Rate = 1;
            }
            PercentCap.Dispatcher.Invoke(new Action(() =>
            {
                PercentCap.Content = (Rate * 100).ToString() + "%";
            }));

            double MaxValue = 0;
            ProcessBackground.Dispatcher.Invoke(new Action(() =>
            {
                MaxValue = ProcessBackground.ActualWidth;
            }));
            double CalcOffset = Math.Abs(MaxValue * Rate);
            double NeedMoveOffset = 0;
            ProcessBar.Dispatcher.Invoke(new Action(() =>
            {
                NeedMoveOffset = CalcOffset - ProcessBar.Width;
            }));

            if (NeedMoveOffset < 0)
            {
                NeedMoveOffset = 0;
            }
            new Thread(new ThreadStart(() =>
            {
                // The lock makes a later call wait until an earlier animation has finished.
                lock (LockerEffectTrd)
                {
                    SleepHelper helper = new SleepHelper();
                    for (int i = 0; i < NeedMoveOffset; i++)
                    {
                        // Next(1, 5) gives 1 to 4 calls between pauses, so the growth speed looks
                        // irregular.
                        helper.SleepByLoop(new Random(Guid.NewGuid().GetHashCode()).Next(1, 5));
                        try
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // Stops the bar from growing wider than its background.
                                if (ProcessBar.ActualWidth < MaxValue)
                                {
                                    ProcessBar.Width += 1;
                                }
                            }));
                        }
                        catch
                        {
                            //意外退出
                        }
                    }
                }
            })).Start();
        }

        /// <summary>
        /// Arguments come as "-Name value" pairs, e.g. "-Version 1.2 -DownLoadUrl 4A6F". The next
        /// non-blank argument after a name is taken as its value. An unknown name is never cleared,
        /// so it stays pending until another "-" argument replaces it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var CmdArgs = Environment.GetCommandLineArgs();
            string NameOfArg = "";
            foreach (var item in CmdArgs)
            {
                if (item.Trim().Length > 0)
                {
                    if (NameOfArg.Trim().Length > 0)
                    {
                        switch (NameOfArg)
                        {
                            case "Version":
                                CurrentVersion = item;
                                NameOfArg = string.Empty;
                                break;

                            case "DownLoadUrl":
                                DownLoadUrl = Decrypt(item);
                                NameOfArg = string.Empty;
                                break;

                            default:
                                break;
                        }
                    }
                    if (item.StartsWith("-"))
                    {
                        NameOfArg = item.Substring(1);
                    }
                }
            }

            // The old installer is removed first so the existence wait after the download only
            // ends once the new file is written.
            if (File.Exists(MainWindow.GetFullPath(@"\Install.exe")))
            {
                try
                {
                    new FileInfo(MainWindow.GetFullPath(@"\Install.exe")).Delete();
                }
                catch
                {
                    try
                    {
                        File.Delete(MainWindow.GetFullPath(@"\Install.exe"));
                    }
                    catch
                    {
                        MessageBox.Show("错误权限不足,请手动删除目录:" + MainWindow.GetFullPath(@"\Install.exe") + "文件否则无法执行更新!");
                    }


                }
            }
            if (DownLoadUrl == string.Empty)
            {
                Environment.Exit(0);
            }

            new Thread(new ThreadStart(() =>
            {
                SetInstallCaption("正在下载" + DownLoadUrl);
                SetProcessBar(25);
                HttpDownload(DownLoadUrl, MainWindow.GetFullPath(@"\Install.exe"));

                while (!File.Exists(MainWindow.GetFullPath(@"\Install.exe")))
                {
                    Thread.Sleep(100);
                }
                SetProcessBar(100);
                SetInstallCaption("更新文件完成");
                Thread.Sleep(2000);
                try
                {
                    // Starting with "runas" asks for elevation. Any failure, such as a declined
                    // prompt, is ignored and the window still exits.
                    StartProcess(MainWindow.GetFullPath(@"\Install.exe"), "");
                }
                catch
                {

                }
                SetInstallCaption("准备执行");
                Thread.Sleep(2000);
                Environment.Exit(0);
            })).Start();

        }

        public static void StartProcess(string FilePath, string Args)
        {
            var StartInfo = new ProcessStartInfo();
            // With shell execute, the bare file name is looked up in the working directory.
            StartInfo.FileName = System.IO.Path.GetFileName(FilePath);
            StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(FilePath) + "\\";
            StartInfo.UseShellExecute = true;
            StartInfo.Verb = "runas";
            StartInfo.Arguments = Args;
            var NewProcess = new Process() { StartInfo = StartInfo };
            NewProcess.Start();
        }
        public void SetInstallCaption(string Text)
        {
            CurrentText.Dispatcher.Invoke(new Action(() =>
            {
                CurrentText.Content = Text;
            }));
        }


        private void CloseThis(object sender, MouseButtonEventArgs e)
        {
            Environment.Exit(0);
        }
        public bool IsLeftMouseDown = false;
        private void WinHead_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                IsLeftMouseDown = true;
            }
            if (IsLeftMouseDown)
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        DragMove();
                    }));
                    IsLeftMouseDown = false;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Exit is needed because the download thread is a foreground thread and would otherwise
        /// keep the process running.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Environment.Exit(0);
        }
    }
}
