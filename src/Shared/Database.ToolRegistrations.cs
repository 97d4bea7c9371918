/*
 * Reads and writes the local SQLite records of tool registrations. It also updates the status of
 * worker registrations and replaces the worker and worker-planning tables wholesale. Every method
 * opens its own connection to Global.DatabaseFilePath, builds one SQL string by joining text from
 * the Helper formatting functions, runs it and closes the connection, so calls share no connection
 * or transaction. The two readers return null when the query or the mapping of a row throws. The
 * writers report through a Result whose Code is "1" on success and "-1" on failure, with Msg
 * holding the query and the reason. Single-row writes treat any affected-row count other than one
 * as a failure, while the two ForUpload methods accept any count.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Android.OS;
using Mono.Data.Sqlite;

namespace ProjectHours.Shared
{
    public partial class Database
    {
        #region RECORDS

        /// <summary>
        /// Returns the current user's tool registrations, newest RegistrationDate first, optionally
        /// narrowed to one StatusID; a null status returns every status. The result is an empty
        /// list when nothing matches and null when the query or the mapping of any row throws, so
        /// callers must tell those two cases apart.
        /// </summary>
        public static List<ToolRegistration> GetToolRegistrations(int? status)
        {
            List<ToolRegistration> list = new List<ToolRegistration>();

            ToolRegistration r = new ToolRegistration();

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    // The four LEFT JOINs keep a registration even when its site, phase, tool or
                    // kind-of-work code has no lookup row; those looked-up columns then come back
                    // as DBNull, which ToString turns into an empty string below.
                    // TbConstructionSites is joined twice, once as Sites on the site code and once
                    // as Phases on the working phase code, and the phase description is aliased
                    // WorkingPhaseDescription so it does not collide with the site's
                    // ConstructionSiteDescription.
                    string query = "SELECT TbToolRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbTools.ToolDescription, TbKindOfWorks.KindOfWorkDescription FROM TbToolRegistrations";
                    query = query + " LEFT JOIN TbConstructionSites AS Sites ON TbToolRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
                    query = query + " LEFT JOIN TbConstructionSites AS Phases ON TbToolRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
                    query = query + " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
                    query = query + " LEFT JOIN TbKindOfWorks ON TbToolRegistrations.KindOfWorkCode=TbKindOfWorks.KindOfWorkCode";
                    // Only rows registered under Global.CurrentUser are read; Helper.StringSQL
                    // supplies the literal for the comparison.
                    query = query + " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    if (status.HasValue)
                    {
                        // status is an int, so it is appended as a bare number: status 0 gives "
                        // AND StatusID=0".
                        query = query + " AND StatusID=" + status;
                    }
                    // Newest first; rows with equal RegistrationDate come back in no defined
                    // order.
                    query = query + " ORDER BY RegistrationDate DESC";
                    cmd.CommandText = query;

                    try
                    {
                        SqliteDataReader dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            // Each row gets its own ToolRegistration, so the list entries never
                            // share nested objects.
                            r = new ToolRegistration();
                            // RegistrationID, RegistrationDate, WorkedHours and StatusID take
                            // .Value. If a Helper parser returns null for one of them, the
                            // InvalidOperationException is caught below and the whole call returns
                            // null rather than skipping that row.
                            r.RegistrationID = Helper.IntFromDB(dr["RegistrationID"].ToString()).Value;
                            r.WorkerNumber = dr["WorkerNumber"].ToString();
                            r.RegistrationDate = Helper.DateFromDB(dr["RegistrationDate"].ToString()).Value;
                            // The nested ConstructionSite, WorkingPhase, Tool and KindOfWork
                            // objects are written into directly, so this relies on a new
                            // ToolRegistration already holding instances of them; otherwise every
                            // row would end in the catch.
                            r.ConstructionSite.ConstructionSiteCode = dr["ConstructionSiteCode"].ToString();
                            r.ConstructionSite.ConstructionSiteFormatCode = dr["ConstructionSiteFormatCode"].ToString();
                            r.ConstructionSite.ConstructionSiteDescription = dr["ConstructionSiteDescription"].ToString();
                            r.WorkingPhase.WorkingPhaseCode = dr["WorkingPhaseCode"].ToString();
                            r.WorkingPhase.WorkingPhaseDescription = dr["WorkingPhaseDescription"].ToString();
                            r.Tool.ToolCode = dr["ToolCode"].ToString();
                            r.Tool.ToolDescription = dr["ToolDescription"].ToString();
                            r.KindOfWork.KindOfWorkCode = dr["KindOfWorkCode"].ToString();
                            r.KindOfWork.KindOfWorkDescription = dr["KindOfWorkDescription"].ToString();
                            r.WorkedHours = Helper.DecimalFromDB(dr["WorkedHours"].ToString()).Value;
                            r.Notes = dr["Notes"].ToString();
                            // UserRegistrationID stays nullable, so an empty column is kept as
                            // null instead of failing the row.
                            r.UserRegistrationID = Helper.IntFromDB(dr["UserRegistrationID"].ToString());
                            r.RegistrationUser = dr["RegistrationUser"].ToString();
                            r.StatusID = Helper.IntFromDB(dr["StatusID"].ToString()).Value;
                            r.StatusMessage = dr["StatusMessage"].ToString();

                            list.Add(r);
                        }
                        dr.Close();
                    }
                    catch (Exception ex)
                    {
                        // The query and the error go only to the console; the caller sees just
                        // null.
                        Console.WriteLine("*** ERROR DATABASE GetToolRegistrations(): Failed to execute the query '" + query + "'. " + ex.Message);
                        cn.Close();
                        return null;
                    }
                }

                cn.Close();
            }

            return list;
        }

        /// <summary>
        /// Loads one registration by RegistrationID with the same joins as GetToolRegistrations,
        /// but without the current-user filter. If no row matches, the ToolRegistration created at
        /// the top is returned unchanged, so callers get a default object rather than null. Null
        /// comes back only when the query or the row mapping throws.
        /// </summary>
        public static ToolRegistration GetToolRegistration(int id)
        {
            ToolRegistration r = new ToolRegistration();

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    string query = "SELECT TbToolRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbTools.ToolDescription, TbKindOfWorks.KindOfWorkDescription FROM TbToolRegistrations";
                    query = query + " LEFT JOIN TbConstructionSites AS Sites ON TbToolRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
                    query = query + " LEFT JOIN TbConstructionSites AS Phases ON TbToolRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
                    query = query + " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
                    query = query + " LEFT JOIN TbKindOfWorks ON TbToolRegistrations.KindOfWorkCode=TbKindOfWorks.KindOfWorkCode";
                    // id is an int and is appended as a bare number.
                    query = query + " WHERE RegistrationID=" + id;
                    cmd.CommandText = query;

                    try
                    {
                        SqliteDataReader dr = cmd.ExecuteReader();

                        // Should several rows match, each one replaces r and the last one read is
                        // returned.
                        while (dr.Read())
                        {
                            r = new ToolRegistration();
                            r.RegistrationID = Helper.IntFromDB(dr["RegistrationID"].ToString()).Value;
                            r.WorkerNumber = dr["WorkerNumber"].ToString();
                            r.RegistrationDate = Helper.DateFromDB(dr["RegistrationDate"].ToString()).Value;
                            r.ConstructionSite.ConstructionSiteCode = dr["ConstructionSiteCode"].ToString();
                            r.ConstructionSite.ConstructionSiteFormatCode = dr["ConstructionSiteFormatCode"].ToString();
                            r.ConstructionSite.ConstructionSiteDescription = dr["ConstructionSiteDescription"].ToString();
                            r.WorkingPhase.WorkingPhaseCode = dr["WorkingPhaseCode"].ToString();
                            // The format is computed only when a phase code is present, so an
                            // empty or whitespace code leaves WorkingPhaseFormatCode untouched.
                            if (!String.IsNullOrWhiteSpace(r.WorkingPhase.WorkingPhaseCode))
                            {
                                // The phase code is treated as the site code followed by the
                                // phase's own part. The site format code with its dots removed
                                // gives the length of the prefix to cut: "12.34" becomes "1234",
                                // length 4, so phase code "123456" yields "56", which
                                // Global.GetFormatWorkingPhase formats. With no site row the
                                // format code is empty and the whole phase code is passed. A phase
                                // code shorter than the prefix makes Substring throw, and the call
                                // returns null.
                                r.WorkingPhase.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(dr["WorkingPhaseCode"].ToString().Substring(dr["ConstructionSiteFormatCode"].ToString().Replace(".", "").Length));
                            }
                            r.WorkingPhase.WorkingPhaseDescription = dr["WorkingPhaseDescription"].ToString();                            
                            r.Tool.ToolCode = dr["ToolCode"].ToString();
                            r.Tool.ToolDescription = dr["ToolDescription"].ToString();
                            r.KindOfWork.KindOfWorkCode = dr["KindOfWorkCode"].ToString();
                            r.KindOfWork.KindOfWorkDescription = dr["KindOfWorkDescription"].ToString();
                            r.WorkedHours = Helper.DecimalFromDB(dr["WorkedHours"].ToString()).Value;
                            r.Notes = dr["Notes"].ToString();
                            r.UserRegistrationID = Helper.IntFromDB(dr["UserRegistrationID"].ToString());
                            r.RegistrationUser = dr["RegistrationUser"].ToString();
                            r.StatusID = Helper.IntFromDB(dr["StatusID"].ToString()).Value;
                            r.StatusMessage = dr["StatusMessage"].ToString();
                        }
                        dr.Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("*** ERROR DATABASE GetToolRegistration(): Failed to execute the query '" + query + "'. " + ex.Message);
                        cn.Close();
                        return null;
                    }
                }

                cn.Close();
            }

            return r;
        }

        /// <summary>
        /// Inserts a new registration for the current user and reports the outcome as Code "1" or
        /// "-1", with Msg holding the query and the reason. RegistrationID is not in the column
        /// list, so whatever r.RegistrationID holds is not written, and the new row's id is not
        /// read back into r.
        /// </summary>
        public static Result SaveToolRegistration(ToolRegistration r)
        {
            Result result = new Result();
            // Starts as success; each failure path overwrites Code and Msg and returns at once.
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    // The values must follow the column list in order. WorkerNumber and
                    // RegistrationUser both receive Global.CurrentUser, and r.WorkerNumber is not
                    // read.
                    string query = "INSERT INTO TbToolRegistrations (WorkerNumber,RegistrationDate,ConstructionSiteCode,WorkingPhaseCode,ToolCode,KindOfWorkCode,WorkedHours,Notes,UserRegistrationID,RegistrationUser,StatusID,StatusMessage) VALUES (";
                    query = query + Helper.StringSQL(Global.CurrentUser)+ ",";
                    query = query + Helper.DateSQL(r.RegistrationDate, false) + ",";
                    query = query + Helper.StringSQL(r.ConstructionSite.ConstructionSiteCode) + ",";
                    query = query + Helper.StringSQL(r.WorkingPhase.WorkingPhaseCode) + ",";
                    query = query + Helper.StringSQL(r.Tool.ToolCode) + ",";
                    query = query + Helper.StringSQL(r.KindOfWork.KindOfWorkCode) + ",";
                    query = query + Helper.DecimalSQL(r.WorkedHours) + ",";
                    query = query + Helper.StringSQL(r.Notes) + ",";
                    query = query + Helper.IntSQL(r.UserRegistrationID) + ",";
                    query = query + Helper.StringSQL(Global.CurrentUser) + ",";
                    query = query + Helper.IntSQL(r.StatusID) + ",";
                    query = query + Helper.StringSQL(r.StatusMessage) + ")";
                    cmd.CommandText = query;

                    try
                    {
                        nRows = cmd.ExecuteNonQuery();

                        // Any count other than exactly one inserted row is reported as a failure,
                        // with the count in Msg, although the statement has already run.
                        if (nRows != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + query + "' has inserted " + nRows + " rows in the table TbToolRegistrations.";
                            Console.WriteLine("*** ERROR DATABASE SaveToolRegistration(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveToolRegistration(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Overwrites every editable column of the row whose RegistrationID equals
        /// r.RegistrationID. An id that matches no row updates zero rows and comes back as Code
        /// "-1", as does any count other than one.
        /// </summary>
        public static Result UpdateToolRegistration(ToolRegistration r)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    string query = "UPDATE TbToolRegistrations SET ";
                    // As in SaveToolRegistration, WorkerNumber and RegistrationUser are both set
                    // to the current user, so saving an edit also assigns the row to whoever is
                    // signed in.
                    query = query + "WorkerNumber=" + Helper.StringSQL(Global.CurrentUser) + ",";
                    query = query + "RegistrationDate=" + Helper.DateSQL(r.RegistrationDate, false) + ",";                    
                    query = query + "ConstructionSiteCode=" + Helper.StringSQL(r.ConstructionSite.ConstructionSiteCode) + ",";
                    query = query + "WorkingPhaseCode=" + Helper.StringSQL(r.WorkingPhase.WorkingPhaseCode) + ",";
                    query = query + "ToolCode=" + Helper.StringSQL(r.Tool.ToolCode) + ",";
                    query = query + "KindOfWorkCode=" + Helper.StringSQL(r.KindOfWork.KindOfWorkCode) + ",";
                    query = query + "WorkedHours=" + Helper.DecimalSQL(r.WorkedHours) + ",";
                    query = query + "Notes=" + Helper.StringSQL(r.Notes) + ",";
                    query = query + "UserRegistrationID=" + Helper.IntSQL(r.UserRegistrationID) + ",";
                    query = query + "RegistrationUser=" + Helper.StringSQL(Global.CurrentUser) + ",";
                    query = query + "StatusID=" + Helper.IntSQL(r.StatusID) + ",";
                    query = query + "StatusMessage=" + Helper.StringSQL(r.StatusMessage) + " ";
                    // The WHERE keyword follows the space left after StatusMessage; without that
                    // space the value would run straight into WHERE.
                    query = query + "WHERE RegistrationID=" + r.RegistrationID;
                    cmd.CommandText = query;

                    try
                    {
                        nRows = cmd.ExecuteNonQuery();

                        if (nRows != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + query + "' has updated " + nRows + " rows in the table TbToolRegistrations.";
                            Console.WriteLine("*** ERROR DATABASE UpdateToolRegistration(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpdateToolRegistration(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Removes one registration by id. A missing id deletes zero rows and returns Code "-1"
        /// with a message giving that count, so "nothing deleted" is reported as a failure rather
        /// than as success.
        /// </summary>
        public static Result DeleteToolRegistration(int id)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    string query = "DELETE FROM TbToolRegistrations WHERE RegistrationID=" + id;
                    cmd.CommandText = query;

                    try
                    {
                        nRows = cmd.ExecuteNonQuery();

                        if (nRows != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + query + "' has deleted " + nRows + " rows in the table TbToolRegistrations.";
                            Console.WriteLine("*** ERROR DATABASE DeleteToolRegistration(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE DeleteToolRegistration(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Sets StatusID and StatusMessage on one row of TbWorkerRegistrations, not
        /// TbToolRegistrations, under the same one-row rule as the other writers. message passes
        /// through Helper.StringSQL while status is appended as a bare integer.
        /// </summary>
        public static Result UpdateWorkerRegistrationStatus(int id, int status, string message)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    string query = "UPDATE TbWorkerRegistrations SET StatusID=" + status + ",StatusMessage=" + Helper.StringSQL(message);
                    query = query + " WHERE RegistrationID=" + id;
                    cmd.CommandText = query;

                    try
                    {
                        nRows = cmd.ExecuteNonQuery();

                        if (nRows != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + query + "' has updated " + nRows + " rows in the table TbWorkerRegistrations.";
                            Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistrationStatus(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistrationStatus(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Moves the current user's worker registrations between StatusID 0 and -1 in one statement
        /// and clears their StatusMessage. With reset false, rows at -1 become 0; with reset true,
        /// rows at 0 go back to -1. The affected-row count is ignored, so having no rows to move
        /// still returns Code "1"; only an exception yields "-1".
        /// </summary>
        public static Result UpdateWorkerRegistrationStatusForUpload(bool reset)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    string query = String.Empty;

                    if (reset)
                    {
                        query = "UPDATE TbWorkerRegistrations SET StatusID=-1,StatusMessage=NULL WHERE StatusID=0";
                    }
                    else
                    {
                        query = "UPDATE TbWorkerRegistrations SET StatusID=0,StatusMessage=NULL WHERE StatusID=-1";
                    }

                    // The user filter is appended after either branch, which works because both
                    // queries end in a WHERE condition that AND can extend.
                    query = query + " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);

                    cmd.CommandText = query;

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistrationStatusForUpload(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Tool-registration counterpart of UpdateWorkerRegistrationStatus. It writes StatusID and
        /// StatusMessage for the row with this id in TbToolRegistrations and returns Code "-1"
        /// unless exactly one row changed.
        /// </summary>
        public static Result UpdateToolRegistrationStatus(int id, int status, string message)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {

                    string query = "UPDATE TbToolRegistrations SET StatusID=" + status + ",StatusMessage=" + Helper.StringSQL(message);
                    query = query + " WHERE RegistrationID=" + id;
                    cmd.CommandText = query;

                    try
                    {
                        nRows = cmd.ExecuteNonQuery();

                        if (nRows != 1)
                        {
                            result.Code = "-1";
                            result.Msg = "The query '" + query + "' has updated " + nRows + " rows in the table TbToolRegistrations.";
                            Console.WriteLine("*** ERROR DATABASE UpdateToolRegistrationStatus(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpdateToolRegistrationStatus(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Applies the same swap between 0 and -1 to the current user's rows in
        /// TbToolRegistrations. With reset true, rows at 0 return to -1; otherwise rows at -1 move
        /// to 0. StatusMessage is cleared, and any row count, zero included, counts as success.
        /// </summary>
        public static Result UpdateToolRegistrationStatusForUpload(bool reset)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    string query = String.Empty;

                    if (reset)
                    {
                        query = "UPDATE TbToolRegistrations SET StatusID=-1,StatusMessage=NULL WHERE StatusID=0";
                    }
                    else
                    {
                        query = "UPDATE TbToolRegistrations SET StatusID=0,StatusMessage=NULL WHERE StatusID=-1";
                    }

                    query = query + " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);

                    cmd.CommandText = query;

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE UpdateToolRegistrationStatusForUpload(): " + result.Msg);
                        cn.Close();
                        return result;
                    }
                }

                cn.Close();
            }

            return result;
        }

        #endregion

        #region WORKERS

        /// <summary>
        /// Replaces the whole TbWorkers table with the given list inside one transaction by
        /// deleting every row, then inserting each worker. A failed statement, or an insert
        /// reporting a row count other than one, rolls back so the table keeps its previous
        /// contents, and the method returns Code "-1". An empty list commits an empty table.
        /// </summary>
        public static Result SaveWorkers(List<WorkerHour> list)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();

                // The delete and every insert below are tied to this transaction through
                // cmd.Transaction, so they commit or roll back together.
                SqliteTransaction trans = cn.BeginTransaction();

                using (var cmd = cn.CreateCommand())
                {
                    string query = "DELETE FROM TbWorkers";
                    cmd.CommandText = query;
                    cmd.Transaction = trans;

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // A failing rollback is only logged, so the Result still reports the
                        // original delete error.
                        try { trans.Rollback(); }
                        catch (Exception ex1) { Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex1.Message); }
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveWorkers(): " + result.Msg);
                        cn.Close();
                        return result;
                    }

                    // A null list would throw here outside any try block, so the exception would
                    // reach the caller and the transaction would not be committed.
                    foreach (var item in list)
                    {
                        query = "INSERT INTO TbWorkers (WorkerNumber,Name,Surname) VALUES (";
                        query = query + Helper.StringSQL(item.WorkerNumber) + ",";
                        query = query + Helper.StringSQL(item.Name) + ",";
                        query = query + Helper.StringSQL(item.Surname) + ")";
                        cmd.CommandText = query;
                        cmd.Transaction = trans;

                        try
                        {
                            // Each insert must report exactly one row; the first failure abandons
                            // the rest of the list.
                            nRows = cmd.ExecuteNonQuery();

                            if (nRows != 1)
                            {
                                try { trans.Rollback(); }
                                catch (Exception ex1) { Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex1.Message); }
                                result.Code = "-1";
                                result.Msg = "The query '" + query + "' has inserted " + nRows + " rows in the table TbWorkers.";
                                Console.WriteLine("*** ERROR DATABASE SaveWorkers(): " + result.Msg);
                                cn.Close();
                                return result;
                            }
                        }
                        catch (Exception ex)
                        {
                            try { trans.Rollback(); }
                            catch (Exception ex1) { Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex1.Message); }
                            result.Code = "-1";
                            result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                            Console.WriteLine("*** ERROR DATABASE SaveWorkers(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                }

                // Reached only after the delete and every insert succeeded. An exception from
                // Commit itself is not caught here and goes to the caller.
                trans.Commit();

                cn.Close();
            }

            return result;
        }

        /// <summary>
        /// Replaces all of TbWorkersPlanning with the given entries in one transaction. It follows
        /// the same steps as SaveWorkers: delete, then insert, roll back on the first failure and
        /// commit at the end. An empty list leaves the table empty.
        /// </summary>
        public static Result SaveWorkersPlanning(List<WorkerPlanning> list)
        {
            Result result = new Result();
            result.Code = "1";
            result.Msg = "";

            int nRows = 0;

            using (SqliteConnection cn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                cn.Open();

                SqliteTransaction trans = cn.BeginTransaction();

                using (var cmd = cn.CreateCommand())
                {
                    string query = "DELETE FROM TbWorkersPlanning";
                    cmd.CommandText = query;
                    cmd.Transaction = trans;

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        try { trans.Rollback(); }
                        catch (Exception ex1) { Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex1.Message); }
                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveWorkersPlanning(): " + result.Msg);
                        cn.Close();
                        return result;
                    }

                    foreach (var item in list)
                    {
                        // Each entry pairs a worker number with a date and a working phase code;
                        // the date goes through Helper.DateSQL with the same false flag used for
                        // registration dates.
                        query = "INSERT INTO TbWorkersPlanning (WorkerNumber,RegistrationDate,WorkingPhaseCode) VALUES (";
                        query = query + Helper.StringSQL(item.WorkerNumber) + ",";
                        query = query + Helper.DateSQL(item.RegistrationDate, false) + ",";
                        query = query + Helper.StringSQL(item.WorkingPhaseCode) + ")";
                        cmd.CommandText = query;
                        cmd.Transaction = trans;

                        try
                        {
                            nRows = cmd.ExecuteNonQuery();

                            if (nRows != 1)
                            {
                                try { trans.Rollback(); }
                                catch (Exception ex1) { Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex1.Message); }
                                result.Code = "-1";
                                result.Msg = "The query '" + query + "' has inserted " + nRows + " rows in the table TbWorkersPlanning.";
                                Console.WriteLine("*** ERROR DATABASE SaveWorkersPlanning(): " + result.Msg);
                                cn.Close();
                                return result;
                            }
                        }
                        catch (Exception ex)
                        {
                            try { trans.Rollback(); }
                            catch (Exception ex1) { Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex1.Message); }
                            result.Code = "-1";
                            result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                            Console.WriteLine("*** ERROR DATABASE SaveWorkersPlanning(): " + result.Msg);
                            cn.Close();
                            return result;
                        }
                    }
                }

                // As in SaveWorkers, the old planning rows are discarded only together with a
                // complete new set, because this commit follows only inserts that each reported
                // one row.
                trans.Commit();

                cn.Close();
            }

            return result;
        }

        #endregion
    }
}
