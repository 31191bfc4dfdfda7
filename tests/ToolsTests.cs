/*
 * Exercises the static Tools helpers: value conversions, building insert and update statements
 * from accumulated column values, joining where conditions, running shell commands and reading
 * machine identifiers. The statement builder keeps its pending columns per thread, and each
 * builder test starts with InitcomposeStr. The MAC address and disk tests get their expected
 * values from Linux system files and the stat command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ValueConversions()
        {
            Assert.Equal(1.5, Tools.GetNum("1.5"));
            Assert.Equal(42, Tools.SetNum(42));
            // Every unusable input, including null and DBNull, is expected to yield 0 from both
            // numeric converters rather than an exception.
            foreach (object bad in new object[] { null, DBNull.Value, "非数字", "abc" })
            {
                Assert.Equal(0, Tools.GetNum(bad));
                Assert.Equal(0, Tools.SetNum(bad));
            }
            Assert.Equal("", Tools.GetTxt(DBNull.Value));
            Assert.Equal("12", Tools.GetTxt(12));
            Assert.Equal("ab", Tools.GetTxtBr("a\r\nb"));
            // The single quote is doubled and the value is wrapped in quotes, and SetTxtN adds the
            // N prefix used for Unicode literals.
            Assert.Equal("'O''Neil'", Tools.SetTxt("O'Neil"));
            Assert.Equal("N'O''Neil'", Tools.SetTxtN("O'Neil"));
            Assert.Equal("''", Tools.SetTxt(null));
            Assert.Equal("''", Tools.SetTxtN(DBNull.Value));
            // Only the text True counts as 1 here, while the string 1 and null both give 0.
            Assert.Equal(1, Tools.SetValue((object)"True"));
            Assert.Equal(0, Tools.SetValue((object)"1"));
            Assert.Equal(0, Tools.SetValue((object)null));
        }

        [Fact]
        public void ComposetoStrBuildsInsertAndUpdate()
        {
            Tools.InitcomposeStr();
            Tools.SetTxtValue("name", "O'Neil");
            Tools.SetTxtValueN("title", "经理");
            Tools.SetNumValue("age", 30);
            Tools.SetValue("active", "TRUE");
            // The expected text fixes the exact spacing: a plain text value has no space before
            // the comma, while the N literal and the numbers do.
            Assert.Equal("insert into staff ( name,title,age,active) values( 'O''Neil',N'经理' ,30 ,1 ) ", Tools.ComposetoStr("insert", "staff", ""));

            Tools.InitcomposeStr();
            Tools.SetNumValue("age", 31);
            Tools.SetValue("active", "false");
            Assert.Equal("update staff set age=31,active=0 ", Tools.ComposetoStr("update", "staff", ""));
            // The where clause is appended after the trailing space, which gives the double space
            // before where.
            Assert.Equal("update staff set age=31,active=0  where id=1", Tools.ComposetoStr("update", "staff", "id=1"));

            Tools.InitcomposeStr();
            Tools.SetTxtValue("note", "a~b");
            Tools.SetNumValue("age", 32);
            Assert.Equal("update staff set note='a~b',age=32 ", Tools.ComposetoStr("update", "staff", ""));
        }

        [Fact]
        public void ComposetoStrKeepsEachThreadsStatement()
        {
            string other = null;
            Tools.InitcomposeStr();
            Tools.SetNumValue("a", 1);
            Thread thread = new Thread(() =>
            {
                Tools.InitcomposeStr();
                Tools.SetNumValue("b", 2);
                other = Tools.ComposetoStr("insert", "t", "");
            });
            thread.Start();
            thread.Join();
            // The other thread's InitcomposeStr and column b must not reach this thread's
            // statement, so only a appears here.
            Assert.Equal("insert into t ( a) values( 1) ", Tools.ComposetoStr("insert", "t", ""));
            Assert.Equal("insert into t ( b) values( 2) ", other);
        }

        [Fact]
        public void AddTjJoinsConditionsWithAnd()
        {
            string tj = null;
            // Starting from null, the first condition is taken as it is and later ones are joined
            // with and.
            Tools.addTj(ref tj, "a=1");
            Tools.addTj(ref tj, "b=2");
            Assert.Equal("a=1 and b=2", tj);
        }

        [Fact]
        public void CmdPingAnswersFromTheHost()
        {
            Assert.Equal("连接", Tools.CmdPing("127.0.0.1"));
            Assert.Equal("找不到主机no-such-host.invalid", Tools.CmdPing("no-such-host.invalid"));
            // A host string that carries a shell separator is expected to be reported as
            // unresolvable rather than run.
            Assert.Equal("无法解析主机", Tools.CmdPing("127.0.0.1 & echo hacked"));
        }

        [Fact]
        public void SendCMDReturnsTheCommandsOutput()
        {
            Assert.Contains("hello from cmd", Tools.SendCMD("echo hello from cmd"));
        }

        [Fact]
        public void GetNetCardMacAddressGivesAnAdapterOfThisMachine()
        {
            string[] macs = Directory.GetDirectories("/sys/class/net").Where(d => Path.GetFileName(d) != "lo")
                .Select(d => File.ReadAllText(Path.Combine(d, "address")).Trim().ToUpperInvariant()).ToArray();
            // The lo interface is left out, and addresses are trimmed and upper-cased to compare
            // with the method's result.
            Assert.Contains(Tools.GetNetCardMacAddress(), macs);
        }

        [Fact]
        public void GetDiskVolumeSerialNumberIsTheRootFileSystems()
        {
            ProcessStartInfo info = new ProcessStartInfo("stat", "-f -c %i /") { UseShellExecute = false, RedirectStandardOutput = true };
            string fsid;
            using (Process stat = Process.Start(info))
            {
                // stat -f prints the file system ID in hex. For an output of abc, the padding
                // gives 0000000000000abc, and the first eight characters, 00000000, are what the
                // method must return.
                fsid = stat.StandardOutput.ReadToEnd().Trim().PadLeft(16, '0');
            }
            Assert.Equal(fsid.Substring(0, 8).ToUpperInvariant(), Tools.GetDiskVolumeSerialNumber());
        }
    }
}
