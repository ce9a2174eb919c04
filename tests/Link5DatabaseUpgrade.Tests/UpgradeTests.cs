/*
 * Runs the upgrade program end to end and checks its helper routines. For each case, UpgradeTests
 * builds a fresh folder tree with a shell script and calls Program.Main in-process with the
 * folders, SYSDBA credentials and optional flags. It then reads the log in the working folder and
 * queries the source through the server or the target copy as an embedded database. Return codes
 * are asserted: 0 on success, -1 on refusal or a missing database, and 1 when no upgrade is
 * needed. One case runs the built program under script so that its console key read has a
 * terminal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Link5DatabaseUpgrade;
using Xunit;

namespace Link5DatabaseUpgrade.Tests
{
    // Each case lays out its own folders with stubs/make-upgrade-folders.sh and starts Program.Main as a user does.
    public class UpgradeTests
    {
        /// <summary>
        /// Resolved once, when the class is first used; every stub path is built from it.
        /// </summary>
        private static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            // Walks up from the test output folder until a folder containing stubs appears; if
            // none is found, GetDirectoryName reaches null and Path.Combine throws.
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static string Run(string file, string arguments, string input = "")
        {
            // Standard error is not redirected, so only standard output ends up in the returned
            // text.
            var start = new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var process = Process.Start(start);
            // Input is written and closed before output is read, so the child sees end of input;
            // output is drained before WaitForExit so a full pipe cannot stall the child.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The exit code goes on its own final line, so callers can check it with
            // EndsWith("exit N").
            return output + "\nexit " + process.ExitCode;
        }

        // upgrader, database and working folders of a new case
        private static string[] Folders(string name)
        {
            var top = Path.Combine(Path.GetTempPath(), "link5upgrade-tests", name);
            // A leftover tree from an earlier run is removed first, so every case starts from the
            // script's fresh layout.
            if (Directory.Exists(top))
                Directory.Delete(top, true);
            // Both paths are quoted so that spaces in the temp path survive the bash command line.
            Assert.EndsWith("exit 0", Run("bash", $"\"{Path.Combine(Root, "stubs", "make-upgrade-folders.sh")}\" \"{top}\""));
            // Order matters: index 0 is the upgrader folder, 1 the database folder and 2 the
            // working folder, which Log, Source and Target index into.
            return new[] { "upgrader", "database", "work" }.Select(f => Path.Combine(top, f)).ToArray();
        }

        // a new start of the program: no connection of an earlier one holds the target copy
        private static int Upgrade(string[] folders, params string[] options)
        {
            FbConnection.ClearAllPools();
            // Arguments follow the user's order: three folders, user, password, then flags such as
            // ignoreLinkVersion or debug.
            return Program.Main(folders.Concat(new[] { "SYSDBA", "masterkey" }).Concat(options).ToArray());
        }

        private static string Log(string[] folders) => File.ReadAllText(Path.Combine(folders[2], "Database_upgrade_log.txt"));

        // the source through the server, the target copy embedded, as the program opens them
        private static string Source(string[] folders) => Helper.GetConnectionString(Path.Combine(folders[1], "Link.fdb"));

        private static string Target(string[] folders) =>
            Helper.GetConnectionString(Path.Combine(folders[1], "Link5Target.fdb"), FbServerType.Embedded, "fbclient");

        private static List<string> Query(string connectionString, string sql)
        {
            var rows = new List<string>();
            using var connection = new FbConnection(connectionString);
            connection.Open();
            using var reader = new FbCommand(sql, connection).ExecuteReader();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
            return rows;
        }

        private static void Execute(string connectionString, string sql)
        {
            using var connection = new FbConnection(connectionString);
            connection.Open();
            new FbCommand(sql, connection).ExecuteNonQuery();
        }

        [Fact]
        public void Upgrade_CopiesRowsByFieldName_CleansTemplates_AppliesDefaults_RestartsGenerators()
        {
            var folders = Folders("upgrade");

            Assert.Equal(0, Upgrade(folders));

            var target = Target(folders);
            // Row 3 of the source is absent from the target, and the null city of row 4 stays
            // null.
            Assert.Equal(new[] { "1|O'Brien Ltd|Norway|Bergen|0", "2|Nordvik AS|Norway|Oslo|1", "4|Fjord Trading|Norway||0" },
                Query(target, "SELECT PKEY, C_1_F1, C_1_F2, C_1_F3, DERIVED_ FROM C_1 ORDER BY PKEY"));
            Assert.Equal(new[] { "1|2|1|7|1", "2|4|1|7|1" }, Query(target, "SELECT * FROM ASSOC_ ORDER BY MASTER"));
            Assert.Equal(new[] { "1|4.0.6.12", "2|4.0.7.67", "4|5.0.0.270" }, Query(target, "SELECT * FROM C_62 ORDER BY PKEY"));
            Assert.Equal(new[] { "0" }, Query(target, "SELECT COUNT(*) FROM C_23"));
            // GEN_ID with step 0 reads a generator's current value without advancing it.
            Assert.Equal(new[] { "5|4|0" }, Query(target, "SELECT GEN_ID(GEN_C_1, 0), GEN_ID(GEN_C_62, 0), GEN_ID(GEN_C_23, 0) FROM RDB$DATABASE"));
            // Table C_40 is never created in the target; the log below records the skip.
            Assert.Empty(Query(target, "SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'C_40'"));
            var log = Log(folders);
            Assert.Contains("Didn't find table C_40 in target db schema, skipping", log);
            Assert.EndsWith("INFO: Complete.", log.TrimEnd());
        }

        [Fact]
        public void VersionGates_RefuseBelow407_UnlessIgnored_AndSkipLink5()
        {
            var folders = Folders("versions");
            var source = Source(folders);
            // After this delete, the source no longer passes the v4.0.7 gate, so the first run
            // returns -1.
            Execute(source, "DELETE FROM C_62 WHERE PKEY = 2");

            Assert.Equal(-1, Upgrade(folders));
            Assert.Contains("upgrade to v4.0.7 or higher", Log(folders));
            // The refused run leaves the target copy holding only its template row.
            Assert.Equal(new[] { "Template customer" }, Query(Target(folders), "SELECT C_1_F1 FROM C_1"));

            // The flag bypasses the gate on the same folders, and all three source rows reach C_1.
            Assert.Equal(0, Upgrade(folders, "ignoreLinkVersion"));
            Assert.Equal(3, Query(Target(folders), "SELECT * FROM C_1").Count);

            Execute(source, "INSERT INTO C_62 VALUES (3, '5.0.0.270')");
            Assert.Equal(1, Upgrade(folders));
            Assert.Contains("no database upgrade is required", Log(folders));
        }

        [Fact]
        public void MissingLinkDatabase_Fails()
        {
            var folders = Folders("missing");
            File.Delete(Path.Combine(folders[1], "Link.fdb"));

            Assert.Equal(-1, Upgrade(folders));
            Assert.Contains("Link.fdb doesn't exist", Log(folders));
        }

        // Both paths end in Console.ReadKey: the built program runs in a pseudo-terminal with a key on its input.
        [Fact]
        public void InTerminal_TooFewArgumentsPrintUsage_DebugLogsToConsole()
        {
            var program = Path.Combine(AppContext.BaseDirectory, "Link5DatabaseUpgrade.dll");

            // script -qec runs the command in a pseudo-terminal and passes back its exit code; "x"
            // is the key that Console.ReadKey consumes. A single argument triggers the usage text
            // and exit code 2.
            var usage = Run("script", $"-qec \"dotnet '{program}' only-one\" /dev/null", "x");
            Assert.Contains("Invalid arguments, usage:", usage);
            Assert.EndsWith("exit 2", usage);

            var folders = Folders("debug");
            // With debug, the log goes to the console, so the output holds "INFO: Complete." and
            // no log file is written.
            var debug = Run("script", $"-qec \"dotnet '{program}' {string.Join(" ", folders)} SYSDBA masterkey debug\" /dev/null", "x");
            Assert.Contains("INFO: Complete.", debug);
            Assert.EndsWith("exit 0", debug);
            Assert.False(File.Exists(Path.Combine(folders[2], "Database_upgrade_log.txt")));
        }
    }

    public class HelperTests
    {
        [Fact]
        public void FormatFbValue_QuotesNullsDatesNumbersAndBools()
        {
            // An embedded single quote is doubled inside the quoted literal.
            Assert.Equal("'O''Brien'", Helper.FormatFbValue("O'Brien"));
            Assert.Equal("NULL", Helper.FormatFbValue(null));
            Assert.Equal("NULL", Helper.FormatFbValue(DBNull.Value));
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("fi-FI"); // time separator "."
                // The timestamp comes out as yyyy-MM-dd HH:mm:ss with colons whatever the current
                // culture.
                Assert.Equal("'2024-03-05 14:07:09'", Helper.FormatFbValue(new DateTime(2024, 3, 5, 14, 7, 9)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Numbers and booleans are left unquoted, and true becomes 1.
            Assert.Equal("1.5", Helper.FormatFbValue(1.5));
            Assert.Equal("1", Helper.FormatFbValue(true));
        }

        [Fact]
        public void ConvertToFbType_KnownType_UnknownThrows()
        {
            Assert.Equal(FbDbType.TimeStamp, Helper.ConvertToFbType(typeof(DateTime)));
            // A CLR type with no mapping, such as decimal, throws rather than falling back to a
            // default.
            Assert.Throws<ArgumentException>(() => Helper.ConvertToFbType(typeof(decimal)));
        }

        [Fact]
        public void MatchDictionaryValues_KeepsKeysInBoth_NullThrows()
        {
            // Only Name and City are in both dictionaries, so Fax and Country drop out. Pairs line
            // up by key in the source's order: Name gives C_1_F1 against C_1_F1, and City gives
            // C_1_F2 against C_1_F3.
            var (source, target) = Helper.MatchDictionaryValues(
                new Dictionary<string, string> { { "Name", "C_1_F1" }, { "City", "C_1_F2" }, { "Fax", "C_1_F3" } },
                new Dictionary<string, string> { { "City", "C_1_F3" }, { "Name", "C_1_F1" }, { "Country", "C_1_F2" } });
            Assert.Equal(new[] { "C_1_F1", "C_1_F2" }, source);
            Assert.Equal(new[] { "C_1_F1", "C_1_F3" }, target);
            Assert.Throws<ArgumentNullException>(() => Helper.MatchDictionaryValues<string, string, string>(null, new()));
        }
    }
}
