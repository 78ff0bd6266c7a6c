/*
 * Runs the built server as a child process and talks to it over TCP, as a client does. A
 * ServerProcess reads the listening port from the settings XML and starts the process with stdout
 * and stderr collected into one shared buffer. Connect polls that buffer for the database-ready
 * line before it opens a socket. Request builds a wire request, and Send writes it, reads until a
 * header parses, and turns the response's binary blob back into an object. ServiceFixture starts
 * one service for the "service" collection and keeps one client open until it is disposed, which
 * stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Linq;
using xEngine.Connector.ServerSocket;
using Xunit;

namespace QueryServer.Tests
{
    /// <summary>Starts the built QueryServer.exe as the README does, and talks to it as a client does.</summary>
    public class ServerProcess : IDisposable
    {
        /// <summary>
        /// Static field initializers run in textual order, so Root is set before Exe and Settings
        /// use it.
        /// </summary>
        public static readonly String Root = findRoot();
        /// <summary>
        /// The build configuration folder is the parent of the test's own output directory. For
        /// example, a base directory ending in bin/Debug/net48/ is trimmed and yields "Debug".
        /// </summary>
        public static readonly String Exe = Path.Combine(Root, "src", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name, "net48", "QueryServer.exe");
        public static readonly String Settings = Path.Combine(Root, "src", "xQueryServer.xml");

        private readonly Process m_process;
        /// <summary>
        /// The output and error handlers append to this from other threads, so every access locks
        /// on it.
        /// </summary>
        private readonly StringBuilder m_output = new StringBuilder();

        public Int32 Port { get; private set; }

        /// <summary>What the server wrote to stdout and stderr so far.</summary>
        public String Output
        {
            get { lock (m_output) return m_output.ToString(); }
        }

        public ServerProcess(String file_, String args_, String xmlPath_)
        {
            // The port comes from qs/qsport of the same file the server is given. A missing
            // element throws before any process is started.
            Port = Int32.Parse(XElement.Load(xmlPath_).Element("qs").Element("qsport").Value);
            m_process = start(file_, args_);
        }

        /// <summary>The service start of the README, with its own lock file.</summary>
        public static ServerProcess Service(String xmlPath_)
        {
            // Each start gets a unique lock file path in the temp directory, so two service starts
            // never name the same file.
            String lockFile = Path.Combine(Path.GetTempPath(), "QueryServer-" + Guid.NewGuid() + ".lock");
            return new ServerProcess("mono-service", "-l:" + lockFile + " --debug " + Exe + " --xmlpath " + xmlPath_ + " --serviceName QueryServer", xmlPath_);
        }

        /// <summary>A copy of the settings file with other values, for a server that must not clash with the service.</summary>
        public static String SettingsWith(String qsport_, String dbPort_)
        {
            XElement xml = XElement.Load(Settings);
            xml.Element("qs").Element("qsport").Value = qsport_;
            xml.Element("db").Element("port").Value = dbPort_;
            // The file name is keyed on the port, so different ports write separate files and a
            // repeated port overwrites its file.
            String path = Path.Combine(Path.GetTempPath(), "xQueryServer-" + qsport_ + ".xml");
            xml.Save(path);
            return path;
        }

        private Process start(String file_, String args_)
        {
            var psi = new ProcessStartInfo(file_, args_)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process proc = Process.Start(psi);
            // Both streams go into one buffer. At the end of a stream e.Data is null, which
            // appends an empty line.
            proc.OutputDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
            proc.ErrorDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            return proc;
        }

        public Boolean WaitForExit(Int32 ms_, out Int32 exitCode_)
        {
            Boolean exited = m_process.WaitForExit(ms_);
            if (exited)
                m_process.WaitForExit(); // the redirected output is read to its end
            // -1 also marks a process still running after ms_, so callers must check the return
            // value rather than the code.
            exitCode_ = exited ? m_process.ExitCode : -1;
            return exited;
        }

        /// <summary>Connects once the server has checked its database.</summary>
        public TcpClient Connect()
        {
            Int32 code;
            // Polls up to 120 times at 250 ms each, about 30 seconds. An early exit fails with the
            // exit code and the output. If the ready line never appears, the connection is still
            // attempted.
            for (Int32 i = 0; i < 120 && !Output.Contains("Database access successful"); i++)
                Assert.False(WaitForExit(250, out code), "server exited " + code + ":\n" + Output);
            return new TcpClient("127.0.0.1", Port);
        }

        public void Dispose()
        {
            if (!m_process.HasExited)
            {
                // SIGTERM first lets the server shut down on its own. If it is still running after
                // 10 seconds, it is killed.
                Process.Start("kill", "-TERM " + m_process.Id).WaitForExit();
                if (!m_process.WaitForExit(10000))
                    m_process.Kill();
            }
        }

        public static xwmQueryServerRequest Request(kvQueryType type_, String query_, params String[] params_)
        {
            var req = new xwmQueryServerRequest
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.SENDING_CLIENT,
                SendingEntityUid = Guid.NewGuid(),
                RecipientEntityUidType = kvKey.QUERY_SERVER,
                RefMessageUid = Guid.NewGuid(),
                QueryType = type_,
                DbName = "xlab",
                QueryString = query_
            };
            // params_ is read as name, value pairs, and a trailing odd entry is dropped. For
            // example, ("a","1","b") adds only a=1.
            for (Int32 i = 0; i + 1 < params_.Length; i += 2)
                req.Params.Add(params_[i], params_[i + 1]);
            return req;
        }

        /// <summary>Sends the request and reads the response; its blob deserialized.</summary>
        public static xwmQueryServerResponse Send(TcpClient client_, xwmQueryServerRequest req_, out Object result_)
        {
            NetworkStream stream = client_.GetStream();
            Byte[] data = req_.Serialize();
            stream.Write(data, 0, data.Length);

            var ps = new xWireParseState();
            var buffer = new Byte[65536];
            // With this timeout, a silent server makes Read throw after 30 seconds instead of
            // blocking forever.
            client_.ReceiveTimeout = 30000;
            // A zero-byte read means the peer closed the socket. This fails the test instead of
            // looping.
            while (!ps.TryParseHeader())
            {
                Int32 read = stream.Read(buffer, 0, buffer.Length);
                Assert.True(read > 0, "server closed the connection");
                ps.AppendData(buffer, read);
            }
            var resp = (xwmQueryServerResponse)xWireMessageBase.Deserialize(ps);
            Assert.Equal(req_.RefMessageUid, resp.RefMessageUid);
            // An empty blob yields null. Otherwise the blob is deserialized with BinaryFormatter.
            result_ = resp.BinaryBlob.Length == 0 ? null : new BinaryFormatter().Deserialize(new MemoryStream(resp.BinaryBlob));
            return resp;
        }

        private static String findRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test's base directory until a folder containing
            // src/QueryServer.csproj is found.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "QueryServer.csproj")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>The service of the README, started once for the tests of the "service" collection.</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The service starts in the field initializer, before the constructor body runs.
        /// </summary>
        public readonly ServerProcess Server = ServerProcess.Service(ServerProcess.Settings);
        public readonly TcpClient Client;

        public ServiceFixture()
        {
            try
            {
                Client = Server.Connect();
            }
            catch
            {
                // A throwing constructor leaves no fixture that could be disposed, so the process
                // is stopped here before rethrowing.
                Server.Dispose();
                throw;
            }
        }

        public Object Query(kvQueryType type_, String query_, params String[] params_)
        {
            return Query(ServerProcess.Request(type_, query_, params_));
        }

        /// <summary>Sends the request and answers its result, which must come without an error.</summary>
        public Object Query(xwmQueryServerRequest req_)
        {
            Object result;
            xwmQueryServerResponse resp = ServerProcess.Send(Client, req_, out result);
            // Any code other than NOERROR fails the test, and the deserialized result is shown in
            // the message.
            Assert.True(resp.ErrorCode == kvErrorCode.NOERROR, resp.ErrorCode + ": " + result);
            return result;
        }

        public void Dispose()
        {
            Client.Close();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("service")] share a single ServiceFixture.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
