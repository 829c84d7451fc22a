/*
 * Wraps one OLE DB connection for running SQL against an Access database. Helpers turn a query's
 * DataTable into tab-separated text, copy a template database file and write a JET connection
 * string to a file. Connect must have opened the connection before Execute or Query use it; Close
 * does nothing when Connect never ran.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.CodeDom;
using System.CodeDom.Compiler;

using Microsoft.VisualBasic;

namespace nbasic
{
    public class MSAccess
    {
        private string connString;
        private OleDbConnection conn;

        public MSAccess(string connString,bool autoConnect)
        {
            this.connString = connString;
            if (autoConnect)
            {
                Connect();
            }
        }
        
        public void Connect()
        {
            // Each call builds and opens a new connection from the stored string; Open throws if
            // the database can't be reached.
            conn = new OleDbConnection(connString);
            conn.Open();
        }

        public void Close()
        {
            if (conn != null)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the number of rows the statement affected, as ExecuteNonQuery reports it.
        /// </summary>
        public int Execute(string sql)
        {
            OleDbCommand cmd = new OleDbCommand(sql,conn);
            return  cmd.ExecuteNonQuery();
        }

        public DataTable Query(string sql)
        {
            DataSet ds = new DataSet();
            OleDbDataAdapter adapter = new OleDbDataAdapter(sql,conn);
            adapter.Fill(ds);
            // Only the first result set is returned; a statement that yields none leaves Tables
            // empty, and this index then throws.
            return ds.Tables[0];
        }

        public static void CreateDatabase(string path)
        {
            // sample.mdb is looked up in the current directory, and File.Copy throws if path
            // already exists.
            File.Copy("sample.mdb", path);
        }

        /// <summary>
        /// Fields are joined by tabs. columns picks the first N columns and must not exceed the
        /// table's column count. Example: one row a, b, c with columns 2 gives "a\tb\n".
        /// </summary>
        public static string ToCsv(DataTable table, int columns)
        {
           StringBuilder builder = new StringBuilder();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    builder.Append(table.Rows[i][j].ToString());
                    if (j < columns - 1)
                    {
                        builder.Append("\t");
                    }
                }
               builder.Append("\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same format as ToCsv, but one string per row without the trailing newline.
        /// </summary>
        public static List<string> ToCsvArray(DataTable table, int columns)
        {
            List<string> list = new List<string>();

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    builder.Append(table.Rows[i][j].ToString());
                    if (j < columns - 1)
                    {
                        builder.Append("\t");
                    }
                }
                list.Add(builder.ToString());
                builder = new StringBuilder();
            }
            return list;
        }

        public static void SaveConnString(string savePath,string dbPath)
        {
            // Example: dbPath a.mdb gives Provider=Microsoft.JET.OLEDB.4.0; Data Source=a.mdb; and
            // an existing file at savePath is overwritten.
            string str = String.Format("Provider=Microsoft.JET.OLEDB.4.0; Data Source={0};",
                                                                            dbPath);
            File.WriteAllText(savePath, str);
        }


    }
}
