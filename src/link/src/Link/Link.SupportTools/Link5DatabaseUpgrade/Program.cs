/*
 * Entry point of the upgrade tool. It reads five required positional arguments and two optional
 * flags, then chooses a console or file logger. It copies a prepared target database from the temp
 * directory into the database directory and builds connection strings for the existing and the
 * copied database. It then runs UpgradeData.MigrateAllTables and returns that result as the
 * process exit code. Argument errors exit with 2 and any later exception exits with -1.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Link5DatabaseUpgrade
{
    public class Program
    {
        /// <summary>
        /// Install folders keyed by Firebird version; the gbak and gfix tables below are derived
        /// from them.
        /// </summary>
        public static readonly Dictionary<Version, string> fbInstallPaths = new()
        {
            { FirebirdVersion.v2_5_0, @"C:\Program Files\Firebird\Firebird_2_5" },
            { FirebirdVersion.v3_0_0, @"C:\Program Files\Firebird\Firebird_3_0" }
        };

        /// <summary>
        /// The 2.5 tools sit under a bin subfolder, while the 3.0 tools sit at the install root.
        /// </summary>
        public static readonly Dictionary<Version, string> gbakPaths = new()
        {
            { FirebirdVersion.v2_5_0, Path.Combine(fbInstallPaths[FirebirdVersion.v2_5_0],@"bin\gbak.exe") },
            { FirebirdVersion.v3_0_0, Path.Combine(fbInstallPaths[FirebirdVersion.v3_0_0],@"gbak.exe") }
        };

        public static readonly Dictionary<Version, string> gfixPaths = new()
        {
            { FirebirdVersion.v2_5_0, Path.Combine(fbInstallPaths[FirebirdVersion.v2_5_0],@"bin\gfix.exe") },
            { FirebirdVersion.v3_0_0, Path.Combine(fbInstallPaths[FirebirdVersion.v3_0_0],@"gfix.exe") }
        };


        public static int Main(string[] args)
        {
            ILogger logger;

            bool debug = false;
            bool ignoreLinkVersion = false;
            string linkDBDirectory, workingDir, tempDir, dbuser, dbpass;
            try
            {
                // Any of the first five arguments that is missing throws IndexOutOfRangeException,
                // which the catch below turns into usage text and exit code 2.
                tempDir = args[0];
                linkDBDirectory = args[1];
                workingDir = args[2];
                dbuser = args[3];
                dbpass = args[4];

            }
            catch (Exception ex)
            {
                Console.WriteLine("Invalid arguments, usage: <path to app temp directory> <path to link database directory> <path to upgrade working directory> <db user> <db password> {debug}(optional) {ignoreLinkVersion}(optional)\nExample: Link5DatabaseUpgrade.exe \"C:\\Apps\\Link Upgrader\" \"C:\\Program Files (x86)\\PelleVik\\Link Server\\Database\" \"C:\\Program Files (x86)\\PelleVik\\Link Server\\Upgrade500270\" sysdba masterkey debug ignoreLinkVersion\nException thrown: "+ex.Message + "\n" + ex.StackTrace);
                // Waits for a key press even without debug, so an unattended run with bad
                // arguments blocks here.
                Console.ReadKey();
                return (int)ExitCode.InvalidArguments;
            }


            try
            {
                // The debug flag is recognized only as the sixth argument, case-insensitively. A
                // missing sixth argument is caught and leaves debug false.
                if (args[5] != null && args[5].ToLower().Equals("debug"))
                {
                    debug = true;
                }
            }
            catch (IndexOutOfRangeException)
            {
                //ignore
            }

            if (debug)
            {
                logger = new DebugLogger();
            }
            else
            {
                // Without debug, the log goes to a file in the working directory.
                logger = new Logger(Path.Combine(workingDir, "Database_upgrade_log.txt"));
            }


            // Unlike debug, this flag may appear at any position but must match exactly, including
            // case.
            if (args.Contains("ignoreLinkVersion"))
            {
                ignoreLinkVersion = true;
            }


            try
            {
                string linkDBFileName = "Link.fdb";
                string linkTargetDBFileName = "Link5Target.fdb";
                var currentDBPath = Path.Combine(linkDBDirectory, linkDBFileName);

                if (!File.Exists(currentDBPath))
                {
                    // The source is checked before anything is copied, so a wrong directory fails
                    // without touching files.
                    throw new Exception("File " + currentDBPath + " doesn't exist");
                }

                var newDBpath = Path.Combine(tempDir, linkTargetDBFileName);
                var targetCopyPath = Path.Combine(linkDBDirectory, linkTargetDBFileName);
                // Overwrite is true, so each run replaces any earlier Link5Target.fdb with a fresh
                // copy of the template from the temp directory.
                File.Copy(newDBpath, targetCopyPath, true);

                //------------ Get database connection strings -----------//
                string sourceConnectionString = Helper.GetConnectionString(currentDBPath, FbServerType.Default, clientLibrary: "fbembed", user: dbuser, password: dbpass);
                // The source and target use different server types and client libraries: Default
                // with fbembed for the source, Embedded with fbclient for the target.
                string targetConnectionString = Helper.GetConnectionString(targetCopyPath, FbServerType.Embedded, clientLibrary: "fbclient", user: dbuser, password: dbpass);

                //------------ Create upgrade program object -------------//
                var upgradeBuilder = new UpgradeData(sourceConnectionString, targetConnectionString, logger, tempDir);

                //---------------- Migrate the data to FB3 ---------------//
                int retval = upgradeBuilder.MigrateAllTables(ignoreLinkVersion);
                // This is logged only after migration returns without throwing; the migration's
                // return value becomes the exit code.
                logger.LogInfo("Complete.");

                if (debug)
                {
                    Console.WriteLine("Press any key to close");
                    Console.ReadKey();
                }
                return retval;


            }
            catch (Exception e)
            {
                logger.LogError(e.Message);

                if (debug)
                {
                    Console.WriteLine("Press any key to close");
                    Console.ReadKey();
                }

                // Any failure after argument parsing yields -1, which is distinct from the
                // argument error code 2.
                return -1;
            }



        }




    }

    //FIREBIRD 
    public static class FirebirdVersion
    {
        /// <summary>
        /// These Version instances are the keys of the path tables. Version compares by value, so
        /// an equal Version built elsewhere also finds them.
        /// </summary>
        public static Version v2_5_0 = new(2, 5, 0);
        public static Version v3_0_0 = new(3, 0, 0);

    }

    public static class LinkVersion
    {
        /// <summary>
        /// Four-part versions, so the fourth component takes part in comparisons as well.
        /// </summary>
        public static Version v4_0_7 = new (4, 0, 7, 67);
        public static Version v5_0_0 = new(5, 0, 0, 270);
    }

    public enum ExitCode
    {
        InvalidArguments = 2
    }

    public class TableData
    {
        public string TableName;
        /// <summary>
        /// Maps each column name to its type held as a string.
        /// </summary>
        public Dictionary<string, string> ColumnData; //ColumnName,ColumnType


        public TableData(string tableName, Dictionary<string, string> columns)
        {
            TableName = tableName;
            ColumnData = columns;
        }
    }

}
