/*
 * Command "UpdateFiles" reports on the update folder, and the whole request text is its key.
 * "FILESX", in any case, builds a listing of UpdateFileFolder and writes it to the info file under
 * RootFilePath when it differs from the cached IntegratedServer.fsFilesInfo. It replies "2|" plus
 * that file's last write time. "FILES" replies with the listing as "length*text". Any other key
 * gets an empty reply.
 */
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Text;
using FileServer;
using System.IO;

namespace LanvoZa
{
    public class UpdateFiles : Command
    {
        public override string CommandName
        {
            get { return "UpdateFiles"; }
        }

        public override IRequestInfo ProcessRequest(byte[] data)
        {
            return new BinaryWithHeaderRequestInfo(CommandName, data.ToUTF8String());
        }

        public override IPackageInfo ProcessResponse(byte[] data)
        {
            return base.ProcessResponse(data);
        }

        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {
            string strfileinfo = string.Empty;
            string key = requestInfo.Header;
            if (key.ToUpper() == "FILESX")
            {
                string fileinfo = "";

                try
                {
                    fileinfo = FileServer.Common.GetFiles(IntegratedServer.UpdateFileFolder, EFileMsg.FileVersion);
                }
                catch (Exception ex)
                {
                    FileServer.Common.WriteLog("getfile异常：" + ex.Message, true);

                    // On failure the exception message takes the listing's place. Under "FILESX"
                    // it is compared and stored like a listing; under "FILES" it is sent to the
                    // client.
                    fileinfo = ex.Message;

                }

                // Requests share the info file and its cached text, so one writes them at a time.
                lock (IntegratedServer.objCacheLock)
                {
                    // An empty listing leaves both the file and the cached text unchanged.
                    if (fileinfo != "")
                    {
                        // Comparing with the cached text skips rewriting an unchanged listing. The
                        // file's write time, which is the reply, therefore moves only when the
                        // listing changes.
                        if (fileinfo != IntegratedServer.fsFilesInfo)
                        {
                            File.WriteAllText(IntegratedServer.RootFilePath + "\\" + IntegratedServer.fsInfoFileName, fileinfo, Encoding.GetEncoding("UTF-8"));
                            IntegratedServer.fsFilesInfo = fileinfo;
                        }
                    }
                }

                FileInfo fi = new FileInfo(IntegratedServer.RootFilePath + "\\" + IntegratedServer.fsInfoFileName);
                // The time uses 24-hour "yyyy-MM-dd HH:mm:ss" format after the fixed "2|" prefix.
                strfileinfo = "2|" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
            }

            else if (key.ToUpper() == "FILES")
            {
                string fileinfo = "";


                try
                {
                    fileinfo = FileServer.Common.GetFiles(IntegratedServer.UpdateFileFolder, EFileMsg.FileVersion);
                }
                catch (Exception ex)
                {
                    FileServer.Common.WriteLog("getfile异常：" + ex.Message, true);

                    fileinfo = ex.Message;
                }


                // This uses the same "length*text" framing as GetFilesVersion, with the length
                // counted in characters.
                strfileinfo = fileinfo.Length + "*" + fileinfo;
            }

            session.Send(strfileinfo);
        }
    }
}
