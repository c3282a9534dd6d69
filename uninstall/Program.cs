/*
 * Uninstalls Zaltemex from a Windows machine. It ends the Zaltemex and adb processes, then reads
 * the install folder from HKLM, trying SOFTWARE\WOW6432Node first and plain SOFTWARE second. Next
 * it unpins taskbar entries, deletes the desktop and Start menu shortcuts, empties the install
 * folder and deletes the product and Uninstall registry keys. The folder path read at the start is
 * reused by the folder cleanup and by the last step, which writes and starts a batch file that
 * removes the uninstaller executable. Every registry key is opened writable under LocalMachine, so
 * the run needs write access there.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace uninstall
{
    internal class Program
    {
        private static string ApplicationData = Environment.CurrentDirectory;

        /// <summary>
        /// Win32 show-window values passed as nShowCmd; several names share a value, e.g. SW_NORMAL
        /// and SW_SHOWNORMAL are both 1.
        /// </summary>
        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }

        /// <summary>
        /// deleteTask calls this with the verb "TaskbarunPin" on each pinned Zaltemex entry.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile,
                    string lpParameters, string lpDirectory, ShowCommands nShowCmd);

        //加载系统资源
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr LoadLibrary(string lpLibFileName);
        //获取系统标注资源 
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern int LoadString(IntPtr hInstance, uint wID, StringBuilder lpBuffer, int nBufferMax);

        // 打开文件
        [DllImport("kernel32.dll")]
        public static extern uint WinExec(string lpCmdLine, uint uCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// The install path is read before anything is deleted because the registry keys holding it
        /// are removed near the end; processes are killed first so their files are not held open
        /// while the folder is emptied.
        /// </summary>
        private static void Main(string[] args)
        {
            execProcess("taskkill", "/F /IM Zaltemex.exe /T");
            execProcess("taskkill", "/F /IM adb.exe /T");
            // getAppPath returns an empty string when any key or the value is missing, so the
            // empty check below selects the fallback lookup under plain SOFTWARE.
            String appPath = getAppPath(@"SOFTWARE\WOW6432Node", "Zaltemex");
            if (string.Empty.Equals(appPath))
            {
                appPath = Program.getAppPath(@"SOFTWARE", "Zaltemex");
            }
            if (!string.Empty.Equals(appPath))
            {
                // Collapses doubled backslashes, e.g. a stored value C:\\App becomes C:\App.
                appPath = appPath.Replace("\\\\", "\\");
            }

            deleteTask();

            deleteQuickLink();

            deleteStartMenu();

            // The existence check matters because GetFileSystemInfos throws
            // DirectoryNotFoundException for a missing folder.
            if (!string.Empty.Equals(appPath) && Directory.Exists(appPath))
            {
                delectDir(appPath);
                
            }
            // Both the product key and its Uninstall entry are removed under SOFTWARE and
            // SOFTWARE\WOW6432Node; deleteRegedit does nothing for a key that is absent.
            deleteRegedit(@"SOFTWARE\WOW6432Node", "Zaltemex");
            deleteRegedit(@"SOFTWARE", "Zaltemex");
            deleteRegedit(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "Zaltemex");
            deleteRegedit(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Zaltemex");
            if (!string.Empty.Equals(appPath))
            {
                // Only run with a known path, since the batch file is written into the install
                // folder.
                DeleteItself(appPath);
            }
           
        }

        /// <summary>
        /// Starts the command without a window and waits at most one second; a process still
        /// running after that is left running, and its exit code is not checked.
        /// </summary>
        private static void execProcess(string cmd, string parameter)
        {
            using (Process exep = new Process())
            {
                exep.StartInfo.FileName = cmd;
                exep.StartInfo.Arguments = parameter;
                exep.StartInfo.UseShellExecute = false;
                exep.StartInfo.CreateNoWindow = true;
                exep.StartInfo.RedirectStandardOutput = true;
                exep.Start();
                exep.WaitForExit(1000);//1秒
            }
        }

        /// <summary>
        /// Deletes the direct children of srcPath, removing subfolders with their contents and
        /// files one by one, while the folder itself stays. Files whose name contains
        /// ZaltemexUninstall.exe are skipped because DeleteItself removes that file later. Each
        /// entry has its own try, so one locked item logs a message and the remaining entries are
        /// still attempted.
        /// </summary>
        private static void delectDir(string srcPath)
        {
            DirectoryInfo dir = new DirectoryInfo(srcPath);
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();
            foreach (FileSystemInfo i in fileinfo)
            {
                try
                {
                    if (i is DirectoryInfo)
                    {
                        DirectoryInfo subdir = new DirectoryInfo(i.FullName);
                        subdir.Delete(true);
                        Console.WriteLine("===========delete dir ====" + i.FullName);
                    }
                    else
                    {
                       // ZaltemexUninstall.exe
                        if(i.Name.IndexOf("ZaltemexUninstall.exe") >-1)
                        {
                            continue;
                        }
                        File.Delete(i.FullName);
                        Console.WriteLine("===========delete dir ====" + i.FullName);
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine("===========delete dir failed====" + err.Message);
                }
            }
        }

        /// <summary>
        /// The script deletes ZaltemexUninstall.exe in a loop until the file is gone, so it keeps
        /// retrying while the file is still locked, and then deletes the script itself through %0.
        /// WinExec with 0 (SW_HIDE) starts it hidden and returns without waiting, so this process
        /// can exit and release the file.
        /// </summary>
        private static void DeleteItself(string appPath)
        {
            String batFile = appPath + "\\DeleteItself.bat";
            using (StreamWriter sw = new StreamWriter(batFile, false, Encoding.Default))
            {
                //使用命令
                string cmdstr = ":del\r\n del \"{0}\"\r\nif exist \"{0}\" goto del\r\ndel %0\r\n";

                sw.Write(string.Format(cmdstr, appPath + "\\ZaltemexUninstall.exe"));
            }

            WinExec("\"" + batFile + "\"", 0);
        }

        /// <summary>
        /// Checks only the current user's desktop folder.
        /// </summary>
        private static void deleteQuickLink()
        {
            String deskTop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            String deskTopLink = deskTop + "\\Zaltemex.lnk";

            if (File.Exists(deskTopLink))
            {
                File.Delete(deskTopLink);
            }
        }

        /// <summary>
        /// Deletes the shortcut first, then the Zaltemex folder recursively, so any other entries
        /// left in that folder are removed too.
        /// </summary>
        private static void deleteStartMenu()
        {
            String startMenu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu);
            String startFile = startMenu + "\\Zaltemex\\Zaltemex.lnk";
            if (File.Exists(startFile))
            {
                File.Delete(startFile);
            }

            String startDir = startMenu + "\\Zaltemex";
            if (Directory.Exists(startDir))
            {
                Directory.Delete(startDir, true);
            }
        }

        /// <summary>
        /// Scans the current user's pinned taskbar folder and returns early when it is missing,
        /// since GetFileSystemInfos would throw; any entry whose name contains Zaltemex is handed
        /// to ShellExecute, whose result is ignored.
        /// </summary>
        private static void deleteTask()
        {
            string quickLinkDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar";
            DirectoryInfo dir = new DirectoryInfo(quickLinkDir);
            if (!dir.Exists)
            {
                return;
            }
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();
            foreach (FileSystemInfo i in fileinfo)
            {
                if (i.Name.IndexOf("Zaltemex") > -1)
                {
                    Program.ShellExecute(IntPtr.Zero, "TaskbarunPin", i.FullName, null, null, ShowCommands.SW_SHOW);
                }

            }
        }

        /// <summary>
        /// The subkey is opened only to test that it exists; DeleteSubKeyTree then removes it with
        /// all its children, and nothing happens when either key is missing.
        /// </summary>
        private static void deleteRegedit(string keyName, string subkey)
        {
            Microsoft.Win32.RegistryKey regkeyparent = Registry.LocalMachine.OpenSubKey(keyName, true);
            if (regkeyparent != null)
            {
                Microsoft.Win32.RegistryKey regkey = regkeyparent.OpenSubKey(subkey, true);

                if (regkey != null)
                {
                    regkeyparent.DeleteSubKeyTree(subkey);
                }
            }


        }

        /// <summary>
        /// Reads InstallPath from HKLM\keyName\subKeyName\SetupInfo, returning an empty string when
        /// any level or the value is absent.
        /// </summary>
        private static string getAppPath(string keyName, string subKeyName)
        {
            string installPath = "";
            //检索指定的子项
            RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName, true);
            if (softwareKey != null)
            {
                RegistryKey subKey = softwareKey.OpenSubKey(subKeyName, true);
                if (subKey != null)
                {
                    RegistryKey setUpKey = subKey.OpenSubKey("SetupInfo", true);
                    if (setUpKey != null)
                    {
                        installPath = setUpKey.GetValue("InstallPath") != null ? setUpKey.GetValue("InstallPath").ToString() : String.Empty;
                    }
                }
            }

            return installPath;
        }

        /// <summary>
        /// Loads the localized text of the pin or unpin command from Shell32's string table, then
        /// walks the file's shell verbs through the Shell.Application COM object and invokes the
        /// first whose name matches that text exactly. Returns true after invoking, false when no
        /// verb matches, and throws FileNotFoundException for a missing file.
        /// </summary>
        public static bool PinUnpinTaskbar(string filePath, bool pin)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(filePath);
            }

            int MAX_CHARS = 255;
            int actionNumber = pin ? 5386 : 5387; // 5386:Pin to Tas&kbar, 5387:Unpin from Tas&kbar

            StringBuilder resourceValue = new StringBuilder(MAX_CHARS);

            // The buffer holds up to 255 characters; a longer resource string is cut off and then
            // would not match any verb name.
            LoadString(LoadLibrary("Shell32.dll"), (uint)actionNumber, resourceValue, MAX_CHARS);

            string actionString = resourceValue.ToString();

            string path = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileName(filePath);

            dynamic shellApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            dynamic directory = shellApplication.NameSpace(path);
            dynamic link = directory.ParseName(fileName);

            dynamic verbs = link.Verbs();
            for (int i = 0; i < verbs.Count(); i++)
            {
                dynamic verb = verbs.Item(i);
                if (verb.Name.Equals(actionString))
                {
                    verb.DoIt();

                    return true;
                }
            }

            return false;
        }

       
    }

   
}
