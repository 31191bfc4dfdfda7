/*
 * Tests MyXml on XML files written to a fresh temporary folder. Reading is checked on a whole
 * folder: values, attributes and SQL with placeholders filled. Editing is checked on a single
 * file, and every change is expected on disk straight away. xUnit builds a new instance for each
 * test, so the constructor and Dispose give each test its own folder and delete it afterwards.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    public class MyXmlTests : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no dashes) keeps the folders of separate tests
        /// and runs apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "myxml-" + Guid.NewGuid().ToString("N"));

        public MyXmlTests()
        {
            Directory.CreateDirectory(this.folder);
            // The Users page and Setting live in users.xml and the Orders page in orders.xml, so
            // one MyXml answers all the lookups below only if it reads every file in the folder.
            File.WriteAllText(Path.Combine(this.folder, "users.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Root>" +
                "<Page name=\"Users\"><Sql name=\"List\">select * from users</Sql><Sql name=\"ById\">select * from users where id = {0}</Sql></Page>" +
                "<Setting key=\"mode\" level=\"2\">fast</Setting></Root>");
            File.WriteAllText(Path.Combine(this.folder, "orders.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Root>" +
                "<Page name=\"Orders\"><Sql name=\"Count\">select count(*) from orders where year = {0} and state = '{1}'</Sql></Page></Root>");
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void AFolderReadsEveryXmlFile()
        {
            MyXml xml = new MyXml(this.folder, MyXml.enumXmlPathType.AbsolutePath);
            Assert.Equal("fast", xml.GetXmlNodeValue("//Setting"));
            Assert.Equal("2", xml.GetXmlNodeAttributeValue("//Setting", "level"));
            Assert.Equal("select * from users", xml.GetSQL("Users", "List"));
            Assert.Equal("select * from users where id = 7", xml.GetSQL("Users", "ById", 7));
            // Arguments are expected to fill {0} and {1} in order: 2024 and "open" give year =
            // 2024 and state = 'open'.
            Assert.Equal("select count(*) from orders where year = 2024 and state = 'open'", xml.GetSQL("Orders", "Count", 2024, "open"));
            Assert.Equal("select * from users where id = 5", xml.GetXmlNodeValue("//Sql[@name='ById']", 5));
            // A missing SQL name, node or attribute is expected to give an empty string, not null
            // or an exception.
            Assert.Equal("", xml.GetSQL("Orders", "Missing"));
            Assert.Equal("", xml.GetXmlNodeValue("//Missing"));
            Assert.Equal("", xml.GetXmlNodeAttributeValue("//Setting", "missing"));
        }

        [Fact]
        public void AFolderOfFilesWithoutDeclarationsReadsEveryFile()
        {
            // A subfolder of its own, so only the two files without an XML declaration are read
            // here.
            string bare = Path.Combine(this.folder, "bare");
            Directory.CreateDirectory(bare);
            File.WriteAllText(Path.Combine(bare, "a.xml"), "<Root><Page name=\"A\"><Sql name=\"List\">select 1</Sql></Page></Root>");
            File.WriteAllText(Path.Combine(bare, "b.xml"), "<Root><Page name=\"B\"><Sql name=\"List\">select 2</Sql></Page></Root>");
            MyXml xml = new MyXml(bare, MyXml.enumXmlPathType.AbsolutePath);
            Assert.Equal("select 1", xml.GetSQL("A", "List"));
            Assert.Equal("select 2", xml.GetSQL("B", "List"));
        }

        /// <summary>
        /// Loads the file into a new XmlDocument, so each check sees what was written to disk and
        /// not MyXml's copy in memory.
        /// </summary>
        private string OnDisk(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement.OuterXml;
        }

        [Fact]
        public void EditsOfAFileAreSavedAtOnce()
        {
            string file = Path.Combine(this.folder, "users.xml");
            MyXml xml = new MyXml(file, MyXml.enumXmlPathType.AbsolutePath);

            xml.SetXmlNodeValue("//Setting", "slow");
            Assert.Contains(">slow</Setting>", this.OnDisk(file));
            xml.SetXmlNodeAttributeValue("//Setting", "level", "3");
            Assert.Contains("level=\"3\"", this.OnDisk(file));
            xml.AddParentNode("Added");
            Assert.Contains("<Added />", this.OnDisk(file));
            xml.AddChildNode("//Added", "Child");
            Assert.Contains("<Added><Child /></Added>", this.OnDisk(file));
            xml.AddAttribute("//Child", "color", "red");
            Assert.Contains("<Child color=\"red\" />", this.OnDisk(file));
            // With no value the attribute is expected to be added empty. Deleting with a value
            // removes the attribute only when the value matches, so "blue" leaves color="red" in
            // place.
            xml.AddAttribute("//Child", "size");
            Assert.Contains("<Child color=\"red\" size=\"\" />", this.OnDisk(file));
            xml.DeleteAttribute("//Child", "size");
            Assert.Contains("<Child color=\"red\" />", this.OnDisk(file));
            xml.DeleteAttribute("//Child", "color", "blue");
            Assert.Contains("<Child color=\"red\" />", this.OnDisk(file));
            xml.DeleteAttribute("//Child", "color", "red");
            Assert.Contains("<Child />", this.OnDisk(file));
            xml.DeleteXmlNode("//Added");
            Assert.DoesNotContain("Added", this.OnDisk(file));

            string copy = Path.Combine(this.folder, "copy.txt");
            // The copy has a .txt name. Comparing the reloaded root elements shows the saved
            // content is the same whatever the extension.
            xml.SaveXmlDocument(copy);
            Assert.Equal(this.OnDisk(file), this.OnDisk(copy));
        }
    }
}
