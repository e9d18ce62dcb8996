/*
 * Handles GetFilesVersion requests whose second header field ends in "VERSION". It builds a file
 * listing for the root path in the first field and compares it with the listing saved in
 * AHCFilesInfo.txt under RootFilePath. On a change it clears AHCFilesSQLInfo.txt, saves the new
 * listing and runs AMSVersionCheck.exe, polling until that program writes a result or exits. When
 * nothing changed, the reply is the stored content of AHCFilesSQLInfo.txt. The reply is the
 * request key, then "length*text"; other requests get no reply here.
 */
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

            var data = requestInfo.Header.Split(Command.Separator);
            // The match ignores case. A header with no separator has no second field, and indexing
            // it throws outside the try block.
            if (data[1].ToUpper().EndsWith("VERSION"))
            {
                string sRootpath = data[0];
                // sType stays empty, so the program path below resolves to the root folder itself.
                string sType = string.Empty;
                string strFileInfo = "";
                // Requests share the info files, so one runs the check at a time.
                lock (IntegratedServer.objCacheLock)
                {
                    try
                    {
                        strFileInfo = Common.GetFiles(sRootpath, EFileMsg.VerFileInfo);
                        string strInfoPath = IntegratedServer.RootFilePath + "\\AHCFilesInfo.txt";
                        string strSQLInfoPath = IntegratedServer.RootFilePath + "\\AHCFilesSQLInfo.txt";
                        bool fbChanged = false;

                        if (File.Exists(strInfoPath))
                        {
                            string str = File.ReadAllText(strInfoPath, Encoding.GetEncoding("UTF-8"));
                            // An unchanged listing leaves fbChanged false, so the branch at the
                            // end returns the stored result without rerunning the check program.
                            if (str == strFileInfo)
                            {
                                strFileInfo = "";
                            }
                            else
                            {
                                fbChanged = true;
                                // The result file is emptied before the check program starts. The
                                // polling loop can then treat any non-empty content as the new
                                // result, never as the previous one.
                                File.WriteAllText(strSQLInfoPath, "", Encoding.GetEncoding("UTF-8"));
                                File.WriteAllText(strInfoPath, strFileInfo, Encoding.GetEncoding("UTF-8"));
                            }
                        }
                        else
                        {
                            fbChanged = true;
                            File.WriteAllText(strSQLInfoPath, "", Encoding.GetEncoding("UTF-8"));
                            File.WriteAllText(strInfoPath, strFileInfo, Encoding.GetEncoding("UTF-8"));

                        }

                        if (fbChanged)
                        {
                            // If the check program is missing, the reply text stays empty and the
                            // client receives "0*".
                            strFileInfo = "";
                            if (File.Exists(IntegratedServer.RootFilePath + "\\" + sType + "\\AMSVersionCheck.exe"))
                            {
                                var checker = System.Diagnostics.Process.Start(IntegratedServer.RootFilePath + "\\" + sType + "\\AMSVersionCheck.exe");
                                string result = "";
                                // Waits for the result until the check program has ended.
                                bool fbExited = false;
                                // The loop ends once the file has text or the program has exited.
                                // The exit flag is read before the file, so output written just
                                // before exit is still picked up in that final pass.
                                while (result == "" && !fbExited)
                                {
                                    fbExited = checker.HasExited;
                                    result = File.ReadAllText(strSQLInfoPath, Encoding.GetEncoding("UTF-8"));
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
                            strFileInfo = File.ReadAllText(strSQLInfoPath, Encoding.GetEncoding("UTF-8"));
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a file or process error, is logged and produces an
                        // empty reply. Leaving the lock block releases the lock.
                        Common.WriteLog("VERSION异常：" + ex.Message, true);
                        strFileInfo = "";
                    }
                }

                // The prefix is the character count of the text, so "abc" becomes "3*abc".
                // GetFilesVersionCommand.ProcessResponse compares this count with the length of
                // the text it receives.
                strFileInfo = strFileInfo.Length + "*" + strFileInfo;
                // The key and the payload go out as two separate sends, key first.
                session.Send(requestInfo.Key);
                session.Send(strFileInfo);
            }
        }
    }
}
