/*
 * Wraps one SQL Server Compact connection: the constructor stores the connection string and by
 * default opens it, and Execute and Query both run their SQL on that one open connection, so
 * Connect must have run before either. Static helpers copy a template database, render a DataTable
 * as tab-separated text and write a connection-string file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;

namespace nbasic {
  public class SQLCe {
    private string connString;

    private SqlCeConnection conn;

    public SQLCe(string connString, bool autoConnect = true) {
      this.connString = connString;

      if (autoConnect)
        Connect();
    }

    public void Connect() {
      conn = new SqlCeConnection(connString);
      conn.Open();
    }

    /// <summary>
    /// Close does nothing when Connect never ran, because conn is still null.
    /// </summary>
    public void Close() {
      if (conn != null) {
        conn.Close();
      }
    }

    // for INSERT, UPDATE...
    public int Execute(string sql) {
      var command = new System.Data.SqlServerCe.SqlCeCommand(sql, conn);
      command.CommandText = sql;

      return command.ExecuteNonQuery();
    }

    // for SELECT...
    public DataTable Query(string sql) {
      DataSet ds = new DataSet();
      SqlCeDataAdapter sda = new SqlCeDataAdapter(sql, conn);
      sda.Fill(ds);
      return ds.Tables[0];
    }

    public static void CreateDatabase(string path) {
        // sample.sdf is resolved against the current working directory, and File.Copy throws if a
        // file already exists at path.
        File.Copy("sample.sdf", path);
    }

    public static string ToCsv(DataTable table, int columns) {
      StringBuilder sb = new StringBuilder();

      // Only the first columns fields of each row are written, split by tabs; a row (1, "a") with
      // columns 2 gives 1, a tab, a, then a line feed. An index past the table's column count
      // throws.
      foreach (DataRow row in table.Rows) {
        for (int i = 0; i < columns; ++i) {
          sb.Append(row[i].ToString());
          if (i < columns - 1) {
            sb.Append("\t");
          }
        }
        sb.Append("\n");
      }

      return sb.ToString();
    }

    public static List<string> ToCsvArray(DataTable table, int columns) {
      List<string> lis = new List<string>();

      StringBuilder sb = new StringBuilder();

      foreach (DataRow row in table.Rows) {
        for (int i = 0; i < columns; ++i) {
          sb.Append(row[i].ToString());
          if (i < columns - 1) {
            sb.Append("\t");
          }
        }
        lis.Add(sb.ToString());
        sb = new StringBuilder();
      }

      return lis;
    }

    public static void SaveConnString(string savePath, string dbPath) {
      string ConnString =
        String.Format(
          "Data Source={0};",
          dbPath
        );

      File.WriteAllText(savePath, ConnString);
    }
  }
}
