/*
 * Command "UF" receives an uploaded file. ProcessRequest gathers raw chunks in allBuffer, reads
 * the header in either a five-field form or a three-field form, strips it, and returns the request
 * once fileLength body bytes have arrived. ExecuteCommand checks that the target path lies under
 * RootFilePath, writes the body, and sets the file's write time. For three-field headers it first
 * checks an optional MD5 given after the path. It evicts the file's cache entry and replies with
 * the command name and a result. ProcessResponse reads that result on the client.
 */
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileServer;
using SimpleHelpers;

namespace LanvoZa
{
    public class UploadFile : Command
    {
        public override string CommandName
        {
            get { return "UF"; }
        }
        /// <summary>
        /// These fields persist across ProcessRequest calls on this instance, along with header. An
        /// empty header and a fileLength of 0 mean no header has been parsed yet.
        /// </summary>
        List<byte> allBuffer = new List<byte>();
        private int fileLength = 0;
        string fileName = string.Empty;
        DateTime fileTime = default(DateTime);
        public override IRequestInfo ProcessRequest(byte[] data)
        {

            allBuffer.AddRange(data);

            // Header parsing happens only while no header is set; later chunks just append and
            // reach the length check below.
            if (string.IsNullOrEmpty(header))
            {
                string[] datas = data.ToUTF8String().Split(Command.Separator);
                // The whole chunk is split, body included. At least six parts means five header
                // fields precede the body, with the byte length in the fifth.
                if (datas.Length >= 6)
                {
                    if (fileLength == 0 && int.TryParse(datas[4], out fileLength))
                    {
                        // SearchMark returns the index just past the fifth separator. For example,
                        // if that separator is at index 40, count is 41, the header is bytes 0 to
                        // 39, and removing 41 bytes leaves only body bytes.
                        int count = data.SearchMark((byte)Command.Separator, 5);
                        header = data.Sub(0, count - 1).ToUTF8String();
                        allBuffer.RemoveRange(0, count);
                    }
                }

                // Otherwise three fields are tried: name, time and length. The resulting header
                // has three fields, which is what the second branch of ExecuteCommand expects.
                if (fileLength == 0 && datas.Length >= 4)
                {
                    if (DateTime.TryParse(datas[1], out fileTime) && int.TryParse(datas[2], out fileLength))
                    {
                        fileName = datas[0];
                        int count = data.SearchMark((byte)Command.Separator, 3);
                        header = data.Sub(0, count - 1).ToUTF8String();
                        allBuffer.RemoveRange(0, count);
                    }
                }

                // When neither form parses, fileLength stays 0 and the whole buffer is returned at
                // once with an empty header.
                if (fileLength > 0 && allBuffer.Count < fileLength)
                {
                    return NullRequestInfo;
                }
                return new BinaryWithHeaderRequestInfo(CommandName, header, allBuffer.ToArray());

            }

            // Continuation chunks complete the request once the buffered count reaches fileLength.
            if (allBuffer.Count >= fileLength)
            {
                return new BinaryWithHeaderRequestInfo(CommandName, header, allBuffer.ToArray());
            }


            return NullRequestInfo;

        }

        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {
            string result = Command.Success;
            try
            {
                var datas = requestInfo.Header.Split(Command.Separator);
                var fileName = string.Empty;
                // Five fields are path, terminal, checksum, time and length; the length was
                // already used while reading the body.
                if (datas.Length == 5)
                {
                    // The client path is appended directly to RootFilePath. EnsureUnderRoot then
                    // throws before any write if the result resolves outside that root.
                    fileName = IntegratedServer.RootFilePath + datas[0];
                    EnsureUnderRoot(fileName);
                    var sTerm = datas[1];
                    var smd5 = datas[2];
                    fileTime = DateTime.Parse(datas[3]);

                    // The returned name goes into the reply after the separator so the client
                    // learns which file received the data.
                    string newFileName = Helper.WriteFileEx(fileName, requestInfo.Body);
                    result += Command.Separator + newFileName;
                    // The time goes on the file that was written: the fallback beside a locked one.
                    FileInfo fi = new FileInfo(newFileName == "" ? fileName : Path.Combine(Path.GetDirectoryName(fileName), newFileName));
                    fi.LastWriteTime = fileTime;
                    IntegratedServer.InsertUploadLogs(string.Format("文件地址：{0} 终端：{1} 文件修改时间：{2} 大小：{3}", datas[0], sTerm, fileTime, fi.Length));

                }
                else if (datas.Length == 3)
                {
                    fileName = IntegratedServer.RootFilePath + datas[0];
                    // A checksum counts only when a ':' follows the last backslash, so a drive
                    // letter's colon is ignored. For example, "\dir\f.txt:abc" gives checksum
                    // "abc" and path "\dir\f.txt".
                    var bMd5 = fileName.LastIndexOf(":") > fileName.LastIndexOf('\\');
                    var md5 = string.Empty;
                    var filemd5 = string.Empty;
                    if (bMd5)
                    {
                        var mindex = fileName.LastIndexOf(":");
                        md5 = fileName.Substring(mindex + 1);
                        fileName = fileName.Substring(0, mindex);
                        filemd5 = Helper.ComputeChecksum(requestInfo.Body);
                    }
                    EnsureUnderRoot(fileName);
                    fileTime = DateTime.Parse(datas[1]);
                    // Without a checksum both strings are empty and the write goes ahead.
                    // Otherwise the given text must equal Helper.ComputeChecksum's output exactly.
                    if (md5 == filemd5)
                    {
                        string newFileName = Helper.WriteFileEx(fileName, requestInfo.Body);
                        result += Command.Separator + newFileName;
                        FileInfo fi = new FileInfo(newFileName == "" ? fileName : Path.Combine(Path.GetDirectoryName(fileName), newFileName));
                        fi.LastWriteTime = fileTime;
                    }
                    else
                    {
                        // On a mismatch nothing is written, and the failure text replaces Success
                        // in the reply.
                        result = "传输内容校验失败";
                    }
                }
                // Eviction also runs after a mismatch. When neither branch ran, fileName is empty,
                // Path.GetFullPath throws, and the catch below answers.
                MemoryCache<byte[]>.Remove(fileName.GetCacheKey()); // 移除该文件的缓存, 以便重新读取.
            }
            catch (Exception ex)
            {
                // The exception message, including a rejected path, becomes the reply, and the
                // session is closed after it is sent.
                result = ex.Message;
                session.Send(CommandName);
                session.Send(result);
                session.Close();
                return;
            }
            session.Send(CommandName);
            session.Send(result);
        }

        /// <summary>
        /// Resolves both paths to full form and gives the root exactly one trailing separator, so a
        /// sibling folder such as "C:\data2" does not pass as inside "C:\data". The comparison
        /// ignores case, and an empty root means the current directory. On failure it throws
        /// UnauthorizedAccessException, which ExecuteCommand turns into an error reply.
        /// </summary>
        private static void EnsureUnderRoot(string path)
        {
            string root = IntegratedServer.RootFilePath;
            string rootFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("文件路径无效");
        }

        /// <summary>
        /// A reply starting with Success yields its second field, the fallback file name, or an
        /// empty header. Any other reply, such as an error message, is passed back whole as the
        /// header.
        /// </summary>
        public override IPackageInfo ProcessResponse(byte[] data)
        {
            if (data.Length < 1)
                return NullPackageInfo;

            string result = data.ToUTF8String();
            string[] str = result.Split(Command.Separator);

            if (str[0] == Command.Success)
            {
                return new ClientPackageInfo
                {
                    Key = this.CommandName,
                    Header = str.Length > 1 ? str[1] : string.Empty,
                };



            }
            else
                return new ClientPackageInfo
                {
                    Key = CommandName,
                    Header = result,
                };

        }


    }
}
