/*
 * Reads a database type and a connection-string name from the command line, then looks that name
 * up in web.config. For SQL Server it queries the catalog for user tables and their primary-key
 * columns. rest then writes one Razor file under rest/, named after the connected database, with
 * one class per keyed table. Each class has get, delete, post and put methods.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace rest
{
    class Program
    {
        /// <summary>
        /// Defaults to mssql, so only -c is required; a bare -d sets it to empty and stops at the
        /// usage check.
        /// </summary>
        static string db = "mssql";
        /// <summary>
        /// Holds the name of a web.config connection-string entry, not the connection string
        /// itself; rest writes this name into the generated calls.
        /// </summary>
        static string conn = string.Empty;
        static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                // Values are glued to their flag, so -cdefault gives "default"; a later duplicate
                // flag overwrites an earlier one.
                if (arg.StartsWith("-d"))
                {
                    db = arg.Substring(2);
                }
                if (arg.StartsWith("-c"))
                {
                    conn = arg.Substring(2);
                }
            }
            if (string.IsNullOrEmpty(db) || string.IsNullOrEmpty(conn))
            {
                Console.WriteLine("缺少参数-d/数据库类型 -c/webconfig配置链接字符串");
                Console.WriteLine("rest -dmssql[mysql..] -cdefault");
                return;
            }

            XElement root = XDocument.Load("web.config").Root;
            // Searches web.config in the current directory. First throws when no add element has
            // the given name, and this happens outside the try in mssql, so it ends the program.
            string connectionString = root.Descendants("connectionStrings").Descendants("add").Where(x => x.Attribute("name").Value == conn).First().Attribute("connectionString").Value;
            // Any other database type falls through and nothing is written.
            if (db == "mssql")
            {
                mssql(connectionString);
            }
        }

        static void mssql(string connstring)
        {
            string dbname = "database";
            // One row per primary-key column per user table; rest() writes one class per table.
            string sql = @"SELECT t.name,c.name kname FROM sys.objects T INNER JOIN sys.objects P 
                    ON t.object_id=p.parent_object_id AND t.type='U' AND p.type='PK'
                    INNER JOIN sys.SysColumns C ON c.id=t.object_id 
                    INNER JOIN sysindexes i ON i.name=p.name
                    INNER JOIN sysindexkeys k ON k.id=c.id AND k.colid=c.colid AND k.indid=i.indid";

            // Pairs each user table's name with each of its columns, ordered by table.
            string cmdText = @"select a.name,b.name as column_name
                                 from sys.tables a,sys.columns b
                                where a.object_id = b.object_id and a.type='U'
                                order by a.object_id";
            DataTable tables = new DataTable();
            DataTable columns = new DataTable();
            try
            {
                using (SqlConnection conn = new SqlConnection(connstring))
                {
                    conn.Open();
                    // 根据语句 创建命令对象
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {

                            // The adapter reads the command text at Fill time, so one command and
                            // adapter serve both queries in turn.
                            cmd.CommandText = sql;
                            adapter.Fill(tables);

                            cmd.CommandText = cmdText;
                            adapter.Fill(columns);
                        }

                    }
                    // Read before closing the connection; it becomes the output file name.
                    dbname = conn.Database;
                    conn.Close();
                }

                rest(dbname, tables, columns);
            }
            catch (Exception ex)
            {
                // Only the message is printed, and a connection or query failure writes no file.
                Console.WriteLine(ex.Message);
            }
        }

        static void rest(string dbname, DataTable tables, DataTable columns)
        {
            StringBuilder txt = new StringBuilder();
            
            txt.AppendLine("@*自动生成Restful规范接口*@");
            txt.AppendLine("@*日期：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "*@");
            txt.AppendLine("@*作者：" + Environment.UserName + "*@");
            txt.AppendLine("@using Xs.RazorHost.Core");
            txt.AppendLine("");
            txt.AppendLine("@functions{");
            txt.AppendLine("public void main(){");
            txt.AppendLine("}");
            foreach (DataRow row in tables.Rows)
            {
                // A table's first row writes its class, with all key columns.
                var keys = tables.Select().Where(r => r["name"].Equals(row["name"]));
                if (keys.First() != row)
                {
                    continue;
                }
                //类名
                var name = row["name"].ToString().ToLower();

                // The check runs after lower-casing, so Tb_ is stripped too, while method bodies
                // keep the table name's original case.
                if (name.StartsWith("tb_"))
                {
                    name = name.Substring(3);
                }
                txt.AppendLine("");
                txt.AppendLine("public class " + name);
                txt.AppendLine("{");

                foreach (var v in new string[] { "get", "delete", "post" })
                {
                    txt.AppendLine("[AllowAnonymous]");
                    txt.AppendLine($"public dynamic {v}(string data){{");
                    // conn here is the static field, so generated code receives the config entry
                    // name.
                    txt.AppendLine($"     return new mssql(\"{conn}\").{v}(\"{row["name"]}\",data);");
                    txt.AppendLine("     }");
                }
                txt.AppendLine("[AllowAnonymous]");
                txt.AppendLine($"public dynamic put(string data){{");
                // Tables with no primary key never appear in the rows. For a table Tb_User keyed
                // on Id and OrgId, the first of its two rows writes class user, and put passes
                // "Id,OrgId".
                txt.AppendLine($"     return new mssql(\"{conn}\").put(\"{row["name"]}\",\"{string.Join(",", keys.Select(r => r["kname"]))}\",data);");
                txt.AppendLine("     }");
                txt.AppendLine("}");
            }
            txt.AppendLine("}");

            if (!Directory.Exists("rest/"))
            {
                Directory.CreateDirectory("rest/");
            }

            if (File.Exists("rest/" + dbname + ".cshtml"))
            {
                File.Delete("rest/" + dbname + ".cshtml");
            }
            // The file of that name is deleted above if present, so each run replaces the previous
            // output.
            File.WriteAllText("rest/" + dbname + ".cshtml", txt.ToString(), Encoding.UTF8);
        }
    }
}
