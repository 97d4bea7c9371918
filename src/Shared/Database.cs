/*
 * Keeps a local SQLite database at Global.DatabaseFilePath: it builds the schema, seeds one config
 * row, records which worker is logged in, stamps the sync date, and wipes downloaded and
 * user-entered data. Apart from DeleteDatabase, which passes a path to Helper.DeleteFile, each
 * method opens its own connection, runs its statements and closes it, so calls share no connection
 * or transaction. Methods that change data return a Result whose Code is "1" on success, or "-1"
 * with a Msg from the first failing statement. Read methods log the error to the console and
 * return a fallback value. CreateDatabase runs PopulateDatabase once every table exists, and
 * LoginUser sets Global.CurrentUser, which DestroyData later uses to choose which registrations,
 * attachments and messages to delete.
 */
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace ProjectHours.Shared
{
    public partial class Database
    {
        // ******************** Create Database ********************
        /// <summary>
        ///  Checks if a table exists in the database
        /// </summary>
        public static bool TableExists(string name)
        {
            // Stays false unless the query succeeds and reports exactly one match, so a failed
            // query and a missing table give the same answer.
            bool exists = false;

            // Open() sits outside the try below, so a failure to open the file propagates to the
            // caller instead of returning false; the using blocks still dispose the command and
            // connection.
            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // sqlite_master lists schema objects, and type='table' leaves out indexes and
                    // views. COUNT(*) always yields one row, and names are unique within a schema,
                    // so N is 0 or 1.
                    string sql = "SELECT COUNT(*) AS N FROM sqlite_master WHERE type ='table' AND name =@name";
                    myCommand.CommandText = sql;
                    // Unlike the other methods, which build SQL literals through Helper, the table
                    // name is bound as a parameter here.
                    myCommand.Parameters.AddWithValue("@name", name);
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();
                        // For example, asking for "TbUser" after CreateDatabase gives N = "1" and
                        // returns true, while a name that was never created gives "0" and leaves
                        // exists false.
                        if (queryResults.HasRows && int.Parse(queryResults["N"].ToString()) == 1)
                            exists = true;
                    }
                    catch (Exception x)
                    {
                        // The error is only logged, so the caller sees false.
                        Console.WriteLine("*** ERROR DATABASE TableExists(): Failed to execute the query '" + sql + "'. " + x.Message);
                    }
                }
                myConnection.Close();
            }
            return exists;
        }

        /// <summary>
        /// Creates the database
        /// </summary>
        public static Result CreateDatabase()
        {
            // Starts as success, and each failing CREATE overwrites it with "-1" and returns at
            // once. Tables later in the list are then not created, but the earlier ones remain.
            Result result = new Result { Code = "1", Msg = "" };

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // IF NOT EXISTS turns each statement into a no-op for a table that is already
                    // present, so this can run against an existing file. The columns of an
                    // existing table are not changed to match the definitions here.
                    string sql = "CREATE TABLE IF NOT EXISTS TbConfig (";
                    sql += "License TEXT,";
                    sql += "User TEXT,";
                    sql += "DbVersion INTEGER)";
                    // One command object is reused for every statement, and only CommandText
                    // changes between them.
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbConfig): " + result.Msg);
                        // Closes explicitly before the early return. The enclosing using would
                        // dispose the connection anyway.
                        myConnection.Close();
                        return result;
                    }

                    // TbUser holds the login record. LoginUser inserts or updates it, LogoutUser
                    // blanks it, and GetUser, GetLastSyncDate and UpdateLastSyncDate find the
                    // active row through IsLogin=1.
                    sql = "CREATE TABLE IF NOT EXISTS TbUser (";
                    sql += "Username TEXT,";
                    sql += "Name TEXT,";
                    sql += "Surname TEXT,";
                    sql += "Position TEXT,";
                    sql += "DailyHours TEXT,";
                    sql += "SiteManagerMode BOOL,";
                    sql += "Token TEXT,";
                    sql += "LastSyncDate TEXT,";
                    sql += "TokenFCM TEXT,";
                    sql += "IsLogin BOOL)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbUser): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // Holds construction site reference data. DestroyData clears this table
                    // completely, whatever the user.
                    sql = "CREATE TABLE IF NOT EXISTS TbConstructionSites (";
                    sql += "ConstructionSiteCode TEXT,";
                    sql += "ConstructionSiteFormatCode TEXT,";
                    sql += "ConstructionSiteDescription TEXT,";
                    sql += "IsPhase BOOL,";
                    sql += "Kilometres INTEGER)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbConstructionSites): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    sql = "CREATE TABLE IF NOT EXISTS TbCosts (";
                    sql += "CostCode TEXT,";
                    sql += "CostDescription TEXT,";
                    sql += "StarEndRequired BOOL)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbCosts): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // Each row pairs a WorkerPosition with a CostCode. No key is declared, so
                    // duplicate pairs are accepted.
                    sql = "CREATE TABLE IF NOT EXISTS TbWorkersCosts (";
                    sql += "WorkerPosition TEXT,";
                    sql += "CostCode TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbWorkersCosts): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    sql = "CREATE TABLE IF NOT EXISTS TbTools (";
                    sql += "ToolCode TEXT,";
                    sql += "ToolDescription TEXT,";
                    sql += "ToolCategory TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbTools): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    sql = "CREATE TABLE IF NOT EXISTS TbKindOfWorks (";
                    sql += "KindOfWorkCode TEXT,";
                    sql += "KindOfWorkDescription TEXT,";
                    sql += "ToolCategory TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbKindOfWorks): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    sql = "CREATE TABLE IF NOT EXISTS TbWorkers (";
                    sql += "WorkerNumber TEXT,";
                    sql += "Name TEXT,";
                    sql += "Surname TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbWorkers): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // Planning rows link a WorkerNumber to a working phase on a registration date.
                    // The date is stored as TEXT, as every date in this schema is.
                    sql = "CREATE TABLE IF NOT EXISTS TbWorkersPlanning (";
                    sql += "WorkerNumber TEXT,";
                    sql += "RegistrationDate TEXT,";
                    sql += "WorkingPhaseCode TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbWorkersPlanning): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // Holds the same shape as TbWorkersPlanning, keyed by ToolCode, plus
                    // WorkedHours, which is also stored as TEXT.
                    sql = "CREATE TABLE IF NOT EXISTS TbToolsPlanning (";
                    sql += "ToolCode TEXT,";
                    sql += "RegistrationDate TEXT,";
                    sql += "WorkingPhaseCode TEXT,";
                    sql += "WorkedHours TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbToolsPlanning): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // Holds numeric settings and BOOL switches. No key or row limit is declared.
                    sql = "CREATE TABLE IF NOT EXISTS TbOptions (";
                    sql += "WorkingPhase INTEGER,";
                    sql += "Cost INTEGER,";
                    sql += "KindOfWork INTEGER,";
                    sql += "ToolRegistrationsEnabled BOOL,";
                    sql += "MessagesEnabled BOOL,";
                    sql += "NotesEnabled BOOL,";
                    sql += "AttachmentsEnabled BOOL)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbOptions): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // RegistrationID is the only generated key. With AUTOINCREMENT, SQLite does
                    // not reuse IDs of deleted rows, so an ID seen by TbAttachments.RegistrationID
                    // is never given to a later registration.
                    sql = "CREATE TABLE IF NOT EXISTS TbWorkerRegistrations (";
                    sql += "RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,";
                    sql += "WorkerNumber TEXT,";
                    sql += "RegistrationDate TEXT,";
                    sql += "ConstructionSiteCode TEXT,";
                    sql += "WorkingPhaseCode TEXT,";
                    sql += "CostCode TEXT,";
                    sql += "WorkedHours TEXT,";
                    sql += "Notes TEXT,";
                    // UserRegistrationID is a separate plain INTEGER beside the generated
                    // RegistrationID, and RegistrationUser holds the worker number that
                    // DestroyData filters on.
                    sql += "UserRegistrationID INTEGER,";
                    sql += "RegistrationUser TEXT,";
                    sql += "Kilometres INTEGER,";
                    sql += "StartTime TEXT,";
                    sql += "EndTime TEXT,";
                    sql += "StatusID INTEGER,";
                    sql += "StatusMessage TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbWorkerRegistrations): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // Has its own AUTOINCREMENT sequence, so a tool RegistrationID can hold the
                    // same number as a worker RegistrationID. DestroyData joins attachments only
                    // against TbWorkerRegistrations.
                    sql = "CREATE TABLE IF NOT EXISTS TbToolRegistrations (";
                    sql += "RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,";
                    sql += "WorkerNumber TEXT,";
                    sql += "RegistrationDate TEXT,";
                    sql += "ConstructionSiteCode TEXT,";
                    sql += "WorkingPhaseCode TEXT,";
                    sql += "ToolCode TEXT,";
                    sql += "KindOfWorkCode TEXT,";
                    sql += "WorkedHours TEXT,";
                    sql += "Notes TEXT,";
                    sql += "UserRegistrationID INTEGER,";
                    sql += "RegistrationUser TEXT,";
                    sql += "StatusID INTEGER,";
                    sql += "StatusMessage TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbToolRegistrations): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // FileName is a file name under Global.ImagesFolderPath. DestroyData deletes
                    // that file from disk before it removes the row.
                    sql = "CREATE TABLE IF NOT EXISTS TbAttachments (";
                    sql += "AttachmentID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,";
                    sql += "RegistrationID INTEGER,";
                    sql += "FileName TEXT)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbAttachments): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }

                    // MessageID is a plain INTEGER with no key, so the same ID can be stored more
                    // than once. DestroyData deletes messages by WorkerNumber.
                    sql = "CREATE TABLE IF NOT EXISTS TbMessages (";
                    sql += "MessageID INTEGER,";
                    sql += "WorkerNumber TEXT,";
                    sql += "MessageTitle TEXT,";
                    sql += "MessageDescription TEXT,";
                    sql += "MessageHTML TEXT,";
                    sql += "MessageDate TEXT,";
                    sql += "FlagPrivate BOOL,";
                    sql += "FlagRead BOOL)";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE CreateDatabase(TbMessages): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }
                }
                // The connection closes before PopulateDatabase, which opens its own.
                myConnection.Close();
            }

            // Runs only when every CREATE has succeeded, and its Result replaces this one. Because
            // the insert there has no existence check, each call to CreateDatabase adds another
            // TbConfig row.
            result = PopulateDatabase();
            return result;
        }

        /// <summary>
        /// Takes an explicit path rather than Global.DatabaseFilePath and opens no connection. The
        /// deletion itself is left entirely to Helper.DeleteFile.
        /// </summary>
        public static void DeleteDatabase(string db)
        {
            Helper.DeleteFile(db);
        }

        /// <summary>
        /// Populates the data in the database
        /// </summary>
        public static Result PopulateDatabase()
        {
            // Uses the same Result convention as CreateDatabase. An insert that affects any row
            // count other than one is treated as a failure.
            Result result = new Result { Code = "1", Msg = "" };

            int records = 0;

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // Seeds the config row with License and User set to NULL and DbVersion taken
                    // from Global.DbVersion through Helper.IntSQL. GetDbVersion reads this value
                    // back.
                    string sql = "INSERT INTO TbConfig (License,User,DbVersion) VALUES (";
                    sql += "NULL,NULL," + Helper.IntSQL(Global.DbVersion) + ")";
                    myCommand.CommandText = sql;
                    try
                    {
                        records = myCommand.ExecuteNonQuery();
                        // ExecuteNonQuery returns the number of affected rows, and anything but 1
                        // is reported with that count in Msg.
                        if (records != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + sql + "' has inserted " + records.ToString() + " rows in the table TbConfig.";
                            Console.WriteLine("*** ERROR DATABASE PopulateDatabase(): " + result.Msg);
                            myConnection.Close();
                            return result;
                        }
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE PopulateDatabase(): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }
                }
                myConnection.Close();
            }
            return result;
        }

        // ******************** Config ********************

        /// <summary>
        /// Gets the DB version
        /// </summary>
        public static int GetDbVersion()
        {
            // Falls back to 1 when TbConfig has no row or the query fails.
            int dbversion = 1;

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // There is no WHERE or ORDER BY, so when several config rows exist the version
                    // comes from whichever row SQLite returns first.
                    string sql = "SELECT DbVersion FROM TbConfig";
                    myCommand.CommandText = sql;
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();
                        // Any exception while reading or converting the value is caught below,
                        // which leaves the default of 1.
                        if (queryResults.HasRows) dbversion = Helper.IntFromDB(queryResults["DbVersion"].ToString()).Value;
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetDbVersion(): Failed to execute the query '" + sql + "'. " + x.Message);
                    }
                }
                myConnection.Close();
            }
            return dbversion;
        }

        // ******************** User ********************

        /// <summary>
        /// Logs in the user
        /// </summary>
        public static Result LoginUser(Worker user)
        {
            Result result = new Result { Code = "1", Msg = "" };

            // Decides the write below: true means INSERT a new TbUser row, false means UPDATE the
            // existing one.
            bool insert = true;
            int records = 0;

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // The worker number is stored in the Username column, and the literal is built
                    // by Helper.StringSQL.
                    string sql = "SELECT Username FROM TbUser WHERE Username=" + Helper.StringSQL(user.WorkerNumber);
                    myCommand.CommandText = sql;
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();
                        // A match selects UPDATE, so calls made through this method keep one
                        // TbUser row per Username.
                        if (queryResults.HasRows)
                            insert = false;
                        else
                            insert = true;
                        // The reader is closed before a second command runs on the same
                        // connection.
                        queryResults.Close();
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("*** ERROR DATABASE LoginUser(): Failed to execute the query '" + sql + "'. " + x.Message);
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        myConnection.Close();
                        return result;
                    }
                }

                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // Set before the write runs, so Global.CurrentUser already holds the new
                    // worker number even if the INSERT or UPDATE below fails and returns -1.
                    Global.CurrentUser = user.WorkerNumber;

                    string sql = "";
                    if (insert)
                    {
                        // A new row starts with LastSyncDate and TokenFCM set to NULL and IsLogin
                        // set to 1.
                        sql = "INSERT INTO TbUser (Username,Name,Surname,Position,DailyHours,SiteManagerMode,Token,LastSyncDate,TokenFCM,IsLogin) VALUES (";
                        sql += Helper.StringSQL(user.WorkerNumber) + ",";
                        sql += Helper.StringSQL(user.Name) + ",";
                        sql += Helper.StringSQL(user.Surname) + ",";
                        sql += Helper.StringSQL(user.Position) + ",";
                        sql += Helper.StringSQL(user.DailyHours) + ",";
                        sql += Helper.BoolSQL(user.SiteManagerMode) + ",";
                        sql += Helper.StringSQL(user.Token) + ",";
                        sql += "NULL,NULL,1)";
                    }
                    else
                    {
                        // The update rewrites profile fields and the token and sets IsLogin to 1.
                        // It leaves LastSyncDate and TokenFCM as stored.
                        sql = "UPDATE TbUser SET ";
                        sql += "Name=" + Helper.StringSQL(user.Name) + ",";
                        sql += "Surname=" + Helper.StringSQL(user.Surname) + ",";
                        sql += "Position=" + Helper.StringSQL(user.Position) + ",";
                        sql += "DailyHours=" + Helper.StringSQL(user.DailyHours) + ",";
                        sql += "SiteManagerMode=" + Helper.BoolSQL(user.SiteManagerMode) + ",";
                        sql += "Token=" + Helper.StringSQL(user.Token) + ",";
                        sql += "IsLogin=1 ";
                        // Only the matching row is touched, and IsLogin on any other row is left
                        // as it was.
                        sql += "WHERE Username=" + Helper.StringSQL(user.WorkerNumber);
                    }

                    myCommand.CommandText = sql;
                    try
                    {
                        records = myCommand.ExecuteNonQuery();
                        // Exactly one inserted or updated row counts as success. For example, an
                        // UPDATE whose WHERE matches two duplicate rows returns 2 and is reported
                        // as a failure, although both rows have already changed.
                        if (records != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + sql + "' has inserted/updated " + records.ToString() + " rows in the table TbUser.";
                            Console.WriteLine("*** ERROR DATABASE LoginUser(): " + result.Msg);
                            myConnection.Close();
                            return result;
                        }
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE LoginUser(): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }
                }
                myConnection.Close();
            }
            return result;
        }

        /// <summary>
        /// Logs out the user
        /// </summary>
        public static Result LogoutUser()
        {
            Result result = new Result { Code = "1", Msg = "" };

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // There is no WHERE clause, so every TbUser row is blanked and flagged
                    // IsLogin=0. Username is kept, so the next LoginUser for the same worker takes
                    // the UPDATE path.
                    string sql = "UPDATE TbUser SET Name=NULL,Surname=NULL,Position=NULL,DailyHours=NULL,SiteManagerMode=NULL,Token=NULL,LastSyncDate=NULL,TokenFCM=NULL,IsLogin=0";
                    myCommand.CommandText = sql;
                    try
                    {
                        myCommand.ExecuteNonQuery();

                        // In-memory login state is cleared only after the statement succeeds. On
                        // failure, Global.CurrentUser and Keys.TokenFCM keep their values.
                        Global.CurrentUser = string.Empty;
                        Keys.TokenFCM = string.Empty;
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE LogoutUser(): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }
                }
                myConnection.Close();
            }
            return result;
        }

        /// <summary>
        /// Gets the user stored in the database
        /// </summary>
        public static User GetUser()
        {
            // Returns an empty User when no row has IsLogin=1, and null only when the query
            // throws. Callers must tell these two cases apart.
            User user = new User();

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // Only Username, Token and LastSyncDate are loaded, and the other User fields
                    // keep their defaults.
                    string sql = "SELECT Username,Token,LastSyncDate FROM TbUser WHERE IsLogin=1";
                    myCommand.CommandText = sql;
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();

                        if (queryResults.HasRows)
                        {
                            user.WorkerNumber = queryResults["Username"].ToString();
                            user.Token = queryResults["Token"].ToString();
                            // LastSyncDate is stored as TEXT and converted back by
                            // Helper.DateFromDB. A NULL column reaches it as an empty string
                            // because DBNull.ToString() returns "".
                            user.LastSync = Helper.DateFromDB(queryResults["LastSyncDate"].ToString());
                        }
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetUser(): Failed to execute the query '" + sql + "'. " + x.Message);
                        user = null;
                    }
                }
                myConnection.Close();
            }
            return user;
        }

        /// <summary>
        /// Gets the token of the current user
        /// </summary>
        public static string GetUserToken(string username)
        {
            // Stays null when no row matches or the query fails.
            string token = null;

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // Filters by username rather than IsLogin, so a logged-out row still matches.
                    // Because LogoutUser NULLs Token, such a row yields "" rather than null.
                    string sql = "SELECT Token FROM TbUser WHERE Username=" + Helper.StringSQL(username);
                    myCommand.CommandText = sql;
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();

                        if (queryResults.HasRows)
                        {
                            token = queryResults["Token"].ToString();
                        }
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetUserToken(): Failed to execute the query '" + sql + "'. " + x.Message);
                    }
                }
                myConnection.Close();
            }
            return token;
        }

        /// <summary>
        /// Gets the last synchronisation date
        /// </summary>
        public static DateTime? GetLastSyncDate()
        {
            // Stays null when no row is flagged as logged in or the query fails.
            DateTime? lastsync = null;

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // Reads the same IsLogin=1 row that UpdateLastSyncDate writes.
                    string sql = "SELECT LastSyncDate FROM TbUser WHERE IsLogin=1";
                    myCommand.CommandText = sql;
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();

                        if (queryResults.HasRows)
                        {
                            lastsync = Helper.DateFromDB(queryResults["LastSyncDate"].ToString());
                        }
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetLastSyncDate(): Failed to execute the query '" + sql + "'. " + x.Message);
                    }
                }
                myConnection.Close();
            }
            return lastsync;
        }

        /// <summary>
        /// Updates the last synchronisation date
        /// </summary>
        public static Result UpdateLastSyncDate()
        {
            Result result = new Result { Code = "1", Msg = "" };

            int records = 0;

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // DateTime.Now is already local time, so ToLocalTime() leaves it unchanged.
                    // The text form comes from Helper.DateSQL, and only rows flagged IsLogin=1 are
                    // stamped.
                    string sql = "UPDATE TbUser SET LastSyncDate=" + Helper.DateSQL(DateTime.Now.ToLocalTime(), false) + "WHERE IsLogin=1";
                    myCommand.CommandText = sql;
                    try
                    {
                        records = myCommand.ExecuteNonQuery();
                        // Zero affected rows (no one logged in) and several affected rows both
                        // count as failure. In the second case, every flagged row has already been
                        // updated.
                        if (records != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + sql + "' has updated " + records.ToString() + " rows in the table TbUser.";
                            Console.WriteLine("*** ERROR DATABASE UpdateLastSyncDate(): " + result.Msg);
                            myConnection.Close();
                            return result;
                        }
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE UpdateLastSyncDate(): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }
                }
                myConnection.Close();
            }
            return result;
        }

        // ******************** Delete Data ********************
        
        /// <summary>
        /// Deletes all data (shared and added from worker)
        /// </summary>
        public static Result DestroyData()
        {
            // Clears downloaded reference data for everyone, but clears registrations, attachments
            // and messages only for Global.CurrentUser. It should run while that value still holds
            // the worker, before LogoutUser empties it.
            Result result = new Result { Code = "1", Msg = "" };

            using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                myConnection.Open();
                using (SqliteCommand myCommand = myConnection.CreateCommand())
                {
                    // Attachments
                    List<int> registrations = new List<int>();
                    // The inner join keeps only attachments whose RegistrationID matches a worker
                    // registration made by the current user. Attachments with no matching worker
                    // registration are neither found nor deleted.
                    string sql = "SELECT TbAttachments.* FROM TbAttachments JOIN TbWorkerRegistrations ON TbAttachments.RegistrationID=TbWorkerRegistrations.RegistrationID";
                    sql += " WHERE TbWorkerRegistrations.RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    myCommand.CommandText = sql;
                    try
                    {
                        SqliteDataReader queryResults = myCommand.ExecuteReader();
                        while (queryResults.Read())
                        {
                            // Each file is deleted from disk before its row is removed. If a later
                            // statement fails, the files are gone but the rows remain.
                            Helper.DeleteFile(Global.ImagesFolderPath, queryResults["FileName"].ToString());
                            // One ID is added per attachment row, so a registration with three
                            // attachments is listed three times. The repeated DELETEs after the
                            // first find no rows and do no harm.
                            registrations.Add(Helper.IntFromDB(queryResults["RegistrationID"].ToString()).Value);
                        }
                        queryResults.Close();
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("*** ERROR DATABASE DestroyData(): Failed to execute the query '" + sql + "'. " + x.Message);
                        myConnection.Close();
                        // Returns null rather than a Result when the attachment query fails, so
                        // callers must check for null as well as Code.
                        return null;
                    }

                    // Every attachment row of each collected registration is deleted, one
                    // statement per ID.
                    foreach (int registrationID in registrations)
                    {
                        // The integer ID is formatted straight into the statement. Each statement
                        // removes every attachment row for that registration.
                        sql = "DELETE FROM TbAttachments WHERE RegistrationID=" + registrationID.ToString();
                        myCommand.CommandText = sql;
                        try
                        {
                            myCommand.ExecuteNonQuery();
                        }
                        catch (Exception x)
                        {
                            result.Code = "-1";
                            result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                            Console.WriteLine("*** ERROR DATABASE DestroyData(): " + result.Msg);
                            myConnection.Close();
                            return result;
                        }
                    }


                    // Others
                    sql = "DELETE FROM TbConstructionSites";
                    // All these DELETEs go out as one semicolon-separated command. Reference
                    // tables are emptied completely, while registrations and messages are limited
                    // to Global.CurrentUser, so other workers' entries remain. TbUser, TbConfig
                    // and the schema are left untouched.
                    sql += ";DELETE FROM TbCosts";
                    sql += ";DELETE FROM TbWorkersCosts";
                    sql += ";DELETE FROM TbTools";
                    sql += ";DELETE FROM TbKindOfWorks";
                    sql += ";DELETE FROM TbWorkers";
                    sql += ";DELETE FROM TbWorkersPlanning";
                    sql += ";DELETE FROM TbToolsPlanning";
                    sql += ";DELETE FROM TbOptions";
                    sql += ";DELETE FROM TbWorkerRegistrations WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    sql += ";DELETE FROM TbToolRegistrations WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    sql += ";DELETE FROM TbMessages WHERE WorkerNumber=" + Helper.StringSQL(Global.CurrentUser);
                    myCommand.CommandText = sql;
                    try
                    {
                        // No transaction is opened, so each DELETE commits on its own. A failure
                        // partway through leaves the earlier deletions applied and the later ones
                        // not run.
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + sql + "'. " + x.Message;
                        Console.WriteLine("*** ERROR DATABASE DestroyData(): " + result.Msg);
                        myConnection.Close();
                        return result;
                    }
                }
                myConnection.Close();
            }
            // Code stays "1" only when the attachment deletions and the batch above all succeeded.
            return result;
        }
    }
}
