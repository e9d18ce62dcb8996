/*
 * Static helpers for the file server: a machine identifier from WMI with MD5-hashed hardware and
 * MAC fallbacks, a local IP lookup, daily log files and a recursive file listing. The listing is
 * encoded as '?'-separated, '|'-delimited records, with optional version data read by reflection.
 * Further helpers cover length-prefixed UTF-8 chunking, INI reads through the Win32 API, size
 * formatting and a TCP port check. GetFiles sets the static fsRootPath before starting the walk,
 * and GetAllDirectories relies on it to turn full names into relative paths, so the walk is only
 * meaningful when entered through GetFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceModel.Security;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using LanvoZa;
using SuperSocket.SocketBase;


namespace FileServer
{
    public enum AEMessageType
    {
        状态,
        路径,
        升级目录,
        在线终端,
        消息,
        文件上传,
        日志,
        监听,
    }
    public enum EFileMsg
    {
        None,
        FileVersion,
        SQLVersion,
        VerFileInfo,
        ALLVerson
    }
    public enum ETopCurr
    {
        min,
        close,
        SystemButton,
        none
    }

    public static class Common
    {
        public static bool fbRefshText = false;
        public static bool fbListen = false;
        public static string fsListenmsg = "";
        public static bool fbConnect = false;
        public static string fsConnectmsg = "";

        public const string fsVersion = "11.4.0.4";
        public const string fsFileVersion = "11.4.0";

        public static int viPort = 9900;

        public static int viLeft = 20;
        public static int viTop = 50;
        public static int viHeight = 40;
        public static int viWidth = 0;
        public static string IP = "";
        /// <summary>
        /// Root of the current listing, set by GetFiles to RootFilePath plus the requested folder.
        /// GetAllDirectories cuts this root and one separator off each full name.
        /// </summary>
        private static string fsRootPath = "";

         /// <summary>
         /// ANSI Win32 profile read: copies the value, or def when the key is missing, into retVal
         /// and returns the number of characters copied without the terminating null.
         /// </summary>
         [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, Byte[] retVal, int size, string filePath);
        //获取硬件编码
        public static string GetCpuId()
        {
            // Prefers the WMI UUID of Win32_ComputerSystemProduct, retried up to three times. If
            // it never differs from the placeholder set first, falls back to the MD5 of processor
            // ID plus disk serial, then to the MD5 of all MAC addresses, and returns an empty
            // string if both are empty. Failures outside the retry loop are rethrown with a
            // message prefix.
            try
            {
                string cpuInfo = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
                int errCount = 0;
                // A pass that throws, finds no instances or reads the placeholder itself counts as
                // one failure; three failures end the loop.
                while (errCount < 3)//重试
                {
                    try
                    {
                        ManagementClass cimobject1 = new ManagementClass("Win32_ComputerSystemProduct");
                        ManagementObjectCollection moc1 = cimobject1.GetInstances();
                        foreach (ManagementObject mo in moc1)
                        {
                            // Only the first instance is read; a null UUID makes ToString throw,
                            // which the inner catch turns into a failed pass.
                            cpuInfo = mo.Properties["UUID"].Value.ToString();
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                    if (cpuInfo == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    {
                        errCount++;
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                if (cpuInfo == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                {
                    cpuInfo = GetCPUNum() + GetDiskID();
                    if (cpuInfo != "")
                    {

                        cpuInfo = ToMD5(cpuInfo);
                    }
                    else
                    {
                        // The MAC fallback runs only when both processor ID and disk serial came
                        // back empty.
                        cpuInfo = GetMACID();
                        if (cpuInfo != "")
                        {

                            cpuInfo = ToMD5(cpuInfo);
                        }
                    }
                }

                return cpuInfo;
            }
            catch (Exception ex)
            {
                throw new Exception("获取硬件编码异常:" + ex.Message);
            }
        }
        /// <summary>
        /// Same fallback chain as GetCpuId without the WMI UUID step, and any exception yields an
        /// empty string instead of propagating.
        /// </summary>
        public static string GetNewClientNum()
        {
            try
            {
                string cpuInfo = GetCPUNum() + GetDiskID();
                if (cpuInfo != "")
                {
                    cpuInfo = ToMD5(cpuInfo);
                }
                else
                {
                    cpuInfo = GetMACID();
                    if (cpuInfo != "")
                    {
                        cpuInfo = ToMD5(cpuInfo);
                    }
                }
                return cpuInfo;
            }
            catch (Exception)
            {
                return "";
            }
        }
        public static String GetMACID()
        {
            // Joins the hex form of every interface's physical address in enumeration order with
            // no separator, so adding or removing an adapter changes the result. Exceptions are
            // not caught here.
            string macAddr = "";

            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in interfaces)
            {
                macAddr = macAddr + adapter.GetPhysicalAddress();
            }

            return macAddr;
        }
        public static String GetDiskID()
        {
            try
            {
                // Returns the first non-empty disk serial. Appending "" turns a null SerialNumber
                // into an empty string, and any WMI failure also gives an empty string.
                String HDid = "";
                ManagementClass mc = new
                ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection moc1 = mc.GetInstances();
                foreach (ManagementObject mo in moc1)
                {
                    HDid = mo.Properties["SerialNumber"].Value + "";
                    if (HDid != "")
                    {
                        break;
                    }
                }
                return HDid;
            }
            catch (Exception)
            {
                return "";
            }

        }
        public static String GetCPUNum()
        {
            try
            {
                // Both branches break, so only the first processor's ID is read, empty or not.
                String cpuInfo = "";
                ManagementClass cimobject1 = new
                ManagementClass("Win32_Processor");
                ManagementObjectCollection moc1 = cimobject1.GetInstances();
                foreach (ManagementObject mo in moc1)
                {
                    cpuInfo = mo.Properties["ProcessorId"].Value + "";
                    if (cpuInfo != "")
                    {
                        break;
                    }
                    break;
                }
                return cpuInfo;
            }
            catch (Exception)
            {
                return "";
            }
        }
        ///32位加密
        public static string ToMD5(string vsValue)
        {
            // Hashes the string's bytes in the system default code page, so non-ASCII input can
            // hash differently on machines with different code pages. The result is 32 uppercase
            // hex characters once the dashes from BitConverter are removed.
            byte[] bytValue, bytHash;
            bytValue = System.Text.Encoding.Default.GetBytes(vsValue);
            System.Security.Cryptography.MD5 md5 = new
            System.Security.Cryptography.MD5CryptoServiceProvider();
            bytHash = md5.ComputeHash(bytValue);
            vsValue = BitConverter.ToString(bytHash).Replace("-", "");
            return vsValue;
        }
        public static double toDouble(this object obj)
        {
            try
            {
                return Convert.ToDouble(obj);
            }
            catch (Exception)
            {
                return 0;
            }

        }

        public static string[] splitStr(string splitVal, string splitStr)
        {
            // Swaps the delimiter for a fixed marker and splits on that marker, so a delimiter
            // containing regex metacharacters is still matched literally. For example,
            // splitStr("a||b", "||") gives "a" and "b", but input already containing the marker
            // also splits there.
            splitVal = splitVal.Replace(splitStr, "@@@@");
            string[] tempArray = System.Text.RegularExpressions.Regex.Split(splitVal, "@@@@");
            return tempArray;
        }

        /// <summary>
        /// 获取Ip地址
        /// </summary>
        /// <returns></returns>
        public static string GetIP()
        {
            // Takes the first address of the first IP-enabled adapter that lists one, which may be
            // IPv4 or IPv6 depending on WMI order. A non-empty static IP overrides the result
            // after the query, and finding no address gives 127.0.0.1.
            string nicMac = "";
            string nicIP = "";
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection ret = mc.GetInstances();
            foreach (ManagementObject item in ret)
            {
                if ((bool)item["IPEnabled"] == true)
                {
                    nicMac += item["MACAddress"].ToString();
                    string[] ip = (string[])item["IPAddress"];
                    if (ip.Length > 0)
                    {
                        nicIP = ip[0];
                        break;
                    }
                }

            }
            if (IP != "")
            {
                return IP;
            }
            return nicIP == "" ? "127.0.0.1" : nicIP;
        }


        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="vsString"></param>
        public static void WriteLog(string vsString, bool fbIn = true)
        {
            try
            {
                // Passing false skips logging entirely. Otherwise the entry is appended to a
                // per-day file under a folder in the application base directory, created on first
                // use, as a timestamp line, the text and a blank line. Any I/O failure only
                // reaches the console.
                if (fbIn == false)
                {
                    return;
                }
                string fsPath = AppDomain.CurrentDomain.BaseDirectory + "服务器日志";
                if (!Directory.Exists(fsPath))
                {
                    Directory.CreateDirectory(fsPath);
                }
                string fsFilename = fsPath + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                using (StreamWriter sw = new StreamWriter(fsFilename, true))
                {
                    sw.WriteLine(DateTime.Now + "\r\n" + vsString + "\r\n");
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        public static void WriteLog_Cache_Error(string vsString)
        {
            WriteLog_Cache(vsString, false);
        }
        public static void WriteLog_Cache(string vsString, bool fbInfo = true)
        {
            try
            {
                // Same per-day append format as WriteLog; fbInfo false switches to the separate
                // error folder.
                string fsPath = AppDomain.CurrentDomain.BaseDirectory + "缓存日志";
                if (!fbInfo)
                {
                    fsPath = AppDomain.CurrentDomain.BaseDirectory + "缓存日志_异常";
                }
                if (!Directory.Exists(fsPath))
                {
                    Directory.CreateDirectory(fsPath);
                }
                string fsFilename = fsPath + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                using (StreamWriter sw = new StreamWriter(fsFilename, true))
                {
                    sw.WriteLine(DateTime.Now + "\r\n" + vsString + "\r\n");
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        #region 遍历文件

        /// <summary>
        /// Depth-first walk: all subdirectories are listed before the current folder's own files,
        /// and those files go newest write time first. The three named files and zero-length files
        /// are skipped. Every other file adds to count and size even when its format writes no
        /// record, and records are appended to vsFileInfo, each ending with '?'.
        /// </summary>
        private static void GetAllDirectories(string vsRootPath, EFileMsg eFileMsg, ref string vsFileInfo, ref long count, ref long size)
        {
            string[] subdirectoryEntries = Directory.GetDirectories(vsRootPath);
            foreach (string subdirectory in subdirectoryEntries)
            {
                GetAllDirectories(subdirectory, eFileMsg, ref vsFileInfo, ref count, ref size);
            }
            var files = Directory.GetFiles(vsRootPath);

            //按修改时间排序
            files = files.OrderByDescending(A => new FileInfo(A).LastWriteTime).ToArray();

            foreach (string fileName in files)
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Name.ToLower() == "system.ini" || fi.Name.ToLower() == "ahcsystem.ini" || fi.Name.ToLower() == "amsversioncheck.exe" || fi.Length == 0)
                {
                    continue;
                }
                count++; size += fi.Length;

                //文件
                string vsPath = fi.FullName.Replace(fsRootPath + "\\", "");
                // The Substring path applies whenever the full name is longer than the root plus a
                // separator, which holds for every file found under the root; the Replace result
                // only stands otherwise.
                if (fi.FullName.Length > fsRootPath.Length + 1)
                {
                    vsPath = fi.FullName.Substring(fsRootPath.Length + 1);
                }
                // FileVersion writes path|time|length|version for DLLs and path|time|length| for
                // other files, and None writes path|time|length. SQLVersion writes path|version
                // only for DLL or EXE files with a non-empty version, VerFileInfo writes
                // path|time|length only for DLL or EXE files, and any other value writes nothing.
                // For example, a 2048-byte a.exe under sub gives "sub\a.exe|<time>|2048?" in None
                // mode, with the time formatted by the current culture.
                if (eFileMsg == EFileMsg.FileVersion)
                {
                    //文件版本
                    if (fi.Extension.ToLower() == ".dll")
                    {
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileName);
                        vsFileInfo += vsPath + "|" + fi.LastWriteTime + "|" + fi.Length + "|" + versionInfo.FileVersion + "?";
                    }
                    else
                    {
                        vsFileInfo += vsPath + "|" + fi.LastWriteTime + "|" + fi.Length + "|?";
                    }
                }
                else if (eFileMsg == EFileMsg.None)
                {
                    vsFileInfo += vsPath + "|" + fi.LastWriteTime + "|" + fi.Length + "?";
                }
                else if (eFileMsg == EFileMsg.SQLVersion)
                {
                    if (fi.Extension.ToLower() == ".dll" || fi.Extension.ToLower() == ".exe")
                    {
                        //获得SQL组件 版本
                        string val = GetSqlVersion(fileName, fi.Name);
                        if (val != "")
                        {
                            vsFileInfo = vsFileInfo + vsPath + "|" + val + "?";
                        }
                    }
                }
                else if (eFileMsg == EFileMsg.VerFileInfo)
                {
                    if (fi.Extension.ToLower() == ".dll" || fi.Extension.ToLower() == ".exe")
                    {
                        vsFileInfo = vsFileInfo + vsPath + "|" + fi.LastWriteTime + "|" + fi.Length + "?";
                    }
                }
            }
        }
        /// <summary>
        /// abegin.exe is probed with the type part UpdateABegin and every other file with
        /// InterFace; only that part is used by CallDLLPro. A null property value or any exception
        /// yields an empty string.
        /// </summary>
        private static string GetSqlVersion(string file, string name)
        {
            try
            {
                object result = "";
                if (name.ToLower() == "abegin.exe")
                {
                    CallDLLPro(file, "UpdateABegin.Vl当前组件版本", name, ref result);
                }
                else
                {
                    CallDLLPro(file, "InterFace.Vl当前组件版本", name, ref result);
                }
                return result + "";
            }
            catch (Exception)
            {
                return "";
            }
        }
        #region 反射类
        /// <summary>
        /// Loads the assembly and builds the type name from the file name minus its last four
        /// characters plus the part of vsPerName before the first dot, then reads the static
        /// property Vl当前组件版本 into vsResult. For example, "Foo.dll" with "InterFace.X" looks up type
        /// "Foo.InterFace". Returns error text on failure and "" otherwise, including when the
        /// property is absent, in which case vsResult keeps its passed value.
        /// </summary>
        public static string CallDLLPro(string vsDllFileName, string vsPerName, string fileName, ref object vsResult)
        {
            try
            {
                //加载程序集
                Assembly assembly = Assembly.LoadFile(vsDllFileName);
                if (assembly == null)
                {
                    return "组件[" + assembly + "]加载失败，可能文件不存在.";
                }
                string[] vsPers = vsPerName.Split('.');
                string typeName = fileName.Substring(0, fileName.Length - 4) + "." + vsPers[0];
                //获取类的类型
                Type type = assembly.GetType(typeName);
                if (type == null)
                {
                    return "接口类[" + typeName + "]调用失败，可能类名不存在.";
                }
                PropertyInfo property = type.GetProperty("Vl当前组件版本");
                if (property != null)
                {
                    vsResult = property.GetValue(type, null);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }
        #endregion

        #endregion


        /// <summary>
        /// 获取目录下所有文件
        /// </summary>
        /// <param name="defaultFile"></param>
        /// <returns></returns>
        public static string GetFiles(string defaultFile, EFileMsg eFileMsg = EFileMsg.None)
        {
            // The folder name 测试 is replaced by UpdateFileFolder. RootFilePath must be non-empty
            // because its last character is read first, and one trailing backslash is dropped
            // before joining. Returns "" when the folder is missing or yields no records;
            // otherwise the final '?' is removed so records are separated rather than terminated.
            string vsFileInfo = "";
            if (defaultFile == "测试")
            {
                defaultFile = LanvoZa.IntegratedServer.UpdateFileFolder;
            }
            string fsRoot = LanvoZa.IntegratedServer.RootFilePath;
            if (fsRoot.Substring(fsRoot.Length - 1) == "\\")
            {
                fsRoot = fsRoot.Substring(0, fsRoot.Length - 1);
            }
            fsRootPath = fsRoot + "\\" + defaultFile;
            if (Directory.Exists(fsRootPath))
            {
                long count = 0, size = 0;
                GetAllDirectories(fsRootPath, eFileMsg, ref vsFileInfo, ref count, ref size);
                if (vsFileInfo != "")
                {
                    return vsFileInfo.Substring(0, vsFileInfo.Length - 1);
                }
            }
            return "";
        }
        public static byte[] GetBytes(string data, int length)
        {
            // Splits the UTF-8 bytes into chunks of at most length bytes, each prefixed by its
            // byte count as zero-padded ASCII digits; for example, "abcde" with length 2 gives
            // "0002ab0002cd0001e". Empty data, or a length of zero or less, returns an empty
            // array. A chunk can split a multi-byte character, and counts above 9999 take more
            // than four digits.
            var srcBytes = Encoding.UTF8.GetBytes(data);
            var returnBytes = new byte[] { };
            var srcLength = srcBytes.Length;
            var i = 0;
            do
            {
                var takeBytes = (srcBytes.Skip(i).Take(length)).ToArray(); //分测试段
                if (takeBytes.Length == 0)
                {
                    break;
                }
                var takeLength = Encoding.UTF8.GetBytes(takeBytes.Length.ToString().PadLeft(4, '0'));//长度
                var currentBytes = takeLength.Concat(takeBytes).ToArray();
                returnBytes = returnBytes.Concat(currentBytes).ToArray();
                i += length;
            } while (i < srcBytes.Length);
            return returnBytes;
        }
        public static string ReadIni(string Ident, string vsDefault = "")
        {
            // Reads key Ident from section 参数设置 of the INI file named after the entry assembly
            // with its extension changed to .ini, getting vsDefault when the key is absent.
            string fileName = Assembly.GetEntryAssembly().Location;
            fileName = Path.ChangeExtension(fileName, ".ini");
            string Section = "参数设置";
            Byte[] Buffer = new Byte[65535];
            // The size passed is one less than the buffer length, since GetUpperBound returns the
            // last index.
            int bufLen = GetPrivateProfileString(Section, Ident, vsDefault, Buffer, Buffer.GetUpperBound(0), fileName);
            //必须设定0（系统默认的代码页）的编码方式，否则无法支持中文
            string s = Encoding.GetEncoding(0).GetString(Buffer);
            // The whole buffer is decoded and then cut to the returned count; any '\0' left inside
            // that cut is removed and surrounding whitespace trimmed.
            s = s.Substring(0, bufLen);
            s = s.Replace("\0", "");
            return s.Trim();

        }

        /// <summary>
        /// 读取AMS中AMSConfig.ini文件中指定Section指定Key的值
        /// </summary>
        /// <param name="Ident"></param>
        /// <param name="vsDefault"></param>
        /// <returns></returns>
        public static string ReadIniAMSConfig(string Ident, string vsDefault = "")
        {
            // Same read as ReadIni, but from AMSConfig.ini in the application base directory.
            string fileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "AMSConfig.ini";
            string Section = "参数设置";
            Byte[] Buffer = new Byte[65535];
            int bufLen = GetPrivateProfileString(Section, Ident, vsDefault, Buffer, Buffer.GetUpperBound(0), fileName);
            //必须设定0（系统默认的代码页）的编码方式，否则无法支持中文
            string s = Encoding.GetEncoding(0).GetString(Buffer);
            s = s.Substring(0, bufLen);
            s = s.Replace("\0", "");
            return s.Trim();

        }
        /// <summary>
        /// 获取文件大小
        /// </summary>
        /// <param name="len"></param>
        /// <returns></returns>
        public static string toSize(long len)
        {
            // Divides by 1024 until the value is under 1024 or GB is reached, printing at most two
            // decimals in the current culture. For example, 1536 gives "1.5 KB", 2 TB stays "2048
            // GB", and negative values stay in bytes.
            string[] units = { "B", "KB", "MB", "GB" };
            int index = 0;
            double size = len;
            while (size >= 1024 && index + 1 < units.Length)
            {
                index++;
                size /= 1024;
            }
            string str = string.Format("{0:0.##} {1}", size, units[index]);
            return str;
        }
        /// <summary>
        /// true 未被占用 false 被占用
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool IsAvailablePort(int port)
        {
            // Returns false when any active TCP connection uses the port locally or any TCP
            // listener holds it. UDP is not checked, and the result is a snapshot that can change
            // right after.
            bool isAvailable = true;
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray
              = ipGlobalProperties.GetActiveTcpConnections();
            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
            {
                if (tcpi.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            IPEndPoint[] ipEndPointArray = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in ipEndPointArray)
            {
                if (endPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            return isAvailable;
        }
    }
}
