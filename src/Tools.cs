using System;
using System.Diagnostics;
using System.Management;
using System.Web;
namespace TELLEVAN.DataBase
{
	/// <summary>
	/// Tools 的摘要说明。
	/// </summary>
	public class Tools
	{
		public Tools()
		{
		}
		
		/// <summary> 
		/// 数字，转换<DBNull.值 为0
		/// </summary>
		/// <param name="obj">数字对象</param>
		/// <returns>数字</returns>
		public static double GetNum(Object obj)
		{
			if ((obj == null) || object.Equals(obj,System.DBNull.Value))
			{
				return 0;
			}
			// This text is checked before the conversion, so it reads as 0 without going through
			// the exception path.
			if (obj.ToString() == "非数字")
			{ 
				return 0;
			}
			try
			{
				return(Convert.ToDouble(obj));
			}
			catch
			{
				return 0;
			}
		}

		/// <summary> 
		/// 字符为空，转换<DBNull.值 为''
		/// </summary>
		/// <param name="obj">字符对象</param>
		/// <returns>字符</returns>
		public static string GetTxt(Object obj)
		{
			if ((obj == null) || object.Equals(obj,System.DBNull.Value))
			{
				return "";
			}
			return obj.ToString();
		}
		public static string GetTxtBr(Object obj)
		{
			if ((obj == null) || object.Equals(obj,System.DBNull.Value))
			{
				return "";
			}
		
			return obj.ToString().Replace("\r\n","");
		}

		/// <summary> 
		/// 数字，非法值转换为0
		/// </summary>
		/// <param name="obj">数字对象</param>
		/// <returns>数字文本</returns>
		public static double SetNum(Object obj)
		{
			if ((obj == null) || object.Equals(obj,System.DBNull.Value))
			{
				return 0;
			}
			if (obj.ToString() == "非数字")
			{ 
				return 0;
			}
			try
			{
				return Convert.ToDouble(obj);
			}
			catch
			{
				return(0);
			}
		}

		/// <summary> 
		/// 字符，转换为加上单引号的字符
		/// </summary>
		/// <param name="obj">字符对象</param>
		/// <returns>字符''</returns>
		public static string SetTxt(Object obj)
		{
			// Null and DBNull become an empty string literal, not SQL NULL.
			if ((obj == null) || (object.Equals(obj,System.DBNull.Value)))
			{
				return "''";
			}
			return "'" + QuoteEscape(obj.ToString()) + "'";
		}

		/// <summary>
		/// Doubling single quotes is the SQL literal escape, e.g. O'Neil becomes 'O''Neil'.
		/// </summary>
		private static string QuoteEscape(string value)
		{
			return value == null ? value : value.Replace("'", "''");
		}

		/// <summary> 
		/// 字符，转换为加上单引号的字符
		/// </summary>
		/// <param name="obj">字符对象</param>
		/// <returns>字符''</returns>
		public static string SetTxtN(Object obj)
		{
			if ((obj == null) || (object.Equals(obj,System.DBNull.Value)))
			{
				return "''";
			}
			return "N'" + QuoteEscape(obj.ToString()) + "'";
		}

		/// <summary> 
		/// 布尔，转换为True=1，False=0
		/// </summary>
		/// <param name="obj">布尔对象</param>
		/// <returns>1/0</returns>
		public static int SetValue(Object obj)
		{
			if ((obj == null) || object.Equals(obj,System.DBNull.Value))
			{
				return 0;
			}
			// Only a value whose text is true in any case counts; 1 or yes give 0.
			if (obj.ToString().ToLower() == "true")
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Joins filter conditions with and; tj is replaced, so an empty or null start takes addtj
		/// alone.
		/// </summary>
		public static void addTj(ref string tj,string addtj)
		{
			if (Tools.GetTxt(tj)!="")
			{
				tj=tj + " and "  + addtj;
			}
			else
			{
				tj=addtj;
			}
		}
		/// <summary>
		/// These buffers are static and kept per thread, so statements built at once on two threads
		/// keep their own columns.
		/// </summary>
		[ThreadStatic]
		private static string composeStr="";
		[ThreadStatic]
		private static string composeColumns="";		
		[ThreadStatic]
		private static string composeValues="";			
		/// <summary>
		/// Joins the entries of the column and value buffers; a control character, which typed text
		/// does not hold.
		/// </summary>
		private const char composeSep='\u0001';

		public static void InitcomposeStr()
		{
			composeStr="";
			composeColumns="";
			composeValues="";
		}
		public static void SetTxtValue(string value1,string value2)
		{
			if (composeColumns!="")
			{
				composeColumns=composeColumns+composeSep+value1;
			}
			else
			{
				composeColumns=value1;
			}
			if (composeValues!="")
			{
				// Later values get a trailing space, which is harmless inside the generated SQL.
				composeValues=composeValues+composeSep+"'"+QuoteEscape(value2)+"'"+" ";
			}
			else
			{
				composeValues="'"+QuoteEscape(value2)+"'";
			}

				
		}
		public static void SetTxtValueN(string value1,string value2)
		{
			if (composeColumns!="")
			{
				composeColumns=composeColumns+composeSep+value1;
			}
			else
			{
				composeColumns=value1;
			}
			if (composeValues!="")
			{
				composeValues=composeValues+composeSep+"N'"+QuoteEscape(value2)+"'"+" ";
			}
			else
			{
				composeValues="N'"+QuoteEscape(value2)+"'";
			}

		}
		public static void SetNumValue(string value1,double value2)
		{
			if (composeColumns!="")
			{
				composeColumns=composeColumns+composeSep+value1;
			}
			else
			{
				composeColumns=value1;
			}
			if (composeValues!="")
			{
				// The double is formatted without the current culture, so the decimal separator is
				// always a point.
				composeValues=composeValues+composeSep+ value2.ToString(System.Globalization.CultureInfo.InvariantCulture)  + " ";
			}
			else
			{
				composeValues=value2.ToString(System.Globalization.CultureInfo.InvariantCulture) ;
			}
		}
		/// <summary>
		/// Only the exact text true or false, in any case, becomes 1 or 0; any other text is
		/// appended unquoted as it stands, and a null value2 throws on ToLower.
		/// </summary>
		public static void SetValue(string value1,string value2)
		{ 
			value2=value2.ToLower();
			if (value2=="false")
			{
				value2="0";
			}
			else if (value2=="true")
			{
				value2="1";
			}


			if (composeColumns!="")
			{
				composeColumns=composeColumns+composeSep+value1;
			}
			else
			{
				composeColumns=value1;
			}
			if (composeValues!="")
			{
				composeValues=composeValues+composeSep+value2+" ";
			}
			else
			{
				composeValues=value2;
			}
		}
		public static string ComposetoStr(string lb,string tablesName,string tj)
		{
			// Builds the statement from whatever the Set*Value calls have put in this thread's static
			// buffers since the last InitcomposeStr; the buffers are not cleared here, so a second
			// statement without InitcomposeStr carries the first one's columns.
			string[] columns,values=null;
			string str_update="";
			string str_columns="";
			string str_value="";

			// Columns and values live in two parallel buffers joined by composeSep, so index i of
			// each names the same column.
			columns = composeColumns.Split(composeSep);
			values = composeValues.Split(composeSep);
			int i;
			// Any lb other than insert or update returns the previous composeStr unchanged.
			if (lb.ToLower()=="insert")
			{
				for (i=0;i<=columns.Length-1;i++)
				{
					if (str_columns=="")
					{
						str_columns=columns[i];
					}
					else
					{
						str_columns=str_columns+"," + columns[i];
					}
					
					if (str_value=="")
					{
						str_value=values[i];
					}
					else
					{
						str_value=str_value+"," + values[i];
					}
				}
				composeStr="insert into " + tablesName + " ( " + str_columns + ") values( " + str_value + ") ";

			}
			else if (lb.ToLower()=="update")
			{
				for (i=0;i<=columns.Length-1;i++)
				{
					if (str_update=="")
					{
						str_update=columns[i] + "=" + values[i];
					}
					else
					{
						str_update=str_update+ "," + columns[i] + "=" + values[i];
					}
				}
				
				composeStr="update " + tablesName + " set " + str_update;
				// An empty tj leaves the update with no where clause, so every row in the table is
				// updated.
				if (tj!="")
				{
					composeStr =composeStr + " where " + tj;
				}
			}

			return composeStr;
				
		}

		public static string CmdPing(string strIp)
		{
			// Only letters, digits and . - : _ may reach the command line, so the host text cannot
			// add further shell commands.
			foreach (char ch in GetTxt(strIp))
			{
				if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != ':' && ch != '_')
				{
					return "无法解析主机";
				}
			}

			Process p = new Process();
			//设置要启动的应用程序
			p.StartInfo.FileName = "cmd.exe";
			//是否使用操作系统shell启动
			p.StartInfo.UseShellExecute = false;
			// 接受来自调用程序的输入信息
			p.StartInfo.RedirectStandardInput = true;
			//由调用程序获取输出信息
			p.StartInfo.RedirectStandardOutput = true;
			//重定向标准错误输出
			p.StartInfo.RedirectStandardError = true;
			//不显示程序窗口
			p.StartInfo.CreateNoWindow = true;
			//启动程序
			p.Start();

			//向cmd窗口发送输入信息
			p.StandardInput.WriteLine("ping -n 1 " + strIp);
			// Without exit the shell stays open and ReadToEnd never returns.
			p.StandardInput.WriteLine("exit");

			////获取输出信息
			string strRst;
			string outText= p.StandardOutput.ReadToEnd();//获得cmd窗口的输出信息； 
			// These matches assume English ping output; on any other locale the raw text is
			// returned.
			if(outText.IndexOf("(0% loss)")!=-1) 
				strRst = "连接";
			else if(outText.IndexOf("Destination host unreachable.")!=-1) 
				strRst = "无法到达目的主机";
			else if(outText.IndexOf("Request timed out.")!=-1)
				strRst = "超时";
			else if(outText.IndexOf("Unknown host")!=-1)
				strRst = "无法解析主机";
			else if(outText.IndexOf(" request could not find host ")!=-1)
				strRst = "找不到主机" + strIp;
			else
				strRst = outText;
			p.Close();
			return strRst;
		}

		/// <summary>
		/// commandText goes to cmd.exe as it stands, so the caller must keep it free of unchecked
		/// input.
		/// </summary>
		public static string SendCMD(string commandText)
		{
			Process p = new Process();
			//设置要启动的应用程序
			p.StartInfo.FileName = "cmd.exe";
			//是否使用操作系统shell启动
			p.StartInfo.UseShellExecute = false;
			// 接受来自调用程序的输入信息
			p.StartInfo.RedirectStandardInput = true;
			//由调用程序获取输出信息
			p.StartInfo.RedirectStandardOutput = true;
			//重定向标准错误输出
			p.StartInfo.RedirectStandardError = true;
			//不显示程序窗口
			p.StartInfo.CreateNoWindow = true;
			//启动程序
			p.Start();
			
			//向cmd窗口发送输入信息
			p.StandardInput.WriteLine(commandText);
			p.StandardInput.WriteLine("exit");
			
			////获取输出信息
			string strRst = p.StandardOutput.ReadToEnd();
			p.Close();

			return strRst;
		}

		public static string GetNetCardMacAddress()
		{
			//获取网卡硬件地址
			ManagementClass mc =new ManagementClass("Win32_NetworkAdapterConfiguration"); 
			ManagementObjectCollection moc = mc.GetInstances();
			string MacAddress = "";
			foreach (ManagementObject mo in moc) 
			{ 
				// With several IP-enabled adapters the last one found wins; none gives an empty
				// string.
				if ((bool)mo["IPEnabled"] == true) 
				{
					MacAddress = mo["MacAddress"].ToString();
				}
			} 
			return MacAddress;
		
		}
		public static string GetDiskVolumeSerialNumber()
		{
			// Reads the volume serial of drive C only.
			ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\""); 
			disk.Get(); 
			return disk.GetPropertyValue("VolumeSerialNumber").ToString();
		}
	}
}
