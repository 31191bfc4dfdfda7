/*
 * Provides an abstract data-access base whose connection string is filled in from a template
 * chosen by the runtime class name, plus a factory that creates a concrete subclass by type name.
 * The constructor reads the IsShowDBErr app setting into IsShowErr and stores the templates. Each
 * setter of Server, Catalog, UserName, Password or Timeout then rebuilds connectionString from the
 * template for the runtime type. Subclasses check hasInitialCon before use. All query, procedure
 * and transaction members are abstract and left to subclasses.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace TELLEVAN.DataBase
{
    #region class DataBase

    public abstract class DataBase
    {
        /// <summary>
        /// Templates are keyed by runtime type name, so a concrete subclass must be named SqlDb or
        /// OraDb. With any other name the lookup returns null, and the ToString call in the
        /// constructor and in every setter throws.
        /// </summary>
        private Hashtable m_ht_ConnStrings = new Hashtable();
        #region Properties

        protected string connectionString;

        public string ConnectionString
        {
            get { return connectionString; }
        }

        protected string server;

        public string Catalog
        {
            get { return database; }
            set
            {
                database = value;
                // Each set rebuilds the whole string from the template using the current value of
                // every field, so the setters can be called in any order. Fields not yet set are
                // null and their placeholders are removed. For example, setting only Server to db1
                // on SqlDb gives Data Source=db1, an empty Initial Catalog and Connect Timeout=0.
                this.connectionString = m_ht_ConnStrings[this.GetType().Name].ToString().Replace("<database>", this.database).Replace("<server>", this.server).Replace("<username>", this.username).Replace("<password>", this.password).Replace("<timeout>", this.timeout.ToString());
            }
        }

        protected string database;

        public string Server
        {
            get { return server; }
            set
            {
                server = value;
                this.connectionString = m_ht_ConnStrings[this.GetType().Name].ToString().Replace("<database>", this.database).Replace("<server>", this.server).Replace("<username>", this.username).Replace("<password>", this.password).Replace("<timeout>", this.timeout.ToString());

            }
        }

        protected string username;

        public string UserName
        {
            get { return username; }
            set
            {
                username = value;
                this.connectionString = m_ht_ConnStrings[this.GetType().Name].ToString().Replace("<database>", this.database).Replace("<server>", this.server).Replace("<username>", this.username).Replace("<password>", this.password).Replace("<timeout>", this.timeout.ToString());

            }
        }

        protected string password;

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                this.connectionString = m_ht_ConnStrings[this.GetType().Name].ToString().Replace("<database>", this.database).Replace("<server>", this.server).Replace("<username>", this.username).Replace("<password>", this.password).Replace("<timeout>", this.timeout.ToString());

            }
        }

        protected int timeout;

        public int Timeout
        {
            get { return timeout; }
            set
            {
                timeout = value;
                // The OraDb template has no <timeout> or <database> placeholder, so for OraDb this
                // setter and Catalog only reapply the other values.
                this.connectionString = m_ht_ConnStrings[this.GetType().Name].ToString().Replace("<database>", this.database).Replace("<server>", this.server).Replace("<username>", this.username).Replace("<password>", this.password).Replace("<timeout>", this.timeout.ToString());

            }
        }

        /// <summary>
        /// The constructor always overwrites this false default from the IsShowDBErr setting.
        /// </summary>
        private bool isShowErr = false;

        public bool IsShowErr
        {
            get { return isShowErr; }
            set { isShowErr = value; }
        }

        private bool isWriteToLog = false;

        /// <summary>
        /// 将错误添加到Log日志.
        /// </summary>
        public bool IsWriteToLog
        {
            get { return isWriteToLog; }
            set { isWriteToLog = value; }
        }

        #endregion


        protected DataBase()
        {
            // A missing or blank IsShowDBErr, or any failure reading it, leaves errors shown.
            // Otherwise only the text TRUE, in any letter case, turns them on, so FALSE, 0 or yes
            // turn them off.
            bool isshowerr = true;

            try
            {
                string showDBErrSetting = System.Configuration.ConfigurationSettings.AppSettings["IsShowDBErr"];
                if (showDBErrSetting == null || showDBErrSetting.Trim().Length == 0)
                {
                    isshowerr = true;
                }
                else
                {
                    isshowerr = showDBErrSetting.ToUpper() == "TRUE";
                }
            }
            catch
            {
                isshowerr = true;
            }

            this.IsShowErr = isshowerr;

            // The templates are added after IsShowErr is set and before the lookup below, which
            // needs them. Hashtable.Add throws on a duplicate key, but the table belongs to this
            // instance and is filled only here.
            m_ht_ConnStrings.Add("SqlDb", "Persist Security Info=False;Integrated Security=False;Data Source=<server>;Initial Catalog=<database>;User ID=<username>;Password=<password>;Connect Timeout=<timeout>;");
            m_ht_ConnStrings.Add("OraDb", "Persist Security Info=False;Data Source=<server>;User ID=<username>;Password=<password>;Unicode=True");
            // Right after construction the connection string still holds the raw placeholders,
            // which hasInitialCon does not pass until a property has been set.
            connectionString = m_ht_ConnStrings[this.GetType().Name].ToString();
        }


        /// <summary>
        /// 检查连接字符串是否合法
        /// </summary>
        /// <returns></returns>
        protected bool hasInitialCon()
        {
            // Passes only a non-blank string that differs from the raw template. Otherwise it
            // throws when IsShowErr is true and returns false when it is false, so callers must be
            // ready for both outcomes.
            if (connectionString != null && connectionString.Trim().Length > 0 && connectionString != m_ht_ConnStrings[this.GetType().Name].ToString())
            {
                return true;
            }

            if (this.IsShowErr)
            {
                throw new Exception("The property ConnectionString has not been initialized before you invoke any method!");
            }

            return false;
        }

        #region public methods

        public abstract string GetOneResult(string sql);

        public abstract DataTable GetDataTable(string sql);

        public abstract DataSet GetDataSet(string sql);

        public abstract SqlDataReader GetDataReader(string sql);

        public abstract string GetOneResultByProcedure(string procedureName, params object[] parameters);

        public abstract DataTable GetDataTableByProcedure(string procedureName, params string[] parameters);

        public abstract DataSet GetDataSetByProcedure(string procedureName, params string[] parameters);

        public abstract bool ExecuteNonQueryByQty(string sql);

        public abstract bool ExecuteNonQuery(string sql);

        public abstract bool ExecuteNonQuery2(string sql);

        public abstract string GetOneResult2(string sql);

        public abstract bool ExecuteNonQueryMulti(params string[] sqls);

        public abstract bool ExecuteNonQueryMulti(ArrayList sqls);

        public abstract int WriteToDbLog(decimal sysUsercode, string cIP, int sysFunCode, string cDescription, int iLogType);
        #endregion

        #region Tran Handle

        public abstract object GetConnection();

        public abstract SqlCommand GetCmdWithTran();

        public abstract string GetOneResult(SqlCommand cmd, string sql);

        public abstract DataTable GetDataTable(SqlCommand cmd, string sql);

        public abstract DataSet GetDataSet(SqlCommand cmd, string sql);

        public abstract SqlDataReader GetDataReader(SqlCommand cmd, string sql);

        public abstract string GetOneResultByProcedure(SqlCommand cmd, string procedureName, params object[] parameters);

        public abstract DataTable GetDataTableByProcedure(SqlCommand cmd, string procedureName, params string[] parameters);

        public abstract DataSet GetDataSetByProcedure(SqlCommand cmd, string procedureName, params string[] parameters);

        public abstract bool ExecuteNonQuery(SqlCommand cmd, string sql);

        public abstract bool ExecuteNonQueryByQty(SqlCommand cmd, string sql);

        public abstract bool ExecuteNonQueryMulti(SqlCommand cmd, params string[] sqls);

        public abstract void RollBackAndClose(SqlCommand cmd);

        public abstract void CommitWithTran(SqlCommand cmd);

        #endregion

        #region 连接判断、新追加扩充方法、通用方法

        /// <summary>
        /// 判断连接
        /// </summary>
        /// <returns></returns>
        public abstract bool IsCorrectConn();

        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="strSql"></param>
        public abstract void updateDataset(DataTable dt, string strSql);
        public abstract void updateDataset(SqlCommand cmd, DataTable dt, string strSql);

        #endregion

    }

    #endregion

    #region class DataBaseFactory

    public class DataBaseFactory
    {
        /// <summary>
        /// Created by the first Instance call and returned unchanged on every later call.
        /// </summary>
        private static DataBaseFactory self = null;

        private DataBaseFactory()
        {

        }

        /// <summary>
        /// DataBaseFactory单实例访问.
        /// </summary>
        /// <returns></returns>
        public static DataBaseFactory Instance()
        {
            if (null == self) self = new DataBaseFactory();
            return self;
        }

        /// <summary>
        /// 获取要操作的数据库类型.
        /// </summary>
        /// <param name="className">要操作的数据库类型的全名.</param>
        /// <returns>所要操作的数据库类型实例.</returns>
        public DataBase GetDbType(string className)
        {
            DataBase obj = null;

            try
            {
                // Type.GetType needs an assembly-qualified name unless the type is in the calling
                // assembly or mscorlib. An unknown name returns null, which makes
                // Activator.CreateInstance throw ArgumentNullException, caught and rethrown below.
                Type t = Type.GetType(className);
                // CreateInstance needs a public parameterless constructor on the named class. The
                // as cast yields null when the created object is not a DataBase, so callers can
                // get null back without an exception.
                obj = Activator.CreateInstance(t) as DataBase;
            }
            catch (TypeLoadException te)
            {
                throw te;
            }
            catch (Exception e)
            {
                throw e;
            }

            return obj;
        }
    }

    #endregion
}
