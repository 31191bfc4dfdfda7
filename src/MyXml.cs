/*
 * Loads XML into one in-memory XmlDocument, from a single file or from every .xml file in a
 * folder, and offers XPath-based reads, writes and deletions on it. A web virtual path is resolved
 * through the current HttpContext when asked. Constructors store the path and its kind,
 * GetXmlDocument turns that into an absolute path, and GetXmlDocumentFromDir merges the files and
 * hands the result to the Document setter. That setter hooks the document's change events, so
 * after loading, every insert, change or removal writes the whole document back through
 * SaveXmlDocument to the stored path. Reads return an empty string when the XPath selects nothing.
 */
using System;
using System.Xml;
using System.IO;
using System.Web;

namespace TELLEVAN.DataBase
{
    /// <summary>
    ///     System.Xml的扩展类</summary>
    public class MyXml
    {
        #region 属性

        /// <summary>
        /// Holds the path exactly as given, virtual or absolute; SaveXmlDocument resolves it again
        /// on each save, so changing it through XmlFilePath redirects later saves but does not
        /// reload anything.
        /// </summary>
        private string xmlFilePath;

        /// <summary>
        /// 取得或设置XML文件的路径
        /// </summary>
        public string XmlFilePath
        {
            get { return xmlFilePath; }
            set { xmlFilePath = value; }
        }

        /// <summary>
        /// Left unset, this field is VirtualPath, the enum's 0 value; changing it after
        /// construction only affects where later saves go.
        /// </summary>
        private enumXmlPathType xmlFilePathType;
        /// <summary>
        /// 设置XML文件的路径类别，绝对地址还是虚拟路径
        /// </summary>
        public enumXmlPathType XmlFilePathType
        {
            set { xmlFilePathType = value; }
        }

        /// <summary>
        /// 取得或设置System.Xml.XmlDocument
        /// </summary>
        public XmlDocument Document
        {
            get { return xmlDoc; }
            set
            {
                xmlDoc = value;
                // Each assignment adds another subscription of the three handlers, so assigning
                // the same document twice makes every change save twice; from here on each node
                // change, insert or removal writes the file.
                this.xmlDoc.NodeChanged += new XmlNodeChangedEventHandler(this.nodeUpdateEvent);
                this.xmlDoc.NodeInserted += new XmlNodeChangedEventHandler(this.nodeInsertEvent);
                this.xmlDoc.NodeRemoved += new XmlNodeChangedEventHandler(this.nodeDeleteEvent);
            }
        }

        /// <summary>
        /// This initial empty document has no handlers attached; the public constructors replace it
        /// by loading through the Document setter.
        /// </summary>
        private XmlDocument xmlDoc = new XmlDocument();

        #endregion

        #region 初始化方法

        // XML文件所在目录的绝对路径
        private string absXmlFilePath;

        // 构造函数
        private MyXml()
        {
            this.GetXmlDocumentFromDir(this.absXmlFilePath);
        }

        //传入虚拟路径构造函数，加载文件夹中以.xml结尾的文件
        public MyXml(string tempXmlFilePath)
        {
            // A virtual path makes GetXmlDocument call Server.MapPath, which needs
            // HttpContext.Current, so this constructor only works inside a web request.
            this.xmlFilePathType = enumXmlPathType.VirtualPath;
            this.xmlFilePath = tempXmlFilePath;

            // The return value is not needed here because GetXmlDocumentFromDir already stored the
            // loaded document through Document.
            this.GetXmlDocument();
        }

        #endregion

        //传入路径及路径类别的构造函数
        public MyXml(string tempXmlFilePath, enumXmlPathType tempXmlFilePathType)
        {
            this.xmlFilePathType = tempXmlFilePathType;
            this.xmlFilePath = tempXmlFilePath;

            xmlDoc = this.GetXmlDocument();
        }

        /// <summary>
        ///     从一个路径加载XmlDocument
        /// </summary>
        /// <param name="tempXmlFilePath">字符串，绝对路径</param>
        /// <returns>System.Xml.XmlDocument</returns>
        private XmlDocument GetXmlDocumentFromDir(string tempXmlFilePath)
        {
            // Starts empty so the first readable .xml file becomes the base document that later
            // files are merged into.
            xmlDoc = new XmlDocument();

            // A path naming an existing file loads only that file; any other path is treated as a
            // directory and only its top-level files are listed, in the order Directory.GetFiles
            // returns them.
            string[] xmlpaths = File.Exists(tempXmlFilePath) ? new string[] { tempXmlFilePath } : Directory.GetFiles(tempXmlFilePath);

            foreach (string path in xmlpaths)
            {
                // The extension test ignores case, so "A.XML" is loaded while "a.xml.bak" is
                // skipped.
                if (path.ToLower().EndsWith(".xml"))
                {
                    // While xmlDoc still has no children, for example because earlier files failed
                    // to parse, each .xml file is tried as the base document again.
                    if (!xmlDoc.HasChildNodes)
                    {
                        try
                        {
                            // A malformed base candidate is skipped silently and leaves xmlDoc
                            // empty, so the next .xml file is tried as the base.
                            xmlDoc = GetXmlDocumentFromFile(path);
                        }
                        catch
                        {   
                            /*因为XML档可能是无效的，现在只有知道有这个问题并忽略它啊*/
                        }
                    }
                    else
                    {
                        try
                        {
                            // Unlike the base file, a malformed later file stops the load and its
                            // exception leaves the constructor.
                            XmlDocument tmpxmlDoc = GetXmlDocumentFromFile(path);

                            if (tmpxmlDoc.DocumentElement != null)
                            {
                                // Only the children of the later file's root are merged; that root
                                // element and its attributes are dropped. Example: base
                                // <R><a/></R> plus second file <S x="1"><b/></S> gives
                                // <R><a/><b/></R>.
                                XmlNodeList tmpXmlNodeList = tmpxmlDoc.DocumentElement.ChildNodes;
                                foreach (XmlNode tmpxmln in tmpXmlNodeList)
                                {
                                    // Nodes from another document cannot be appended directly, so
                                    // each is deep-copied into xmlDoc with ImportNode first.
                                    XmlNode imported = xmlDoc.ImportNode(tmpxmln, true);
                                    if (xmlDoc.DocumentElement != null)
                                    {
                                        xmlDoc.DocumentElement.AppendChild(imported);
                                    }
                                    else
                                    {
                                        xmlDoc.AppendChild(imported);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }
            }

            // The document is assigned through Document only after merging, so the appends above
            // raise no saves because the handlers are attached only now.
            this.Document = xmlDoc;
            return xmlDoc;
        }

        /// <summary>
        ///     获取对象数据源自FilePath和FilePathType
        /// </summary>
        /// <returns></returns>
        private XmlDocument GetXmlDocument()
        {
            // The absolute path computed here is stored in absXmlFilePath, which ToString later
            // uses to reload.
            if (this.xmlFilePathType == enumXmlPathType.AbsolutePath)
            {
                this.absXmlFilePath = this.xmlFilePath;
            }
            else if (this.xmlFilePathType == enumXmlPathType.VirtualPath)
            {
                this.absXmlFilePath = HttpContext.Current.Server.MapPath(this.xmlFilePath);
            }

            return this.GetXmlDocumentFromDir(this.absXmlFilePath);
        }

        /// <summary>
        ///     从文件加载XML串
        /// </summary>
        /// <param name="tempXmlFilePath">字符串，绝对路径</param>
        /// <returns>System.Xml.XmlDocument</returns>
        private XmlDocument GetXmlDocumentFromFile(string tempXmlFilePath)
        {
            XmlDocument fileDoc = new XmlDocument();
            // With no resolver, external resources the file refers to, such as a DTD, are not
            // fetched during Load.
            fileDoc.XmlResolver = null;
            // Load throws XmlException on malformed content; GetXmlDocumentFromDir decides whether
            // that is ignored or rethrown.
            fileDoc.Load(tempXmlFilePath);

            return fileDoc;
        }

        #region 获得Xml节点属性或文本现在只能读取已经存在的节点

        /// <summary>
        ///     取得指定节点的属性的值
        /// </summary>
        /// <param name="strNode">指定节点的路径</param>
        /// <param name="strAttribute">指定节点的属性名称</param>
        /// <returns>string,属性的值</returns>
        public string GetXmlNodeAttributeValue(string strNode, string strAttribute)
        {
            string strReturn = "";
            try
            {
                // The XPath runs against the merged document and only the first match in document
                // order is read.
                XmlNode xn = xmlDoc.SelectSingleNode(strNode);
                if (xn != null)
                {
                    XmlAttributeCollection attributeCol = xn.Attributes;
                    for (int i = 0; i < attributeCol.Count; i++)
                    {
                        // Name is the qualified name including any prefix and is compared
                        // case-sensitively, so "p:id" does not match "id"; the first matching
                        // attribute wins.
                        if (attributeCol.Item(i).Name == strAttribute)
                        {
                            strReturn = attributeCol.Item(i).Value;
                            break;
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
            return strReturn;
        }
        /// <summary>
        ///     获得Xml节点的值
        /// </summary>
        /// <param name="strNode">指定节点的路径</param>
        /// <returns>string指定节点的Value,没有返回""</returns>
        public string GetXmlNodeValue(string strNode)
        {
            string strReturn = string.Empty;
            try
            {
                System.Xml.XmlNode xn = xmlDoc.SelectSingleNode(strNode);
                if (xn != null)
                {
                    // InnerText joins the text of all descendants, so <a>x<b>y</b></a> yields
                    // "xy".
                    strReturn = xn.InnerText;
                }
            }
            catch (System.Xml.XmlException e)
            {
                throw e;
            }
            return strReturn;
        }

        /// <summary>
        ///     獲得Xml節點的值並以參數格式化
        /// </summary>
        /// <param name="strNode">節點名稱</param>
        /// <param name="Args">參數</param>
        /// <returns>內部文本</returns>
        public string GetXmlNodeValue(string strNode, params object[] Args)
        {
            string strReturn = string.Empty;
            try
            {
                strReturn = GetXmlNodeValue(strNode);
                // Placeholders in the node text are filled from Args: text "Total {0}" with Args 5
                // gives "Total 5". A missing node formats "" and stays "", and literal braces in
                // the text must be written as {{ and }}.
                strReturn = string.Format(strReturn, Args);
            }
            catch (System.Exception e)
            {
                throw e;
            }
            return strReturn;
        }

        /// <summary>
        /// 獲取指定名稱的SQL 數據庫語言
        /// </summary>
        /// <param name="PageName">指定頁面Page節點的name屬性</param>
        /// <param name="SqlName">指定Sql節點的name屬性</param>
        /// <returns></returns>
        public string GetSQL(string PageName, string SqlName)
        {
            string strReturn = string.Empty;
            try
            {
                // normalize-space trims and collapses whitespace in the name attribute, so name="
                // a  b " matches "a b". Both names are placed inside single-quoted literals as
                // given, so neither may contain a single quote; only the first matching Sql node
                // is used.
                string xpath = "//Page[normalize-space(@name)='" + PageName + "']/Sql[normalize-space(@name)='" + SqlName + "']";

                System.Xml.XmlNode xn = xmlDoc.SelectSingleNode(xpath);

                if (xn != null)
                {
                    strReturn = xn.InnerText;
                }
            }
            catch (System.Xml.XmlException e)
            {
                throw e;
            }

            return strReturn;
        }
        /// <summary>
        /// 獲取指定名稱的SQL 數據庫語言替換為需要的語言段并返回
        /// </summary>
        /// <param name="PageName">指定頁面Page節點的name屬性</param>
        /// <param name="SqlName">指定Sql節點的name屬性</param>
        /// <param name="Args">替換語言的參數</param>
        /// <returns></returns>
        public string GetSQL(string PageName, string SqlName, params object[] Args)
        {
            string strReturn = string.Empty;
            try
            {
                strReturn = GetSQL(PageName, SqlName);
                // Example: Sql text "SELECT * FROM T WHERE id={0}" with Args 7 gives "SELECT *
                // FROM T WHERE id=7"; an index beyond Args throws FormatException.
                strReturn = string.Format(strReturn, Args);
            }
            catch (System.Exception e)
            {
                throw e;
            }

            return strReturn;
        }

        /// <summary>
        /// 更新所有匹配節點的值
        /// </summary>
        /// <param name="xmlNodePath"> 元素xpath路徑</param>
        /// <param name="xmlNodeValue">元素值</param>
        public void SetXmlNodeValue(string xmlNodePath, string xmlNodeValue)
        {
            try
            {
                // Every node matching the path is updated, not just the first.
                XmlNodeList nodeList = xmlDoc.SelectNodes(xmlNodePath);
                if (nodeList != null)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        // Setting InnerText replaces all child nodes with one text node; the
                        // resulting change events each trigger a full save of the file.
                        node.InnerText = xmlNodeValue;
                    }
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 更新所有匹配節點的指定屬性值
        /// </summary>
        /// <param name="xmlNodePath"></param>
        /// <param name="xmlNodeAttribute"></param>
        /// <param name="xmlNodeAttributeValue"></param>
        public void SetXmlNodeAttributeValue(string xmlNodePath, string xmlNodeAttribute, string xmlNodeAttributeValue)
        {
            try
            {
                XmlNodeList nodeList = xmlDoc.SelectNodes(xmlNodePath);
                if (nodeList != null)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        // Only nodes that already carry the attribute are changed; no attribute is
                        // created, and only the first attribute with that name on each node is
                        // set.
                        XmlAttributeCollection attributeCol = node.Attributes;
                        for (int i = 0; i < attributeCol.Count; i++)
                        {
                            if (attributeCol.Item(i).Name == xmlNodeAttribute)
                            {
                                attributeCol.Item(i).Value = xmlNodeAttributeValue;
                                break;
                            }
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 返回根元素
        /// </summary>
        /// <returns></returns>
        public XmlNode GetXmlRoot()
        {
            // Returns null when the document has no root element.
            return xmlDoc.DocumentElement;
        }
        /// <summary>
        /// 添加一个档案元素
        /// </summary>
        /// <param name="parentNode"></param>
        public void AddParentNode(string parentNode)
        {
            try
            {
                //得到跟节点
                XmlNode root = GetXmlRoot();
                // CreateElement throws XmlException for an invalid name. The document must already
                // have a root element, otherwise root is null and AppendChild throws
                // NullReferenceException.
                XmlNode xmlnode = xmlDoc.CreateElement(parentNode);
                //添加节点
                root.AppendChild(xmlnode);
            }
            catch (XmlException e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 添加一个元素
        /// </summary>
        /// <param name="parentNodePath">父节点路径</param>
        /// <param name="childnodename">将要添加的元素节点名字</param>
        public void AddChildNode(string parentNodePath, string childnodename)
        {
            try
            {
                // Only the first node matched by the path receives the new child; when nothing
                // matches, the call does nothing.
                System.Xml.XmlNode xn = xmlDoc.SelectSingleNode(parentNodePath);
                if (xn != null)
                {
                    XmlNode xmlnode = xmlDoc.CreateElement(childnodename);
                    xn.AppendChild(xmlnode);
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 給Xml檔指定節點添加屬性
        /// </summary>
        /// <param name="NodePath">節點路徑</param>
        /// <param name="NodeAttribute">要添加的屬性名</param>
        public void AddAttribute(string NodePath, string NodeAttribute)
        {
            // The attribute is added with an empty value.
            AddAttribute(NodePath, NodeAttribute, "");
        }
        private void privateAddAttribute(string NodePath, string NodeAttribute, string NodeAttributeValue)
        {
            try
            {
                // Only the first match is given the attribute, unlike DeleteAttribute, which
                // visits every match.
                XmlNode xn = xmlDoc.SelectSingleNode(NodePath);
                if (xn != null)
                {
                    XmlAttribute att = xmlDoc.CreateAttribute(NodeAttribute);
                    att.Value = NodeAttributeValue;
                    // XmlAttributeCollection.Append replaces an existing attribute of the same
                    // name, so this call also overwrites an existing value.
                    xn.Attributes.Append(att);
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 給Xml檔指定節點添加屬性
        /// </summary>
        /// <param name="NodePath">節點路徑</param>
        /// <param name="NodeAttribute">要添加的屬性名</param>
        /// <param name="NodeAttributeValue">要添加的屬性值</param>
        public void AddAttribute(string NodePath, string NodeAttribute, string NodeAttributeValue)
        {
            this.privateAddAttribute(NodePath, NodeAttribute, NodeAttributeValue);
        }

        /// <summary>
        /// 刪除某個屬性.
        /// </summary>
        /// <param name="NodePath">節點路徑</param>
        /// <param name="NodeAttribute">屬性名</param>
        public void DeleteAttribute(string NodePath, string NodeAttribute)
        {
            // Every node matched by the path is visited, and on each one only the first attribute
            // with that Name is removed.
            XmlNodeList nodeList = this.xmlDoc.SelectNodes(NodePath);
            if (nodeList != null)
            {
                foreach (XmlNode node in nodeList)
                {
                    XmlAttributeCollection attributeCol = node.Attributes;
                    for (int i = 0; i < attributeCol.Count; i++)
                    {
                        if (attributeCol.Item(i).Name == NodeAttribute)
                        {
                            // The loop breaks right after RemoveAt because removing shifts the
                            // later attributes' indexes.
                            node.Attributes.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 刪除某個屬性.
        /// </summary>
        /// <param name="NodePath">節點路徑</param>
        /// <param name="NodeAttribute">屬性名</param>
        public void DeleteAttribute(string NodePath, string NodeAttribute, string NodeAttributeValue)
        {
            XmlNodeList nodeList = this.xmlDoc.SelectNodes(NodePath);
            if (nodeList != null)
            {
                foreach (XmlNode node in nodeList)
                {
                    XmlAttributeCollection attributeCol = node.Attributes;
                    for (int i = 0; i < attributeCol.Count; i++)
                    {
                        // Both the name and the value must match exactly and case-sensitively; on
                        // a node whose attribute value differs, nothing is removed.
                        if (attributeCol.Item(i).Name == NodeAttribute && attributeCol.Item(i).Value == NodeAttributeValue)
                        {
                            node.Attributes.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 刪除所有匹配路徑的節點
        /// </summary>
        /// <param name="tempXmlNode">節點路徑</param>
        public void DeleteXmlNode(string tempXmlNode)
        {
            XmlNodeList nodeList = this.xmlDoc.SelectNodes(tempXmlNode);
            if (nodeList != null)
            {
                foreach (XmlNode node in nodeList)
                {
                    // Each removal raises NodeRemoved, so the file is saved once per deleted node.
                    node.ParentNode.RemoveChild(node);
                }
            }
        }

        #endregion

        private void nodeInsertEvent(object src, XmlNodeChangedEventArgs args)
        {
            // NodeInserted, NodeRemoved and NodeChanged fire after the change, so the saved file
            // already contains it.
            this.SaveXmlDocument();
        }
        private void nodeDeleteEvent(object src, XmlNodeChangedEventArgs args)
        {
            this.SaveXmlDocument();
        }
        private void nodeUpdateEvent(object src, XmlNodeChangedEventArgs args)
        {
            this.SaveXmlDocument();
        }

        /// <summary>
        ///     保存XmlDocument到初始化属性设定的档案内
        /// </summary>
        public void SaveXmlDocument()
        {
            try
            {
                // The target is taken from the stored path and type at each save, so changes to
                // XmlFilePath or XmlFilePathType take effect on the next save.
                if (this.xmlFilePathType == enumXmlPathType.AbsolutePath)
                {
                    this.Savexml(this.xmlFilePath);
                }
                else if (this.xmlFilePathType == enumXmlPathType.VirtualPath)
                {
                    // MapPath runs on every save, so a virtual path can only be saved while
                    // HttpContext.Current is available.
                    Savexml(HttpContext.Current.Server.MapPath(this.xmlFilePath));
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
        }

        /// <summary>
        ///     保存XmlDocument到指定档案内
        /// </summary>
        public void SaveXmlDocument(string tempXMLFilePath)
        {
            try
            {
                // Writes to the given path without changing xmlFilePath, so later automatic saves
                // still go to the stored path.
                Savexml(tempXMLFilePath);
            }
            catch (XmlException e)
            {
                throw e;
            }
        }

        /// <summary>
        ///     保存XmlDocument
        /// </summary>
        /// <param name="filepath">String,待储存的Xml档案路径</param>
        private void Savexml(string filepath)
        {
            // Writes the whole document, overwriting any existing file at that path.
            xmlDoc.Save(filepath);
        }

        #region 枚举

        /// <summary>
        /// VirtualPath is 0, so it is also the value of an unset xmlFilePathType.
        /// </summary>
        public enum enumXmlPathType
        {
            VirtualPath = 0,
            AbsolutePath = 1
        }

        #endregion

        #region 方法重载

        public override string ToString()
        {
            // Reloads from the absolute path computed at construction, replacing xmlDoc with a new
            // merged instance and its handlers, then returns that path; any ToString call,
            // including string concatenation, therefore reloads from disk.
            this.GetXmlDocumentFromDir(this.absXmlFilePath);

            return this.absXmlFilePath;
        }

        #endregion
    }
}
