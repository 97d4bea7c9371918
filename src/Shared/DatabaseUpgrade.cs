/*
 * Brings the SQLite database schema up to Global.DbVersion one step at a time. NeedUpgradeDatabase
 * reads the stored version, runs the step method for that version (1 to 2, 2 to 3, or 3 to 4) and
 * then calls itself again, so a database several versions behind is walked forward one step per
 * call. Each step opens its own connection on Global.DatabaseFilePath and runs all of its
 * statements inside one transaction. The last statement of each step writes the new number into
 * TbConfig.DbVersion, and then the step commits. If any statement fails, the whole step is rolled
 * back and returns a Result with Code "-1" and the failing SQL in Msg; success is Code "1".
 */
using System;
using Mono.Data.Sqlite;

namespace ProjectHours.Shared
{
    /// <summary>
    /// Holds only static methods and no fields, so nothing is kept in memory between calls; the
    /// version stored in the database is the only thing that carries progress from one step to the
    /// next.
    /// </summary>
    public class DatabaseUpgrade
    {
        /// <summary>
        /// Returns Code "1" in two cases: when the stored version matches Global.DbVersion, or when
        /// it has no case below. Otherwise it returns the Result of the first step that failed.
        /// Exceptions thrown by Database.GetDbVersion, or by opening a connection or committing
        /// inside a step, are not caught here and pass to the caller.
        /// </summary>
        public static Result NeedUpgradeDatabase()
        {
            // Starts as success, so every path that does not replace it reports Code "1" with an
            // empty Msg; this includes the early return and the default case.
            Result oReturn = new Result { Code = "1", Msg = "" };

            // The initial 1 is overwritten on the next line before it is read, so it never decides
            // the branch.
            int iCurrentVersion = 1;

            //Read the current database schema version
            iCurrentVersion = Database.GetDbVersion();

            //The database is in the correct version
            if (Global.DbVersion == iCurrentVersion)
            {
                // Nothing to upgrade; no connection is opened on this path.
                return oReturn;
            }

            //Check if it is required to upgrade the schema
            switch (iCurrentVersion)
            {
                // Trace from stored version 1 with Global.DbVersion 4: this case commits 2, and
                // the recursive call reads 2 and runs case 2 to commit 3. The next call reads 3
                // and runs case 3 to commit 4. The last call finds 4 equal to Global.DbVersion and
                // returns Code "1", which is handed back up the whole chain.
                case 1:
                    // iCurrentVersion + 1 is the number the step writes into TbConfig; in this
                    // case it is always 2.
                    oReturn = UpgradeDatabaseToV2(iCurrentVersion + 1);
                    // The next pass re-reads the version through Database.GetDbVersion instead of
                    // adding one locally, so it starts from whatever is reported after the commit.
                    // On Code "-1" the failed Result is kept as is and no later step runs.
                    if (oReturn.Code == "1")
                    {
                        //Scheme has been updated, but it may be required to do another upgrade (e.g. ver.1 -> ver.3, soit would have to execute (1->2) and (2->3))
                        oReturn = NeedUpgradeDatabase();
                    }
                    // The case ends with the Result of the whole remaining chain, not only of its
                    // own step.
                    break;

                case 2:
                    // Passes 3. This case is reached either directly from a version 2 database or
                    // through the recursive call after case 1.
                    oReturn = UpgradeDatabaseToV3(iCurrentVersion + 1);
                    if (oReturn.Code == "1")
                    {
                        //Scheme has been updated, but it may be required to do another upgrade (e.g. ver.1 -> ver.3, soit would have to execute (1->2) and (2->3))
                        oReturn = NeedUpgradeDatabase();
                    }
                    break;

                case 3:
                    // Passes 4, the highest target any step in this file writes.
                    oReturn = UpgradeDatabaseToV4(iCurrentVersion + 1);
                    if (oReturn.Code == "1")
                    {
                        //Scheme has been updated, but it may be required to do another upgrade (e.g. ver.1 -> ver.3, soit would have to execute (1->2) and (2->3))
                        oReturn = NeedUpgradeDatabase();
                    }
                    break;

                // Any other stored value falls through here without running anything and returns
                // the starting Code "1" Result. Examples are 0, a value of 4 or more that differs
                // from Global.DbVersion, or a negative number. Callers cannot tell this path from
                // a completed upgrade by the Code alone.
                default:
                    break;
            }

            // Either the untouched success Result from the default case, or the Result of the
            // chosen step together with its recursive follow-up.
            return oReturn;
        }

        /// <summary>
        /// Upgrade database to version 2
        /// </summary>
        /// <param name="version">version to upgrade</param>
        /// <returns>Result with information about the upgrade status. </returns>
        public static Result UpgradeDatabaseToV2(int version)
        {
            // Rebuilds TbMessages with the column list below and stamps TbConfig with version, all
            // in one transaction. Unlike the tables rebuilt in the later steps, no rows are copied
            // from _TbMessages before it is dropped, so TbMessages holds no rows after a
            // successful run. version is written exactly as passed and is not checked against 2.
            Result oReturn = new Result { Code = "1", Msg = "" };

            // A fresh connection for each step. The using block disposes it on every return,
            // including the early returns, which also call Close themselves first.
            using (SqliteConnection oConn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                oConn.Open();
                // Every command below is attached to this one transaction, so the rename, create,
                // drop and version update either commit together or are undone together by
                // Rollback. Open and BeginTransaction sit outside any try, so a failure here
                // throws out of the method instead of producing Code "-1".
                SqliteTransaction oTrans = oConn.BeginTransaction();

                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Renaming first frees the name TbMessages for the new definition, while the
                    // old table stays reachable as _TbMessages until the drop below.
                    String strSQL = "ALTER TABLE TbMessages RENAME TO _TbMessages";

                    stm.CommandText = strSQL;
                    // Set again before each statement, so every command text runs inside oTrans.
                    stm.Transaction = oTrans;
                    try
                    {
                        // The value returned for a rename is not inspected; only an exception
                        // counts as failure.
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Rollback has its own try, so a failing rollback is only written to the
                        // console and the method still returns the original failure. Msg carries
                        // the first exception, not the rollback error.
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        // Msg embeds the full SQL text so the caller can tell which statement of
                        // the step failed.
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV2(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // IF NOT EXISTS does not skip here, because the rename above has just freed
                    // the name; the table is therefore always created with this layout.
                    strSQL = "CREATE TABLE IF NOT EXISTS TbMessages (";
                    strSQL += "MessageID INTEGER,";
                    strSQL += "WorkerNumber TEXT,";
                    strSQL += "MessageTitle TEXT,";
                    strSQL += "MessageDescription TEXT,";
                    strSQL += "MessageHTML TEXT,";
                    strSQL += "MessageDate TEXT,";
                    strSQL += "FlagPrivate BOOL,";
                    strSQL += "FlagRead BOOL)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV2(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Because the drop is inside the transaction, a failure in the version update
                    // still brings back the original TbMessages through rollback.
                    strSQL = "DROP TABLE _TbMessages";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV2(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }


                // A second command object on the same connection and the same transaction, used
                // only for the version stamp.
                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // The UPDATE has no WHERE clause, so it sets DbVersion on every row of
                    // TbConfig. The check below turns that into a requirement that TbConfig holds
                    // exactly one row.
                    String strSQL = "UPDATE TbConfig";
                    strSQL += " SET DbVersion=" + Helper.IntSQL(version);

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                        // ExecuteNonQuery returns the number of affected rows. With two config
                        // rows it returns 2: the step is rolled back and Msg reads "... has
                        // updated 2 rows in the table TbConfig.". An empty TbConfig returns 0 and
                        // fails the same way.
                        if (Convert.ToInt32(oResult) != 1)
                        {
                            try
                            {
                                // This rollback runs inside the try, and the return below leaves
                                // before the catch, so the transaction is rolled back only once on
                                // this path.
                                oTrans.Rollback();
                            }
                            catch (Exception exr)
                            {
                                Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                            }

                            oReturn.Code = "-1";
                            oReturn.Msg = "The query '" + strSQL + "' has updated " + Convert.ToInt32(oResult) + " rows in the table TbConfig.";
                            Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV2(): " + oReturn.Msg);
                            oConn.Close();
                            return oReturn;
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV2(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                // Commit is the only point where the rebuilt table and the new version take
                // effect. It is not wrapped in a try, so a commit failure throws to the caller.
                oTrans.Commit();
                oConn.Close();
            }

            // Reached only after a successful commit, with Code still "1".
            return oReturn;
        }

        /// <summary>
        /// Upgrade database to version 3
        /// </summary>
        /// <param name="version">version to upgrade</param>
        /// <returns>Result with information about the upgrade status. </returns>
        public static Result UpgradeDatabaseToV3(int version)
        {
            // Rebuilds TbUser, TbWorkerRegistrations and TbToolRegistrations to add columns while
            // keeping their rows, creates three tables that may not exist yet, and stamps TbConfig
            // with version. Each using block gets its own command, but all of them share oTrans. A
            // failure in any later block therefore also undoes the tables rebuilt in earlier
            // blocks.
            Result oReturn = new Result { Code = "1", Msg = "" };

            using (SqliteConnection oConn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                oConn.Open();
                SqliteTransaction oTrans = oConn.BeginTransaction();

                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // The old table must exist. If it does not, the rename throws and the step
                    // fails with Code "-1" before anything has changed.
                    String strSQL = "ALTER TABLE TbUser RENAME TO _TbUser";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // SiteManagerMode is the only column the copy below does not fill, so every
                    // existing user row gets its default 0.
                    strSQL = "CREATE TABLE IF NOT EXISTS TbUser (";
                    strSQL += "Username TEXT,";
                    strSQL += "Name TEXT,";
                    strSQL += "Surname TEXT,";
                    strSQL += "Position TEXT,";
                    strSQL += "DailyHours TEXT,";
                    strSQL += "SiteManagerMode BOOL DEFAULT 0,";
                    strSQL += "Token TEXT,";
                    strSQL += "LastSyncDate TEXT,";
                    strSQL += "TokenFCM TEXT,";
                    strSQL += "IsLogin BOOL)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        // The result of the CREATE is not inspected; only an exception stops the
                        // step.
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // The named list is matched to SELECT * by position, not by name, so _TbUser
                    // must have exactly these nine columns in this order. A different column count
                    // makes SQLite reject the insert and fails the step. A different order would
                    // put values into the wrong columns without any error.
                    strSQL = "INSERT INTO TbUser (Username,Name,Surname,Position,DailyHours,Token,LastSyncDate,TokenFCM,IsLogin) ";
                    strSQL += "SELECT * FROM _TbUser";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Dropped only after the copy succeeded. If a later statement in this step
                    // fails, rollback restores the original TbUser with its rows.
                    strSQL = "DROP TABLE _TbUser";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Same rename, create, copy and drop sequence as for TbUser, with a backfill
                    // between the copy and the drop.
                    String strSQL = "ALTER TABLE TbWorkerRegistrations RENAME TO _TbWorkerRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "CREATE TABLE IF NOT EXISTS TbWorkerRegistrations (";
                    // The new table keeps the autoincrement key. The copy below inserts
                    // RegistrationID values explicitly, so existing registrations keep their ids.
                    strSQL += "RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,";
                    strSQL += "WorkerNumber TEXT,";
                    strSQL += "RegistrationDate TEXT,";
                    strSQL += "ConstructionSiteCode TEXT,";
                    strSQL += "WorkingPhaseCode TEXT,";
                    strSQL += "CostCode TEXT,";
                    strSQL += "WorkedHours TEXT,";
                    strSQL += "Notes TEXT,";
                    // UserRegistrationID and RegistrationUser are the columns new in this layout.
                    // The copy leaves both NULL, and the UPDATE after it fills only
                    // RegistrationUser.
                    strSQL += "UserRegistrationID INTEGER,";
                    strSQL += "RegistrationUser TEXT,";
                    strSQL += "StatusID INTEGER,";
                    strSQL += "StatusMessage TEXT)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Ten named columns are matched by position to the ten columns of the old
                    // table. The two new columns sit before StatusID in the new layout; leaving
                    // them out of the list lets StatusID and StatusMessage land in their own
                    // columns.
                    strSQL = "INSERT INTO TbWorkerRegistrations (RegistrationID,WorkerNumber,RegistrationDate,ConstructionSiteCode,WorkingPhaseCode,CostCode,WorkedHours,Notes,StatusID,StatusMessage) ";
                    strSQL += "SELECT * FROM _TbWorkerRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // No WHERE clause, so every row gets RegistrationUser equal to its
                    // WorkerNumber; at this point all rows came from the copy. Example: a copied
                    // row with WorkerNumber "W7" and RegistrationUser NULL ends with
                    // RegistrationUser "W7", while UserRegistrationID stays NULL.
                    strSQL = "UPDATE TbWorkerRegistrations SET RegistrationUser=WorkerNumber";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // The old copy is removed only after the backfill has succeeded.
                    strSQL = "DROP TABLE _TbWorkerRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                //Table TbToolRegistrations
                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Mirrors the TbWorkerRegistrations rebuild, with ToolCode and KindOfWorkCode
                    // in place of CostCode.
                    String strSQL = "ALTER TABLE TbToolRegistrations RENAME TO _TbToolRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "CREATE TABLE IF NOT EXISTS TbToolRegistrations (";
                    strSQL += "RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,";
                    strSQL += "WorkerNumber TEXT,";
                    strSQL += "RegistrationDate TEXT,";
                    strSQL += "ConstructionSiteCode TEXT,";
                    strSQL += "WorkingPhaseCode TEXT,";
                    strSQL += "ToolCode TEXT,";
                    strSQL += "KindOfWorkCode TEXT,";
                    strSQL += "WorkedHours TEXT,";
                    strSQL += "Notes TEXT,";
                    strSQL += "UserRegistrationID INTEGER,";
                    strSQL += "RegistrationUser TEXT,";
                    strSQL += "StatusID INTEGER,";
                    strSQL += "StatusMessage TEXT)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Eleven named columns take the eleven old ones by position.
                    // UserRegistrationID and RegistrationUser are left out, so they start as NULL.
                    strSQL = "INSERT INTO TbToolRegistrations (RegistrationID,WorkerNumber,RegistrationDate,ConstructionSiteCode,WorkingPhaseCode,ToolCode,KindOfWorkCode,WorkedHours,Notes,StatusID,StatusMessage) ";
                    strSQL += "SELECT * FROM _TbToolRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Same backfill as for worker registrations, applied to every copied tool
                    // registration.
                    strSQL = "UPDATE TbToolRegistrations SET RegistrationUser=WorkerNumber";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "DROP TABLE _TbToolRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                //Table TbWorkers
                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Plain creation with no rename or copy. If TbWorkers already exists, IF NOT
                    // EXISTS leaves it and its columns as they are, and the step carries on.
                    String strSQL = "CREATE TABLE IF NOT EXISTS TbWorkers (";
                    strSQL += "WorkerNumber TEXT,";
                    strSQL += "Name TEXT,";
                    strSQL += "Surname TEXT)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                //Table TbWorkersPlanning
                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Created the same way as TbWorkers; a table already present under this name
                    // is kept unchanged.
                    String strSQL = "CREATE TABLE IF NOT EXISTS TbWorkersPlanning (";
                    strSQL += "WorkerNumber TEXT,";
                    strSQL += "RegistrationDate TEXT,";
                    strSQL += "WorkingPhaseCode TEXT)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                //Table TbToolsPlanning
                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Created like the two tables above; this is the last table change before the
                    // version stamp.
                    String strSQL = "CREATE TABLE IF NOT EXISTS TbToolsPlanning (";
                    strSQL += "ToolCode TEXT,";
                    strSQL += "RegistrationDate TEXT,";
                    strSQL += "WorkingPhaseCode TEXT,";
                    strSQL += "WorkedHours TEXT)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }


                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Same version stamp as in UpgradeDatabaseToV2, including the requirement that
                    // TbConfig has exactly one row.
                    String strSQL = "UPDATE TbConfig";
                    strSQL += " SET DbVersion=" + Helper.IntSQL(version);

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                        // Any count other than 1 rolls back everything this step did, including
                        // the three rebuilt tables and the newly created ones.
                        if (Convert.ToInt32(oResult) != 1)
                        {
                            try
                            {
                                oTrans.Rollback();
                            }
                            catch (Exception exr)
                            {
                                Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                            }

                            oReturn.Code = "-1";
                            oReturn.Msg = "The query '" + strSQL + "' has updated " + Convert.ToInt32(oResult) + " rows in the table TbConfig.";
                            Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                            oConn.Close();
                            return oReturn;
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                // The commit makes all of the step's table changes and the new version number take
                // effect together.
                oTrans.Commit();
                oConn.Close();
            }

            return oReturn;
        }

        /// <summary>
        /// Upgrade database to version 4
        /// </summary>
        /// <param name="version">version to upgrade</param>
        /// <returns>Result with information about the upgrade status. </returns>
        public static Result UpgradeDatabaseToV4(int version)
        {
            // Rebuilds TbConstructionSites, TbCosts and TbWorkerRegistrations to add columns,
            // keeping their rows, and then stamps TbConfig with version. All statements share the
            // one transaction begun below, so the step is either applied whole or not at all.
            Result oReturn = new Result { Code = "1", Msg = "" };

            using (SqliteConnection oConn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                oConn.Open();
                SqliteTransaction oTrans = oConn.BeginTransaction();

                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Assumes the old TbConstructionSites has exactly the three columns named in
                    // the copy below.
                    String strSQL = "ALTER TABLE TbConstructionSites RENAME TO _TbConstructionSites";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "CREATE TABLE IF NOT EXISTS TbConstructionSites (";
                    strSQL += "ConstructionSiteCode TEXT,";
                    strSQL += "ConstructionSiteFormatCode TEXT,";
                    strSQL += "ConstructionSiteDescription TEXT,";
                    // Copied rows get 0 for IsPhase through its default. Kilometres has no default
                    // and stays NULL.
                    strSQL += "IsPhase BOOL DEFAULT 0,";
                    strSQL += "Kilometres INTEGER)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Three named columns take the three old ones by position. If the old table
                    // has a different number of columns, SQLite rejects the insert and the step
                    // rolls back.
                    strSQL = "INSERT INTO TbConstructionSites (ConstructionSiteCode,ConstructionSiteFormatCode,ConstructionSiteDescription) ";
                    strSQL += "SELECT * FROM _TbConstructionSites";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "DROP TABLE _TbConstructionSites";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }


                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Same rebuild pattern, applied to TbCosts.
                    String strSQL = "ALTER TABLE TbCosts RENAME TO _TbCosts";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "CREATE TABLE IF NOT EXISTS TbCosts (";
                    strSQL += "CostCode TEXT,";
                    strSQL += "CostDescription TEXT,";
                    // StarEndRequired is the new column, and copied rows receive its default 0.
                    strSQL += "StarEndRequired BOOL DEFAULT 0)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Two named columns for the two old ones, matched by position.
                    strSQL = "INSERT INTO TbCosts (CostCode,CostDescription) ";
                    strSQL += "SELECT * FROM _TbCosts";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "DROP TABLE _TbCosts";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }


                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // Second rebuild of this table. The source is the layout created by
                    // UpgradeDatabaseToV3, with twelve columns.
                    String strSQL = "ALTER TABLE TbWorkerRegistrations RENAME TO _TbWorkerRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    strSQL = "CREATE TABLE IF NOT EXISTS TbWorkerRegistrations (";
                    strSQL += "RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,";
                    strSQL += "WorkerNumber TEXT,";
                    strSQL += "RegistrationDate TEXT,";
                    strSQL += "ConstructionSiteCode TEXT,";
                    strSQL += "WorkingPhaseCode TEXT,";
                    strSQL += "CostCode TEXT,";
                    strSQL += "WorkedHours TEXT,";
                    strSQL += "Notes TEXT,";
                    strSQL += "UserRegistrationID INTEGER,";
                    strSQL += "RegistrationUser TEXT,";
                    // Kilometres, StartTime and EndTime are new here and sit between
                    // RegistrationUser and StatusID. They are not in the copy list, so every
                    // copied row has NULL in all three.
                    strSQL += "Kilometres INTEGER,";
                    strSQL += "StartTime TEXT,";
                    strSQL += "EndTime TEXT,";
                    strSQL += "StatusID INTEGER,";
                    strSQL += "StatusMessage TEXT)";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // The named list is what makes this copy work: without it, the twelve old
                    // values would not match the fifteen new columns and SQLite would reject the
                    // insert. With it, the old StatusID and StatusMessage still reach their own
                    // columns even though three columns now come before them.
                    strSQL = "INSERT INTO TbWorkerRegistrations (RegistrationID,WorkerNumber,RegistrationDate,ConstructionSiteCode,WorkingPhaseCode,CostCode,WorkedHours,Notes,UserRegistrationID,RegistrationUser,StatusID,StatusMessage) ";
                    strSQL += "SELECT * FROM _TbWorkerRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE_UPGRADE UpgradeDatabaseToV3(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }

                    // Dropped only after all twelve columns have been copied.
                    strSQL = "DROP TABLE _TbWorkerRegistrations";

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }


                using (SqliteCommand stm = oConn.CreateCommand())
                {
                    Object oResult;

                    // The version stamp once more; the caller passes 4 for this step.
                    String strSQL = "UPDATE TbConfig";
                    strSQL += " SET DbVersion=" + Helper.IntSQL(version);

                    stm.CommandText = strSQL;
                    stm.Transaction = oTrans;
                    try
                    {
                        oResult = stm.ExecuteNonQuery();
                        // Rolling back here also undoes the three rebuilt tables, so the database
                        // keeps both its previous layout and its stored version.
                        if (Convert.ToInt32(oResult) != 1)
                        {
                            try
                            {
                                oTrans.Rollback();
                            }
                            catch (Exception exr)
                            {
                                Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                            }

                            oReturn.Code = "-1";
                            oReturn.Msg = "The query '" + strSQL + "' has updated " + Convert.ToInt32(oResult) + " rows in the table TbConfig.";
                            Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                            oConn.Close();
                            return oReturn;
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            oTrans.Rollback();
                        }
                        catch (Exception exr)
                        {
                            Console.WriteLine("DATABASE Rollback(): " + exr.Message);
                        }

                        oReturn.Code = "-1";
                        oReturn.Msg = "Failed to execute the query '" + strSQL + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpgradeDatabaseToV4(): " + oReturn.Msg);
                        oConn.Close();
                        return oReturn;
                    }
                }

                // The three rebuilt tables and the new version number take effect together at this
                // commit.
                oTrans.Commit();
                oConn.Close();
            }

            // Code is still "1" here, because every failure has already returned from inside the
            // using block.
            return oReturn;
        }
    }
}
