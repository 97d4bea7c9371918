/*
 * Reads grouped work registrations for managers from the local SQLite file and builds them into
 * ManagerRegistration objects. A group is the set of TbWorkerRegistrations rows that share one
 * UserRegistrationID. For each group, one row becomes the header, with site, phase and cost
 * lookups and its attachments, and two more queries fill the per-worker and per-tool hour lists.
 * GetManagerRegistrations first collects the group IDs for the current user and then repeats that
 * per-group work for each ID, while GetManagerRegistration does it for one ID. The two shorter
 * methods return only worker or tool codes with their hours. Each method opens its own connection
 * to Global.DatabaseFilePath.
 */
using System;
using System.Net.NetworkInformation;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using Android.Content;
using Android.Database.Sqlite;

using RestSharp;
using Newtonsoft.Json;
using Mono.Data.Sqlite;

namespace ProjectHours.Shared {
	public partial class Database
	{	
		/// <summary>
		/// Returns the current user's groups, newest RegistrationDate first. A null status keeps
		/// every group whose StatusID is not 1, and any other value must match StatusID exactly.
		/// The date range is applied only when both fromDate and toDate are given. If the ID query
		/// fails, the result is an empty list, but a failure in any later query returns null, so
		/// callers must handle both.
		/// </summary>
		public static List<ManagerRegistration> GetManagerRegistrations(int? status, DateTime? fromDate = null, DateTime? toDate = null)
		{
			// Created before any query so the ID-query catch can return it empty instead of null.
			List<ManagerRegistration> lstManagerRegistrations = new List<ManagerRegistration>();
	        using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
	            conn.Open();
	            using (SqliteCommand cmd = conn.CreateCommand()) {
					//Only IDs
	                List<int> lstID = new List<int>();
	                // DISTINCT collapses the group to one ID, because every worker in a group has
	                // its own row with the same UserRegistrationID; three workers on one
	                // registration give three rows but one ID here.
	                string sql = "SELECT DISTINCT UserRegistrationID FROM TbWorkerRegistrations";
					sql += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					// Example: status null appends " AND StatusID<>1", and status 2 appends " AND
					// StatusID=2".
					if (status == null) sql += " AND StatusID<>1"; else sql += " AND StatusID=" + status;
					// Both bounds are inclusive (>= and <=); with only one of the two dates given,
					// no date condition is added at all.
					if (fromDate != null && toDate != null) sql += " AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);

	                cmd.CommandText = sql;
	                // Any exception while reading or converting an ID ends in the catch below,
	                // which logs the query and returns the list that is still empty.
	                try {
	                    SqliteDataReader reader = cmd.ExecuteReader();
	                    while (reader.Read()) {
		                    lstID.Add((int)Helper.IntFromDB(reader["UserRegistrationID"].ToString()));
		                }
	                    // The reader is closed before cmd is reused, because the same command
	                    // object gets new CommandText for every group below.
	                    reader.Close();
	                } catch (Exception e) {
						Console.WriteLine("*** ERROR DATABASE GetManagerRegistrations() IDs: Failed to execute the query '" + sql + "'. " + e.Message);
	                    conn.Close();
	                    return lstManagerRegistrations;
	                }

					// Each group costs three queries on cmd (header, workers, tools), run in that
					// order, each replacing CommandText and closing its reader before the next
					// starts.
					foreach (int id in lstID)
					{
						// Fresh objects per group; if the header query finds no row, this default
						// WorkerRegistration is still assigned to the result.
						ManagerRegistration objManagerRegistration = new ManagerRegistration();
						WorkerRegistration objWorkerRegistration = new WorkerRegistration();
						Attachment objAttachment = new Attachment();

						//WorkerRegistration
						sql = "SELECT TbWorkerRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbCosts.CostDescription FROM TbWorkerRegistrations";
						// TbConstructionSites is joined twice: as Sites for the registration's
						// site and as Phases for its working phase, which is looked up by
						// WorkingPhaseCode in the same ConstructionSiteCode column. The phase
						// description is aliased to WorkingPhaseDescription so it does not collide
						// with the site's description.
						sql += " LEFT JOIN TbConstructionSites AS Sites ON TbWorkerRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
						sql += " LEFT JOIN TbConstructionSites AS Phases ON TbWorkerRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
						sql += " LEFT JOIN TbCosts ON TbWorkerRegistrations.CostCode=TbCosts.CostCode";
						// Only one row of the group is read as the header; the fields below that
						// vary per worker are replaced, and the real per-worker values come from
						// the Workers query.
						sql += " WHERE UserRegistrationID=" + id.ToString() + " LIMIT 1";
		                cmd.CommandText = sql;
		                try {
		                    SqliteDataReader reader = cmd.ExecuteReader();
		                    while (reader.Read()) {
				                objWorkerRegistration = new WorkerRegistration();
		                        objWorkerRegistration.RegistrationID = (int)Helper.IntFromDB(reader["RegistrationID"].ToString());
		                        // Cleared because the header stands for the whole group;
		                        // individual worker numbers are carried in the Workers list
		                        // instead.
		                        objWorkerRegistration.WorkerNumber = string.Empty;
		                        objWorkerRegistration.RegistrationDate = (DateTime)Helper.DateFromDB(reader["RegistrationDate"].ToString());
	                            objWorkerRegistration.ConstructionSite.ConstructionSiteCode = reader["ConstructionSiteCode"].ToString();
		                        objWorkerRegistration.ConstructionSite.ConstructionSiteFormatCode = reader["ConstructionSiteFormatCode"].ToString();
	                            objWorkerRegistration.ConstructionSite.ConstructionSiteDescription = reader["ConstructionSiteDescription"].ToString();
		                        objWorkerRegistration.WorkingPhase.WorkingPhaseCode = reader["WorkingPhaseCode"].ToString();
		                        // The phase code starts with the site's format code without its
		                        // dots, so that many leading characters are cut off and the
		                        // remainder is formatted. Example: site format "12.345" becomes
		                        // "12345" (length 5), and phase code "1234501" passes "01" to
		                        // Global.GetFormatWorkingPhase. A blank phase code skips this
		                        // step. A phase code shorter than the stripped site code makes
		                        // Substring throw, which lands in the header catch and returns
		                        // null.
		                        if (!string.IsNullOrWhiteSpace(objWorkerRegistration.WorkingPhase.WorkingPhaseCode)) objWorkerRegistration.WorkingPhase.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(reader["WorkingPhaseCode"].ToString().Substring((reader["ConstructionSiteFormatCode"].ToString().Replace(".", "")).Length));
	                            objWorkerRegistration.WorkingPhase.WorkingPhaseDescription = reader["WorkingPhaseDescription"].ToString();
	                            objWorkerRegistration.Cost.CostCode = reader["CostCode"].ToString();
	                            objWorkerRegistration.Cost.CostDescription = reader["CostDescription"].ToString();
	                            // The header's hours are set to 0 here whatever the stored value;
	                            // the hours per worker are kept in Workers.
	                            objWorkerRegistration.WorkedHours = 0;
	                            objWorkerRegistration.Notes = reader["Notes"].ToString();
		                        objWorkerRegistration.UserRegistrationID = Helper.IntFromDB(reader["UserRegistrationID"].ToString());
		                        objWorkerRegistration.RegistrationUser = reader["RegistrationUser"].ToString();
		                        // Kilometres on the header is null; distances are read per worker
		                        // in the Workers query.
		                        objWorkerRegistration.Kilometres = null;
		                        objWorkerRegistration.StartTime = Helper.TimeFromDB(reader["StartTime"].ToString());
		                        objWorkerRegistration.EndTime = Helper.TimeFromDB(reader["EndTime"].ToString());
		                        objWorkerRegistration.StatusID = (int)Helper.IntFromDB(reader["StatusID"].ToString());
		                        objWorkerRegistration.StatusMessage = reader["StatusMessage"].ToString();

								// A second command is needed because cmd's reader is still open on
								// the header row. Attachments are matched on this row's
								// RegistrationID, not on the group ID, so only files linked to the
								// header row are loaded.
								using (SqliteCommand cmd0 = conn.CreateCommand()) { //Attachments
									string sql0 = "SELECT * FROM TbAttachments WHERE RegistrationID=" + objWorkerRegistration.RegistrationID;
					                cmd0.CommandText = sql0;
					                try {
					                    SqliteDataReader reader0 = cmd0.ExecuteReader();
					                    while (reader0.Read()) {
							                objAttachment = new Attachment();
					                        objAttachment.AttachmentID = (int)Helper.IntFromDB(reader0["AttachmentID"].ToString());
					                        objAttachment.RegistrationID = (int)Helper.IntFromDB(reader0["RegistrationID"].ToString());
					                        objAttachment.FileName = reader0["FileName"].ToString();
					                        objWorkerRegistration.Attachments.Add(objAttachment);
					                    }
					                    reader0.Close();
					                } catch (Exception e) {
										Console.WriteLine("*** ERROR DATABASE GetManagerRegistrations() Attachments: Failed to execute the query '" + sql0 + "'. " + e.Message);
					                    conn.Close();
					                    // A failure here discards every group built so far and
					                    // returns null for the whole call.
					                    return null;
					                }
								}
		                    }
			                // Assigned after the read loop, so a group whose header query returned
			                // nothing still gets the default WorkerRegistration created above.
			                objManagerRegistration.WorkerRegistration = objWorkerRegistration;
		                    reader.Close();
	                    } catch (Exception e) {
							Console.WriteLine("*** ERROR DATABASE GetManagerRegistrations() Registration: Failed to execute the query '" + sql + "'. " + e.Message);
		                    conn.Close();
		                    return null;
		                }

		                //WorkerHours
		                List<WorkerHour> lstWorkerHours = new List<WorkerHour>();
		                WorkerHour objWorkerHour = new WorkerHour();
		                
		                // Yields one WorkerHour per row in the group. Only TbWorkers supplies the
		                // WorkerNumber, Surname and Name columns, so a row whose worker number has
		                // no match in TbWorkers keeps its hours and kilometres but gets empty
		                // strings for those three fields.
		                sql = "SELECT TbWorkerRegistrations.WorkedHours, TbWorkerRegistrations.Kilometres, TbWorkers.* FROM TbWorkerRegistrations";
						sql += " LEFT JOIN TbWorkers ON TbWorkerRegistrations.WorkerNumber=TbWorkers.WorkerNumber";
						sql += " WHERE UserRegistrationID=" + id.ToString();
		                cmd.CommandText = sql;
		                try {
		                    SqliteDataReader reader = cmd.ExecuteReader();
		                    while (reader.Read()) {
				                objWorkerHour = new WorkerHour();
		                        objWorkerHour.WorkerNumber = reader["WorkerNumber"].ToString();
	                            objWorkerHour.Surname = reader["Surname"].ToString();
	                            objWorkerHour.Name = reader["Name"].ToString();
		                        // Hours come back as text and are converted through
		                        // Helper.DecimalFromDB; a conversion exception falls into the
		                        // catch and returns null.
		                        objWorkerHour.WorkedHours = (decimal)Helper.DecimalFromDB(reader["WorkedHours"].ToString());
		                        // Kilometres is stored per worker row, unlike the header, where it
		                        // was set to null.
		                        objWorkerHour.Kilometres = Helper.IntFromDB(reader["Kilometres"].ToString());
		                        lstWorkerHours.Add(objWorkerHour);
		                    }
		                    // Set only after every row was read; with no rows the group gets an
		                    // empty list, not null.
		                    objManagerRegistration.Workers = lstWorkerHours;
		                    reader.Close();
	                    } catch (Exception e) {
							Console.WriteLine("*** ERROR DATABASE GetManagerRegistrations() Workers: Failed to execute the query '" + sql + "'. " + e.Message);
		                    conn.Close();
		                    return null;
		                }

		                //ToolHours
		                List<ToolHour> lstToolHours = new List<ToolHour>();
		                ToolHour objToolHour = new ToolHour();
		                
		                // Yields one ToolHour per tool row of the group. ToolCode and
		                // ToolDescription come only from TbTools, so a tool row without a match in
		                // TbTools keeps its hours with empty code and description.
		                sql = "SELECT TbToolRegistrations.WorkedHours, TbTools.* FROM TbToolRegistrations";
						sql += " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
						sql += " WHERE UserRegistrationID=" + id.ToString();
		                cmd.CommandText = sql;
		                try {
		                    SqliteDataReader reader = cmd.ExecuteReader();
		                    while (reader.Read()) {
				                objToolHour = new ToolHour();
		                        objToolHour.ToolCode = reader["ToolCode"].ToString();
	                            objToolHour.ToolDescription = reader["ToolDescription"].ToString();
		                        objToolHour.WorkedHours = (decimal)Helper.DecimalFromDB(reader["WorkedHours"].ToString());
		                        lstToolHours.Add(objToolHour);
		                    }
		                    // Assigned once the loop ends, so a group without tool rows still gets
		                    // an empty list.
		                    objManagerRegistration.Tools = lstToolHours;
		                    reader.Close();
	                    } catch (Exception e) {
							Console.WriteLine("*** ERROR DATABASE GetManagerRegistrations() Tools: Failed to execute the query '" + sql + "'. " + e.Message);
		                    conn.Close();
		                    return null;
		                }

		                //Add
		                lstManagerRegistrations.Add(objManagerRegistration);
					}
	            }
	        }
			// Sorting happens after all groups are loaded, because the ID query has no ORDER BY.
			// OrderByDescending is stable, so groups with the same date keep the order in which
			// their IDs were read.
			lstManagerRegistrations = lstManagerRegistrations.OrderByDescending(x => x.WorkerRegistration.RegistrationDate).ToList();
			return lstManagerRegistrations;
		}

		/// <summary>
		/// Builds one group by its UserRegistrationID using the same three queries as the list
		/// method. Any failing query returns null. An unknown id returns a ManagerRegistration with
		/// a default WorkerRegistration and empty Workers and Tools lists. Unlike the list method,
		/// the header's WorkedHours is set to 8 here.
		/// </summary>
		public static ManagerRegistration GetManagerRegistration(int id)
		{
			ManagerRegistration objManagerRegistration = new ManagerRegistration();
			WorkerRegistration objWorkerRegistration = new WorkerRegistration();
			Attachment objAttachment = new Attachment();

	        using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
	            conn.Open();
	            using (SqliteCommand cmd = conn.CreateCommand()) {
					//WorkerRegistration
					string sql = "SELECT TbWorkerRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbCosts.CostDescription FROM TbWorkerRegistrations";
					sql += " LEFT JOIN TbConstructionSites AS Sites ON TbWorkerRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
					sql += " LEFT JOIN TbConstructionSites AS Phases ON TbWorkerRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
					sql += " LEFT JOIN TbCosts ON TbWorkerRegistrations.CostCode=TbCosts.CostCode";
					// LIMIT 1 picks one row of the group as the header; per-worker values come
					// from the Workers query below.
					sql += " WHERE UserRegistrationID=" + id.ToString() + " LIMIT 1";
	                cmd.CommandText = sql;
	                try {
	                    SqliteDataReader reader = cmd.ExecuteReader();
	                    while (reader.Read()) {
			                objWorkerRegistration = new WorkerRegistration();
	                        objWorkerRegistration.RegistrationID = (int)Helper.IntFromDB(reader["RegistrationID"].ToString());
	                        // Cleared because the header represents the whole group rather than
	                        // one worker.
	                        objWorkerRegistration.WorkerNumber = string.Empty;
	                        objWorkerRegistration.RegistrationDate = (DateTime)Helper.DateFromDB(reader["RegistrationDate"].ToString());
                            objWorkerRegistration.ConstructionSite.ConstructionSiteCode = reader["ConstructionSiteCode"].ToString();
	                        objWorkerRegistration.ConstructionSite.ConstructionSiteFormatCode = reader["ConstructionSiteFormatCode"].ToString();
                            objWorkerRegistration.ConstructionSite.ConstructionSiteDescription = reader["ConstructionSiteDescription"].ToString();
	                        objWorkerRegistration.WorkingPhase.WorkingPhaseCode = reader["WorkingPhaseCode"].ToString();
	                        // Same prefix removal as in the list method: the length of the site
	                        // format code without dots is cut from the front of the phase code,
	                        // and a blank phase code skips the step.
	                        if (!string.IsNullOrWhiteSpace(objWorkerRegistration.WorkingPhase.WorkingPhaseCode)) objWorkerRegistration.WorkingPhase.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(reader["WorkingPhaseCode"].ToString().Substring((reader["ConstructionSiteFormatCode"].ToString().Replace(".", "")).Length));
                            objWorkerRegistration.WorkingPhase.WorkingPhaseDescription = reader["WorkingPhaseDescription"].ToString();
                            objWorkerRegistration.Cost.CostCode = reader["CostCode"].ToString();
                            objWorkerRegistration.Cost.CostDescription = reader["CostDescription"].ToString();
                            // The header's hours are fixed at 8 here, while
                            // GetManagerRegistrations sets 0; the per-worker hours are in Workers
                            // either way.
                            objWorkerRegistration.WorkedHours = 8;
                            objWorkerRegistration.Notes = reader["Notes"].ToString();
	                        objWorkerRegistration.UserRegistrationID = Helper.IntFromDB(reader["UserRegistrationID"].ToString());
	                        objWorkerRegistration.RegistrationUser = reader["RegistrationUser"].ToString();
	                        objWorkerRegistration.Kilometres = null;
	                        objWorkerRegistration.StartTime = Helper.TimeFromDB(reader["StartTime"].ToString());
	                        objWorkerRegistration.EndTime = Helper.TimeFromDB(reader["EndTime"].ToString());
	                        objWorkerRegistration.StatusID = (int)Helper.IntFromDB(reader["StatusID"].ToString());
	                        objWorkerRegistration.StatusMessage = reader["StatusMessage"].ToString();

							// Runs on its own command while the header reader is still open on
							// cmd, and loads attachments by the header row's RegistrationID.
							using (SqliteCommand cmd0 = conn.CreateCommand()) { //Attachments
								string sql0 = "SELECT * FROM TbAttachments WHERE RegistrationID=" + objWorkerRegistration.RegistrationID;
				                cmd0.CommandText = sql0;
				                try {
				                    SqliteDataReader reader0 = cmd0.ExecuteReader();
				                    while (reader0.Read()) {
						                objAttachment = new Attachment();
				                        objAttachment.AttachmentID = (int)Helper.IntFromDB(reader0["AttachmentID"].ToString());
				                        objAttachment.RegistrationID = (int)Helper.IntFromDB(reader0["RegistrationID"].ToString());
				                        objAttachment.FileName = reader0["FileName"].ToString();
				                        objWorkerRegistration.Attachments.Add(objAttachment);
				                    }
				                } catch (Exception e) {
									Console.WriteLine("*** ERROR DATABASE GetManagerRegistration() Attachments: Failed to execute the query '" + sql0 + "'. " + e.Message);
				                    conn.Close();
				                    return null;
				                }
							}
	                    }
		                // Assigned after the loop, so with no matching row the default
		                // WorkerRegistration is returned inside the result.
		                objManagerRegistration.WorkerRegistration = objWorkerRegistration;
	                    reader.Close();
                    } catch (Exception e) {
						Console.WriteLine("*** ERROR DATABASE GetManagerRegistration() Registration: Failed to execute the query '" + sql + "'. " + e.Message);
	                    conn.Close();
	                    return null;
	                }

	                //WorkerHours
	                List<WorkerHour> lstWorkerHours = new List<WorkerHour>();
	                WorkerHour objWorkerHour = new WorkerHour();
	                
	                // One WorkerHour per row of the group; the worker number and names come from
	                // TbWorkers, so they are empty for rows with no matching worker.
	                sql = "SELECT TbWorkerRegistrations.WorkedHours, TbWorkerRegistrations.Kilometres, TbWorkers.* FROM TbWorkerRegistrations";
					sql += " LEFT JOIN TbWorkers ON TbWorkerRegistrations.WorkerNumber=TbWorkers.WorkerNumber";
					sql += " WHERE UserRegistrationID=" + id.ToString();
	                cmd.CommandText = sql;
	                try {
	                    SqliteDataReader reader = cmd.ExecuteReader();
	                    while (reader.Read()) {
			                objWorkerHour = new WorkerHour();
	                        objWorkerHour.WorkerNumber = reader["WorkerNumber"].ToString();
                            objWorkerHour.Surname = reader["Surname"].ToString();
                            objWorkerHour.Name = reader["Name"].ToString();
	                        objWorkerHour.WorkedHours = (decimal)Helper.DecimalFromDB(reader["WorkedHours"].ToString());
	                        objWorkerHour.Kilometres = Helper.IntFromDB(reader["Kilometres"].ToString());
	                        lstWorkerHours.Add(objWorkerHour);
	                    }
	                    // An id with no rows leaves Workers as an empty list.
	                    objManagerRegistration.Workers = lstWorkerHours;
	                    reader.Close();
                    } catch (Exception e) {
						Console.WriteLine("*** ERROR DATABASE GetManagerRegistration() Workers: Failed to execute the query '" + sql + "'. " + e.Message);
	                    conn.Close();
	                    return null;
	                }

	                //ToolHours
	                List<ToolHour> lstToolHours = new List<ToolHour>();
	                ToolHour objToolHour = new ToolHour();
	                
	                // One ToolHour per tool row; the code and description come from TbTools and
	                // are empty when no tool matches.
	                sql = "SELECT TbToolRegistrations.WorkedHours, TbTools.* FROM TbToolRegistrations";
					sql += " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
					sql += " WHERE UserRegistrationID=" + id.ToString();
	                cmd.CommandText = sql;
	                try {
	                    SqliteDataReader reader = cmd.ExecuteReader();
	                    while (reader.Read()) {
			                objToolHour = new ToolHour();
	                        objToolHour.ToolCode = reader["ToolCode"].ToString();
                            objToolHour.ToolDescription = reader["ToolDescription"].ToString();
	                        objToolHour.WorkedHours = (decimal)Helper.DecimalFromDB(reader["WorkedHours"].ToString());
	                        lstToolHours.Add(objToolHour);
	                    }
	                    // An id with no tool rows leaves Tools as an empty list.
	                    objManagerRegistration.Tools = lstToolHours;
	                    reader.Close();
                    } catch (Exception e) {
						Console.WriteLine("*** ERROR DATABASE GetManagerRegistration() Tools: Failed to execute the query '" + sql + "'. " + e.Message);
	                    conn.Close();
	                    return null;
	                }
	            }
	        }
			return objManagerRegistration;
		}

		/// <summary>
		/// Returns the worker rows of one group with only WorkerNumber, WorkedHours and Kilometres
		/// filled; Surname and Name are not read. An id with no rows gives an empty list, and a
		/// failed query or conversion gives null.
		/// </summary>
		public static List<WorkerHour> GetManagerRegistrationWorkers(int id)
		{
		    List<WorkerHour> lstWorkerHours = new List<WorkerHour>();
            WorkerHour objWorkerHour = new WorkerHour();
	        using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
	            conn.Open();
	            using (SqliteCommand cmd = conn.CreateCommand()) {
	                // The WorkerNumber column comes only from TbWorkers, so a row whose worker has
	                // no match in TbWorkers still yields hours and kilometres with an empty
	                // WorkerNumber.
	                string sql = "SELECT TbWorkerRegistrations.WorkedHours, TbWorkerRegistrations.Kilometres, TbWorkers.* FROM TbWorkerRegistrations";
					sql += " LEFT JOIN TbWorkers ON TbWorkerRegistrations.WorkerNumber=TbWorkers.WorkerNumber";
					sql += " WHERE UserRegistrationID=" + id.ToString();
	                cmd.CommandText = sql;
	                try {
	                    SqliteDataReader reader = cmd.ExecuteReader();
	                    while (reader.Read()) {
			                objWorkerHour = new WorkerHour();
	                        objWorkerHour.WorkerNumber = reader["WorkerNumber"].ToString();
	                        objWorkerHour.WorkedHours = (decimal)Helper.DecimalFromDB(reader["WorkedHours"].ToString());
	                        objWorkerHour.Kilometres = Helper.IntFromDB(reader["Kilometres"].ToString());
	                        lstWorkerHours.Add(objWorkerHour);
	                    }
                    } catch (Exception e) {
						Console.WriteLine("*** ERROR DATABASE GetManagerRegistratioWorkers() Workers: Failed to execute the query '" + sql + "'. " + e.Message);
	                    conn.Close();
	                    // Returns null rather than the rows collected so far, so callers cannot
	                    // tell a partial result from a failure by the count.
	                    return null;
	                }
	            }
	        }
			return lstWorkerHours;
		}

		/// <summary>
		/// Returns the tool rows of one group with only ToolCode and WorkedHours filled;
		/// ToolDescription is not read. An id with no rows gives an empty list, and a failed query
		/// or conversion gives null.
		/// </summary>
		public static List<ToolHour> GetManagerRegistrationTools(int id)
		{
		    List<ToolHour> lstToolHours = new List<ToolHour>();
            ToolHour objToolHour = new ToolHour();
	        using (SqliteConnection conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath)) {
	            conn.Open();
	            using (SqliteCommand cmd = conn.CreateCommand()) {
	                // ToolCode is taken from TbTools, so a tool row whose code has no match there
	                // comes back with an empty ToolCode but keeps its hours.
	                string sql = "SELECT TbToolRegistrations.WorkedHours, TbTools.* FROM TbToolRegistrations";
					sql += " LEFT JOIN TbTools ON TbToolRegistrations.ToolCode=TbTools.ToolCode";
					sql += " WHERE UserRegistrationID=" + id.ToString();
	                cmd.CommandText = sql;
	                try {
	                    SqliteDataReader reader = cmd.ExecuteReader();
	                    while (reader.Read()) {
			                objToolHour = new ToolHour();
	                        objToolHour.ToolCode = reader["ToolCode"].ToString();
	                        // Hours are converted from text by Helper.DecimalFromDB; an exception
	                        // here leads to the catch and a null result.
	                        objToolHour.WorkedHours = (decimal)Helper.DecimalFromDB(reader["WorkedHours"].ToString());
	                        lstToolHours.Add(objToolHour);
	                    }
                    } catch (Exception e) {
						Console.WriteLine("*** ERROR DATABASE GetManagerRegistratioTools() Workers: Failed to execute the query '" + sql + "'. " + e.Message);
	                    conn.Close();
	                    return null;
	                }
	            }
	        }
			return lstToolHours;
		}
	}
}
