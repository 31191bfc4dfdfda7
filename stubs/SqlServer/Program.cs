// Stand-in for Microsoft SQL Server, for TELLEVAN.DataBase's tests and example. It listens on
// 127.0.0.1, speaks the part of TDS that System.Data.SqlClient uses and hands each SQL text to
// SQLite, which does the real work; each catalog is one SQLite file in the data folder.
// Usage: SqlServer PORT DATAFOLDER [CATALOG=SCRIPT.sql ...]; each script is run into its catalog
// at start, batch by batch between lines that hold GO.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dataFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(dataFolder);
            for (int i = 2; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                RunScript(new Engine(dataFolder, args[i].Substring(0, eq)), File.ReadAllText(args[i].Substring(eq + 1)));
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, dataFolder).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Runs a script batch by batch, the batches parted by lines that hold GO alone.
        /// </summary>
        private static void RunScript(Engine engine, string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    engine.RunBatch(batch, Engine.NoParameters());
                }
            }
            engine.Dispose();
        }
    }
}
