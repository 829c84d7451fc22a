// Stands in for System.Data.SqlServerCe (Microsoft SQL Server Compact), which no package registry
// serves and whose engine runs only on Windows. It has only the members that src/nbasic/SQLCe.cs
// calls, and hands the work on to SQLite through System.Data.SQLite: a .sdf file here is an
// SQLite database file, and errors are SQLite's own.
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection
    {
        internal SQLiteConnection conn;

        public SqlCeConnection(string connectionString)
        {
            // Like SQL Server Compact, only a database file that exists is opened.
            var builder = new SQLiteConnectionStringBuilder(connectionString);
            builder.FailIfMissing = true;
            conn = new SQLiteConnection(builder.ToString());
        }

        public void Open()
        {
            conn.Open();
        }

        public void Close()
        {
            conn.Close();
        }
    }

    public class SqlCeCommand
    {
        private SQLiteCommand command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            command = new SQLiteCommand(commandText, connection.conn);
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }
    }

    public class SqlCeDataAdapter
    {
        private SQLiteDataAdapter adapter;

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection selectConnection)
        {
            adapter = new SQLiteDataAdapter(selectCommandText, selectConnection.conn);
        }

        public int Fill(DataSet dataSet)
        {
            return adapter.Fill(dataSet);
        }
    }
}
