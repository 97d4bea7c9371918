/*
 * Counts, reads, inserts, updates and deletes the current user's hour registrations in a SQLite
 * database, with attachment file names kept in a separate TbAttachments table keyed by
 * RegistrationID. Each method opens its own connection to Global.DatabaseFilePath and builds its
 * SQL text by joining values formatted by the Helper functions. The read methods write the failing
 * query and error to the console and return null when anything inside their try blocks throws. The
 * write methods run all their statements in one transaction and report the outcome in a Result:
 * Code "1" with an empty Msg on success, or Code "-1" with the query and the reason after a
 * rollback.
 */
using System;
using System.Collections.Generic;

using Mono.Data.Sqlite;

namespace ProjectHours.Shared
{
	public partial class Database
	{
		// GetRegistrationsCount
		public static int? GetRegistrationsCount(int? status)
		{
			// Holds the sum of two COUNT(*) results, one from worker registrations and one from
			// tool registrations, both filtered to the current user. For example, 3 matching
			// worker rows and 2 matching tool rows give 5.
			int? count = 0;
			string query;
			using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				connection.Open();
				using (var command = connection.CreateCommand())
				{
					// 1. Worker Registrations
					query = "SELECT COUNT(*) AS N FROM TbWorkerRegistrations";
					// Only rows whose RegistrationUser equals Global.CurrentUser are counted, so
					// the total is per user.
					query += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					// A null status counts rows of every status. Otherwise only rows with that
					// exact StatusID are counted.
					if (status != null) { query += " AND StatusID=" + status; }
					command.CommandText = query;
					try
					{
						SqliteDataReader reader = command.ExecuteReader();
						if (reader.Read())
						{
							// COUNT(*) always yields one row, so Read succeeds whenever the query
							// runs, and the count is added to the running total.
							count += Helper.IntFromDB(reader["N"].ToString()).Value;
						}
						reader.Close();
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetRegistrationsCount(): Failed to execute the query '" + query + "'. " + ex.Message);
						connection.Close();
						// If either query fails, the whole method returns null and not a partial
						// count, so callers must tell null apart from a real 0.
						return null;
					}
					// 2. Tools Registrations
					query = "SELECT COUNT(*) AS N FROM TbToolRegistrations";
					// The tool registrations table is filtered the same way as the worker table,
					// so both halves of the sum cover the same user and status.
					query += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					if (status != null) { query += " AND StatusID=" + status; }
					command.CommandText = query;
					try
					{
						SqliteDataReader reader = command.ExecuteReader();
						if (reader.Read())
						{
							// Adds the tool count to the worker count taken from the first query.
							count += Helper.IntFromDB(reader["N"].ToString()).Value;
						}
						reader.Close();
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetRegistrationsCount(): Failed to execute the query '" + query + "'. " + ex.Message);
						connection.Close();
						return null;
					}
				}
				connection.Close();
			}
			return count;
		}


		// GetWorkerRegistrations
		public static List<WorkerRegistration> GetWorkerRegistrations(int? status)
		{
			// Comes back empty when no rows match, and the method returns null instead of the list
			// on any error.
			List<WorkerRegistration> registrations = new List<WorkerRegistration>();
			WorkerRegistration registration = new WorkerRegistration();
			Attachment attachment = new Attachment();
			string query;

			using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				connection.Open();
				using (var command = connection.CreateCommand())
				{
					// Worker registrations
					query = "SELECT TbWorkerRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbCosts.CostDescription FROM TbWorkerRegistrations";
					// TbConstructionSites is joined twice under two aliases. Sites matches the
					// registration's site code, and Phases matches its WorkingPhaseCode against
					// the same ConstructionSiteCode column, which is where the phase description
					// comes from.
					query += " LEFT JOIN TbConstructionSites AS Sites ON TbWorkerRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
					query += " LEFT JOIN TbConstructionSites AS Phases ON TbWorkerRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
					// These are left joins, so a registration whose site, phase or cost has no
					// match is still returned. Its description columns are then DBNull, which
					// ToString turns into an empty string.
					query += " LEFT JOIN TbCosts ON TbWorkerRegistrations.CostCode=TbCosts.CostCode";
					query += " WHERE RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					if (status != null) { query += " AND StatusID=" + status; }
					// Newest registrations come first in the returned list.
					query += " ORDER BY RegistrationDate DESC";
					command.CommandText = query;
					try
					{
						SqliteDataReader reader = command.ExecuteReader();
						while (reader.Read())
						{
							// A new object is made for each row, so no two list entries share
							// fields.
							registration = new WorkerRegistration();
							// The casts from the Helper results to int, DateTime and decimal throw
							// if the helper returns null. The outer catch turns that into a null
							// result for the whole list.
							registration.RegistrationID = (int)(Helper.IntFromDB(reader["RegistrationID"].ToString()));
							registration.WorkerNumber = reader["WorkerNumber"].ToString();
							registration.RegistrationDate = (DateTime)(Helper.DateFromDB(reader["RegistrationDate"].ToString()));
							registration.ConstructionSite.ConstructionSiteCode = reader["ConstructionSiteCode"].ToString();
							registration.ConstructionSite.ConstructionSiteFormatCode = reader["ConstructionSiteFormatCode"].ToString();
							registration.ConstructionSite.ConstructionSiteDescription = reader["ConstructionSiteDescription"].ToString();
							registration.WorkingPhase.WorkingPhaseCode = reader["WorkingPhaseCode"].ToString();
							registration.WorkingPhase.WorkingPhaseDescription = reader["WorkingPhaseDescription"].ToString();
							registration.Cost.CostCode = reader["CostCode"].ToString();
							registration.Cost.CostDescription = reader["CostDescription"].ToString();
							registration.WorkedHours = (decimal)(Helper.DecimalFromDB(reader["WorkedHours"].ToString()));
							registration.Notes = reader["Notes"].ToString();
							// UserRegistrationID and Kilometres keep their nullable results, so
							// empty columns stay null instead of causing an error.
							registration.UserRegistrationID = Helper.IntFromDB(reader["UserRegistrationID"].ToString());
							registration.RegistrationUser = reader["RegistrationUser"].ToString();
							registration.Kilometres = Helper.IntFromDB(reader["Kilometres"].ToString());
							registration.StartTime = Helper.TimeFromDB(reader["StartTime"].ToString());
							registration.EndTime = Helper.TimeFromDB(reader["EndTime"].ToString());
							// The attachment list is set empty before the attachment query fills
							// it, so a registration with no attachments gets an empty list.
							registration.Attachments = new List<Attachment>();
							registration.StatusID = (int)(Helper.IntFromDB(reader["StatusID"].ToString()));
							registration.StatusMessage = reader["StatusMessage"].ToString();
							// A second command on the same connection runs while the outer reader
							// is still open. This issues one attachment query per registration
							// row.
							using (var command2 = connection.CreateCommand())
							{
								// The id is the one parsed from the current row a few lines above,
								// so attachments line up with their registration.
								string attachmentQuery = "SELECT * FROM TbAttachments WHERE RegistrationID=" + registration.RegistrationID.ToString();
								command2.CommandText = attachmentQuery;
								try
								{
									SqliteDataReader reader2 = command2.ExecuteReader();
									while (reader2.Read())
									{
										attachment = new Attachment();
										attachment.AttachmentID = (int)(Helper.IntFromDB(reader2["AttachmentID"].ToString()));
										attachment.RegistrationID = (int)(Helper.IntFromDB(reader2["RegistrationID"].ToString()));
										attachment.FileName = reader2["FileName"].ToString();
										registration.Attachments.Add(attachment);
									}
									reader2.Close();
								}
								catch (Exception ex)
								{
									System.Console.WriteLine("*** ERROR DATABASE GetWorkerRegistrations() Attachments: Failed to execute the query '" + attachmentQuery + "'. " + ex.Message);
									connection.Close();
									// If any single attachment query fails, the registrations read
									// so far are discarded and the method returns null.
									return null;
								}
							}
							// The registration is added only after its attachments are loaded.
							registrations.Add(registration);
						}
						reader.Close();
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetWorkerRegistrations(): Failed to execute the query '" + query + "'. " + ex.Message);
						connection.Close();
						return null;
					}
				}
				connection.Close();
			}
			return registrations;
		}


		// GetWorkerRegistration
		public static WorkerRegistration GetWorkerRegistration(int id)
		{
			// If no row matches the id, this initial empty registration is returned instead of
			// null, so null means only that a query or conversion failed.
			WorkerRegistration registration = new WorkerRegistration();
			Attachment attachment = new Attachment();
			string query;

			using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				connection.Open();
				using (var command = connection.CreateCommand())
				{
					query = "SELECT TbWorkerRegistrations.*, Sites.ConstructionSiteFormatCode, Sites.ConstructionSiteDescription, Phases.ConstructionSiteDescription AS WorkingPhaseDescription, TbCosts.CostDescription FROM TbWorkerRegistrations";
					query += " LEFT JOIN TbConstructionSites AS Sites ON TbWorkerRegistrations.ConstructionSiteCode=Sites.ConstructionSiteCode";
					query += " LEFT JOIN TbConstructionSites AS Phases ON TbWorkerRegistrations.WorkingPhaseCode=Phases.ConstructionSiteCode";
					query += " LEFT JOIN TbCosts ON TbWorkerRegistrations.CostCode=TbCosts.CostCode";
					// Selection is by id alone, with no RegistrationUser filter, unlike the list
					// and count methods.
					query += " WHERE RegistrationID=" + id.ToString();
					command.CommandText = query;
					try
					{
						SqliteDataReader reader = command.ExecuteReader();
						// If several rows matched, each one would replace the last and the final
						// one would be returned.
						while (reader.Read())
						{
							registration = new WorkerRegistration();
							registration.RegistrationID = (int)(Helper.IntFromDB(reader["RegistrationID"].ToString()));
							registration.WorkerNumber = reader["WorkerNumber"].ToString();
							registration.RegistrationDate = (DateTime)(Helper.DateFromDB(reader["RegistrationDate"].ToString()));
							registration.ConstructionSite.ConstructionSiteCode = reader["ConstructionSiteCode"].ToString();
							registration.ConstructionSite.ConstructionSiteFormatCode = reader["ConstructionSiteFormatCode"].ToString();
							registration.ConstructionSite.ConstructionSiteDescription = reader["ConstructionSiteDescription"].ToString();
							registration.WorkingPhase.WorkingPhaseCode = reader["WorkingPhaseCode"].ToString();
							// The format code is filled in only when a phase code is present.
							if (!string.IsNullOrWhiteSpace(registration.WorkingPhase.WorkingPhaseCode))
								registration.WorkingPhase.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(reader["WorkingPhaseCode"].ToString().Substring(reader["ConstructionSiteFormatCode"].ToString().Replace(".", "").Length));
							registration.WorkingPhase.WorkingPhaseDescription = reader["WorkingPhaseDescription"].ToString();
							registration.Cost.CostCode = reader["CostCode"].ToString();
							registration.Cost.CostDescription = reader["CostDescription"].ToString();
							registration.WorkedHours = (decimal)(Helper.DecimalFromDB(reader["WorkedHours"].ToString()));
							registration.Notes = reader["Notes"].ToString();
							registration.UserRegistrationID = Helper.IntFromDB(reader["UserRegistrationID"].ToString());
							registration.RegistrationUser = reader["RegistrationUser"].ToString();
							registration.Kilometres = Helper.IntFromDB(reader["Kilometres"].ToString());
							registration.StartTime = Helper.TimeFromDB(reader["StartTime"].ToString());
							registration.EndTime = Helper.TimeFromDB(reader["EndTime"].ToString());
							// Starts an empty attachment list, filled by the query below.
							registration.Attachments = new List<Attachment>();
							registration.StatusID = (int)(Helper.IntFromDB(reader["StatusID"].ToString()));
							registration.StatusMessage = reader["StatusMessage"].ToString();
							using (var command2 = connection.CreateCommand())
							{
								// Loads every attachment row recorded under this registration id.
								string attachmentQuery = "SELECT * FROM TbAttachments WHERE RegistrationID=" + registration.RegistrationID.ToString();
								command2.CommandText = attachmentQuery;
								try
								{
									SqliteDataReader reader2 = command2.ExecuteReader();
									while (reader2.Read())
									{
										attachment = new Attachment();
										attachment.AttachmentID = (int)(Helper.IntFromDB(reader2["AttachmentID"].ToString()));
										attachment.RegistrationID = (int)(Helper.IntFromDB(reader2["RegistrationID"].ToString()));
										attachment.FileName = reader2["FileName"].ToString();
										registration.Attachments.Add(attachment);
									}
								}
								catch (Exception ex)
								{
									System.Console.WriteLine("*** ERROR DATABASE GetWorkerRegistration() Attachments: Failed to execute the query '" + attachmentQuery + "'. " + ex.Message);
									connection.Close();
									// A failed attachment query discards the registration read so
									// far and returns null.
									return null;
								}
							}
						}
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetWorkerRegistration(): Failed to execute the query '" + query + "'. " + ex.Message);
						connection.Close();
						return null;
					}
				}
				connection.Close();
			}
			return registration;
		}


		// SaveWorkerRegistration
		public static Result SaveWorkerRegistration(WorkerRegistration registration)
		{
			// Starts as success. Each failure path below sets Code to "-1" and returns early, so
			// reaching the end means every statement ran.
			Result result = new Result { Code = "1", Msg = "" };
			int rowsAffected = 0;
			using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				connection.Open();
				// A single transaction covers the registration insert, the id lookup and every
				// attachment insert. Nothing is kept unless the Commit at the end is reached.
				SqliteTransaction transaction = connection.BeginTransaction();
				using (var command = connection.CreateCommand())
				{
					// The VALUES list must stay in the same order as the fourteen column names
					// here.
					string query = "INSERT INTO TbWorkerRegistrations (WorkerNumber,RegistrationDate,ConstructionSiteCode,WorkingPhaseCode,CostCode,WorkedHours,Notes,UserRegistrationID,RegistrationUser,Kilometres,StartTime,EndTime,StatusID,StatusMessage) VALUES (";
					// The WorkerNumber column gets Global.CurrentUser, the same value as
					// RegistrationUser. registration.WorkerNumber is not used.
					query += Helper.StringSQL(Global.CurrentUser) + ",";
					query += Helper.DateSQL(registration.RegistrationDate, false) + ",";
					query += Helper.StringSQL(registration.ConstructionSite.ConstructionSiteCode) + ",";
					query += Helper.StringSQL(registration.WorkingPhase.WorkingPhaseCode) + ",";
					query += Helper.StringSQL(registration.Cost.CostCode) + ",";
					query += Helper.DecimalSQL(registration.WorkedHours) + ",";
					query += Helper.StringSQL(registration.Notes) + ",";
					query += Helper.IntSQL(registration.UserRegistrationID) + ",";
					query += Helper.StringSQL(Global.CurrentUser) + ",";
					query += Helper.IntSQL(registration.Kilometres) + ",";
					query += Helper.TimeSQL(registration.StartTime) + ",";
					query += Helper.TimeSQL(registration.EndTime) + ",";
					query += Helper.IntSQL(registration.StatusID) + ",";
					query += Helper.StringSQL(registration.StatusMessage) + ")";
					command.CommandText = query;
					// Binds the command to the open transaction so its insert can be rolled back.
					command.Transaction = transaction;
					try
					{
						rowsAffected = command.ExecuteNonQuery();
						// Any count other than exactly one inserted row counts as failure and
						// undoes the transaction.
						if (rowsAffected != 1)
						{
							try
							{
								// A failed rollback is only logged. The result still reports the
								// original failure.
								transaction.Rollback();
							}
							catch (Exception ex)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
							}
							result.Code = "-1";
							result.Msg = "The query '" + query + "' has inserted " + rowsAffected.ToString() + " rows in the table TbWorkerRegistrations.";
							System.Console.WriteLine("*** ERROR DATABASE SaveWorkerRegistration(): " + result.Msg);
							connection.Close();
							return result;
						}
					}
					catch (Exception ex)
					{
						try
						{
							transaction.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						result.Code = "-1";
						// The message includes the full query text, and it is both returned and
						// printed.
						result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE SaveWorkerRegistration(): " + result.Msg);
						connection.Close();
						return result;
					}

					// Retrieve the last inserted ID
					query = "SELECT LAST_INSERT_ROWID() AS ID";
					// LAST_INSERT_ROWID gives the rowid of the most recent insert on this
					// connection. It must run on the same connection, right after the registration
					// insert and before any attachment insert, to get the new registration's id.
					command.CommandText = query;
					try
					{
						SqliteDataReader reader = command.ExecuteReader();
						if (reader.Read())
						{
							// Writes the new id back into the caller's object, so after a
							// successful save the argument holds its database id.
							registration.RegistrationID = (int)(Helper.IntFromDB(reader["ID"].ToString()));
						}
						reader.Close();
					}
					catch (Exception ex)
					{
						try
						{
							// If the id cannot be read, the already inserted registration row is
							// rolled back as well.
							transaction.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE SaveWorkerRegistration(): " + result.Msg);
						connection.Close();
						return result;
					}
					// Attachments
					foreach (Attachment a in registration.Attachments)
					{
						// Each attachment is stored under the newly obtained registration id. Only
						// FileName is taken from the attachment, and any AttachmentID or
						// RegistrationID it carries is ignored. An empty list inserts nothing.
						query = "INSERT INTO TbAttachments (RegistrationId,FileName) VALUES (";
						query += Helper.IntSQL(registration.RegistrationID) + ",";
						query += Helper.StringSQL(a.FileName) + ")";
						command.CommandText = query;
						command.Transaction = transaction;
						try
						{
							rowsAffected = command.ExecuteNonQuery();
							// Each attachment insert must affect exactly one row. Otherwise the
							// registration and all earlier attachments are rolled back together.
							if (rowsAffected != 1)
							{
								try
								{
									transaction.Rollback();
								}
								catch (Exception ex)
								{
									Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
								}
								result.Code = "-1";
								result.Msg = "The query '" + query + "' has inserted " + rowsAffected.ToString() + " rows in the table TbAttachments.";
								System.Console.WriteLine("*** ERROR DATABASE SaveWorkerRegistration(): " + result.Msg);
								connection.Close();
								return result;
							}
						}
						catch (Exception ex)
						{
							try
							{
								transaction.Rollback();
							}
							catch (Exception ex2)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
							}
							result.Code = "-1";
							result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE SaveWorkerRegistration(): " + result.Msg);
							connection.Close();
							return result;
						}
					}
				}
				// Commits only after the registration and all its attachments were inserted.
				transaction.Commit();
				connection.Close();
			}
			return result;
		}


		// UpdateWorkerRegistration
		public static Result UpdateWorkerRegistration(WorkerRegistration registration)
		{
			// Starts as success and keeps that value unless one of the steps below fails.
			Result result = new Result { Code = "1", Msg = "" };
			int rowsAffected = 0;
			// Each call opens and closes its own connection, so no state is kept between calls.
			using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				connection.Open();
				// The row update, the attachment delete and the attachment re-inserts all belong
				// to this one transaction.
				SqliteTransaction transaction = connection.BeginTransaction();
				using (var command = connection.CreateCommand())
				{
					// Every column is overwritten from the given object, so any field left unset
					// in it replaces the stored value.
					string query = "UPDATE TbWorkerRegistrations SET ";
					// As in the insert, WorkerNumber and RegistrationUser both get
					// Global.CurrentUser.
					query += "WorkerNumber=" + Helper.StringSQL(Global.CurrentUser) + ",";
					query += "RegistrationDate=" + Helper.DateSQL(registration.RegistrationDate, false) + ",";
					query += "ConstructionSiteCode=" + Helper.StringSQL(registration.ConstructionSite.ConstructionSiteCode) + ",";
					query += "WorkingPhaseCode=" + Helper.StringSQL(registration.WorkingPhase.WorkingPhaseCode) + ",";
					query += "CostCode=" + Helper.StringSQL(registration.Cost.CostCode) + ",";
					query += "WorkedHours=" + Helper.DecimalSQL(registration.WorkedHours) + ",";
					query += "Notes=" + Helper.StringSQL(registration.Notes) + ",";
					query += "UserRegistrationID=" + Helper.IntSQL(registration.UserRegistrationID) + ",";
					query += "RegistrationUser=" + Helper.StringSQL(Global.CurrentUser) + ",";
					query += "Kilometres=" + Helper.IntSQL(registration.Kilometres) + ",";
					query += "StartTime=" + Helper.TimeSQL(registration.StartTime) + ",";
					query += "EndTime=" + Helper.TimeSQL(registration.EndTime) + ",";
					query += "StatusID=" + Helper.IntSQL(registration.StatusID) + ",";
					query += "StatusMessage=" + Helper.StringSQL(registration.StatusMessage) + " ";
					// The row is found by registration.RegistrationID, so the object must carry
					// the id of an existing row.
					query += "WHERE RegistrationID=" + registration.RegistrationID;
					command.CommandText = query;
					command.Transaction = transaction;
					try
					{
						rowsAffected = command.ExecuteNonQuery();
						// An id that matches no row (0 rows updated) is reported as failure and
						// rolled back.
						if (rowsAffected != 1)
						{
							try
							{
								transaction.Rollback();
							}
							catch (Exception ex)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
							}
							result.Code = "-1";
							// The message reports how many rows were actually updated.
							result.Msg = "The query '" + query + "' has updated " + rowsAffected.ToString() + " rows in the table TbWorkerRegistrations.";
							System.Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistration(): " + result.Msg);
							connection.Close();
							return result;
						}
					}
					catch (Exception ex)
					{
						try
						{
							transaction.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistration(): " + result.Msg);
						connection.Close();
						return result;
					}
					// Attachments
					query = "DELETE FROM TbAttachments WHERE RegistrationID=" + registration.RegistrationID;
					// Attachments are replaced as a whole: all stored ones for this registration
					// are deleted, then the current list is inserted again. The delete's row count
					// is not checked because zero existing attachments is valid.
					command.CommandText = query;
					command.Transaction = transaction;
					try
					{
						command.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						try
						{
							// If the delete fails, the row update above is undone too.
							transaction.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistration(): " + result.Msg);
						connection.Close();
						return result;
					}
					// Re-inserts every attachment in the object's list. An empty list leaves the
					// registration with no attachments.
					foreach (Attachment a in registration.Attachments)
					{
						query = "INSERT INTO TbAttachments (RegistrationID,FileName) VALUES (";
						query += Helper.IntSQL(registration.RegistrationID) + ",";
						query += Helper.StringSQL(a.FileName) + ")";
						command.CommandText = query;
						command.Transaction = transaction;
						try
						{
							rowsAffected = command.ExecuteNonQuery();
							// A re-insert that does not add exactly one row undoes the update and
							// the delete as well.
							if (rowsAffected != 1)
							{
								try
								{
									transaction.Rollback();
								}
								catch (Exception ex)
								{
									Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
								}
								result.Code = "-1";
								result.Msg = "The query '" + query + "' has inserted " + rowsAffected.ToString() + " rows in the table TbAttachments.";
								System.Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistration(): " + result.Msg);
								connection.Close();
								return result;
							}
						}
						catch (Exception ex)
						{
							try
							{
								transaction.Rollback();
							}
							catch (Exception ex2)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
							}
							result.Code = "-1";
							result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE UpdateWorkerRegistration(): " + result.Msg);
							connection.Close();
							return result;
						}
					}
				}
				// Commits the update and the full attachment replacement together.
				transaction.Commit();
				connection.Close();
			}
			return result;
		}


		// DeleteWorkerRegistration
		public static Result DeleteWorkerRegistration(int id)
		{
			// Starts as success. The two delete steps below can each change it to "-1".
			Result result = new Result { Code = "1", Msg = "" };
			int rowsAffected = 0;
			using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				connection.Open();
				// Both deletes share this transaction, so either both take effect or neither does.
				SqliteTransaction transaction = connection.BeginTransaction();
				using (var command = connection.CreateCommand())
				{
					// The registration row is deleted first, by id alone.
					string query = "DELETE FROM TbWorkerRegistrations WHERE RegistrationID=" + id.ToString();
					command.CommandText = query;
					command.Transaction = transaction;
					try
					{
						rowsAffected = command.ExecuteNonQuery();
						// Deleting anything other than exactly one row, including an id that does
						// not exist, is reported as failure and rolled back.
						if (rowsAffected != 1)
						{
							try
							{
								transaction.Rollback();
							}
							catch (Exception ex)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
							}
							result.Code = "-1";
							// The message reports the actual number of deleted rows.
							result.Msg = "The query '" + query + "' has deleted " + rowsAffected.ToString() + " rows in the table TbWorkerRegistrations.";
							System.Console.WriteLine("*** ERROR DATABASE DeleteWorkerRegistration(): " + result.Msg);
							connection.Close();
							return result;
						}
					}
					catch (Exception ex)
					{
						try
						{
							transaction.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE DeleteWorkerRegistration(): " + result.Msg);
						connection.Close();
						return result;
					}
					// Then all of its attachments are removed. Having none is fine, so the row
					// count is not checked.
					query = "DELETE FROM TbAttachments WHERE RegistrationID=" + id.ToString();
					command.CommandText = query;
					command.Transaction = transaction;
					try
					{
						command.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						try
						{
							// If the attachment delete fails, the registration delete above is
							// undone as well.
							transaction.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + query + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE DeleteWorkerRegistration(): " + result.Msg);
						connection.Close();
						return result;
					}
				}
				// Commits once both deletes have succeeded.
				transaction.Commit();
				connection.Close();
			}
			return result;
		}

	} // Database

} // ProjectHours.Shared
