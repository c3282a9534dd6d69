using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ConsoleApp2
{
    internal class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Returns -1 when the install folder, its config folder or its records file is missing or
        /// empty, and 0 after syncing.
        /// </summary>
        private static int Main(string[] args)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // 32-bit installs on 64-bit Windows register under WOW6432Node, so that view is tried
            // first. The plain SOFTWARE key is the fallback, and an empty string means neither was
            // found.
            string app_path = getAppPath(@"SOFTWARE\WOW6432Node", "Mirroid");
            if (string.Empty.Equals(app_path))
            {
                app_path= getAppPath(@"SOFTWARE", "Mirroid");
            }
            if (!string.Empty.Equals(app_path))
            {
                // Collapses doubled backslashes in the stored install path before folder paths are
                // built from it.
                app_path=app_path.Replace("\\\\", "\\");
            }
            DirectoryInfo folder = new DirectoryInfo(app_path+"\\config");
            if (!folder.Exists)
            {
                return -1;
            }
            string recordsfile = app_path + "\\config\\records";
            if (!File.Exists(recordsfile))
            {
                return -1;
            }
            string recordString = File.ReadAllText(recordsfile, new UTF8Encoding(false));
            if (recordString == null || "".Equals(recordString))
            {
                return -1;
            }
            JObject sourceObject = JObject.Parse(recordString);
            string filePath = path + "\\Mirroid\\keyMapConfigs\\others\\";

            if (!Directory.Exists(filePath))
                Directory.CreateDirectory(filePath);
            string localRecordsFile = filePath + "records";
            if (!File.Exists(localRecordsFile))
            {
                // File.Create returns an open stream. It is disposed at once so that WriteAllText
                // can open the same file.
                File.Create(localRecordsFile).Dispose();
                JObject json = new JObject();
                // Seeds the index with an empty JSON object so the Parse below succeeds on a first
                // run.
                File.WriteAllText(localRecordsFile, JsonConvert.SerializeObject(json), new UTF8Encoding(false));
            }
            JObject localObject = JObject.Parse(File.ReadAllText(localRecordsFile, new UTF8Encoding(false)));
            foreach (var item in sourceObject)//遍历json对象
            {
                string fileName = item.Key;
                string displayName = item.Value["name"].ToString();
                // Custom profiles are skipped here and handled by checkCustomeConfig once this
                // index is saved.
                if ("自定义配置".Equals(displayName))//是否需要去解析自定义配置
                {
                    continue;
                }
                if (!isConstansFile(localObject, fileName))//key如果不存在就添加
                {
                    if (File.Exists(app_path + "\\config\\" +fileName + ".json"))//物理文件存在添加（防止已经存在里面的文件不存在的情况）
                    {
                        // A file already in the target folder but absent from the index is kept as it
                        // is and only indexed. Existing files are never overwritten.
                        if (!File.Exists(filePath + fileName + ".json"))
                            File.Copy(app_path + "\\config\\"+fileName + ".json", filePath + fileName + ".json");
                        addRecordConfig(localObject, fileName, displayName);
                    }
                }else                                                          //如果存在就覆盖
                {
                    // An indexed entry whose file has gone is copied again and its record is
                    // reset. Existing files are never overwritten.
                    if (!File.Exists(filePath + fileName + ".json") && File.Exists(app_path + "\\config\\" + fileName + ".json"))          //暂时只覆盖文件不存在的情况
                    {
                        File.Copy(app_path + "\\config\\"+fileName + ".json", filePath + fileName + ".json");
                        modifyRecordConfig(localObject, fileName, displayName);
                    }
                }
            }
            // Must be saved before checkCustomeConfig, which reads the index back from disk.
            File.WriteAllText(localRecordsFile, JsonConvert.SerializeObject(localObject), new UTF8Encoding(false));
            checkCustomeConfig(localRecordsFile,sourceObject,app_path,filePath);
            return 0;
        }
        private static void checkCustomeConfig(String recordsfile,JObject sourceObject,string appPath,string filePath)
        {
            JObject jsonData = JObject.Parse(File.ReadAllText(recordsfile, new UTF8Encoding(false)));
            foreach (var item in sourceObject)
            {
                string fileName = item.Key;
                string displayName = item.Value["name"].ToString();
                // Custom entries are matched by display name rather than key. After the first one
                // is added, later custom entries in the same run are treated as present.
                if ("自定义配置".Equals(displayName) && !isCustomeConfig(jsonData, displayName) && File.Exists(appPath + "\\config\\" + fileName + ".json"))
                {
                    Console.WriteLine("================add  keyName =================" + fileName+ " displayName:"+ displayName);
                    if (!File.Exists(filePath + fileName + ".json"))
                        File.Copy(appPath + "\\config\\" + fileName + ".json", filePath + fileName + ".json");
                    addRecordConfig(jsonData, fileName, displayName);
                }
            }
            File.WriteAllText(recordsfile, JsonConvert.SerializeObject(jsonData), new UTF8Encoding(false));
        }
        private static string getAppPath(string keyName,string subKeyName)
        {
            String installPath = "";
            RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (softwareKey != null)
            {
                RegistryKey registryKeyMirroid = softwareKey.OpenSubKey(subKeyName, false);
                if (registryKeyMirroid != null)
                {
                    RegistryKey registryKey = registryKeyMirroid.OpenSubKey("SetupInfo", false);
                    if (registryKey != null)
                    {
                        installPath = registryKey.GetValue("InstallPath") != null ? registryKey.GetValue("InstallPath").ToString() : string.Empty;
                    }
                }
            }
            return installPath;
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="jObject"></param>
        /// <param name="fileName"></param>
        /// <param name="displayName"></param>
        public static void addRecordConfig(JObject jObject,string fileName,string displayName)
        {
            // A duplicate key leaves the existing record untouched. JObject.Add would throw on it.
            if (!isConstansFile(jObject, fileName))
            {
                JObject json = new JObject();
                json.Add("name", displayName);
                json.Add("time", "0");
                json.Add("type", "1");
                jObject.Add(fileName, json);
            }
        }
        //修改

      
        public static void modifyRecordConfig(JObject jObject, string fileName, string displayName)
        {
            // Removed first because JObject.Add throws when the property already exists.
            if (isConstansFile(jObject, fileName))
            {
                jObject.Remove(fileName);
            }
            JObject json = new JObject();
            json.Add("name", displayName);
            json.Add("time", "0");
            json.Add("type", "1");
            jObject.Add(fileName, json);
        }
        //查询
        public static bool isConstansFile(JObject jObject, string fileName)
        {

            foreach (var item in jObject)//遍历json对象
            {
                //得到json对象具体属性
                string keyName = item.Key;
                // Ordinal, case-sensitive match. A null name never matches.
                if (fileName != null && fileName.Equals(keyName))
                {
                    return true;
                }
            }
            return false;
        }
        public static bool isCustomeConfig(JObject jObject,string name)
        {
            foreach (var item in jObject)
            {
                string displayName = item.Value["name"].ToString();
                if (name != null && name.Equals(displayName))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
