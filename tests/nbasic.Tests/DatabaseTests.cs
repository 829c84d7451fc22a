/*
 * Runs one table program against SQLite, SQL CE and a MariaDB server from BASIC, and also tests a
 * #!SQL block and the error paths, each through Basic.Run in a fresh folder. The file engines get
 * sample.db and sample.sdf copied in from beside nbasic.exe. The MariaDB connection string comes
 * from MARIADB_* environment variables, with defaults where they are unset.
 */
using System;
using System.IO;
using Xunit;

namespace nbasic.Tests
{
    /// <summary>
    /// The database wrappers and #!SQL blocks run from BASIC. MySQL needs the MariaDB that
    /// .ci/mariadb.sh starts (same MARIADB_* settings); CreateDatabase needs sample.db / sample.sdf
    /// in the working folder (the build puts them beside nbasic.exe).
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// An unset variable falls back to the given default.
        /// </summary>
        static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

        static readonly string MariaDb = "server=127.0.0.1;port=" + Env("MARIADB_PORT", "3306") + ";uid=" + Env("MARIADB_USER", "nbasic") +
            ";pwd=" + Env("MARIADB_PASSWORD", "nbasic") + ";database=" + Env("MARIADB_DATABASE", "nbasic_test");

        static string FolderWithSamples()
        {
            string dir = Basic.NewFolder();
            foreach (var name in new[] { "sample.db", "sample.sdf" })
                File.Copy(Path.Combine(Path.GetDirectoryName(Basic.Exe), name), Path.Combine(dir, name));
            return dir;
        }

        // One program shape for every engine: create a table, insert with Execute, read with Query, print with ToCsv.
        const string Fruit = @"
n = db.Execute(""CREATE TABLE fruit (id INT, name VARCHAR(20))"")
n = db.Execute(""INSERT INTO fruit VALUES (1, 'apple'), (2, 'pear')"")
Print n
t = db.Query(""SELECT id, name FROM fruit ORDER BY id"")
Print SQLite3.ToCsv(t, 2)
db.Close()
";

        [Theory]
        [InlineData("SQLite3.CreateDatabase(\"a.db\")\ndb = SQLite3.New(\"Data Source=a.db;\", True)")]
        [InlineData("SQLCe.CreateDatabase(\"a.sdf\")\ndb = SQLCe.New(\"Data Source=a.sdf;\", True)")]
        [InlineData("db = MySQL.New(\"{0}\", True)\nn = db.Execute(\"DROP TABLE IF EXISTS fruit\")")]
        public void CreateInsertQueryAndPrint(string open)
        {
            // string.Format puts the connection string into the MySQL row's {0}; the other rows
            // have no braces and pass through unchanged. The MySQL row drops fruit first because
            // the server's database outlives the run's temporary folder.
            var r = Basic.Run(string.Format(open, MariaDb) + Fruit, dir: FolderWithSamples());
            // Execute gives the 2 inserted rows. ToCsv separates the 2 columns with a tab and ends
            // its last row with a newline, to which Print adds one more.
            Assert.Equal((0, "2\n1\tapple\n2\tpear\n\n"), r);
        }

        [Fact]
        public void SqlBlockRunsOnTheSdfFromConnString()
        {
            string dir = FolderWithSamples();
            File.WriteAllText(Path.Combine(dir, "ConnString.ini"), "Data Source=a.sdf;\n");
            // $id; and $name; are filled into the SQL from the BASIC variables of those names.
            // Item 1 of $NonQueryResults prints the INSERT's count of 1, and $DataTables holds the
            // SELECT's table.
            var r = Basic.Run(@"SQLCe.CreateDatabase(""a.sdf"")
name = ""kiwi""
id = 1
`#!SQL
CREATE TABLE fruit (id INTEGER, name TEXT)
INSERT INTO fruit VALUES ($id;, '$name;')
SELECT id, name FROM fruit
`
r = $NonQueryResults
t = $DataTables
Print r.get_Item(1)
Print SQLCe.ToCsv(t.get_Item(0), 2)
", dir: dir);
            Assert.Equal((0, "1\n1\tkiwi\n\n"), r);
        }

        [Theory]
        [InlineData("SQLite3.CreateDatabase(\"a.db\")\ndb = SQLite3.New(\"Data Source=a.db;\", True)", "near \"SELEC\": syntax error")]
        [InlineData("SQLCe.CreateDatabase(\"a.sdf\")\ndb = SQLCe.New(\"Data Source=a.sdf;\", True)", "near \"SELEC\": syntax error")]
        [InlineData("db = MySQL.New(\"{0}\", True)", "You have an error in your SQL syntax")]
        public void SyntaxErrorReportsTheDatabasesError(string open, string error)
        {
            // The query fails at "SELEC", so the program ends with code 9 and the engine's own
            // message before "after" is printed.
            var (code, output) = Basic.Run(string.Format(open, MariaDb) + "\nt = db.Query(\"SELEC 1\")\nPrint \"after\"\n", dir: FolderWithSamples());
            Assert.Equal(9, code);
            Assert.Contains(error, output);
            Assert.DoesNotContain("after", output);
        }

        // SQL Server and the Jet/ACE OLE DB provider can't be had here: the provider's own error is reported.
        [Theory]
        [InlineData("SQLExpress.New(\"Data Source=127.0.0.1,1;Initial Catalog=t;User ID=u;Password=p;Connect Timeout=1\", True)", "SNI_ERROR_40")]
        [InlineData("MSAccess.New(\"Provider=Microsoft.JET.OLEDB.4.0; Data Source=a.mdb;\", True)", "OleDb is not implemented")]
        public void UnavailableProvidersReportTheirError(string open, string error)
        {
            // Only the message is checked, not the exit code; Connect Timeout=1 keeps the failing
            // SQL Server connection short.
            var (code, output) = Basic.Run("db = " + open + "\nPrint \"after\"\n");
            Assert.Contains(error, output);
            Assert.DoesNotContain("after", output);
        }
    }
}
