/*
 * Reads and writes planning, worker, tool and registration data in the SQLite file at
 * Global.DatabaseFilePath. Every method that queries directly opens its own connection, builds its
 * SQL text by concatenation with the Helper formatting functions, and closes the connection before
 * returning. SaveToolsPlanning replaces the whole TbToolsPlanning table inside one transaction,
 * while the lookup methods return lists or a name and return null when a query fails.
 * GetManagerRegistrationsBySite first collects the distinct registration IDs of
 * Global.CurrentUser, then runs three queries per ID on the same command to assemble the header,
 * workers and tools, and sorts the result at the end. GetManagerRegistrationsByResource delegates
 * the reading to GetRegistrations and only sorts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using System.Linq;

namespace ProjectHours.Shared
{
    public partial class Database
    {
        /// <summary>
        /// Replaces the entire contents of TbToolsPlanning with the given list and reports the
        /// outcome in a Result: Code "1" with an empty Msg on success, or Code "-1" with the
        /// failing query and error text in Msg. An empty list deletes every row and commits,
        /// leaving the table empty. A null list throws from the foreach, which sits outside the try
        /// blocks, so Commit is never reached.
        /// </summary>
        public static Result SaveToolsPlanning(List<ToolPlanning> list)
        {
            Result result = new Result() { Code = "1", Msg = "" };
            int rows;
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                // The DELETE and all INSERTs share this transaction, so they take effect together
                // or not at all. Any failure rolls back and leaves the rows that existed before
                // the call.
                SqliteTransaction trans = conn.BeginTransaction();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    string query = "DELETE FROM TbToolsPlanning";
                    cmd.CommandText = query;
                    // The command runs inside the transaction only when its Transaction property
                    // is set. The same assignment is repeated for each INSERT below.
                    cmd.Transaction = trans;
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // The rollback has its own try so that an error during rollback is only
                        // logged. The original query error is still the one returned in
                        // result.Msg.
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exRb)
                        {
                            Console.WriteLine("*** ERROR DATABASE Rollback(): " + exRb.Message);
                        }

                        result.Code = "-1";
                        result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                        Console.WriteLine("*** ERROR DATABASE SaveToolPlanning(): " + result.Msg);
                        // The connection is closed explicitly before each early return. The using
                        // block would also dispose it on exit.
                        conn.Close();
                        return result;
                    }
                    foreach (ToolPlanning toolPlanning in list)
                    {
                        // Each row becomes a literal INSERT built from Helper.StringSQL, DateSQL
                        // with false and DecimalSQL. GetToolsByPlanning later matches
                        // RegistrationDate using that same DateSQL(..., false) form. The one
                        // command object is reused, and only its CommandText changes on each pass.
                        query = "INSERT INTO TbToolsPlanning (ToolCode,RegistrationDate,WorkingPhaseCode,WorkedHours) VALUES (";
                        query += Helper.StringSQL(toolPlanning.ToolCode) + ",";
                        query += Helper.DateSQL(toolPlanning.RegistrationDate, false) + ",";
                        query += Helper.StringSQL(toolPlanning.WorkingPhaseCode) + ",";
                        query += Helper.DecimalSQL(toolPlanning.WorkedHours) + ")";
                        cmd.CommandText = query;
                        cmd.Transaction = trans;
                        try
                        {
                            rows = cmd.ExecuteNonQuery();
                            // Each INSERT must affect exactly one row, and any other count counts
                            // as a failure. For example, with three items where the second insert
                            // fails, the whole batch is rolled back, including the DELETE, so the
                            // table keeps its earlier rows.
                            if (rows != 1)
                            {
                                try
                                {
                                    trans.Rollback();
                                }
                                catch (Exception exRb)
                                {
                                    Console.WriteLine("*** ERROR DATABASE Rollback(): " + exRb.Message);
                                }

                                result.Code = "-1";
                                result.Msg = "The query '" + query + "' has inserted " + rows.ToString() + " rows in the table TbToolsPlanning.";
                                Console.WriteLine("*** ERROR DATABASE SaveToolsPlanning(): " + result.Msg);
                                conn.Close();
                                return result;
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exRb)
                            {
                                Console.WriteLine("*** ERROR DATABASE Rollback(): " + exRb.Message);
                            }

                            result.Code = "-1";
                            result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
                            Console.WriteLine("*** ERROR DATABASE SaveToolsPlanning(): " + result.Msg);
                            conn.Close();
                            return result;
                        }
                    }
                    // Commit the transaction
                    trans.Commit();
                    conn.Close();
                } // Using: command

            } // Using: connection

            return result;
        }

        /// <summary>
        /// Returns workers whose Name or Surname contains the search text, ordered by Surname, with
        /// only WorkerNumber, Name and Surname filled. A null, empty or whitespace search returns
        /// every worker. No matches give an empty list, and a query failure gives null.
        /// </summary>
        public static List<WorkerHour> GetWorkersName(string stringToSearch)
        {
            List<WorkerHour> workers = new List<WorkerHour>();
            WorkerHour itemWorker = new WorkerHour();

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    string query = "SELECT * FROM TbWorkers";
                    if (!string.IsNullOrWhiteSpace(stringToSearch)) {
                        // Single quotes are doubled so the text stays inside the SQL string
                        // literal, so ab'c becomes ab''c. The % on both sides makes this a
                        // substring match: "ros" produces Name LIKE '%ros%' OR Surname LIKE
                        // '%ros%'. Any % or _ typed by the user still acts as a LIKE wildcard.
                        query += string.Format(" WHERE Name LIKE '%{0}%' OR Surname LIKE '%{0}%'", stringToSearch.Replace("'", "''"));
                    }
                    query += " ORDER BY Surname";
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            itemWorker = new WorkerHour();
                            itemWorker.WorkerNumber = reader["WorkerNumber"].ToString();
                            itemWorker.Name = reader["Name"].ToString();
                            itemWorker.Surname = reader["Surname"].ToString();
                            workers.Add(itemWorker);
                        }
                        reader.Close();
                    }
                    catch (Exception ex) {
                        Console.WriteLine("*** ERROR DATABASE GetWorkers(): Failed to execute the query '" + query + "'. " + ex.Message);
                        conn.Close();
                        return null;
                    }
                } // Using: command
                conn.Close();
            } // Using: connection
            return workers;
        }

        /// <summary>
        /// Looks up one worker by number and returns "Surname Name", so Surname X and Name Y give
        /// "X Y". Only the first row read is used. An unknown number returns an empty string, and a
        /// query failure returns null, so callers can tell the two apart.
        /// </summary>
        public static string GetWorkerName(string workerNumber)
        {
            string name = string.Empty;
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    string query = "SELECT Name, Surname FROM TbWorkers WHERE WorkerNumber=" + Helper.StringSQL(workerNumber);
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        if (reader.Read()) {
                            name = reader["Surname"].ToString() + " " + reader["Name"].ToString();
                        }
                    }
                    catch (Exception ex) {
                        Console.WriteLine("*** ERROR DATABASE GetWorkerName(): Failed to execute the query '" + query + "'. " + ex.Message);
                        conn.Close();
                        return null;
                    }
                } // Using: command
                conn.Close();
            } // Using: connection
            return name;
        }

        /// <summary>
        /// Lists the workers planned in TbWorkersPlanning for one date and phase, with only
        /// WorkerNumber filled. The equality match on RegistrationDate finds only rows stored in
        /// the same form that Helper.DateSQL(date, false) produces. A query failure returns null.
        /// </summary>
        public static List<WorkerHour> GetWorkersByPlanning(DateTime date, string phase)
        {
            List<WorkerHour> hours = new List<WorkerHour>();
            WorkerHour hour = new WorkerHour();

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    string query = "SELECT WorkerNumber FROM TbWorkersPlanning"
                        + " WHERE RegistrationDate=" + Helper.DateSQL(date, false)
                        + " AND WorkingPhaseCode=" + Helper.StringSQL(phase);
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            hour = new WorkerHour();
                            hour.WorkerNumber = reader["WorkerNumber"].ToString();
                            hours.Add(hour);
                        }
                    }
                    catch (Exception ex) {
                        Console.WriteLine("*** ERROR DATABASE GetWorkersByPlanning(): Failed to execute the query '" + query + "'. " + ex.Message);
                        conn.Close();
                        return null;
                    }
                } // Using: command
                conn.Close();
            } // Using: connection
            return hours;
        }

        /// <summary>
        /// Same search pattern as GetWorkersName, but over ToolCode and ToolDescription and ordered
        /// by ToolCode. A blank search returns all tools, and a failure returns null.
        /// </summary>
        public static List<ToolHour> GetToolsName(string stringToSearch)
        {
            List<ToolHour> tools = new List<ToolHour>();
            ToolHour itemTool = new ToolHour();

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    string query = "SELECT * FROM TbTools";
                    if (!string.IsNullOrWhiteSpace(stringToSearch)) {
                        query += string.Format(" WHERE ToolCode LIKE '%{0}%' OR ToolDescription LIKE '%{0}%'", stringToSearch.Replace("'", "''"));
                    }
                    query += " ORDER BY ToolCode";
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            itemTool = new ToolHour();
                            itemTool.ToolCode = reader["ToolCode"].ToString();
                            itemTool.ToolDescription = reader["ToolDescription"].ToString();
                            tools.Add(itemTool);
                        }
                    }
                    catch (Exception ex) {
                        Console.WriteLine("*** ERROR DATABASE GetToolsName(): Failed to execute the query '" + query + "'. " + ex.Message);
                        conn.Close();
                        return null;
                    }
                } // Using: command
                conn.Close();
            } // Using: connection
            return tools;
        }

        /// <summary>
        /// Reads back the rows that SaveToolsPlanning writes for one date and phase, using the same
        /// DateSQL(..., false) form so the equality on RegistrationDate matches. An exception on
        /// any row, including one from the WorkedHours conversion, goes to the catch. The whole
        /// call then returns null and drops the rows already read.
        /// </summary>
        public static List<ToolHour> GetToolsByPlanning(DateTime date, string phase)
        {
            List<ToolHour> hours = new List<ToolHour>();
            ToolHour hour = new ToolHour();

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    string query = "SELECT ToolCode,WorkedHours FROM TbToolsPlanning"
                        + " WHERE RegistrationDate=" + Helper.DateSQL(date, false)
                        + " AND WorkingPhaseCode=" + Helper.StringSQL(phase);
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            hour = new ToolHour();
                            hour.ToolCode = reader["ToolCode"].ToString();
                            // WorkedHours is stored as text or a number and is parsed back through
                            // Helper.DecimalFromDB.
                            hour.WorkedHours = Helper.DecimalFromDB(reader["WorkedHours"].ToString()).Value;
                            hours.Add(hour);
                        }
                    }
                    catch (Exception ex) {
                        Console.WriteLine("*** ERROR DATABASE GetToolsByPlanning(): Failed to execute the query '" + query + "'. " + ex.Message);
                        conn.Close();
                        return null;
                    }
                } // Using: command
                conn.Close();
            } // Using: connection
            return hours;
        }

        /// <summary>
        /// Returns the highest UserRegistrationID in TbWorkerRegistrations. COALESCE turns the NULL
        /// that MAX gives on an empty table into 0.
        /// </summary>
        public static int GetLastUserRegistrationID()
        {
            int id = 0;

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    string query = "SELECT COALESCE(MAX(UserRegistrationID), 0) AS N FROM TbWorkerRegistrations";
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        if (reader.Read()) {
                            id = Helper.IntFromDB(reader["N"].ToString()).Value;
                        }
                    }
                    catch (Exception ex) {
                        // The error is only logged here and id keeps its initial value. As a
                        // result, 0 is returned both for an empty table and for a failed query.
                        Console.WriteLine("*** ERROR DATABASE GetLastUserRegistrationID(): Failed to execute the query '" + query + "'. " + ex.Message);
                    }
                } // Using: command
                conn.Close();
            } // Using: connection
            return id;
        }

        /// <summary>
        /// Builds one ManagerRegistration for each distinct UserRegistrationID recorded by
        /// Global.CurrentUser, each holding its header, workers and tools. If any query fails, the
        /// method returns the registrations gathered so far instead of null, and that partial list
        /// skips the final sort.
        /// </summary>
        public static List<ManagerRegistration> GetManagerRegistrationsBySite(int? status = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            List<ManagerRegistration> registrations = new List<ManagerRegistration>();

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand()) {
                    List<int> ids = new List<int>();
                    string query = "SELECT DISTINCT UserRegistrationID FROM TbWorkerRegistrations";
                    query += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
                    // With no status given, every status except 1 is included. With a status
                    // given, only an exact match is included: status 2 adds " AND StatusID=2".
                    if (!status.HasValue) {
                        query += " AND StatusID<>1";
                    } else {
                        query += " AND StatusID=" + status.ToString();
                    }
                    // The date range is applied only when both bounds are supplied, and both
                    // bounds are inclusive. A single bound on its own is ignored.
                    if (fromDate.HasValue && toDate.HasValue) {
                        query += " AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
                    }
                    cmd.CommandText = query;
                    try {
                        SqliteDataReader reader;
                        reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            ids.Add(Helper.IntFromDB(reader["UserRegistrationID"].ToString()).Value);
                        }
                        // All IDs are collected and the reader is closed first. Only then is the
                        // same command reused for the per-ID queries in the loop below.
                        reader.Close();
                    }
                    catch (Exception ex) {
                        Console.WriteLine("*** ERROR DATABASE GetManagerRegistrationsBySite() IDs: Failed to execute the query '" + query + "'. " + ex.Message);
                        conn.Close();
                        return registrations;
                    }
                    foreach (int idreg in ids) {
                        ManagerRegistration registration = new ManagerRegistration();
                        WorkerRegistration itemReg = new WorkerRegistration();
                        // Reads the header for one ID by joining TbConstructionSites twice: as
                        // Sites on ConstructionSiteCode, for the site format code and description,
                        // and as Phases on WorkingPhaseCode, for the phase description. LIMIT 1
                        // uses a single row of the ID as the header. If no row comes back, itemReg
                        // stays the fresh WorkerRegistration created above.
                        query = "SELECT TbWorkerRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription FROM TbWorkerRegistrations";
                        query += " LEFT JOIN TbConstructionSites AS Sites ON TbWorkerRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
                        query += " LEFT JOIN TbConstructionSites AS Phases ON TbWorkerRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
                        query += " WHERE UserRegistrationID=" + idreg.ToString() + " LIMIT 1";
                        cmd.CommandText = query;
                        try {
                            SqliteDataReader reader;
                            reader = cmd.ExecuteReader();
                            while (reader.Read()) {
                                itemReg = new WorkerRegistration();
                                itemReg.RegistrationDate = Helper.DateFromDB(reader["RegistrationDate"].ToString()).Value;
                                itemReg.ConstructionSite.ConstructionSiteCode = reader["ConstructionSiteCode"].ToString();
                                itemReg.ConstructionSite.ConstructionSiteFormatCode = reader["ConstructionSiteFormatCode"].ToString();
                                itemReg.ConstructionSite.ConstructionSiteDescription = reader["ConstructionSiteDescription"].ToString();
                                if (string.IsNullOrWhiteSpace(reader["WorkingPhaseCode"].ToString())) { // For old registrations without phases
                                    // The phase fields are copied from the site, so phase-based
                                    // sorting and display still have values for these rows.
                                    itemReg.WorkingPhase.WorkingPhaseCode = itemReg.ConstructionSite.ConstructionSiteCode;
                                    itemReg.WorkingPhase.WorkingPhaseFormatCode = itemReg.ConstructionSite.ConstructionSiteFormatCode;
                                    itemReg.WorkingPhase.WorkingPhaseDescription = itemReg.ConstructionSite.ConstructionSiteDescription;
                                } else {
                                    itemReg.WorkingPhase.WorkingPhaseCode = reader["WorkingPhaseCode"].ToString();
                                    // The phase format code is computed by Global.FormatCodes from
                                    // the raw code, not read from the joined Phases table.
                                    itemReg.WorkingPhase.WorkingPhaseFormatCode = Global.FormatCodes(reader["WorkingPhaseCode"].ToString(), true);
                                    itemReg.WorkingPhase.WorkingPhaseDescription = reader["WorkingPhaseDescription"].ToString();
                                }
                                itemReg.UserRegistrationID = Helper.IntFromDB(reader["UserRegistrationID"].ToString());
                                itemReg.StatusID = Helper.IntFromDB(reader["StatusID"].ToString()).Value;
                                itemReg.StatusMessage = reader["StatusMessage"].ToString();
                            }
                            registration.WorkerRegistration = itemReg;
                            reader.Close();
                        }
                        catch (Exception ex) {
                            Console.WriteLine("*** ERROR DATABASE GetManagerRegistrationsBySite() Registration: Failed to execute the query '" + query + "'. " + ex.Message);
                            conn.Close();
                            return registrations;
                        }

                        // Lists every worker row of the registration. Because of the LEFT JOIN, a
                        // row whose worker is missing from TbWorkers still appears, but with empty
                        // WorkerNumber, Surname and Name, since those columns come only from
                        // TbWorkers.*.
                        List<WorkerHour> workers = new List<WorkerHour>();
                        WorkerHour itemWorker = new WorkerHour();
                        query = "SELECT TbWorkerRegistrations.WorkedHours, TbWorkerRegistrations.Kilometres, TbWorkers.* FROM TbWorkerRegistrations";
                        query += " LEFT JOIN TbWorkers ON TbWorkerRegistrations.WorkerNumber=TbWorkers.WorkerNumber";
                        query += " WHERE UserRegistrationID=" + idreg.ToString();
                        cmd.CommandText = query;
                        try {
                            SqliteDataReader reader;
                            reader = cmd.ExecuteReader();
                            while (reader.Read()) {
                                itemWorker = new WorkerHour();
                                itemWorker.WorkerNumber = reader["WorkerNumber"].ToString();
                                itemWorker.Surname = reader["Surname"].ToString();
                                itemWorker.Name = reader["Name"].ToString();
                                itemWorker.WorkedHours = Helper.DecimalFromDB(reader["WorkedHours"].ToString()).Value;
                                // Kilometres stays nullable, while WorkedHours is unwrapped with
                                // .Value.
                                itemWorker.Kilometres = Helper.IntFromDB(reader["Kilometres"].ToString());
                                workers.Add(itemWorker);
                            }
                            registration.Workers = workers;
                            reader.Close();
                        }
                        catch (Exception ex) {
                            Console.WriteLine("*** ERROR DATABASE GetManagerRegistrationsBySite() Workers: Failed to execute the query '" + query + "'. " + ex.Message);
                            conn.Close();
                            return registrations;
                        }

                        List<ToolHour> tools = new List<ToolHour>();
                        ToolHour itemTool = new ToolHour();
                        // Same pattern for tools: ToolCode and ToolDescription come only from
                        // TbTools.*. A registration row whose tool is missing from TbTools
                        // therefore yields empty code and description but keeps its WorkedHours.
                        query = "SELECT TbToolRegistrations.WorkedHours, TbTools.* FROM TbToolRegistrations";
                        query += " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
                        query += " WHERE UserRegistrationID=" + idreg.ToString();
                        cmd.CommandText = query;
                        try {
                            SqliteDataReader reader;
                            reader = cmd.ExecuteReader();
                            while (reader.Read()) {
                                itemTool = new ToolHour();
                                itemTool.ToolCode = reader["ToolCode"].ToString();
                                itemTool.ToolDescription = reader["ToolDescription"].ToString();
                                itemTool.WorkedHours = Helper.DecimalFromDB(reader["WorkedHours"].ToString()).Value;
                                tools.Add(itemTool);
                            }
                            registration.Tools = tools;
                            reader.Close();
                        }
                        catch (Exception ex) {
                            Console.WriteLine("*** ERROR DATABASE GetManagerRegistrationsBySite() Tools: Failed to execute the query '" + query + "'. " + ex.Message);
                            conn.Close();
                            return registrations;
                        }

                        // A registration is added only after its header, worker and tool queries
                        // have all succeeded.
                        registrations.Add(registration);
                    }
                } // Using: command
            } // Using: connection

            // Sorts newest RegistrationDate first, and within one date by phase code ascending.
            // For example, two registrations on the same day with phases "A2" and "A1" come out as
            // A1, then A2.
            registrations = registrations.OrderByDescending(x => x.WorkerRegistration.RegistrationDate).ThenBy(x => x.WorkerRegistration.WorkingPhase.WorkingPhaseCode).ToList();

            return registrations;
        }

        /// <summary>
        /// Takes the same status and date filters as the by-site variant and passes them unchanged
        /// to GetRegistrations, then only sorts the returned list.
        /// </summary>
        public static List<Registration> GetManagerRegistrationsByResource(int? status = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            List<Registration> registrations = new List<Registration>();

            registrations = GetRegistrations(status, fromDate, toDate);

            // Sort order is newest date first, then RegistrationType, then worker number, then
            // tool description. The ?. operators turn a missing worker or tool part into a null
            // key, which the default string ordering places before any non-null value.
            registrations = registrations.OrderByDescending(x => x.RegistrationDate).ThenBy(x => x.RegistrationType)
                .ThenBy(x => x.WorkerRegistration?.WorkerNumber).ThenBy(x => x.ToolRegistration?.Tool.ToolDescription).ToList();

            return registrations;
        }
    }
}
