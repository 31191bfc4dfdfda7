/*
 * Runs one database server process for a test collection and hands out clients for it. The
 * constructor takes a free loopback port, launches the server DLL under dotnet with that port, a
 * new temporary data folder and the schema script for the tellevan catalog, then blocks until the
 * port accepts connections. Db points new clients at that port, and Dispose kills the process
 * before deleting the data folder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free port of 127.0.0.1, with src/schema.sql loaded into
    /// the catalog tellevan, and stops it when the tests are done.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binaries' folder to the first ancestor that contains a
        /// stubs folder.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();

        public readonly int Port;

        private readonly Process server;
        /// <summary>
        /// A new GUID for each fixture keeps separate runs from sharing a data folder.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "tellevan-" + Guid.NewGuid().ToString("N"));

        public SqlServerFixture()
        {
            this.Port = FreePort();
            // For a BaseDirectory such as tests/bin/Release/net10.0 this gives Release, so the
            // server build of the same configuration is launched.
            string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string dll = Path.Combine(RepoRoot, "stubs", "SqlServer", "bin", config, "net10.0", "SqlServer.dll");
            // Each path is quoted so that spaces survive, and the last argument maps the catalog
            // name to the script that creates it.
            string arguments = "\"" + dll + "\" " + this.Port + " \"" + this.dataFolder + "\" \"tellevan=" + Path.Combine(RepoRoot, "src", "schema.sql") + "\"";
            this.server = Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            WaitForPort(this.Port, this.server);
        }

        /// <summary>
        /// A SqlDb made by DataBaseFactory, as the library's users make it.
        /// </summary>
        public DataBase Db(string catalog = "tellevan")
        {
            // The concrete class is chosen by its full type name, and the server string uses the
            // host,port form of SQL Server addresses.
            DataBase db = DataBaseFactory.Instance().GetDbType("TELLEVAN.DataBase.SqlDb");
            db.Server = "127.0.0.1," + this.Port;
            db.Catalog = catalog;
            db.UserName = "sa";
            db.Password = "secret";
            db.Timeout = 10;
            return db;
        }

        /// <summary>
        /// The state of the connection that the SqlDb's last call made.
        /// </summary>
        public static ConnectionState LastConnectionState(DataBase db)
        {
            // Reads SqlDb's private conn field by reflection, so renaming or retyping that field
            // breaks this helper.
            return ((SqlConnection)typeof(SqlDb).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db)).State;
        }

        public void Dispose()
        {
            // The process is stopped first so that it no longer uses files in the data folder when
            // that folder is deleted.
            Stop(this.server);
            if (Directory.Exists(this.dataFolder))
            {
                Directory.Delete(this.dataFolder, true);
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port, which is read back
            // and then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a process whose output is read and dropped, so that it never blocks on a full pipe.
        /// </summary>
        public static Process Start(ProcessStartInfo info)
        {
            Process process = Process.Start(info);
            // Both streams were redirected, and reading them asynchronously keeps the pipes
            // drained.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
        }

        public static void WaitForPort(int port, Process process)
        {
            // Tries up to 600 times, 100 ms apart, so about a minute, and gives up early if the
            // server process has exited.
            for (int i = 0; i < 600 && !process.HasExited; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("Nothing listens on port " + port);
        }

        private static string FindRepoRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// Test classes marked with the SqlServer collection share a single fixture instance.
    /// </summary>
    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
