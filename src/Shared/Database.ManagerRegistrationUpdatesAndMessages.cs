/*
 * Keeps groups of worker-hour and tool-hour registrations in a local SQLite database, together
 * with their attachment rows, and stores, lists and marks messages for the current user. A group
 * is the set of rows that share a UserRegistrationID. Each method opens its own connection from
 * Global.DatabaseFilePath. Multi-statement writes run inside one transaction; on failure they roll
 * back, log to the console and return a Result with Code "-1" and a Msg that quotes the failing
 * SQL, while Code "1" means success. Updating a group deletes it and then saves it again. The
 * history save first clears the current user's StatusID=1 rows in a date range, then inserts one
 * new group per history entry.
 */
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using System.IO.Compression;
using Newtonsoft.Json;

namespace ProjectHours.Shared
{
	public partial class Database
	{
		/// <summary>
		/// Salva la registrazione
		/// </summary>
		public static Result SaveManagerRegistration(List<WorkerRegistration> wList, List<ToolRegistration> tList)
		{
			// Code "1" is the success value callers test; it stays unchanged unless a step below
			// fails and overwrites it.
			Result r = new Result() { Code = "1", Msg = "" };
			int i = 0;
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				// One transaction covers every worker insert, its attachment inserts and every
				// tool insert, so a failure at any point rolls back all rows already inserted by
				// this call and both lists are stored all or nothing.
				SqliteTransaction currentTransaction = currentDbCon.BeginTransaction();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					string sSql = string.Empty;
					foreach (WorkerRegistration workerRegistration in wList)
					{
						// The INSERT text is rebuilt for each registration from values formatted
						// by Helper's SQL formatters. RegistrationUser is taken from
						// Global.CurrentUser, not from the registration, and the nested
						// ConstructionSite, WorkingPhase and Cost objects are dereferenced
						// directly, so they must be set.
						sSql = "INSERT INTO TbWorkerRegistrations (" +
							"WorkerNumber,RegistrationDate,ConstructionSiteCode," +
							"WorkingPhaseCode,CostCode,WorkedHours," +
							"Notes,UserRegistrationID,RegistrationUser," +
							"Kilometres," +
							"StartTime,EndTime,StatusID,StatusMessage) VALUES (";
						sSql += Helper.StringSQL(workerRegistration.WorkerNumber) + ",";
						sSql += Helper.DateSQL(workerRegistration.RegistrationDate, false) + ",";
						sSql += Helper.StringSQL(workerRegistration.ConstructionSite.ConstructionSiteCode) + ",";
						sSql += Helper.StringSQL(workerRegistration.WorkingPhase.WorkingPhaseCode) + ",";
						sSql += Helper.StringSQL(workerRegistration.Cost.CostCode) + ",";
						sSql += Helper.DecimalSQL(workerRegistration.WorkedHours) + ",";
						sSql += Helper.StringSQL(workerRegistration.Notes) + ",";
						sSql += Helper.IntSQL(workerRegistration.UserRegistrationID) + ",";
						sSql += Helper.StringSQL(Global.CurrentUser) + ",";
						sSql += Helper.IntSQL(workerRegistration.Kilometres) + ",";
						sSql += Helper.TimeSQL(workerRegistration.StartTime) + ",";
						sSql += Helper.TimeSQL(workerRegistration.EndTime) + ",";
						sSql += Helper.IntSQL(workerRegistration.StatusID) + ",";
						sSql += Helper.StringSQL(workerRegistration.StatusMessage) + ")";
						cmd.CommandText = sSql;
						// The same command object is reused for every statement, so its
						// Transaction is assigned again before each execution.
						cmd.Transaction = currentTransaction;
						try
						{
							i = cmd.ExecuteNonQuery();
							// Exactly one inserted row is expected; any other count is handled
							// like an exception: rollback, Code "-1" and an early return.
							if (i != 1)
							{
								// A failing rollback is only logged, so the Result still carries
								// the error that caused the rollback.
								try
								{
									currentTransaction.Rollback();
								}
								catch (Exception ex)
								{
									System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
								}
								r.Code = "-1";
								r.Msg = "The query '" + sSql + "' has inserted " + i.ToString() + " rows in the table TbWorkerRegistrations.";
								System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
								// The connection is closed before the early return; the enclosing
								// using also disposes it.
								currentDbCon.Close();
								return r;
							}
						}
						catch (Exception ex)
						{
							// Annulla le modifiche alla transazione corrente.
							try
							{
								currentTransaction.Rollback();
							}
							catch (Exception exR)
							{
								System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
							}
							r.Code = "-1";
							r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
							currentDbCon.Close();
							return r;
						}
						// LAST_INSERT_ROWID on this same connection yields the rowid of the worker
						// insert just executed.
						sSql = "SELECT LAST_INSERT_ROWID() AS ID";
						cmd.CommandText = sSql;
						try
						{
							SqliteDataReader dbEsiti = cmd.ExecuteReader();
							if (dbEsiti.HasRows)
							{
								// The new id is written back into the caller's WorkerRegistration
								// object, and the attachment rows below use it as their
								// RegistrationID.
								workerRegistration.RegistrationID = Helper.IntFromDB(dbEsiti["ID"].ToString()).Value;
							}
							dbEsiti.Close();
						}
						catch (Exception ex)
						{
							// Annulla le modifiche alla transazione corrente.
							try
							{
								currentTransaction.Rollback();
							}
							catch (Exception exR)
							{
								System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
							}
							r.Code = "-1";
							r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
							currentDbCon.Close();
							return r;
						}
						// Each attachment becomes one TbAttachments row tied to the worker row
						// just inserted; Attachments must not be null for the loop to run.
						foreach (Attachment att in workerRegistration.Attachments)
						{
							sSql = "INSERT INTO TbAttachments (RegistrationId,FileName) VALUES (";
							sSql += Helper.IntSQL(workerRegistration.RegistrationID) + ",";
							sSql += Helper.StringSQL(att.FileName) + ")";
							cmd.CommandText = sSql;
							cmd.Transaction = currentTransaction;
							try
							{
								i = cmd.ExecuteNonQuery();
								if (i != 1)
								{
									try
									{
										currentTransaction.Rollback();
									}
									catch (Exception ex)
									{
										System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
									}
									r.Code = "-1";
									r.Msg = "The query '" + sSql + "' has inserted " + i.ToString() + " rows in the table TbAttachments.";
									System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
									currentDbCon.Close();
									return r;
								}
							}
							catch (Exception ex)
							{
								// Annulla le modifiche alla transazione corrente.
								try
								{
									currentTransaction.Rollback();
								}
								catch (Exception exR)
								{
									System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
								}
								r.Code = "-1";
								r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
								System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
								currentDbCon.Close();
								return r;
							}
						}
					}
					// Tool rows have no attachments and no id read back; they relate to the worker
					// rows of the same group only through UserRegistrationID.
					foreach (ToolRegistration toolRegistration in tList)
					{
						sSql = "INSERT INTO TbToolRegistrations (" +
						"WorkerNumber,RegistrationDate,ConstructionSiteCode," +
						"WorkingPhaseCode,ToolCode,KindOfWorkCode,WorkedHours," +
						"Notes,UserRegistrationID,RegistrationUser,StatusID,StatusMessage) VALUES (";
						sSql += Helper.StringSQL(toolRegistration.WorkerNumber) + ",";
						sSql += Helper.DateSQL(toolRegistration.RegistrationDate, false) + ",";
						sSql += Helper.StringSQL(toolRegistration.ConstructionSite.ConstructionSiteCode) + ",";
						sSql += Helper.StringSQL(toolRegistration.WorkingPhase.WorkingPhaseCode) + ",";
						sSql += Helper.StringSQL(toolRegistration.Tool.ToolCode) + ",";
						sSql += Helper.StringSQL(toolRegistration.KindOfWork.KindOfWorkCode) + ",";
						sSql += Helper.DecimalSQL(toolRegistration.WorkedHours) + ",";
						sSql += Helper.StringSQL(toolRegistration.Notes) + ",";
						sSql += Helper.IntSQL(toolRegistration.UserRegistrationID) + ",";
						sSql += Helper.StringSQL(Global.CurrentUser) + ",";
						sSql += Helper.IntSQL(toolRegistration.StatusID) + ",";
						sSql += Helper.StringSQL(toolRegistration.StatusMessage) + ")";
						cmd.CommandText = sSql;
						cmd.Transaction = currentTransaction;
						try
						{
							i = cmd.ExecuteNonQuery();
							if (i != 1)
							{
								try
								{
									currentTransaction.Rollback();
								}
								catch (Exception ex)
								{
									System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex.Message);
								}
								r.Code = "-1";
								r.Msg = "The query '" + sSql + "' has inserted " + i.ToString() + " rows in the table TbToolRegistrations.";
								System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
								currentDbCon.Close();
								return r;
							}
						}
						catch (Exception ex)
						{
							// Annulla le modifiche alla transazione corrente.
							try
							{
								currentTransaction.Rollback();
							}
							catch (Exception exR)
							{
								System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
							}
							r.Code = "-1";
							r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE SaveManagerRegistration(): " + r.Msg);
							currentDbCon.Close();
							return r;
						}
					}
				}
				// Commit is reached only when every insert succeeded; with both lists empty, an
				// empty transaction is committed and Code "1" is returned.
				currentTransaction.Commit();
				currentDbCon.Close();
			}
			return r;
		}
		/// <summary>
		/// Aggiorna la registrazione
		/// </summary>
		public static Result UpdateManagerRegistration(int id, List<WorkerRegistration> wList, List<ToolRegistration> tList)
		{
			Result r = new Result() { Code = "1", Msg = "" };

			// The delete commits in its own transaction before the save starts, so the two steps
			// are independent: the delete's commit stands even if the save then fails. A null from
			// DeleteManagerRegistration is returned unchanged, so callers must handle null as well
			// as Code "-1".
			r = DeleteManagerRegistration(id);
			if (r == null || r.Code != "1")
				return r;

			// The rows are inserted with the UserRegistrationID values already in the lists, not
			// with id, so the caller must set them on each registration.
			r = SaveManagerRegistration(wList, tList);

			return r;
		}
		/// <summary>
		/// Cancella la registrazione
		/// </summary>
		public static Result DeleteManagerRegistration(int id)
		{
			Result r = new Result() { Code = "1", Msg = "" };
			int i = 0;
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				SqliteTransaction currentTransaction = currentDbCon.BeginTransaction();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					List<int> idList = new List<int>();
					// Collects the RegistrationIDs of attachments belonging to this group's worker
					// rows. A worker row with several attachments appears once per attachment, so
					// idList can hold duplicates; the repeated DELETE then simply removes nothing.
					string sSql = "SELECT TbAttachments.* FROM TbAttachments JOIN TbWorkerRegistrations ON TbAttachments.RegistrationID=TbWorkerRegistrations.RegistrationID";
					sSql += " WHERE TbWorkerRegistrations.UserRegistrationID=" + id.ToString();
					cmd.CommandText = sSql;
					try
					{
						SqliteDataReader dbEsiti = cmd.ExecuteReader();
						while (dbEsiti.Read())
						{
							idList.Add(Helper.IntFromDB(dbEsiti["RegistrationID"].ToString()).Value);
						}
						dbEsiti.Close();
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE DeleteManagerRegistration(): Failed to execute the query '" + sSql + "'. " + ex.Message);
						currentDbCon.Close();
						// This failure path returns null instead of a Result with Code "-1".
						return null;
					}
					// Attachments are removed before the worker rows because the lookup above
					// joins through TbWorkerRegistrations; once those rows are gone, the
					// attachments could no longer be found by group.
					foreach (var item in idList)
					{
						sSql = "DELETE FROM TbAttachments WHERE RegistrationID=" + item.ToString();
						cmd.CommandText = sSql;
						try
						{
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							r.Code = "-1";
							r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE DeleteManagerRegistration(): " + r.Msg);
							currentDbCon.Close();
							return r;
						}
					}
					// Removes every worker row of the group. A count of zero is not treated as an
					// error, so deleting an unknown id succeeds with Code "1".
					sSql = "DELETE FROM TbWorkerRegistrations WHERE UserRegistrationID=" + id.ToString();
					cmd.CommandText = sSql;
					cmd.Transaction = currentTransaction;
					try
					{
						i = cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						// Annulla le modifiche alla transazione corrente.
						try
						{
							currentTransaction.Rollback();
						}
						catch (Exception exR)
						{
							System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
						}
						r.Code = "-1";
						r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE DeleteManagerRegistration(): " + r.Msg);
						currentDbCon.Close();
						return r;
					}
					// Tool rows of the same group are removed in the same transaction as the
					// worker rows.
					sSql = "DELETE FROM TbToolRegistrations WHERE UserRegistrationID=" + id.ToString();
					cmd.CommandText = sSql;
					cmd.Transaction = currentTransaction;
					try
					{
						i = cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						// Annulla le modifiche alla transazione corrente.
						try
						{
							currentTransaction.Rollback();
						}
						catch (Exception exR)
						{
							System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
						}
						r.Code = "-1";
						r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE DeleteManagerRegistration(): " + r.Msg);
						currentDbCon.Close();
						return r;
					}
				}
				// Commit runs only after both group deletes succeeded.
				currentTransaction.Commit();
				currentDbCon.Close();
			}
			return r;
		}

		/// <summary>
		/// Salva lo storico
		/// </summary>
		public static Result SaveHistoryManagerRegistrations(HistoryManagerRegistrations r, DateTime fromDate, DateTime toDate)
		{
			Result result = new Result() { Code = "1", Msg = "" };

			int lastId = Database.GetLastUserRegistrationID();
			// Delete the registrations already stored in the period.
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				// The delete phase commits on its own before any insert. Each history entry is
				// then saved in a separate SaveManagerRegistration transaction.
				SqliteTransaction currentTransaction = currentDbCon.BeginTransaction();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					List<int> idList = new List<int>();
					string sSql = "SELECT RegistrationID FROM TbWorkerRegistrations";
					// Matches only rows with StatusID=1 that belong to the current user and whose
					// RegistrationDate lies in the inclusive range fromDate..toDate. The two
					// DELETEs below repeat this exact filter, so the attachment ids gathered here
					// belong to the worker rows they remove. Rows with any other status are kept.
					sSql += " WHERE StatusID=1 AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
					sSql += " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					cmd.CommandText = sSql;
					try
					{
						SqliteDataReader dbEsiti = cmd.ExecuteReader();
						while (dbEsiti.Read())
						{
							idList.Add(Helper.IntFromDB(dbEsiti["RegistrationID"].ToString()).Value);
						}
						dbEsiti.Close();
					}
					catch (Exception ex)
					{
						// A failure here returns before anything has been deleted, so the database
						// is left unchanged.
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
						currentDbCon.Close();
						return result;
					}
					foreach (var item in idList)
					{
						sSql = "DELETE FROM TbAttachments WHERE RegistrationID=" + item.ToString();
						cmd.CommandText = sSql;
						cmd.Transaction = currentTransaction;
						try
						{
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							// Annulla le modifiche alla transazione corrente.
							try
							{
								currentTransaction.Rollback();
							}
							catch (Exception exR)
							{
								System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
							}
							result.Code = "-1";
							result.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
							System.Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
							currentDbCon.Close();
							return result;
						}
					}
					// Worker rows are deleted only after their attachments, because the attachment
					// ids were collected through these rows.
					sSql = "DELETE FROM TbWorkerRegistrations";
					sSql += " WHERE StatusID=1 AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
					sSql += " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					cmd.CommandText = sSql;
					cmd.Transaction = currentTransaction;
					try
					{
						cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						// Annulla le modifiche alla transazione corrente.
						try
						{
							currentTransaction.Rollback();
						}
						catch (Exception exR)
						{
							System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
						currentDbCon.Close();
						return result;
					}
					// Tool rows in the same range with StatusID=1 are removed too, so both tables
					// are cleared of the period before it is refilled.
					sSql = "DELETE FROM TbToolRegistrations";
					sSql += " WHERE StatusID=1 AND RegistrationDate>=" + Helper.DateSQL(fromDate, false) + " AND RegistrationDate<=" + Helper.DateSQL(toDate, false);
					sSql += " AND RegistrationUser=" + Helper.StringSQL(Global.CurrentUser);
					cmd.CommandText = sSql;
					cmd.Transaction = currentTransaction;
					try
					{
						cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						// Annulla le modifiche alla transazione corrente.
						try
						{
							currentTransaction.Rollback();
						}
						catch (Exception exR)
						{
							System.Console.WriteLine("*** ERROR DATABASE Rollback(): " + exR.Message);
						}
						result.Code = "-1";
						result.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE SaveHistoryRegistrations(): " + result.Msg);
						currentDbCon.Close();
						return result;
					}
				}
				currentTransaction.Commit();
				currentDbCon.Close();
			}

			List<WorkerRegistration> workerRegList = new List<WorkerRegistration>();
			List<ToolRegistration> toolRegList = new List<ToolRegistration>();
			foreach (HistoryManagerRegistration hmr in r.ManagerRegistrations)
			{
				// Each history entry becomes its own group. The id is read again for every entry,
				// after the previous entry has been saved. For example, if
				// GetLastUserRegistrationID returns 41, every worker and tool row built from this
				// entry gets UserRegistrationID 42.
				int id = Database.GetLastUserRegistrationID() + 1;

				workerRegList = new List<WorkerRegistration>();
				foreach (WorkerHour wh in hmr.Workers)
				{
					// One worker row is built per WorkerHour. Hours and kilometres come from that
					// worker, and date, site, phase, cost, notes, times and attachments come from
					// the entry's shared WorkerRegistration. The nested objects are assigned into
					// directly, so the WorkerRegistration constructor must create them.
					WorkerRegistration workerRegistration = new WorkerRegistration();
					workerRegistration.WorkerNumber = wh.WorkerNumber;
					workerRegistration.RegistrationDate = hmr.WorkerRegistration.RegistrationDate;
					workerRegistration.ConstructionSite.ConstructionSiteCode = hmr.WorkerRegistration.ConstructionSiteCode;
					workerRegistration.WorkingPhase.WorkingPhaseCode = hmr.WorkerRegistration.WorkingPhaseCode;
					workerRegistration.Cost.CostCode = hmr.WorkerRegistration.CostCode;
					workerRegistration.WorkedHours = wh.WorkedHours;
					workerRegistration.Notes = hmr.WorkerRegistration.Notes;
					workerRegistration.UserRegistrationID = id;
					workerRegistration.Kilometres = wh.Kilometres;
					workerRegistration.StartTime = hmr.WorkerRegistration.StartTime;
					workerRegistration.EndTime = hmr.WorkerRegistration.EndTime;
					// StatusID 1 is the status the delete phase filters on, so rows stored here
					// are replaced again by a later history save over the same range.
					workerRegistration.StatusID = 1;
					// Every worker row of the entry receives the same Attachments value, so
					// SaveManagerRegistration inserts one TbAttachments row per attachment for
					// each worker row. Two workers with three attachments produce six rows.
					workerRegistration.Attachments = hmr.WorkerRegistration.Attachments;

					workerRegList.Add(workerRegistration);
				}
				toolRegList = new List<ToolRegistration>();
				foreach (ToolHour th in hmr.Tools)
				{
					ToolRegistration toolRegistration = new ToolRegistration();
					// Tool rows take WorkerNumber from the entry's RegistrationUser, store an
					// empty KindOfWorkCode and leave StatusMessage unset.
					toolRegistration.WorkerNumber = hmr.WorkerRegistration.RegistrationUser;
					toolRegistration.RegistrationDate = hmr.WorkerRegistration.RegistrationDate;
					toolRegistration.ConstructionSite.ConstructionSiteCode = hmr.WorkerRegistration.ConstructionSiteCode;
					toolRegistration.WorkingPhase.WorkingPhaseCode = hmr.WorkerRegistration.WorkingPhaseCode;
					toolRegistration.Tool.ToolCode = th.ToolCode;
					toolRegistration.KindOfWork.KindOfWorkCode = string.Empty;
					toolRegistration.WorkedHours = th.WorkedHours;
					toolRegistration.Notes = hmr.WorkerRegistration.Notes;
					toolRegistration.UserRegistrationID = id;
					toolRegistration.StatusID = 1;

					toolRegList.Add(toolRegistration);
				}

				// Insert the registrations.
				result = Database.SaveManagerRegistration(workerRegList, toolRegList);

				// Processing stops at the first entry that fails to save. Entries saved before it
				// stay committed, and the range's earlier rows were already deleted by the
				// committed first phase.
				if (result.Code != "1")
				{
					return result;
				}
			}

			// With no entries, only the delete phase runs and the result is Code "1".
			return result;
		}
		/// <summary>
		/// Aggiorna lo stato della registrazione
		/// </summary>
		public static Result UpdateManagerRegistrationStatus(int id, int status, string message)
		{
			Result r = new Result() { Code = "1", Msg = "" };
			int i = 0;
			// No transaction is used here, so the two UPDATEs are independent; if the tool update
			// fails, the worker update has already been applied.
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					// The status and message are applied to every row of the group. The
					// affected-row count is not checked, so an unknown id still returns Code "1".
					string sSql = "UPDATE TbWorkerRegistrations SET StatusID=" + status.ToString() + ",StatusMessage=" + Helper.StringSQL(message);
					sSql += " WHERE UserRegistrationID=" + id.ToString();
					cmd.CommandText = sSql;
					try
					{
						i = cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						r.Code = "-1";
						r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE UpdateManagerRegistrationStatus(): " + r.Msg);
						currentDbCon.Close();
						return r;
					}
					// The same status is written to the group's tool rows, keeping both tables of
					// the group in step when both updates succeed.
					sSql = "UPDATE TbToolRegistrations SET StatusID=" + status.ToString() + ",StatusMessage=" + Helper.StringSQL(message);
					sSql += " WHERE UserRegistrationID=" + id.ToString();
					cmd.CommandText = sSql;
					try
					{
						i = cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						r.Code = "-1";
						r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE UpdateManagerRegistrationStatus(): " + r.Msg);
						currentDbCon.Close();
						return r;
					}
				}
				currentDbCon.Close();
			}
			return r;
		}

		// Crud TbMessages:
		public static List<int> GetMessagesIDs()
		{
			List<int> l = new List<int>();
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					// Only message ids of Global.CurrentUser are returned. On a query error the
					// ids read so far are returned, so a failure differs from a shorter list only
					// by the console log.
					string sSql = "SELECT MessageID FROM TbMessages WHERE WorkerNumber=" + Helper.StringSQL(Global.CurrentUser);
					cmd.CommandText = sSql;
					try
					{
						SqliteDataReader dbEsiti = cmd.ExecuteReader();
						while (dbEsiti.Read())
						{
							l.Add(Helper.IntFromDB(dbEsiti["MessageID"].ToString()).Value);
						}
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetMessages(): Failed to execute the query '" + sSql + "'. " + ex.Message);
						currentDbCon.Close();
						return l;
					}
				}
				currentDbCon.Close();
			}
			return l;
		}
		public static List<Message> GetMessages(string stringToSearch)
		{
			List<Message> l = new List<Message>();
			Message m = new Message();
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					string sSql = "SELECT * FROM TbMessages WHERE WorkerNumber=" + Helper.StringSQL(Global.CurrentUser);
					// The search filter is added only for non-blank text. The text is bound as
					// @Search and wrapped in % in SQL, so a title or description containing it
					// matches; for example, "rain" matches the title "Rain delay", since SQLite's
					// LIKE ignores ASCII case.
					if (!string.IsNullOrWhiteSpace(stringToSearch))
					{
						sSql += " AND (MessageTitle LIKE '%' || @Search || '%' OR MessageDescription LIKE '%' || @Search || '%')";
						cmd.Parameters.AddWithValue("@Search", stringToSearch);
					}
					// Newest messages come first.
					sSql += " ORDER BY MessageDate DESC";
					cmd.CommandText = sSql;
					try
					{
						SqliteDataReader dbEsiti = cmd.ExecuteReader();
						while (dbEsiti.Read())
						{
							m = new Message();
							m.MessageID = Helper.IntFromDB(dbEsiti["MessageID"].ToString()).Value;
							m.WorkerNumber = dbEsiti["WorkerNumber"].ToString();
							m.MessageTitle = dbEsiti["MessageTitle"].ToString();
							m.MessageDescription = dbEsiti["MessageDescription"].ToString();
							m.MessageHTML = dbEsiti["MessageHTML"].ToString();
							m.MessageDate = Helper.DateFromDB(dbEsiti["MessageDate"].ToString()).Value;
							m.FlagPrivate = Helper.BoolFromDB(dbEsiti["FlagPrivate"].ToString());
							m.FlagRead = Helper.BoolFromDB(dbEsiti["FlagRead"].ToString());
							// A fresh Message is created for each row before it is added, so the
							// list entries are distinct objects.
							l.Add(m);
						}
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetMessages(): Failed to execute the query '" + sSql + "'. " + ex.Message);
						currentDbCon.Close();
						// On a query error the messages read so far are returned rather than null.
						return l;
					}
				}
				currentDbCon.Close();
			}
			return l;
		}
		public static Message GetMessage(int id)
		{
			Message m = null;
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					// The lookup filters by MessageID only, not by the current user.
					string sSql = "SELECT * FROM TbMessages WHERE MessageID=" + id.ToString();
					cmd.CommandText = sSql;
					try
					{
						SqliteDataReader dbEsiti = cmd.ExecuteReader();
						// If no row matches, or the query fails, null is returned.
						while (dbEsiti.Read())
						{
							// If more than one row matched, the last row read would be the one
							// returned.
							m = new Message();
							m.MessageID = Helper.IntFromDB(dbEsiti["MessageID"].ToString()).Value;
							m.WorkerNumber = dbEsiti["WorkerNumber"].ToString();
							m.MessageTitle = dbEsiti["MessageTitle"].ToString();
							m.MessageDescription = dbEsiti["MessageDescription"].ToString();
							m.MessageHTML = dbEsiti["MessageHTML"].ToString();
							m.MessageDate = Helper.DateFromDB(dbEsiti["MessageDate"].ToString()).Value;
							m.FlagPrivate = Helper.BoolFromDB(dbEsiti["FlagPrivate"].ToString());
							m.FlagRead = Helper.BoolFromDB(dbEsiti["FlagRead"].ToString());
						}
					}
					catch (Exception ex)
					{
						System.Console.WriteLine("*** ERROR DATABASE GetMessage(): Failed to execute the query '" + sSql + "'. " + ex.Message);
						currentDbCon.Close();
						// An error returns null, the same value as "not found", so callers cannot
						// tell the two apart except by the log.
						return null;
					}
				}
				currentDbCon.Close();
			}
			return m;
		}

		/// <summary>
		/// Stores the messages downloaded from the server, all in one transaction.
		/// </summary>
		public static Result SaveMessages(List<Message> messages)
		{
			Result r = new Result { Code = "1", Msg = "" };
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				SqliteTransaction trans = currentDbCon.BeginTransaction();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					// One INSERT text is reused for all messages. The parameters are cleared
					// before each row, so every execution binds only that message's values.
					string sSql = "INSERT INTO TbMessages (MessageID,WorkerNumber,MessageTitle,MessageDescription,MessageHTML,MessageDate,FlagPrivate,FlagRead) VALUES (@MessageID,@WorkerNumber,@MessageTitle,@MessageDescription,@MessageHTML,@MessageDate,@FlagPrivate,@FlagRead)";
					cmd.CommandText = sSql;
					cmd.Transaction = trans;
					try
					{
						// The whole loop sits inside one try, so the first insert that throws
						// rolls back every message of this call. An empty list commits nothing and
						// returns Code "1".
						foreach (Message m in messages)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.AddWithValue("@MessageID", m.MessageID);
							cmd.Parameters.AddWithValue("@WorkerNumber", m.WorkerNumber);
							cmd.Parameters.AddWithValue("@MessageTitle", m.MessageTitle);
							cmd.Parameters.AddWithValue("@MessageDescription", m.MessageDescription);
							cmd.Parameters.AddWithValue("@MessageHTML", m.MessageHTML);
							// Stored as yyyyMMddHHmmss, the form DateFromDB reads back.
							cmd.Parameters.AddWithValue("@MessageDate", m.MessageDate.ToString("yyyyMMddHHmmss"));
							// The boolean flags are stored as 1 or 0.
							cmd.Parameters.AddWithValue("@FlagPrivate", m.FlagPrivate ? 1 : 0);
							cmd.Parameters.AddWithValue("@FlagRead", m.FlagRead ? 1 : 0);
							cmd.ExecuteNonQuery();
						}
					}
					catch (Exception ex)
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
						r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE SaveMessages(): " + r.Msg);
						currentDbCon.Close();
						return r;
					}
				}
				// Commit is reached only when every message was inserted.
				trans.Commit();
				currentDbCon.Close();
			}
			return r;
		}

		/// <summary>
		/// Marks a message as read.
		/// </summary>
		public static Result UpdateMessage(int id)
		{
			Result r = new Result { Code = "1", Msg = "" };
			using (SqliteConnection currentDbCon = new SqliteConnection(@"Data Source=" + Global.DatabaseFilePath))
			{
				currentDbCon.Open();
				using (SqliteCommand cmd = currentDbCon.CreateCommand())
				{
					// This statement only sets FlagRead; no other column of the message changes.
					string sSql = "UPDATE TbMessages SET FlagRead=1 WHERE MessageID=@MessageID";
					cmd.CommandText = sSql;
					cmd.Parameters.AddWithValue("@MessageID", id);
					try
					{
						int nRows = cmd.ExecuteNonQuery();
						// An id that matches no message yields Code "-1" without any exception
						// being thrown.
						if (nRows == 0)
						{
							r.Code = "-1";
							r.Msg = "The query '" + sSql + "' has updated no rows in the table TbMessages.";
							System.Console.WriteLine("*** ERROR DATABASE UpdateMessage(): " + r.Msg);
						}
					}
					catch (Exception ex)
					{
						r.Code = "-1";
						r.Msg = "Failed to execute the query '" + sSql + "'. " + ex.Message;
						System.Console.WriteLine("*** ERROR DATABASE UpdateMessage(): " + r.Msg);
					}
				}
				currentDbCon.Close();
			}
			return r;
		}
	}
}
