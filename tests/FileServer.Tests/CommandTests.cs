/*
 * Drives each protocol command over real TCP against one IntegratedServer per test class. The
 * server listens on a free local port with a fresh temporary folder as its file root. Each test
 * opens Client connections, sends a command name followed by its header and body frames, and reads
 * the answers back one frame per Read. Read gives null once the server has closed the session.
 * Assertions then check the frames and the server's static state: loginedItems, ClientAndSession,
 * Message.listMessage and the files under the root.
 */
using LanvoZa;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FileServer.Tests
{
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Made without a form, so no window handles the server's events during the tests.
        /// </summary>
        public readonly IntegratedServer Server = new IntegratedServer();
        public readonly int Port = Client.FreePort();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fs-tests-" + Guid.NewGuid().ToString("N"));

        public ServerFixture()
        {
            Directory.CreateDirectory(Root);
            IntegratedServer.RootFilePath = Root;
            // Binds to the loopback address only. A failed bind fails the whole class, because
            // every test needs this port.
            Assert.True(Server.Start("127.0.0.1", 1024, Port));
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Each command sent over TCP to a server started as IntegratedServer starts it.
    /// </summary>
    public class CommandTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fixture;

        public CommandTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // RootFilePath is static, so each test sets it again to this fixture's folder before
            // using the server.
            IntegratedServer.RootFilePath = fixture.Root;
        }

        private Client Connect()
        {
            return new Client(fixture.Port);
        }

        /// <summary>
        /// Logs in a client whose login ID is key_user_client, of the given organisation.
        /// </summary>
        private Client LogIn(string loginID, string org = "org")
        {
            var parts = loginID.Split('_');
            var client = Connect();
            // The header is id|KEY|user|code|display name|client|terminal|IP|org|org name|d1, and
            // the body is the department. For L1_lu_lc the user is lu, the client is lc and the
            // display name is 用户lu.
            client.Send("L", loginID + "|KEY|" + parts[1] + "|code|用户" + parts[1] + "|" + parts[2] + "|终端|127.0.0.1|" + org + "|机构|d1", "部门");
            // A successful login answers a single frame, OK followed by 不关闭.
            Assert.Equal(Command.Success + "不关闭", client.Read());
            return client;
        }

        private static AClientInfo Logined(string loginID)
        {
            // ToList copies the list before the search because server threads add and remove
            // entries. The search returns null when no login has this ID.
            return IntegratedServer.loginedItems.ToList().Find(A => A.ListCode == loginID);
        }

        [Fact]
        public void ClientRegisterAddsTheClientToTheOnlineList()
        {
            using (var client = Connect())
            {
                // Registration gives the display name in the fourth field and is answered with the
                // single frame testes.
                client.Send("C", "C1_cu_cc|cu|code|注册用户|cc|终端|10.0.0.1|org|机构|d1|部门", "");
                Assert.Equal("testes", client.Read());
                Assert.Equal("注册用户", Logined("C1_cu_cc").sUserName);
            }
        }

        [Fact]
        public void LoginRegistersAndMapsTheSessionAndLogoutRemovesIt()
        {
            using (var client = LogIn("L1_lu_lc"))
            {
                AClientInfo item = Logined("L1_lu_lc");
                Assert.Equal("用户lu", item.sUserName);
                Assert.Equal("部门", item.sDepartName);
                Assert.Equal(item.sessionID, IntegratedServer.ClientAndSession["L1_lu_lc"]);

                // Logout is answered with the command name alone. By then the login and its
                // session mapping are both gone.
                client.Send("T", "L1_lu_lc", "");
                Assert.Equal("T", client.Read());
                Assert.Null(Logined("L1_lu_lc"));
                Assert.False(IntegratedServer.ClientAndSession.ContainsKey("L1_lu_lc"));
            }
        }

        [Fact]
        public void UserLoginAndGenericCommandAnswerThroughTheBaseCommand()
        {
            using (var client = Connect())
            {
                // Two requests go out in one send. Each command answers with its name and then OK,
                // the base command's default.
                client.Send("LU", "x", "", "G", "y", "");
                Assert.Equal(new[] { "LU", Command.Success, "G", Command.Success }, new[] { client.Read(), client.Read(), client.Read(), client.Read() });
            }
        }

        [Fact]
        public void KickDuplicateClientExitsTheSameUserOnOtherClients()
        {
            using (var first = LogIn("Q1_qu_qc1"))
            using (var second = LogIn("Q2_qu_qc2"))
            using (var registered = Connect())
            {
                registered.Send("C", "Q3_qu_qc3|qu|code|注册用户|qc3|终端|10.0.0.1|org|机构|d1|部门", "");
                registered.Read();
                // First logs in user qu on client qc1. Logins of qu on any other client, including
                // the one added by registration, get exit and leave the list, while qc1 keeps its
                // login.
                first.Send("QT_C", "x_qu", "qc1");
                Assert.Equal("exit", second.Read());
                Assert.Equal("QT_C", first.Read());
                Assert.Equal(Command.Success, first.Read());
                Assert.Null(Logined("Q2_qu_qc2"));
                Assert.Null(Logined("Q3_qu_qc3"));
                Assert.NotNull(Logined("Q1_qu_qc1"));
            }
        }

        [Fact]
        public void KickDuplicateUserExitsOtherLoginsOnTheSameClient()
        {
            using (var first = LogIn("U1_uu1_uc"))
            using (var second = LogIn("U2_uu2_uc"))
            {
                // Keeps U1 and drops the other login on client uc.
                first.Send("QT_U", "U1_uu1_uc|uc", "");
                Assert.Equal("exit", second.Read());
                Assert.Equal("QT_U", first.Read());
                Assert.Null(Logined("U2_uu2_uc"));
                Assert.NotNull(Logined("U1_uu1_uc"));
            }
        }

        [Fact]
        public void PushMessageStoresAndPushesTargetedAndBroadcastMessages()
        {
            using (var target = LogIn("M1_mu_mc", "morg"))
            using (var sender = LogIn("M2_mu2_mc2", "morg"))
            {
                // The fields are id, type, org, content, an empty field, active time 1, target
                // users mu,other and distribution ids mid1,mid2. Each targeted copy is stored
                // under distribution id_N_org.
                sender.Send("M", "m1|mt|morg|你好||1|mu,other|mid1,mid2", "", "G", "", "");
                Assert.Equal(new[] { "M", Command.Success, "G", Command.Success }, new[] { sender.Read(), sender.Read(), sender.Read(), sender.Read() });
                Assert.Equal(EMsgRec.User, Message.listMessage["mid1_N_morg"].eMsg);
                Assert.Equal("M", target.Read());
                // A push is three frames: the name, the byte count with a bar, then the text.
                // mid1|你好|mt| is 4+1+6+1+2+1 = 15 UTF-8 bytes, so the count frame is 15|.
                Assert.Equal(Encoding.UTF8.GetByteCount("mid1|你好|mt|") + "|", target.Read());
                Assert.Equal("mid1|你好|mt|", target.Read());

                // With no target users, the message is stored under id_org with no receiver type,
                // and it still reaches the target's connection.
                sender.Send("M", "b1|bt|morg|大家好|x|2", "");
                target.ReadUntil("b1|大家好|bt|");
                Assert.Equal(EMsgRec.None, Message.listMessage["b1_morg"].eMsg);
                Assert.Equal(2, Message.listMessage["b1_morg"].fiActiveTime);
            }
        }

        [Fact]
        public void RemoveMessageRemovesBroadcastAndTargetedMessages()
        {
            Message.AddMessage(new MesDetail { fs消息ID = "r1", fs隶属机构 = "rorg" });
            Message.AddMessage(new MesDetail { fs分发消息ID = "r2", fs隶属机构 = "rorg", eMsg = EMsgRec.Client });
            using (var client = Connect())
            {
                // An empty second field removes the broadcast key r1_rorg. A non-empty one removes
                // the targeted key r2_N_rorg.
                client.Send("R", "r1||rorg", "", "R", "r2|1|rorg", "");
                Assert.Equal(new[] { "R", Command.Success, "R", Command.Success }, new[] { client.Read(), client.Read(), client.Read(), client.Read() });
            }
            Assert.False(Message.listMessage.ContainsKey("r1_rorg"));
            Assert.False(Message.listMessage.ContainsKey("r2_N_rorg"));
        }

        [Fact]
        public void SendMessagesSendsTheClientItsMessagesOfTheAskedTypes()
        {
            Message.AddMessage(new MesDetail { fs消息ID = "g1", fs消息类型 = "gt1", fs隶属机构 = "gorg", fs消息内容 = "甲" });
            Message.AddMessage(new MesDetail { fs消息ID = "g2", fs消息类型 = "gt2", fs隶属机构 = "gorg", fs消息内容 = "乙" });
            using (var client = LogIn("G1_gu_gc", "gorg"))
            {
                // The body lists the wanted types. Only gt1 matches, so g2 is not sent; g1|甲|gt1|
                // is 2+1+3+1+3+1 = 11 bytes. The list ends with the name and OK.
                client.Send("GT", "G1_gu_gc", "gt1,");
                Assert.Equal("GT", client.Read());
                Assert.Equal(Encoding.UTF8.GetByteCount("g1|甲|gt1|") + "|", client.Read());
                Assert.Equal("g1|甲|gt1|", client.Read());
                Assert.Equal("GT", client.Read());
                Assert.Equal(Command.Success, client.Read());
            }
        }

        private void MakeUpdateFolder()
        {
            string folder = Path.Combine(fixture.Root, IntegratedServer.UpdateFileFolder, "sub");
            Directory.CreateDirectory(folder);
            // a.txt and system.ini go at the folder's top level. empty.txt and the log4net copy
            // b.dll go one level down, in sub.
            File.WriteAllText(Path.Combine(folder, "..", "a.txt"), "abc");
            File.WriteAllText(Path.Combine(folder, "..", "system.ini"), "skipped");
            File.WriteAllText(Path.Combine(folder, "empty.txt"), "");
            File.Copy(typeof(log4net.LogManager).Assembly.Location, Path.Combine(folder, "b.dll"), true);
        }

        [Fact]
        public void UpdateFilesListsTheUpdateFolderAndWritesTheInfoFile()
        {
            MakeUpdateFolder();
            using (var client = Connect())
            {
                // One frame answers: the list's character count, an asterisk, then the entries
                // joined by question marks. Of the four files, only b.dll and a.txt are listed.
                client.Send("UpdateFiles", "FILES");
                string[] answer = client.Read().Split(new[] { '*' }, 2);
                Assert.Equal(answer[1].Length.ToString(), answer[0]);
                string[] files = answer[1].Split('?');
                Assert.Equal(2, files.Length);
                Assert.StartsWith("sub", files[0]);
                // A dll entry ends with its last write time, its size and its version.
                Assert.EndsWith("b.dll|" + File.GetLastWriteTime(Path.Combine(fixture.Root, "updatefiles/sub/b.dll")) + "|" + new FileInfo(typeof(log4net.LogManager).Assembly.Location).Length + "|2.0.12.0", files[0]);
                Assert.StartsWith("a.txt|", files[1]);
                // A text entry has its size, 3, and an empty version.
                Assert.EndsWith("|3|", files[1]);

                client.Send("UpdateFiles", "FILESX");
                // The FILESX answer starts with 2| and today's date, and it writes the same list
                // to AHCFilesInfo_All.txt in the root.
                Assert.StartsWith("2|" + DateTime.Now.ToString("yyyy-MM-dd"), client.Read());
                Assert.Equal(answer[1], File.ReadAllText(Path.Combine(fixture.Root, "AHCFilesInfo_All.txt")));
            }
        }

        [Fact]
        public void GetFilesVersionKeepsTheDllListAndAnswersTheCheck()
        {
            MakeUpdateFolder();
            File.Delete(Path.Combine(fixture.Root, "AHCFilesInfo.txt"));
            using (var client = Connect())
            {
                // Answered with the name and 0*. The dll-only list goes to AHCFilesInfo.txt, which
                // the test deleted first so the check sees a fresh file.
                client.Send("GetFilesVersion", IntegratedServer.UpdateFileFolder + "|VERSION");
                Assert.Equal("GetFilesVersion", client.Read());
                Assert.Equal("0*", client.Read());
            }
            string info = File.ReadAllText(Path.Combine(fixture.Root, "AHCFilesInfo.txt"));
            Assert.StartsWith("sub", info);
            Assert.DoesNotContain("a.txt", info);

            // A check program that fails and writes nothing still gets the request its answer.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ASI.exe"), Path.Combine(fixture.Root, "AMSVersionCheck.exe"));
            File.Delete(Path.Combine(fixture.Root, "AHCFilesInfo.txt"));
            using (var client = Connect())
            {
                client.Send("GetFilesVersion", IntegratedServer.UpdateFileFolder + "|VERSION");
                Assert.Equal("GetFilesVersion", client.Read());
                Assert.Equal("0*", client.Read());
            }
            // Removed so that later tests do not run the failing check program.
            File.Delete(Path.Combine(fixture.Root, "AMSVersionCheck.exe"));
        }

        [Fact]
        public void UploadFileStoresTheFileOverSeveralFrames()
        {
            using (var client = Connect())
            {
                // The fields are path, client, checksum, time, total length 10 and the first
                // bytes. The second frame, world, completes the ten bytes before the server
                // answers.
                client.Send("UF", "\\up\\x.txt|终端1|md5|2020-01-02 03:04:05|10|hello", "world");
                Assert.Equal("UF", client.Read());
                Assert.Equal(Command.Success + "|", client.Read());
            }
            string path = Path.Combine(fixture.Root, "up", "x.txt");
            Assert.Equal("helloworld", File.ReadAllText(path));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), File.GetLastWriteTime(path));

            // A locked file gets a new one beside it, and the upload's time goes on that one.
            string fallback;
            // FileShare.None keeps the server from opening x.txt while the upload runs.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            using (var client = Connect())
            {
                client.Send("UF", "\\up\\x.txt|终端1|md5|2021-01-02 03:04:05|3|new");
                Assert.Equal("UF", client.Read());
                // The answer is OK| followed by the new file's name, so Substring(3) leaves that
                // name.
                fallback = Path.Combine(fixture.Root, "up", client.Read().Substring(3));
            }
            Assert.Equal("new", File.ReadAllText(fallback));
            Assert.Equal(new DateTime(2021, 1, 2, 3, 4, 5), File.GetLastWriteTime(fallback));
        }

        [Fact]
        public void UploadFileChecksTheChecksumFirst()
        {
            string md5 = Helper.ComputeChecksum(Encoding.UTF8.GetBytes("abc"));
            using (var client = Connect())
            {
                // In this form the checksum follows the path after a colon. The extra 0 makes it
                // mismatch, so the file is refused and nothing is written.
                client.Send("UF", "\\up\\bad.txt:" + md5 + "0|2020-01-02 03:04:05|3|abc");
                Assert.Equal("UF", client.Read());
                Assert.Equal("传输内容校验失败", client.Read());

                client.Send("UF", "\\up\\good.txt:" + md5 + "|2020-01-02 03:04:05|3|abc");
                Assert.Equal("UF", client.Read());
                Assert.Equal(Command.Success + "|", client.Read());
            }
            Assert.False(File.Exists(Path.Combine(fixture.Root, "up", "bad.txt")));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(fixture.Root, "up", "good.txt")));
        }

        [Fact]
        public void UploadFileRefusesAPathOutsideTheRootAndClosesTheSession()
        {
            using (var client = Connect())
            {
                // A path that climbs above the root is refused with 文件路径无效, and the server then
                // closes the session, so the next Read gives null.
                client.Send("UF", "\\..\\evil.txt|终端1|md5|2020-01-02 03:04:05|3|abc");
                Assert.Equal("UF", client.Read());
                Assert.Equal("文件路径无效", client.Read());
                Assert.Null(client.Read());
            }
            Assert.False(File.Exists(Path.Combine(fixture.Root, "..", "evil.txt")));
        }

        [Fact]
        public void FramesAreReadHoweverTheBytesArriveAndABadRequestEndsOnlyItsSession()
        {
            using (var client = Connect())
            using (var bad = Connect())
            {
                // Sent one byte at a time, so the filter has to hold each partial frame. The
                // frames are G with header h and an empty body, then only the name LU.
                byte[] requests = Client.Frame("G").Concat(Client.Frame("h")).Concat(Client.Frame("")).Concat(Client.Frame("LU")).ToArray();
                foreach (byte b in requests)
                {
                    client.SendBytes(new[] { b });
                }
                // These two frames supply LU's header and body, which completes that request.
                client.Send("x", "");
                Assert.Equal(new[] { "G", Command.Success, "LU", Command.Success }, new[] { client.Read(), client.Read(), client.Read(), client.Read() });

                // An unknown command name fails its lookup in the filter. That ends this session
                // only, while the other connection keeps being served.
                bad.Send("NoSuchCommand");
                Assert.Null(bad.Read());
                client.Send("G", "", "");
                Assert.Equal("G", client.Read());
            }
        }
    }
}
