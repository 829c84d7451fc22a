/*
 * Wraps one SQL Server connection through SqlClient: the constructor stores the connection string
 * and opens it when autoConnect is true, and Execute and Query run their SQL on that single
 * connection, so Connect must come first. Static helpers render a DataTable as tab-separated text
 * and write a connection-string file for a local SQL Express instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace nbasic {
  public class SQLExpress {

    private string connString;
    private SqlConnection conn;

    public SQLExpress(string connString, bool autoConnect) {
      this.connString = connString;

      if (autoConnect) {
        Connect();
      }
    }

    public void Connect() {
      // Each call builds a new SqlConnection from the stored string and assigns it to conn, which
      // Execute and Query then use.
      conn = new SqlConnection(connString);
      conn.Open();
    }

    public void Close() {
      if (conn != null) {
        conn.Close();
      }
    }

    // for INSERT, UPDATE...
    public int Execute(string sql) {
      var command = new SqlCommand(sql, conn);
      return command.ExecuteNonQuery();
    }

    // for SELECT...
    public DataTable Query(string sql) {
      DataSet ds = new DataSet();
      SqlDataAdapter sda = new SqlDataAdapter(sql, conn);
      sda.Fill(ds);
      return ds.Tables[0];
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

      // Same fields and tabs as ToCsv, but each row becomes its own list entry with no line feed;
      // a fresh builder starts every row.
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

    public static void SaveConnString(string savePath, string dbName) {
      // dbName becomes the Initial Catalog, and Integrated Security logs in as the current Windows
      // account instead of with a password.
      string ConnString =
        String.Format(
          "Data Source=.\\SQLExpress; Initial Catalog={0}; Integrated Security=True;",
          dbName
        );

      File.WriteAllText(savePath, ConnString);
    }

  }
}
