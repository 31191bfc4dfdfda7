/*
 * Starts the example web site with examples/start.sh on a free port and polls its Default.aspx
 * page until the page lists the log rows or the site process exits. It then checks three rows and
 * stops the script together with everything it started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void TheExamplePageShowsTheLogRows()
        {
            int port = SqlServerFixture.FreePort();
            ProcessStartInfo info = new ProcessStartInfo("setsid", "bash \"" + Path.Combine(SqlServerFixture.RepoRoot, "examples", "start.sh") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The chosen port goes to the script through the PORT environment variable and is also
            // used in the request URL below.
            info.EnvironmentVariables["PORT"] = port.ToString();
            Process site = SqlServerFixture.Start(info);
            try
            {
                string page = "";
                // At most 240 tries. Only a failed request waits 500 ms, so the site gets about
                // two minutes to answer. A page that loads without the last row's text is fetched
                // again at once.
                for (int i = 0; i < 240 && !site.HasExited && !page.Contains("导出报表"); i++)
                {
                    try
                    {
                        using (WebClient client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                        {
                            page = client.DownloadString("http://127.0.0.1:" + port + "/Default.aspx");
                        }
                    }
                    catch (WebException)
                    {
                        Thread.Sleep(500);
                    }
                }
                Assert.Contains("<td>用户登录</td>", page);
                Assert.Contains("<td>修改订单 1001</td>", page);
                Assert.Contains("<td>导出报表</td>", page);
            }
            finally
            {
                // setsid made the script the leader of its own process group: stop all of it.
                Process.Start("kill", "-TERM -- -" + site.Id).WaitForExit();
                // Waits for the script process itself after the group kill returns, so the test
                // does not end while the site still runs.
                site.WaitForExit();
            }
        }
    }
}
