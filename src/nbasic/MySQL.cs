/*
 * Same connection wrapper as the Access one, but over MySqlConnection: the constructor stores the
 * string and can open it, Execute returns rows affected, and Query returns the first result table.
 */
using System.Data;
using MySql ;
using MySql.Data;
using MySql.Data.MySqlClient;
using MySql.Data.Common;

namespace nbasic
{
    public class MySQL
    {
        private string connString;
        private MySqlConnection conn;

        public MySQL(string connString, bool autoConnect)
        {
            this.connString = connString;
            if (autoConnect)
            {
                Connect();
            }
        }

        public void Connect()
        {
            conn = new MySqlConnection(connString);
            conn.Open();
        }

        public void Close()
        {
            if (conn != null)
            {
                conn.Close();
            }
        }

        public int Execute(string sql)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            return  cmd.ExecuteNonQuery();
        }

        public DataTable Query(string sql)
        {
            DataSet ds = new DataSet();
            MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conn);
            adapter.Fill(ds);
            // A statement with no result set leaves Tables empty, so this index throws.
            return ds.Tables[0];
        }
    }
}
