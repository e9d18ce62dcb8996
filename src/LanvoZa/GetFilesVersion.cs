using System;
using System.Text;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using System.IO;
using FileServer;


namespace LanvoZa
{
    public partial class GetFilesVersionCommand : Command
    {
        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {

            var data = requestInfo.Header.ToString().Split(Command.Separator);
            if (data[1].ToUpper().EndsWith("VERSION"))
            {
                string sRootpath = data[0];
                string sType = string.Empty;
                string strFileInfo = "";
                // Requests share the info files, so one runs the check at a time.
                lock (IntegratedServer.objCacheLock)
                {
                    try
                    {
                        strFileInfo = Common.GetFiles(sRootpath, EFileMsg.VerFileInfo);
                        string strSuccess = IntegratedServer.RootFilePath + "\\AHCFilesInfo.txt";
                        string strSuccess1 = IntegratedServer.RootFilePath + "\\AHCFilesSQLInfo.txt";
                        bool b = false;

                        if (File.Exists(strSuccess))
                        {
                            string str = File.ReadAllText(strSuccess, Encoding.GetEncoding("UTF-8"));
                            if (str == strFileInfo)
                            {
                                strFileInfo = "";
                            }
                            else
                            {
                                b = true;
                                File.WriteAllText(strSuccess1, "", Encoding.GetEncoding("UTF-8"));
                                File.WriteAllText(strSuccess, strFileInfo, Encoding.GetEncoding("UTF-8"));
                            }
                        }
                        else
                        {
                            b = true;
                            File.WriteAllText(strSuccess1, "", Encoding.GetEncoding("UTF-8"));
                            File.WriteAllText(strSuccess, strFileInfo, Encoding.GetEncoding("UTF-8"));

                        }

                        if (b)
                        {
                            strFileInfo = "";
                            if (File.Exists(IntegratedServer.RootFilePath + "\\" + sType + "\\AMSVersionCheck.exe"))
                            {
                                var checker = System.Diagnostics.Process.Start(IntegratedServer.RootFilePath + "\\" + sType + "\\AMSVersionCheck.exe");
                                string result = "";
                                // Waits for the result until the check program has ended.
                                bool fbExited = false;
                                while (result == "" && !fbExited)
                                {
                                    fbExited = checker.HasExited;
                                    result = File.ReadAllText(strSuccess1, Encoding.GetEncoding("UTF-8"));
                                    if (result == "" && !fbExited)
                                    {
                                        System.Threading.Thread.Sleep(100);
                                    }
                                }
                                strFileInfo = result;

                            }
                        }
                        else
                        {
                            strFileInfo = File.ReadAllText(strSuccess1, Encoding.GetEncoding("UTF-8"));
                        }

                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog("VERSION异常：" + ex.Message, true);
                        strFileInfo = "";
                    }
                }

                strFileInfo = strFileInfo.Length + "*" + strFileInfo;
                session.Send(requestInfo.Key);
                session.Send(strFileInfo);
            }
        }
    }
}
