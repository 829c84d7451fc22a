/*
 * Wraps one SQLite connection from System.Data.SQLite: the constructor stores the connection
 * string and by default opens it, and Execute and Query run their SQL on that single connection,
 * so Connect must have run first. Static helpers copy a template database, render a DataTable as
 * tab-separated text and write a Data Source connection-string file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace nbasic {
  public class SQLite3 {
    private string connString;

    private SQLiteConnection conn;

    public SQLite3(string connString, bool autoConnect = true) {
      this.connString = connString;

      if (autoConnect)
        Connect();
    }

    public void Connect() {
      conn = new SQLiteConnection(connString);
      conn.Open();
    }

    public void Close() {
      if (conn != null) {
        conn.Close();
      }
    }

    // for INSERT, UPDATE...
    public int Execute(string sql) {
      var command = new SQLiteCommand(conn);
      command.CommandText = sql;

      // The using block disposes the command once ExecuteNonQuery has returned its count of
      // affected rows.
      using (command) return command.ExecuteNonQuery();
    }

    // for SELECT...
    public DataTable Query(string sql) {
      DataSet ds = new DataSet();
      SQLiteDataAdapter sda = new SQLiteDataAdapter(sql, conn);
      sda.Fill(ds);
      return ds.Tables[0];
    }

    public static void CreateDatabase(string path) {
        // sample.db is read from the current working directory; File.Copy throws if a file already
        // exists at path.
        File.Copy("sample.db", path);
    }

    public static string ToCsv(DataTable table, int columns) {
      StringBuilder sb = new StringBuilder();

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
      // dbPath is inserted unchanged, so app.db is written as Data Source=app.db; and any existing
      // file at savePath is overwritten.
      string ConnString =
        String.Format(
          "Data Source={0};",
          dbPath
        );

      File.WriteAllText(savePath, ConnString);
    }
  }
}
