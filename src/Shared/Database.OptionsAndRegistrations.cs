/*
 * Reads and writes the SQLite tables behind options, kinds of work and hour registrations. Each
 * method opens its own connection to Global.DatabaseFilePath and closes it before returning.
 * SaveKindOfWorks and SaveOptions share one pattern: inside a transaction they delete the table's
 * rows and insert the new ones; on any error they roll back, log to the console and return a
 * Result with Code "-1", while success leaves Code "1". The readers map columns through the Helper
 * conversion methods, and GetRegistrations merges worker and tool rows into one date-sorted list.
 * SaveHistoryRegistrations clears a date range in a committed transaction, then re-inserts through
 * SaveWorkerRegistration and SaveToolRegistration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;

namespace ProjectHours.Shared {
    public partial class Database
    {

        /// <summary>
        /// Replaces the whole TbKindOfWorks table with the given list as one transaction, so either
        /// every change lands or none does. An empty list deletes every row and commits, leaving
        /// the table empty. The first failure rolls back both the delete and any inserts already
        /// run, and returns Code "-1" with the failing query in Msg.
        /// </summary>
        public static Result SaveKindOfWorks(List<KindOfWork> list) {
            // Code "1" means success; every failure path overwrites it with "-1" before returning.
            Result r = new Result() { Code = "1", Msg = "" };
            int rowsAffected = 0;
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                // The delete and every insert share this transaction, which is what lets a failed
                // insert restore the rows the delete removed.
                SqliteTransaction trans = conn.BeginTransaction();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    // Delete KindOfWorks table
                    var query = "DELETE FROM TbKindOfWorks";
                    command.CommandText = query;
                    command.Transaction = trans;
                    try {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // Rollback has its own try so that a failing rollback is only logged, and
                        // the original query error still reaches the caller in Msg.
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                        }
                        r.Code = "-1";
                        r.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveKindOfWorks(): " + r.Msg);
                        conn.Close();
                        return r;
                    }

                    // Insert KindOfWorks
                    foreach (KindOfWork kind in list)
                    {
                        // The statement is built as text; Helper.StringSQL turns each string field
                        // into its SQL literal form, and the column list order must match the
                        // order of the appended values.
                        query = "INSERT INTO TbKindOfWorks (KindOfWorkCode,KindOfWorkDescription,ToolCategory) VALUES (";
                        query += Helper.StringSQL(kind.KindOfWorkCode) + ",";
                        query += Helper.StringSQL(kind.KindOfWorkDescription) + ",";
                        query += Helper.StringSQL(kind.ToolCategory) + ")";
                        command.CommandText = query;
                        command.Transaction = trans;
                        try
                        {
                            rowsAffected = command.ExecuteNonQuery();

                            // A statement that ran without error but inserted zero or several rows
                            // also counts as a failure and rolls back the whole save.
                            if (rowsAffected != 1) {
                                try {
                                    trans.Rollback();
                                }
                                catch (Exception exc) {
                                    Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                                }
                                r.Code = "-1";
                                r.Msg = "The query '" + query + "' has inserted " + rowsAffected.ToString() + " rows in the table TbKindOfWorks.";
                                Console.WriteLine("*** ERROR DATABASE SaveKindOfWorks(): " + r.Msg);
                                conn.Close();
                                return r;
                            }
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                            }
                            r.Code = "-1";
                            r.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                            Console.WriteLine("*** ERROR DATABASE SaveKindOfWorks(): " + r.Msg);
                            conn.Close();
                            return r;
                        }
                    }
                }
                // Commit is reached only when the delete and all inserts succeeded, because every
                // failure returned earlier.
                trans.Commit();
                conn.Close();
            }
            return r;
        }

        /// <summary>
        /// Loads the options from TbOptions. Each row read builds a fresh Option, so with several
        /// rows the last one wins, and with no rows the default-constructed Option is returned.
        /// Returns null when the query or a conversion throws, so callers must tell "nothing
        /// stored" (defaults) from "read failed" (null).
        /// </summary>
        public static Option GetOptions()
        {
            Option opt = new Option();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    var query = "SELECT * FROM TbOptions";
                    command.CommandText = query;
                    try
                    {
                        SqliteDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            opt = new Option();
                            // .Value on the helper's nullable result throws if it yields no value,
                            // for example for an empty column; that exception lands in the catch
                            // below and makes the method return null.
                            opt.WorkingPhase = Helper.IntFromDB(reader["WorkingPhase"].ToString()).Value;
                            opt.Cost = Helper.IntFromDB(reader["Cost"].ToString()).Value;
                            opt.KindOfWork = Helper.IntFromDB(reader["KindOfWork"].ToString()).Value;
                            opt.ToolRegistrationsEnabled = Helper.BoolFromDB(reader["ToolRegistrationsEnabled"].ToString());
                            opt.MessagesEnabled = Helper.BoolFromDB(reader["MessagesEnabled"].ToString());
                            opt.NotesEnabled = Helper.BoolFromDB(reader["NotesEnabled"].ToString());
                            opt.AttachmentsEnabled = Helper.BoolFromDB(reader["AttachmentsEnabled"].ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetOptions(): Failed to execute the query '" + query + "'. " + e.Message);
                        conn.Close();
                        return null;
                    }
                }
                conn.Close();
            }
            return opt;
        }

        /// <summary>
        /// Stores the options as the only row of TbOptions: all existing rows are deleted and one
        /// new row is inserted in one transaction, which keeps the last-row-wins read in GetOptions
        /// unambiguous. A failure rolls back, leaves the previous options in place and returns Code
        /// "-1".
        /// </summary>
        public static Result SaveOptions(Option opt) {
            Result r = new Result() { Code = "1", Msg = "" };
            int rowsAffected = 0;
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                SqliteTransaction trans = conn.BeginTransaction();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    // Delete options
                    var query = "DELETE FROM TbOptions";
                    command.CommandText = query;
                    command.Transaction = trans;
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                        }
                        r.Code = "-1";
                        r.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveOptions(): " + r.Msg);
                        conn.Close();
                        return r;
                    }

                    // Insert options
                    query = "INSERT INTO TbOptions (WorkingPhase,Cost,KindOfWork,ToolRegistrationsEnabled,MessagesEnabled,NotesEnabled,AttachmentsEnabled) VALUES (";
                    query += Helper.IntSQL(opt.WorkingPhase) + ",";
                    query += Helper.IntSQL(opt.Cost) + ",";
                    query += Helper.IntSQL(opt.KindOfWork) + ",";
                    query += Helper.BoolSQL(opt.ToolRegistrationsEnabled) + ",";
                    query += Helper.BoolSQL(opt.MessagesEnabled) + ",";
                    query += Helper.BoolSQL(opt.NotesEnabled) + ",";
                    query += Helper.BoolSQL(opt.AttachmentsEnabled) + ")";
                    command.CommandText = query;
                    command.Transaction = trans;
                    try
                    {
                        rowsAffected = command.ExecuteNonQuery();

                        // Exactly one row must be inserted; anything else rolls back, so the
                        // delete above never leaves the table empty.
                        if (rowsAffected != 1)
                        {
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                            }
                            r.Code = "-1";
                            r.Msg = "The query '" + query + "' has inserted " + rowsAffected.ToString() + " rows in the table TbOptions.";
                            Console.WriteLine("*** ERROR DATABASE SaveOptions(): " + r.Msg);
                            conn.Close();
                            return r;
                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                        }
                        r.Code = "-1";
                        r.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveOptions(): " + r.Msg);
                        conn.Close();
                        return r;
                    }
                }
                trans.Commit();
                conn.Close();
            }
            return r;
        }


        /// <summary>
        /// Totals WorkedHours over one worker's registrations on one date with the given status.
        /// Errors are only logged, and the method then returns 0, the same value as a day with no
        /// registrations.
        /// </summary>
        public static decimal GetWorkerDailyHours(string worker, DateTime date, int status)
        {
            decimal hours = 0;
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    // COALESCE turns the NULL that SUM yields over zero rows into 0, so the reader
                    // always has a number to parse.
                    var query = "SELECT COALESCE(SUM(WorkedHours), 0) AS N FROM TbWorkerRegistrations";
                    query += " WHERE WorkerNumber=" + Helper.StringSQL(worker);
                    query += " AND RegistrationDate=" + Helper.DateSQL(date, false);
                    query += " AND StatusID=" + status.ToString();
                    command.CommandText = query;
                    try
                    {
                        SqliteDataReader Reader = command.ExecuteReader();
                        if (Reader.HasRows && Reader.Read())
                        {
                            // ToString formats the value with the current culture, which may use a
                            // comma as decimal separator. Replacing it turns "7,5" into "7.5"
                            // before Helper.DecimalFromDB parses it.
                            hours = Helper.DecimalFromDB(Reader["N"].ToString().Replace(",", ".")).Value;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetWorkerDailyHours(): Failed to execute the query '" + query + "'. " + e.Message);
                    }
                }
                conn.Close();
            }
            return hours;
        }

        /// <summary>
        /// Computes the same total as GetWorkerDailyHours, but over TbToolRegistrations and always
        /// for Global.CurrentUser. The user is matched against the WorkerNumber column rather than
        /// a passed-in worker; errors likewise yield 0.
        /// </summary>
        public static decimal GetToolDailyHours(DateTime date, int status)
        {
            decimal hours = 0;
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    var query = "SELECT COALESCE(SUM(WorkedHours), 0) AS N FROM TbToolRegistrations";
                    query += " WHERE WorkerNumber=" + Helper.StringSQL(Global.CurrentUser);
                    query += " AND RegistrationDate=" + Helper.DateSQL(date, false);
                    query += " AND StatusID=" + status.ToString();
                    command.CommandText = query;
                    try
                    {
                        SqliteDataReader Reader = command.ExecuteReader();
                        if (Reader.HasRows && Reader.Read())
                        {
                            hours = Helper.DecimalFromDB(Reader["N"].ToString().Replace(",", ".")).Value;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetToolDailyHours(): Failed to execute the query '" + query + "'. " + e.Message);
                    }
                }
                conn.Close();
            }
            return hours;
        }

        /// <summary>
        /// Returns the current user's worker and tool registrations as one list of Registration
        /// wrappers. A null status selects every status except 1; otherwise only that status is
        /// selected. The date filter applies only when both fromDate and toDate are given, and
        /// includes both ends. If either query fails, an empty list comes back even when worker
        /// rows were already read, because the merge runs only after both queries.
        /// </summary>
        public static List<Registration> GetRegistrations(int? status, DateTime? fromDate, DateTime? toDate) {
            List<Registration> registrations = new List<Registration>();
            List<WorkerRegistration> wr = new List<WorkerRegistration>();
            WorkerRegistration w = new WorkerRegistration();
            List<ToolRegistration> tr = new List<ToolRegistration>();
            ToolRegistration t = new ToolRegistration();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    // LEFT JOINs keep registrations whose site, phase or cost code has no match;
                    // the missing columns come back as DBNull, whose ToString is an empty string.
                    // Phases are looked up in TbConstructionSites too, under a second alias, so
                    // site and phase descriptions come from the same table.
                    string query = "SELECT TbWorkerRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbCosts.CostDescription FROM TbWorkerRegistrations";
                    query += " LEFT JOIN TbConstructionSites AS Sites ON TbWorkerRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
                    query += " LEFT JOIN TbConstructionSites AS Phases ON TbWorkerRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
                    query += " LEFT JOIN TbCosts ON TbWorkerRegistrations.CostCode=TbCosts.CostCode";
                    query += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    // The filter is on RegistrationUser, the user who entered the row, not on
                    // WorkerNumber.
                    if (status == null) { query += " AND StatusID<>1"; } else { query += " AND StatusID=" + status; }
                    if (fromDate != null && toDate != null) {
                        // Both bounds are formatted with Helper.DateSQL(…, false), the same form
                        // the daily-hour queries compare RegistrationDate against.
                        query += " AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
                    }
                    command.CommandText = query;
                    try
                    {
                        SqliteDataReader Reader = command.ExecuteReader();
                        while (Reader.Read())
                        {
                            // A new instance per row is required; reusing one would make every
                            // list entry point to the same object holding the last row's values.
                            w = new WorkerRegistration();
                            w.RegistrationID = Helper.IntFromDB(Reader["RegistrationID"].ToString()).Value;
                            w.WorkerNumber = Reader["WorkerNumber"].ToString();
                            w.RegistrationDate = Helper.DateFromDB(Reader["RegistrationDate"].ToString()).Value;
                            w.ConstructionSite.ConstructionSiteCode = Reader["ConstructionSiteCode"].ToString();
                            w.ConstructionSite.ConstructionSiteFormatCode = Reader["ConstructionSiteFormatCode"].ToString();
                            w.ConstructionSite.ConstructionSiteDescription = Reader["ConstructionSiteDescription"].ToString();
                            w.WorkingPhase.WorkingPhaseCode = Reader["WorkingPhaseCode"].ToString();
                            if (!string.IsNullOrWhiteSpace(w.WorkingPhase.WorkingPhaseCode)) {
                                // The phase format code drops as many leading characters from the
                                // phase code as the site format code has without its dots.
                                // Example: site format "12.34" strips to "1234" (4 characters), so
                                // phase code "12340501" passes "0501" to
                                // Global.GetFormatWorkingPhase. A phase code shorter than that
                                // count makes Substring throw, which ends in the catch and an
                                // empty result.
                                w.WorkingPhase.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(Reader["WorkingPhaseCode"].ToString().Substring(Reader["ConstructionSiteFormatCode"].ToString().Replace(".", "").Length));
                            }
                            w.WorkingPhase.WorkingPhaseDescription = Reader["WorkingPhaseDescription"].ToString();
                            w.Cost.CostCode = Reader["CostCode"].ToString();
                            w.Cost.CostDescription = Reader["CostDescription"].ToString();
                            w.WorkedHours = Helper.DecimalFromDB(Reader["WorkedHours"].ToString()).Value;
                            w.Notes = Reader["Notes"].ToString();
                            // UserRegistrationID, Kilometres and the two times keep the helpers'
                            // nullable results, unlike the required fields that use .Value and
                            // throw on a missing value.
                            w.UserRegistrationID = Helper.IntFromDB(Reader["UserRegistrationID"].ToString());
                            w.RegistrationUser = Reader["RegistrationUser"].ToString();
                            w.Kilometres = Helper.IntFromDB(Reader["Kilometres"].ToString());
                            w.StartTime = Helper.TimeFromDB(Reader["StartTime"].ToString());
                            w.EndTime = Helper.TimeFromDB(Reader["EndTime"].ToString());
                            w.StatusID = Helper.IntFromDB(Reader["StatusID"].ToString()).Value;
                            w.StatusMessage = Reader["StatusMessage"].ToString();
                            wr.Add(w); 
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetRegistrations() Workers: Failed to execute the query '" + query + "'. " + e.Message);
                        conn.Close();
                        return registrations;
                    }
                }
                // The tool query runs on the same open connection after the worker command has
                // been disposed.
                using (SqliteCommand command = conn.CreateCommand())
                {
                    string query = "SELECT TbToolRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbTools.ToolDescription, TbKindOfWorks.KindOfWorkDescription FROM TbToolRegistrations";
                    query += " LEFT JOIN TbConstructionSites AS Sites ON TbToolRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
                    query += " LEFT JOIN TbConstructionSites AS Phases ON TbToolRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
                    query += " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
                    query += " LEFT JOIN TbKindOfWorks ON TbToolRegistrations.KindOfWorkCode=TbKindOfWorks.KindOfWorkCode";
                    query += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    // Uses the same status and date filters as the worker query, so both halves of
                    // the list cover the same selection.
                    if (status == null) { query += " AND StatusID<>1"; } else { query += " AND StatusID=" + status; }
                    if (fromDate != null && toDate != null)
                    {
                        query += " AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
                    }
                    command.CommandText = query;
                    try
                    {
                        SqliteDataReader Reader = command.ExecuteReader();
                        while (Reader.Read())
                        {
                            t = new ToolRegistration();
                            t.RegistrationID = Helper.IntFromDB(Reader["RegistrationID"].ToString()).Value;
                            t.WorkerNumber = Reader["WorkerNumber"].ToString();
                            t.RegistrationDate = Helper.DateFromDB(Reader["RegistrationDate"].ToString()).Value;
                            t.ConstructionSite.ConstructionSiteCode = Reader["ConstructionSiteCode"].ToString();
                            t.ConstructionSite.ConstructionSiteFormatCode = Reader["ConstructionSiteFormatCode"].ToString();
                            t.ConstructionSite.ConstructionSiteDescription = Reader["ConstructionSiteDescription"].ToString();
                            t.WorkingPhase.WorkingPhaseCode = Reader["WorkingPhaseCode"].ToString();
                            if (!string.IsNullOrWhiteSpace(t.WorkingPhase.WorkingPhaseCode))
                            {
                                t.WorkingPhase.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(Reader["WorkingPhaseCode"].ToString().Substring(Reader["ConstructionSiteFormatCode"].ToString().Replace(".", "").Length));
                            }
                            t.WorkingPhase.WorkingPhaseDescription = Reader["WorkingPhaseDescription"].ToString();
                            t.Tool.ToolCode = Reader["ToolCode"].ToString();
                            t.Tool.ToolDescription = Reader["ToolDescription"].ToString();
                            t.KindOfWork.KindOfWorkCode = Reader["KindOfWorkCode"].ToString();
                            t.KindOfWork.KindOfWorkDescription = Reader["KindOfWorkDescription"].ToString();
                            t.WorkedHours = Helper.DecimalFromDB(Reader["WorkedHours"].ToString()).Value;
                            t.Notes = Reader["Notes"].ToString();
                            t.UserRegistrationID = Helper.IntFromDB(Reader["UserRegistrationID"].ToString());
                            t.RegistrationUser = Reader["RegistrationUser"].ToString();
                            t.StatusID = Helper.IntFromDB(Reader["StatusID"].ToString()).Value;
                            t.StatusMessage = Reader["StatusMessage"].ToString();
                            tr.Add(t);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetRegistrations() Tools: Failed to execute the query '" + query + "'. " + e.Message);
                        conn.Close();
                        return registrations;
                    }
                }
                conn.Close();
            }
            // RegistrationType 1 marks a worker registration and 2 a tool registration; each
            // wrapper sets exactly one of the two payload references and leaves the other null.
            foreach (WorkerRegistration wk in wr) {
                registrations.Add(new Registration() { RegistrationType = 1, RegistrationDate = wk.RegistrationDate, WorkerRegistration = wk, ToolRegistration = null });
            }
            foreach (ToolRegistration tk in tr)
            {
                registrations.Add(new Registration() { RegistrationType = 2, RegistrationDate = tk.RegistrationDate, WorkerRegistration = null, ToolRegistration = tk });
            }
            // Newest dates come first, and on the same date worker entries (type 1) precede tool
            // entries (type 2). LINQ ordering is stable, so rows with equal date and type keep the
            // order the queries returned.
            registrations = registrations.OrderByDescending(x => x.RegistrationDate).ThenBy(x => x.RegistrationType).ToList();
            return registrations;
        }


        /// <summary>
        /// Replaces the current user's StatusID 1 registrations in the inclusive range fromDate to
        /// toDate with the entries in r. Step one, in a single committed transaction, deletes the
        /// attachments of the matching worker registrations, then the matching worker and tool
        /// rows. Step two re-inserts each entry through SaveWorkerRegistration and
        /// SaveToolRegistration and stops at the first result whose Code is not "1". Because step
        /// one is already committed, a failure in step two does not restore the deleted rows.
        /// </summary>
        public static Result SaveHistoryRegistrations(HistoryRegistrations r, DateTime fromDate, DateTime toDate) {
            Result result = new Result() { Code = "1", Msg = "" };
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                conn.Open();
                SqliteTransaction trans = conn.BeginTransaction();
                using (SqliteCommand command = conn.CreateCommand())
                {
                    // Making a list of registrationIDs to delete
                    List<int> registrationIDs = new List<int>();
                    // The IDs must be collected before the worker rows are deleted; afterwards the
                    // attachments could no longer be matched to the range.
                    var query = "SELECT RegistrationID FROM TbWorkerRegistrations";
                    query += " WHERE StatusID=1 AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
                    query += " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    command.CommandText = query;
                    try
                    {
                        SqliteDataReader Reader = command.ExecuteReader();
                        while (Reader.Read())
                        {
                            registrationIDs.Add(Helper.IntFromDB(Reader["RegistrationID"].ToString()).Value);
                        }
                        // Closing the reader frees the connection for the delete commands that
                        // follow on the same command object.
                        Reader.Close();
                    }
                    catch (Exception e)
                    {
                        // Nothing has been deleted yet at this point, so the method returns
                        // without a rollback call.
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
                        conn.Close();
                        return result;
                    }

                    // Delete attachments
                    foreach (int i in registrationIDs) {
                        // Runs one delete per collected ID; an empty ID list skips this step
                        // entirely.
                        query = "DELETE FROM TbAttachments WHERE RegistrationID=" + i;
                        command.CommandText = query;
                        command.Transaction = trans;
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                            }
                            result.Code = "-1";
                            result.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                            Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
                            conn.Close();
                            return result;
                        }
                    }
                    
                    // Delete TbWorkerRegistrations
                    query = "DELETE FROM TbWorkerRegistrations";
                    // Uses the same StatusID, date and user filter as the SELECT above, so the
                    // rows whose attachments were just removed are the ones deleted.
                    query += " WHERE StatusID=1 AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
                    query += " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    command.CommandText = query;
                    command.Transaction = trans;
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                        }
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
                        conn.Close();
                        return result;
                    }

                    // Delete TbToolRegistrations
                    query = "DELETE FROM TbToolRegistrations";
                    // Tool registrations are matched by the same filter; the attachment step used
                    // only IDs taken from TbWorkerRegistrations.
                    query += " WHERE StatusID=1 AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
                    query += " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    command.CommandText = query;
                    command.Transaction = trans;
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("*** ERROR DATABASE Rollback(): " + exc.Message);
                        }
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + e.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
                        conn.Close();
                        return result;
                    }
                }
                // The commit happens before any insert, so the inserts below run outside this
                // transaction.
                trans.Commit();
                conn.Close();
            }

            // Insert workerRegistrations
            foreach (HistoryWorkerRegistration wr in r.WorkerRegistrations)
            {
                // History entries carry their codes as flat fields. This copies them onto the
                // nested ConstructionSite, WorkingPhase and Cost objects before the entry is
                // passed on as a registration.
                wr.ConstructionSite.ConstructionSiteCode = wr.ConstructionSiteCode;
                wr.WorkingPhase.WorkingPhaseCode = wr.WorkingPhaseCode;
                wr.Cost.CostCode = wr.CostCode;
                // StatusID is forced to 1 so the re-inserted rows match the filter of the deletes
                // above, and saving the same range again replaces them.
                wr.StatusID = 1;
                // The first failure returns that Result at once; later worker entries and all tool
                // entries are then not saved.
                result = SaveWorkerRegistration(wr);
                if (result.Code != "1")
                {
                    return result;
                }
            }

            // Insert toolRegistrations
            foreach (HistoryToolRegistration tr in r.ToolRegistrations)
            {
                tr.ConstructionSite.ConstructionSiteCode = tr.ConstructionSiteCode;
                tr.WorkingPhase.WorkingPhaseCode = tr.WorkingPhaseCode;
                tr.Tool.ToolCode = tr.ToolCode;
                tr.KindOfWork.KindOfWorkCode = tr.KindOfWorkCode;
                tr.StatusID = 1;
                // Tool entries return early in the same way; worker entries saved above stay in
                // place.
                result = SaveToolRegistration(tr);
                if (result.Code != "1")
                {
                    return result;
                }
            }

            // With both lists empty, this is still the initial Code "1" result, so clearing the
            // range alone counts as success.
            return result;
        }
    }

}
