/*
 * Runs the plugin host as a separate process with a redirected console and checks its startup
 * lines. It then serves one G command over a socket. An empty line on standard input is expected
 * to stop the service, report the new status and end the process within ten seconds, after which
 * connecting fails.
 */
using LanvoZa;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace FileServer.Tests
{
    public class PluginTests
    {
        [Fact]
        public void HostServesThroughIServerUntilALineIsRead()
        {
            int port = Client.FreePort();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Runs from the test output folder, so both executables resolve there. The address and
            // port are passed as arguments.
            var start = new ProcessStartInfo("mono", "ASI.exe FileServer.exe 127.0.0.1 " + port)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process host = Process.Start(start))
            {
                try
                {
                    Assert.Equal("Garlarel Integrated Server V11.4.0.4", host.StandardOutput.ReadLine());
                    // The status line repeats the address and port given on the command line.
                    Assert.Equal("Status: True  Host: 127.0.0.1:" + port, host.StandardOutput.ReadLine());
                    Assert.Equal("服务启动成功！", host.StandardOutput.ReadLine());
                    using (var client = new Client(port))
                    {
                        client.Send("G", "", "");
                        Assert.Equal("G", client.Read());
                        Assert.Equal(Command.Success, client.Read());
                    }

                    host.StandardInput.WriteLine();
                    Assert.Equal("服务已关闭！", host.StandardOutput.ReadLine());
                    Assert.Equal("Status: False", host.StandardOutput.ReadLine());
                    Assert.True(host.WaitForExit(10000));
                    // Connecting after exit throws, so nothing listens on the port any more.
                    Assert.Throws<SocketException>(() => new Client(port));
                }
                finally
                {
                    // If an assertion failed first, the host is killed so it does not keep the
                    // port.
                    if (!host.HasExited)
                        host.Kill();
                }
            }
        }
    }
}
