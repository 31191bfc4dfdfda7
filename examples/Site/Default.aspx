<%@ Page Language="C#" %>
<%@ Import Namespace="System.Configuration" %>
<%@ Import Namespace="TELLEVAN.DataBase" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        MyXml sqls = new MyXml("~/App_Data/");
        DataBase db = DataBaseFactory.Instance().GetDbType("TELLEVAN.DataBase.SqlDb");
        db.Server = ConfigurationManager.AppSettings["DbServer"];
        db.Catalog = ConfigurationManager.AppSettings["DbCatalog"];
        db.UserName = ConfigurationManager.AppSettings["DbUserName"];
        db.Password = ConfigurationManager.AppSettings["DbPassword"];
        db.Timeout = int.Parse(ConfigurationManager.AppSettings["DbTimeout"]);
        this.Log.DataSource = db.GetDataTable(sqls.GetSQL("Default", "Log"));
        this.Log.DataBind();
    }
</script>
<html>
<head><title>系统日志</title></head>
<body>
    <h1>系统日志</h1>
    <asp:GridView ID="Log" runat="server" />
</body>
</html>
