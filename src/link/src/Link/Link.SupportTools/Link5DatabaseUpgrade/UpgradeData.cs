/*
 * Copies rows of a Firebird source database into a prepared target database, table by table, then
 * carries each table's generator value across. MigrateAllTables checks the engine and installed
 * versions, reads both databases' table and column maps from the META_ tables, and runs
 * CleanTargetDb.sql from the temp directory. It then migrates each matched table in CLASSIDX order
 * and ends with Defaults.sql. MigrateTable splits a table into BATCH_SIZE-row batches spread over
 * up to MAX_CONN_COUNT parallel workers, each with its own connection pair, and they stop together
 * through the shared exceptionHappened flag. Most database steps retry three times with 10 second
 * pauses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;

namespace Link5DatabaseUpgrade
{
    internal class UpgradeData
    {
        /// <summary>
        /// Rows per batch, and the page size of each FIRST/SKIP read. The field is static, so every
        /// instance shares it.
        /// </summary>
        private static int BATCH_SIZE = 500000;
        /// <summary>
        /// Upper bound on parallel workers and connection pairs per table. MigrateTable drops it to
        /// 1 after a detected shutdown, and because the field is static that single-connection mode
        /// then holds for every later table and instance in the process.
        /// </summary>
        private static int MAX_CONN_COUNT = 3;

        /// <summary>
        /// Holds 1 or 0 as an int so that Interlocked can read and write it atomically across
        /// Parallel.For workers.
        /// </summary>
        private int _excHappened;
        private readonly string _sourceConnectionString;
        private readonly string _targetConnectionString;
        private readonly ILogger _logger;
        private readonly string _tempDir;

        /// <summary>
        /// Any failing worker in MigrateTable sets this, so the other workers stop at their next
        /// batch check; it is reset to false before a whole-table retry. CompareExchange with equal
        /// compare and replace values serves as an atomic read that never changes the field.
        /// </summary>
        public bool exceptionHappened
        {
            get => Interlocked.CompareExchange(ref _excHappened, 0, 0) == 1;
            set => Interlocked.Exchange(ref _excHappened, value ? 1 : 0);
        }

        /// <summary>
        /// MigrateAllTables replaces both lists with the maps read from META_; the constructor's
        /// empty lists only keep them non-null before that.
        /// </summary>
        private List<TableData> sourceTables;
        private List<TableData> targetTables;

        public UpgradeData(string sourceConnectionString, string targetConnectionString, ILogger logger, string tempDir)
        {
            this._sourceConnectionString = sourceConnectionString;
            this._targetConnectionString = targetConnectionString;
            this._logger = logger;
            this._tempDir = tempDir;
            this.sourceTables = new List<TableData>();
            this.targetTables = new List<TableData>();
        }

        /// <summary>
        /// Returns 0 after a full migration and 1 when the source is already at 5.0.0 or later;
        /// unsupported versions and any table failure throw instead. ignoreLinkVersion bypasses
        /// only the 4.0.7 lower bound, not the Firebird check or the 5.0.0 early exit.
        /// </summary>
        public int MigrateAllTables(bool ignoreLinkVersion)
        {
            string getFBVersionQuery = "SELECT RDB$GET_CONTEXT('SYSTEM', 'ENGINE_VERSION') as ENGINE_VERSION FROM RDB$DATABASE;";
            // The single-column result comes back as bare text, which must be in a form Version
            // accepts (two to four dotted numbers) or the constructor throws. An empty result
            // makes the [0] index throw.
            string FBVersion = RunSqlQuery(_sourceConnectionString, getFBVersionQuery)[0];
            Version FBVer = new Version(FBVersion);

            string getLinkVersionQuery = "SELECT C_62_F1 from C_62 ORDER BY PKEY DESC;";
            // Ordering by PKEY descending makes row [0] the highest-keyed C_62 row, and its
            // C_62_F1 is taken as the installed version. A C_62 with no rows makes the index
            // throw.
            string installedLinkVersion = RunSqlQuery(_sourceConnectionString, getLinkVersionQuery)[0];
            Version LinkVer = new Version(installedLinkVersion);

            // The Firebird check runs first and no flag bypasses it.
            if (FBVer < FirebirdVersion.v2_5_0)
            {
                throw new NotSupportedException($"Installed Firebird version {FBVersion} is not supported, upgrade halted.");
            }
            // if LinkVersion returns less than 4.0.7, error
            if (LinkVer < LinkVersion.v4_0_7 && !ignoreLinkVersion)
            {
                throw new NotSupportedException(
                    $"Installed Link version is v{installedLinkVersion}, upgrade to v4.0.7 or higher prior to running Link 5 Upgrade.");
            }
            // if LinkVersion returns greater than or equal to 5.0.0, don't need to upgrade, return
            if (LinkVer >= LinkVersion.v5_0_0)
            {
                _logger.LogInfo("Link 5.0.0 or greater is installed, no database upgrade is required.");
                return 1;
            }
            
            
            DateTime startTime = DateTime.Now; // Start timing
            
            //get list of downloaded db's tables
            sourceTables = GetTablesFromMetadata(_sourceConnectionString, _logger);

            //get list of tables from empty (link 5x) db's tables
            targetTables = GetTablesFromMetadata(_targetConnectionString, _logger);

            // Clean Target Db
            _logger.LogInfo("Cleaning target db...");
            // Each statement of the script runs in its own transaction, and statements failing
            // with "not found" are ignored. A script that stops on another error stays committed
            // up to that statement.
            RunNonQuerySqlScript(_targetConnectionString, Path.Combine(_tempDir, "CleanTargetDb.sql"));

            //loop through sourceTable list, and get destination mapping with target tables
            foreach (var srcTable in sourceTables)
            {
                var tableName = srcTable.TableName;

                // These four source tables are skipped outright: they get no row copy and no
                // generator update.
                if (tableName.Equals("C_23") ||
                    tableName.Equals("C_52") ||
                    tableName.Equals("C_53") ||
                    tableName.Equals("C_69"))
                    continue;

                // Matching is by exact, case-sensitive table name, so a table named differently in
                // the target schema is logged as missing and its data is not copied.
                TableData? correspondingTable = FindCorrespondingTable(srcTable, targetTables);

                if (correspondingTable == null)
                {
                    _logger.LogInfo($"Didn't find table {srcTable.TableName} in target db schema, skipping");
                    continue;
                }

                try
                {
                    // Rows are copied before the generator is moved; a table whose row copy throws
                    // never reaches UpdateGenerator.
                    MigrateTable(srcTable, correspondingTable);
                    UpdateGenerator(srcTable, correspondingTable);
                }
                catch
                {
                    // The error is logged and rethrown, which ends the run without Defaults.sql;
                    // tables copied before it stay in the target.
                    _logger.LogError($"Error migrating table {srcTable.TableName}");
                    throw;
                }
            }

            _logger.LogInfo("Applying defaults...");
            RunNonQuerySqlScript(_targetConnectionString, Path.Combine(_tempDir, "Defaults.sql"));

            // Example: a run of 1 h 5 m 30 s logs "0d 1h 5m 30s (65.5 mins)".
            TimeSpan duration = DateTime.Now - startTime;
            _logger.LogInfo($"Migration completed, took {duration.Days}d {duration.Hours}h {duration.Minutes}m {duration.Seconds}s ({duration.TotalMinutes} mins)");

            return 0;
        }

        /// <summary>
        /// Runs one query inside a committed transaction and returns one string per row, with the
        /// row's columns joined by commas, so a row ("A", "B") becomes "A,B". MigrateTable also
        /// uses it for a DELETE, which yields an empty list. A connection or query failure is
        /// retried after 10 s, and the third failure throws with the last message.
        /// </summary>
        private List<string> RunSqlQuery(string connectionString, string query)
        {
            List<string> queryResults = new List<string>();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (FbConnection conn = new FbConnection(connectionString))
                    {
                        conn.Open();

                        using (FbTransaction transaction = conn.BeginTransaction())
                        {
                            using (FbCommand cmd = new FbCommand(query, conn, transaction))
                            {
                                using (FbDataReader reader = cmd.ExecuteReader())
                                {
                                    var fieldCount = reader.FieldCount;
                                    while (reader.Read())
                                    {
                                        var constructedString = "";
                                        for (var ixField = 0; ixField < fieldCount; ixField++)
                                        {
                                            // Every field is read with GetString, so all values
                                            // come back as text; the TrimEnd below drops the
                                            // trailing separator.
                                            constructedString = $"{constructedString}{reader.GetString(ixField)},";
                                        }
                                        queryResults.Add(constructedString.TrimEnd(','));
                                    }
                                    reader.Close();
                                }
                            }

                            transaction.Commit();
                        }

                        conn.Close();
                    }

                    break;
                }
                catch (Exception ex)
                {
                    if (attempt == 2)
                    {
                        throw new Exception(
                            $"Attempt {attempt + 1} to run query query failed, aborting.\nException: {ex.Message}");
                    }

                    _logger.LogInfo(
                        $"Attempt {attempt + 1} to run query query failed, trying again in 10s.\nException: {ex.Message}");
                    // Waits 10 s, then the next attempt opens a fresh connection.
                    Thread.Sleep(10000);
                }
            }

            return queryResults;
        }

        /// <summary>
        /// Runs a SQL script file statement by statement on one connection. The text is split on
        /// every ';', so no statement may contain a semicolon of its own, for example in a string
        /// literal or procedure body; blank pieces are dropped and the rest trimmed.
        /// </summary>
        private static void RunNonQuerySqlScript(string connectionString, string path)
        {
            var sqlCommands = File.ReadAllText(path).Split(";", StringSplitOptions.RemoveEmptyEntries).Where(sql => !string.IsNullOrWhiteSpace(sql)).Select(sql => sql.Trim())
                .ToArray();

            using (FbConnection conn = new FbConnection(connectionString))
            {
                conn.Open();

                foreach (var query in sqlCommands)
                {
                    // Each statement gets its own transaction, so earlier statements stay
                    // committed if a later one fails.
                    using (FbTransaction transaction = conn.BeginTransaction())
                    {
                        using (FbCommand cmd = new FbCommand(query, conn, transaction))
                        {
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                // A failure whose message contains "not found" is swallowed and
                                // its transaction is still committed below, so the script goes on
                                // past objects that do not exist. Any other error rolls back that
                                // statement and stops the script.
                                if (!ex.Message.Contains("not found"))
                                {
                                    transaction.Rollback();
                                    throw;
                                }
                            }
                        }

                        transaction.Commit();
                    }
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Builds the table list from META_: one TableData per ENTITY in CLASSIDX order, each with
        /// its column map, plus a fixed ASSOC_ entry. Any failure, including a duplicate column key
        /// from GetColumnsForTables, disposes the connection and retries the whole read after 10 s;
        /// the third failure throws.
        /// </summary>
        private static List<TableData> GetTablesFromMetadata(string connectionString, ILogger logger)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                FbConnection con = new FbConnection(connectionString);
                try
                {
                    var results = new List<TableData>();

                    con.Open();
                    using (FbCommand cmd =
                           new FbCommand(
                               @"SELECT ENTITY FROM META_ ORDER BY CLASSIDX ASC",
                               con))
                    {
                        using (FbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                results.Add(new TableData(reader.GetString(0), new Dictionary<string, string>()));
                            }

                            reader.Close();
                        }
                    }

                    GetColumnsForTables(ref con, ref results);

                    // ASSOC_ is added after GetColumnsForTables, so its five columns are fixed
                    // here rather than read from the system tables, and it gets no PKEY entry.
                    results.Add(new TableData("ASSOC_", new Dictionary<string, string>()
                    {
                        { "MASTER", "MASTER" },
                        { "DETAIL", "DETAIL" },
                        { "CLASS", "CLASS" },
                        { "FIELD", "FIELD" },
                        { "FCLASS", "FCLASS" },
                    }));
                    con.Close();
                    con.Dispose();
                    return results;
                }
                catch (Exception ex)
                {
                    con.Close();
                    con.Dispose();

                    if (attempt == 2)
                    {
                        throw new Exception(
                            $"Attempt {attempt + 1} to get table metadata failed, aborting.\nException: {ex.Message}");
                    }

                    logger.LogInfo(
                        $"Attempt {attempt + 1} to get table metadata failed, trying again in 10s.\nException: {ex.Message}");
                    Thread.Sleep(10000);
                }
            }

            throw new Exception("Could not extract table metadata, aborting.");
        }

        /// <summary>
        /// Fills each table's ColumnData with entries that map a key to a physical column name;
        /// MigrateTable later pairs source and target columns through these maps. Firebird
        /// system-table names are blank-padded, hence the Trim calls.
        /// </summary>
        private static void GetColumnsForTables(ref FbConnection con, ref List<TableData> tables)
        {
            foreach (var table in tables)
            {
                // Adds the DERIVED_ column under its own name when the table physically has one,
                // whatever META_F_ lists.
                using (FbCommand cmd =
                       new FbCommand(
                           @"
                    select rf.rdb$field_name
                    from RDB$RELATION_FIELDS rf
                    where rf.rdb$field_name = 'DERIVED_' and rf.RDB$RELATION_NAME = @TableName;", con))
                {
                    cmd.Parameters.AddWithValue("@TableName", table.TableName);
                    using (FbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            table.ColumnData.Add(reader.GetString(0).Trim(), reader.GetString(0).Trim());
                        }

                        reader.Close();
                    }
                }

                // Maps each META_F_ field name of the table's class to its physical column,
                // joining on CLASSIDX = CLASSID and ENTITYF = rdb$field_name, so only fields that
                // exist as real columns come back. Dictionary.Add throws if two rows share a key.
                using (FbCommand cmd =
                       new FbCommand(
                           @"
                    select mf.fname,rf.rdb$field_name
                    from RDB$RELATION_FIELDS rf
                    inner join META_ as m on rf.rdb$relation_name = m.ENTITY
                    inner join META_F_ as mf on rf.rdb$field_name= mf.ENTITYF and m.CLASSIDX = mf.CLASSID
                    where m.ENTITY = @TableName;", con))
                {
                    cmd.Parameters.AddWithValue("@TableName", table.TableName);
                    using (FbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            table.ColumnData.Add(reader.GetString(0).Trim(), reader.GetString(1).Trim());
                        }

                        reader.Close();
                    }
                }

                // PKEY is added under the key "PKEY" unless some entry already maps to that
                // column, so every META_ table carries its primary key column even when META_F_
                // lists none.
                if (!table.ColumnData.ContainsValue("PKEY"))
                {
                    table.ColumnData.Add("PKEY", "PKEY");
                }
            }
        }

        /// <summary>
        /// Returns the first target entry with the same name, or null when there is none.
        /// </summary>
        private static TableData? FindCorrespondingTable(TableData sourceTable, List<TableData> targetTables)
        {
            return targetTables.FirstOrDefault(t => t.TableName == sourceTable.TableName);
        }

        /// <summary>
        /// Copies one table's rows, with up to two whole-table attempts. If the parallel copy fails
        /// with a message containing "shutdown", the target table is emptied and the copy restarts
        /// with one connection. Any other failure, or a failure already in single-connection mode,
        /// is rethrown.
        /// </summary>
        private void MigrateTable(TableData sourceTable, TableData targetTable)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // The row count fixes the batch plan before any worker starts.
                    long totalRows = GetTableRowCount(_sourceConnectionString, sourceTable.TableName, _logger);
                    _logger.LogInfo($"Migrating table {sourceTable.TableName}. Total rows: {totalRows}");

                    // Example: 2,600,000 rows give batchCount 6, numConns 3 and batchEach 2, so
                    // worker 0 takes batches 0-1, worker 1 takes 2-3 and worker 2 takes 4-5. With
                    // 7 batches batchEach is 3, and worker 2 starts at batch 6 and stops after it.
                    // With zero rows numConns is 0 and Parallel.For starts no worker.
                    int batchCount = (int)Math.Ceiling((double)totalRows / BATCH_SIZE);
                    // When a table has no more batches than MAX_CONN_COUNT, each worker gets
                    // exactly one batch.
                    int numConns = batchCount <= MAX_CONN_COUNT ? batchCount : MAX_CONN_COUNT;
                    int batchEach = (int)Math.Ceiling((double)batchCount / numConns);

                    ParallelOptions parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = MAX_CONN_COUNT,
                    };

                    // Each worker opens its own source and target connections, so numConns workers
                    // use numConns connection pairs.
                    Parallel.For(0, numConns, parallelOptions, (connIndex, cancellationToken) =>
                    {
                        try
                        {
                            // The insert pairs the i-th target column with the parameter named
                            // after the i-th source column, so the two lists must match in length
                            // and order.
                            var convertedColumnNames = Helper.MatchDictionaryValues(sourceTable.ColumnData, targetTable.ColumnData);
                            var sourceColumnNames = convertedColumnNames.values1;
                            var targetColumnNames = convertedColumnNames.values2;

                            // Batches page through the source with FIRST/SKIP. Ordering by
                            // RDB$DB_KEY gives each query the same row order, so the windows of
                            // different workers do not overlap while the source is unchanged.
                            string selectQuery =
                                $@"
                                SELECT FIRST @BatchSize SKIP @Offset 
                                {String.Join(", ", sourceColumnNames)} 
                                FROM {sourceTable.TableName}
                                ORDER BY RDB$DB_KEY";

                            string insertQuery =
                                $@"
                                INSERT INTO {targetTable.TableName} 
                                ({string.Join(", ", targetColumnNames)}) 
                                VALUES 
                                ({string.Join(", ", sourceColumnNames.Select(c => "@" + c))})";

                            FbConnection srcFb = new FbConnection(_sourceConnectionString);
                            FbConnection dstFb = new FbConnection(_targetConnectionString);
                            srcFb.Open();
                            dstFb.Open();

                            // Walks this worker's slice, from connIndex * batchEach up to but not
                            // including the next worker's start, and checks first whether another
                            // worker has already failed.
                            for (var batchNum = connIndex * batchEach; batchNum < connIndex * batchEach + batchEach; batchNum++)
                            {
                                if (exceptionHappened)
                                    break;

                                try
                                {
                                    // A worker whose slice extends past the last batch stops here.
                                    if (batchNum + 1 > batchCount)
                                        break;
                                    // Example: batch 3 skips 3 * 500,000 = 1,500,000 rows.
                                    long offset = batchNum * BATCH_SIZE;

                                    // A batch is tried three times. Each batch is inserted in one
                                    // target transaction that rolls back on error, so a failed
                                    // attempt leaves no rows behind; both connections are replaced
                                    // before the next attempt.
                                    for (int attempt = 0; attempt < 3; attempt++)
                                    {
                                        try
                                        {
                                            MigrateBatch_SingleInserts(
                                                sourceTable, targetTable, sourceColumnNames, targetColumnNames,
                                                offset, BATCH_SIZE, srcFb, dstFb, selectQuery, insertQuery);
                                            _logger.LogInfo($"Completed batch {batchNum + 1}/{batchCount} for {sourceTable.TableName}");
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            if (attempt == 2)
                                            {
                                                throw new Exception(
                                                    $"Attempt {attempt + 1} to migrate batch {batchNum + 1} failed, aborting.\nException: {ex.Message}");
                                            }

                                            _logger.LogInfo(
                                                $"Attempt {attempt + 1} to migrate batch {batchNum + 1} failed, trying again in 10s.\nException: {ex.Message}");
                                            Thread.Sleep(10000);

                                            srcFb.Close();
                                            srcFb.Dispose();
                                            srcFb = new FbConnection(_sourceConnectionString);
                                            srcFb.Open();
                                            dstFb.Close();
                                            dstFb.Dispose();
                                            dstFb = new FbConnection(_targetConnectionString);
                                            dstFb.Open();
                                        }
                                    }

                                    // The last batch ends the loop even if the slice has room
                                    // left.
                                    if (batchNum + 1 == batchCount)
                                        break;
                                }
                                catch
                                {
                                    _logger.LogError($"Error in batch {batchNum + 1} for {sourceTable.TableName}");
                                    throw;
                                }
                            }

                            srcFb.Close();
                            dstFb.Close();
                            srcFb.Dispose();
                            dstFb.Dispose();
                        }
                        catch
                        {
                            // Setting the flag makes the other workers quit at their next batch.
                            // The rethrow ends Parallel.For, which raises the failure to the catch
                            // below.
                            exceptionHappened = true;
                            throw;
                        }
                    });
                    break;
                }
                catch (Exception ex)
                {
                    // The flag is cleared so that the failed attempt does not stop the retry's
                    // workers.
                    exceptionHappened = false;
                    if (MAX_CONN_COUNT == 1)
                        throw new Exception("Fail-safe single-connection mode failed, aborting.\nException: " + ex.Message);
                    if (ex.Message.Contains("shutdown"))
                    {
                        _logger.LogInfo("Detected database shutdown. In 10s, cleaning target table and trying again with 1 connection");
                        Thread.Sleep(10000);

                        // Rows committed by batches that finished before the shutdown are deleted,
                        // so the single-connection retry does not insert them twice.
                        var deleteQuery = "DELETE FROM " + targetTable.TableName + ";";
                        RunSqlQuery(_targetConnectionString, deleteQuery);
                        // This is a static field, so every later table in the run also uses one
                        // connection, and a second failure in this mode hits the fail-safe check
                        // above.
                        MAX_CONN_COUNT = 1;

                        continue;
                    }
                    else
                        throw;
                }
            }
        }

        /// <summary>
        /// Moves one batch. It reads up to batchSize rows from offset into memory as
        /// column-to-value dictionaries in a committed read transaction. It then inserts them one
        /// statement per row in a single target transaction that commits or rolls back the whole
        /// batch. With BATCH_SIZE 500000 a worker can hold that many row dictionaries at once.
        /// </summary>
        private void MigrateBatch_SingleInserts(TableData sourceTable, TableData targetTable, List<string> sourceColumns, List<string> targetColumns, long offset,
            int batchSize, FbConnection sourceConn, FbConnection targetConn, string selectQuery, string insertQuery)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

            // Fetch data from source
            using (FbTransaction transaction = sourceConn.BeginTransaction())
            {
                try
                {
                    using (FbCommand cmd = new FbCommand(selectQuery, sourceConn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@BatchSize", batchSize);
                        cmd.Parameters.AddWithValue("@Offset", offset);
                        using (FbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Dictionary<string, object> rowData = new Dictionary<string, object>();
                                foreach (string columnName in sourceColumns)
                                {
                                    // Values are keyed by source column name, which is also the
                                    // insert parameter name.
                                    rowData[columnName] = reader[columnName];
                                }

                                rows.Add(rowData);
                            }

                            reader.Close();
                        }
                    }

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            // Insert data into target
            using (FbTransaction transaction = targetConn.BeginTransaction())
            {
                try
                {
                    using (FbCommand cmd = new FbCommand(insertQuery, targetConn, transaction))
                    {
                        foreach (var rowData in rows)
                        {
                            // Parameters are cleared and rebound for every row, so each
                            // ExecuteNonQuery sends one row.
                            cmd.Parameters.Clear();
                            foreach (string columnName in sourceColumns)
                            {
                                // A null value is sent as DBNull.Value.
                                cmd.Parameters.AddWithValue("@" + columnName, rowData[columnName] ?? DBNull.Value);
                            }

                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies the current value of GEN_&lt;name&gt; from the source to the target sequence.
        /// Matched tables share a name, so both generator names are the same. GEN_ID(name, 0) reads
        /// the value without advancing it.
        /// </summary>
        private void UpdateGenerator(TableData sourceTable, TableData targetTable)
        {
            _logger.LogInfo($"Updating generator for {targetTable.TableName}");
            string sourceGenName = "GEN_" + sourceTable.TableName;
            string targetGenName = "GEN_" + targetTable.TableName;

            long val = 0;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (FbConnection conn = new FbConnection(_sourceConnectionString))
                    {
                        conn.Open();

                        try
                        {
                            using (FbCommand cmd = new FbCommand($"SELECT GEN_ID( {sourceGenName}, 0 ) FROM RDB$DATABASE", conn))
                            {
                                val = (long)cmd.ExecuteScalar(); //reads current value of generator
                            }
                        }
                        catch (FbException ex)
                        {
                            // A missing source generator ends the method without touching the
                            // target.
                            if (ex.Message.Contains($"Sequence {sourceGenName} not found") ||
                                ex.Message.Contains($"generator {sourceGenName} is not defined"))
                            {
                                _logger.LogInfo($"Source generator {sourceGenName} not found");
                                return;
                            }
                            else
                                throw;
                        }
                        conn.Close();
                    }

                    using (FbConnection conn = new FbConnection(_targetConnectionString))
                    {
                        conn.Open();

                        try
                        {
                            using (FbCommand cmd = new FbCommand($"ALTER SEQUENCE {targetGenName} RESTART WITH {val}", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch (FbException ex)
                        {
                            // A missing target sequence is only logged and the method still
                            // returns normally. Any other target error is ignored for ASSOC_ and
                            // otherwise rethrown to the retry loop.
                            if (ex.Message.Contains($"Sequence {targetGenName} not found"))
                            {
                                _logger.LogInfo($"Target generator {targetGenName} not found");
                            }
                            else
                            {
                                if (targetTable.TableName == "ASSOC_")
                                    return;
                                else
                                    throw;
                            }
                        }

                        conn.Close();

                        return;
                    }
                } 
                catch (Exception ex)
                {
                    if (attempt == 2)
                    {
                        throw new Exception(
                            $"Attempt {attempt + 1} to update {targetGenName} failed, aborting.\nException: {ex.Message}");
                    }

                    // Connection and other failures retry the whole read and write after 10 s, and
                    // the third failure throws. val is reset so that the next attempt reads it
                    // afresh.
                    val = 0;
                    _logger.LogInfo(
                        $"Attempt {attempt + 1} to update {targetGenName} failed, trying again in 10s.\nException: {ex.Message}");
                    Thread.Sleep(10000);
                }
            }

            throw new Exception($"Failed to update {targetGenName}, aborting.");
        }

        /// <summary>
        /// Counts the table with a full COUNT(*) on a fresh connection. A failure is retried after
        /// 10 s, and the third failure throws.
        /// </summary>
        private static long GetTableRowCount(string connectionstring, string tableName, ILogger logger)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    FbConnection con = new FbConnection(connectionstring);

                    con.Open();
                    long val = 0;

                    using (FbCommand cmd = new FbCommand(@"SELECT COUNT(*) FROM " + tableName, con))
                    {
                        val = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    con.Close();
                    con.Dispose();

                    return val;
                }
                catch (Exception ex)
                {
                    if (attempt == 2)
                    {
                        throw new Exception(
                            $"Attempt {attempt + 1} to get table row count failed, aborting.\nException: {ex.Message}");
                    }

                    logger.LogInfo(
                        $"Attempt {attempt + 1} to get table row count failed, trying again in 10s.\nException: {ex.Message}");
                    Thread.Sleep(10000);
                }
            }

            throw new Exception("Could not get table row count");
        }
    }
}
