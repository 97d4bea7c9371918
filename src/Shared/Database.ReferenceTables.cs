/*
 * Reads and replaces reference tables in the local SQLite database: the logged-in worker,
 * construction sites and their working phases, costs and their links to worker positions, tools
 * and kinds of work. Each method that touches the database opens its own connection from
 * Global.DatabaseFilePath, runs one query or one transaction, and closes it, so no connection or
 * state is shared between calls. The Get methods copy each row's columns into new model objects,
 * converting flags and numbers through Helper. List readers return null when the query fails,
 * while GetSite and GetWorkingPhase return an empty object instead. The Save methods each clear
 * one table and reinsert the given list inside a single transaction, reporting through a Result
 * whose Code is "1" on success and "-1" after a rollback.
 */
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace ProjectHours.Shared
{
	public partial class Database
	{
		// WORKER
		public static Worker GetWorker()
		{
			// Returns the first row flagged IsLogin=1 as a Worker. With no such row, the default
			// Worker built here comes back unfilled, and a query failure returns null instead.
			Worker Response = new Worker();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT Name,Surname,Position,DailyHours,SiteManagerMode FROM TbUser WHERE IsLogin=1";
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						// Only the first matching row is read, so if several rows carry IsLogin=1,
						// whichever SQLite yields first wins and the rest are ignored.
						if (Reader.Read())
						{
							Response.Name = Reader["Name"].ToString();
							Response.Surname = Reader["Surname"].ToString();
							Response.Position = Reader["Position"].ToString();
							// DailyHours is kept as text, unlike SiteManagerMode, which is
							// converted to a bool through Helper.BoolFromDB.
							Response.DailyHours = Reader["DailyHours"].ToString();
							Response.SiteManagerMode = Helper.BoolFromDB(Reader["SiteManagerMode"].ToString());
						}
						Reader.Close();
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetUser(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Response = null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
		// CONSTRUCTION SITE
		public static List<ConstructionSite> GetSites(string stringToSearch)
		{
			// Lists construction sites ordered by code, optionally filtered. An empty list means
			// nothing matched, while null means the query failed.
			List<ConstructionSite> Response = new List<ConstructionSite>();
			ConstructionSite Item = new ConstructionSite();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbConstructionSites";
					// A null, empty or whitespace search skips the WHERE clause and returns every
					// site. The search text is wrapped in % so it matches anywhere in the format
					// code or description, e.g. "12" becomes "%12%".
					if (!string.IsNullOrWhiteSpace(stringToSearch))
					{
						Query += " WHERE ConstructionSiteFormatCode LIKE @Search OR ConstructionSiteDescription LIKE @Search";
						Cmd.Parameters.AddWithValue("@Search", "%" + stringToSearch + "%");
					}
					// Ordering is always by ConstructionSiteCode, even though the search looks at
					// the format code rather than the raw code.
					Query += " ORDER BY ConstructionSiteCode";
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						while (Reader.Read())
						{
							// A fresh object per row is required; reusing the one created before
							// the loop would make every list entry the same instance holding the
							// last row.
							Item = new ConstructionSite();
							Item.ConstructionSiteCode = Reader["ConstructionSiteCode"].ToString();
							Item.ConstructionSiteFormatCode = Reader["ConstructionSiteFormatCode"].ToString();
							Item.ConstructionSiteDescription = Reader["ConstructionSiteDescription"].ToString();
							Item.IsPhase = Helper.BoolFromDB(Reader["IsPhase"].ToString());
							Item.Kilometres = Helper.IntFromDB(Reader["Kilometres"].ToString());
							Response.Add(Item);
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetSites(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
						return null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
		public static ConstructionSite GetSite(string code)
		{
			// Looks up one site by exact code. Unlike GetSites, neither a missing row nor a query
			// failure yields null: both return the blank ConstructionSite created here, so callers
			// can only spot a miss by its empty fields.
			ConstructionSite Response = new ConstructionSite();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbConstructionSites WHERE ConstructionSiteCode=@Code";
					Cmd.Parameters.AddWithValue("@Code", code);
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						// If more than one row shared the code, only the first one read would be
						// used.
						if (Reader.Read())
						{
							Response = new ConstructionSite();
							Response.ConstructionSiteCode = Reader["ConstructionSiteCode"].ToString();
							Response.ConstructionSiteFormatCode = Reader["ConstructionSiteFormatCode"].ToString();
							Response.ConstructionSiteDescription = Reader["ConstructionSiteDescription"].ToString();
							Response.IsPhase = Helper.BoolFromDB(Reader["IsPhase"].ToString());
							Response.Kilometres = Helper.IntFromDB(Reader["Kilometres"].ToString());
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetSite(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
					}
				}
				Conn.Close();
			}
			return Response;
		}
		public static Result SaveSites(List<ConstructionSite> list)
		{
			// Replaces the whole TbConstructionSites table with the given list. Code stays "1"
			// unless a step fails; then the transaction is rolled back, Code becomes "-1" and Msg
			// carries the failing query and reason.
			Result Response = new Result{Code = "1",Msg = ""};
			int RowsAffected = 0;
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				// The delete and all inserts share this transaction, so once a failure is rolled
				// back the previous contents remain rather than a partly emptied table.
				SqliteTransaction SQLiteTrans = Conn.BeginTransaction();
				using (SqliteCommand SQLiteCmd = Conn.CreateCommand())
				{
					string Query = "DELETE FROM TbConstructionSites";
					SQLiteCmd.CommandText = Query;
					SQLiteCmd.Transaction = SQLiteTrans;
					try
					{
						SQLiteCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						// A rollback that itself throws is only logged, so the caller still
						// receives the original error in Msg.
						try
						{
							SQLiteTrans.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						Response.Code = "-1";
						Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
						Console.WriteLine("*** ERROR DATABASE SaveSites(): " + Response.Msg);
						Conn.Close();
						return Response;
					}
					// An empty list is accepted: the table is emptied and that empty state is
					// committed.
					foreach (ConstructionSite Item in list)
					{
						// Values are formatted into the SQL text by Helper.StringSQL, BoolSQL and
						// IntSQL rather than bound as parameters, so the column list here must
						// stay in the same order as those five calls.
						Query = "INSERT INTO TbConstructionSites (ConstructionSiteCode,ConstructionSiteFormatCode,ConstructionSiteDescription,IsPhase,Kilometres) VALUES (";
						Query += Helper.StringSQL(Item.ConstructionSiteCode) + ",";
						Query += Helper.StringSQL(Item.ConstructionSiteFormatCode) + ",";
						Query += Helper.StringSQL(Item.ConstructionSiteDescription) + ",";
						Query += Helper.BoolSQL(Item.IsPhase) + ",";
						Query += Helper.IntSQL(Item.Kilometres) + ")";
						SQLiteCmd.CommandText = Query;
						SQLiteCmd.Transaction = SQLiteTrans;
						try
						{
							RowsAffected = SQLiteCmd.ExecuteNonQuery();
							// Any count other than exactly one inserted row is treated as a
							// failure and aborts the whole save, just as an exception would.
							if (RowsAffected != 1)
							{
								try
								{
									SQLiteTrans.Rollback();
								}
								catch (Exception ex2)
								{
									Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
								}
								Response.Code = "-1";
								Response.Msg = "The query '" + Query + "' has inserted " + RowsAffected.ToString() + " rows in the table TbConstructionSites.";
								Console.WriteLine("*** ERROR DATABASE SaveSites(): " + Response.Msg);
								Conn.Close();
								return Response;
							}
						}
						catch (Exception ex)
						{
							// An exception from the insert, as opposed to a wrong row count, takes
							// the same rollback path.
							try
							{
								SQLiteTrans.Rollback();
							}
							catch (Exception ex2)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
							}
							Response.Code = "-1";
							Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
							Console.WriteLine("*** ERROR DATABASE SaveSites(): " + Response.Msg);
							Conn.Close();
							return Response;
						}
					}
				}
				// Commit is reached only when the delete and every insert succeeded, because each
				// failure path has already returned.
				SQLiteTrans.Commit();
				Conn.Close();
			}
			return Response;
		}
		public static List<WorkingPhase> GetWorkingPhases(string site, string stringToSearch)
		{
			// The caller's code stays in site for the exclusion filter below, while this copy is
			// shortened into a prefix.
			string Site = site;
			try
			{
				// A 12-character code loses trailing "000" groups of three, stopping at the first
				// non-zero group. E.g. "123456000000" becomes "123456000", then "123456", and
				// stops because "456" is not "000"; "123000000000" ends as "123". Codes of any
				// other length are used unchanged as the prefix.
				if (Site.Length == 12 && Site.Substring(9, 3) == "000")
				{
					Site = Site.Substring(0, 9);
					if (Site.Substring(6, 3) == "000")
					{
						Site = Site.Substring(0, 6);
						if (Site.Substring(3, 3) == "000")
						{
							Site = Site.Substring(0, 3);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Reached when site is null, since reading its Length throws; the method then
				// returns null without touching the database.
				Console.WriteLine("*** ERROR DATABASE GetWorkingPhases(): Failed to parse construction site. " + ex.Message);
				return null;
			}
			List<WorkingPhase> Response = new List<WorkingPhase>();
			WorkingPhase Item = new WorkingPhase();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbConstructionSites";
					// Matching on the prefix finds every code beneath the site, and excluding the
					// exact original code drops the site's own row, e.g. prefix "123456%" with
					// "123456000000" left out.
					Query += " WHERE ConstructionSiteCode LIKE @SitePrefix";
					Cmd.Parameters.AddWithValue("@SitePrefix", Site + "%");
					Query += " AND ConstructionSiteCode <> @Container"; // No Container
					Cmd.Parameters.AddWithValue("@Container", site);
					if (!string.IsNullOrWhiteSpace(stringToSearch))
					{
						// Parentheses keep the OR inside the search, so the prefix and exclusion
						// conditions still apply to both alternatives. Unlike GetSites, the search
						// here matches the raw ConstructionSiteCode, not the format code.
						Query += " AND (ConstructionSiteCode LIKE @Search OR ConstructionSiteDescription LIKE @Search)";
						Cmd.Parameters.AddWithValue("@Search", "%" + stringToSearch + "%");
					}
					Query += " ORDER BY ConstructionSiteCode";
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						while (Reader.Read())
						{
							Item = new WorkingPhase();
							Item.WorkingPhaseCode = Reader["ConstructionSiteCode"].ToString();
							// The prefix is cut off before formatting, so row "123456001000" under
							// prefix "123456" passes "001000" to Global.GetFormatWorkingPhase.
							Item.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(Reader["ConstructionSiteCode"].ToString().Substring(Site.Length));
							Item.WorkingPhaseDescription = Reader["ConstructionSiteDescription"].ToString();
							Response.Add(Item);
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetWorkingPhases(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
						return null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
		public static WorkingPhase GetWorkingPhase(string site, string phase)
		{
			// Looks up one phase by its full code in TbConstructionSites. A missing row or any
			// failure, including a throw from the Substring below, returns this blank WorkingPhase
			// rather than null.
			WorkingPhase Response = new WorkingPhase();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbConstructionSites WHERE ConstructionSiteCode=@Code";
					Cmd.Parameters.AddWithValue("@Code", phase);
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						if (Reader.Read())
						{
							Response = new WorkingPhase();
							Response.WorkingPhaseCode = Reader["ConstructionSiteCode"].ToString();
							// The prefix length comes from site with dots removed, e.g. "123.456"
							// gives 6, so phase "123456001000" is formatted from "001000". The
							// phase is not checked to start with site; one shorter than that
							// length throws and ends in the catch.
							Response.WorkingPhaseFormatCode = Global.GetFormatWorkingPhase(Reader["ConstructionSiteCode"].ToString().Substring(site.Replace(".", "").Length));
							Response.WorkingPhaseDescription = Reader["ConstructionSiteDescription"].ToString();
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetWorkingPhase(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
					}
				}
				Conn.Close();
			}
			return Response;
		}

		// COST
		public static List<Cost> GetCosts(string position, string stringToSearch)
		{
			// Lists the costs linked to one worker position through TbWorkersCosts, ordered by
			// cost code; null means the query failed.
			List<Cost> Response = new List<Cost>();
			Cost Item = new Cost();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					// The inner join returns a cost once per matching link row, so duplicate
					// position and cost pairs in TbWorkersCosts give duplicate entries, and costs
					// with no link for the position are left out.
					string Query = "SELECT TbCosts.* FROM TbWorkersCosts JOIN TbCosts ON TbWorkersCosts.CostCode=TbCosts.CostCode";
					Query += " WHERE TbWorkersCosts.WorkerPosition=@Position";
					Cmd.Parameters.AddWithValue("@Position", position);
					if (!string.IsNullOrWhiteSpace(stringToSearch))
					{
						// The OR is bracketed so it stays inside the position filter instead of
						// matching costs of every position.
						Query += " AND (TbCosts.CostCode LIKE @Search OR TbCosts.CostDescription LIKE @Search)";
						Cmd.Parameters.AddWithValue("@Search", "%" + stringToSearch + "%");
					}
					Query += " ORDER BY TbCosts.CostCode";
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						while (Reader.Read())
						{
							Item = new Cost();
							Item.CostCode = Reader["CostCode"].ToString();
							Item.CostDescription = Reader["CostDescription"].ToString();
							Item.StarEndRequired = Helper.BoolFromDB(Reader["StarEndRequired"].ToString());
							Response.Add(Item);
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetCosts(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
						return null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
		public static Cost GetCost(string code)
		{
			// Unlike GetSite, a failed query here returns null, while a missing code returns this
			// blank Cost.
			Cost Response = new Cost();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbCosts WHERE CostCode=@Code";
					Cmd.Parameters.AddWithValue("@Code", code);
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						// The loop overwrites Response on each row, so if several rows shared the
						// code, the last one read would be returned.
						while (Reader.Read())
						{
							Response = new Cost();
							Response.CostCode = Reader["CostCode"].ToString();
							Response.CostDescription = Reader["CostDescription"].ToString();
							Response.StarEndRequired = Helper.BoolFromDB(Reader["StarEndRequired"].ToString());
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetCost(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
						return null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
		public static Result SaveCosts(List<Cost> list)
		{
			// Follows the same delete-then-insert transaction pattern as SaveSites, replacing all
			// of TbCosts. TbWorkersCosts is not touched, and because GetCosts joins on it, a link
			// whose cost code is missing from the new list drops out of its results.
			Result Response = new Result { Code = "1", Msg = "" };
			int RowsAffected = 0;
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				SqliteTransaction SQLiteTrans = Conn.BeginTransaction();
				using (SqliteCommand SQLiteCmd = Conn.CreateCommand())
				{
					string Query = "DELETE FROM TbCosts";
					SQLiteCmd.CommandText = Query;
					SQLiteCmd.Transaction = SQLiteTrans;
					try
					{
						SQLiteCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						try
						{
							SQLiteTrans.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						Response.Code = "-1";
						Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
						Console.WriteLine("*** ERROR DATABASE SaveCosts(): " + Response.Msg);
						Conn.Close();
						return Response;
					}
					foreach (Cost Item in list)
					{
						Query = "INSERT INTO TbCosts (CostCode,CostDescription,StarEndRequired) VALUES (";
						Query += Helper.StringSQL(Item.CostCode) + ",";
						Query += Helper.StringSQL(Item.CostDescription) + ",";
						Query += Helper.BoolSQL(Item.StarEndRequired) + ")";
						SQLiteCmd.CommandText = Query;
						SQLiteCmd.Transaction = SQLiteTrans;
						try
						{
							RowsAffected = SQLiteCmd.ExecuteNonQuery();
							if (RowsAffected != 1)
							{
								try
								{
									SQLiteTrans.Rollback();
								}
								catch (Exception ex2)
								{
									Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
								}
								Response.Code = "-1";
								Response.Msg = "The query '" + Query + "' has inserted " + RowsAffected.ToString() + " rows in the table TbCosts.";
								Console.WriteLine("*** ERROR DATABASE SaveCosts(): " + Response.Msg);
								Conn.Close();
								return Response;
							}
						}
						catch (Exception ex)
						{
							try
							{
								SQLiteTrans.Rollback();
							}
							catch (Exception ex2)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
							}
							Response.Code = "-1";
							Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
							Console.WriteLine("*** ERROR DATABASE SaveCosts(): " + Response.Msg);
							Conn.Close();
							return Response;
						}
					}
				}
				SQLiteTrans.Commit();
				Conn.Close();
			}
			return Response;
		}
		public static Result SaveWorkersCosts(List<WorkerCost> list)
		{
			// Replaces every position-to-cost link in TbWorkersCosts with the given list, using
			// the same single-transaction delete and reinsert as SaveSites. These links decide
			// which costs GetCosts returns for a position.
			Result Response = new Result { Code = "1", Msg = "" };
			int RowsAffected = 0;
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				SqliteTransaction SQLiteTrans = Conn.BeginTransaction();
				using (SqliteCommand SQLiteCmd = Conn.CreateCommand())
				{
					string Query = "DELETE FROM TbWorkersCosts";
					SQLiteCmd.CommandText = Query;
					SQLiteCmd.Transaction = SQLiteTrans;
					try
					{
						SQLiteCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						try
						{
							SQLiteTrans.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						Response.Code = "-1";
						Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
						Console.WriteLine("*** ERROR DATABASE SaveWorkersCosts(): " + Response.Msg);
						Conn.Close();
						return Response;
					}
					foreach (WorkerCost Item in list)
					{
						Query = "INSERT INTO TbWorkersCosts (WorkerPosition,CostCode) VALUES (";
						Query += Helper.StringSQL(Item.WorkerPosition) + ",";
						Query += Helper.StringSQL(Item.CostCode) + ")";
						SQLiteCmd.CommandText = Query;
						SQLiteCmd.Transaction = SQLiteTrans;
						try
						{
							RowsAffected = SQLiteCmd.ExecuteNonQuery();
							if (RowsAffected != 1)
							{
								try
								{
									SQLiteTrans.Rollback();
								}
								catch (Exception ex2)
								{
									Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
								}
								Response.Code = "-1";
								Response.Msg = "The query '" + Query + "' has inserted " + RowsAffected.ToString() + " rows in the table TbWorkersCosts.";
								Console.WriteLine("*** ERROR DATABASE SaveWorkersCosts(): " + Response.Msg);
								Conn.Close();
								return Response;
							}
						}
						catch (Exception ex)
						{
							try
							{
								SQLiteTrans.Rollback();
							}
							catch (Exception ex2)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
							}
							Response.Code = "-1";
							Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
							Console.WriteLine("*** ERROR DATABASE SaveWorkersCosts(): " + Response.Msg);
							Conn.Close();
							return Response;
						}
					}
				}
				SQLiteTrans.Commit();
				Conn.Close();
			}
			return Response;
		}
		// TOOL
		public static List<Tool> GetTools(string stringToSearch)
		{
			// Lists tools ordered by code, optionally filtered on code or description with the
			// same %text% wrapping as GetSites; null means the query failed.
			List<Tool> Response = new List<Tool>();
			Tool Item = new Tool();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbTools";
					if (!string.IsNullOrWhiteSpace(stringToSearch))
					{
						Query += " WHERE ToolCode LIKE @Search OR ToolDescription LIKE @Search";
						Cmd.Parameters.AddWithValue("@Search", "%" + stringToSearch + "%");
					}
					Query += " ORDER BY ToolCode";
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						while (Reader.Read())
						{
							Item = new Tool();
							Item.ToolCode = Reader["ToolCode"].ToString();
							Item.ToolDescription = Reader["ToolDescription"].ToString();
							Item.ToolCategory = Reader["ToolCategory"].ToString();
							Response.Add(Item);
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetTools(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
						return null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
		public static Result SaveTools(List<Tool> list)
		{
			// Replaces all of TbTools in one transaction with the same delete, insert and rollback
			// handling as SaveSites; an empty list leaves the table empty.
			Result Response = new Result { Code = "1", Msg = "" };
			int RowsAffected = 0;
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				SqliteTransaction SQLiteTrans = Conn.BeginTransaction();
				using (SqliteCommand SQLiteCmd = Conn.CreateCommand())
				{
					string Query = "DELETE FROM TbTools";
					SQLiteCmd.CommandText = Query;
					SQLiteCmd.Transaction = SQLiteTrans;
					try
					{
						SQLiteCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						try
						{
							SQLiteTrans.Rollback();
						}
						catch (Exception ex2)
						{
							Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
						}
						Response.Code = "-1";
						Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
						Console.WriteLine("*** ERROR DATABASE SaveTools(): " + Response.Msg);
						Conn.Close();
						return Response;
					}
					foreach (Tool Item in list)
					{
						Query = "INSERT INTO TbTools (ToolCode,ToolDescription,ToolCategory) VALUES (";
						Query += Helper.StringSQL(Item.ToolCode) + ",";
						Query += Helper.StringSQL(Item.ToolDescription) + ",";
						Query += Helper.StringSQL(Item.ToolCategory) + ")";
						SQLiteCmd.CommandText = Query;
						SQLiteCmd.Transaction = SQLiteTrans;
						try
						{
							RowsAffected = SQLiteCmd.ExecuteNonQuery();
							if (RowsAffected != 1)
							{
								try
								{
									SQLiteTrans.Rollback();
								}
								catch (Exception ex2)
								{
									Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
								}
								Response.Code = "-1";
								Response.Msg = "The query '" + Query + "' has inserted " + RowsAffected.ToString() + " rows in the table TbTools.";
								Console.WriteLine("*** ERROR DATABASE SaveTools(): " + Response.Msg);
								Conn.Close();
								return Response;
							}
						}
						catch (Exception ex)
						{
							try
							{
								SQLiteTrans.Rollback();
							}
							catch (Exception ex2)
							{
								Console.WriteLine("*** ERROR DATABASE Rollback(): " + ex2.Message);
							}
							Response.Code = "-1";
							Response.Msg = "Failed to execute the query '" + Query + "'. " + ex.Message;
							Console.WriteLine("*** ERROR DATABASE SaveTools(): " + Response.Msg);
							Conn.Close();
							return Response;
						}
					}
				}
				SQLiteTrans.Commit();
				Conn.Close();
			}
			return Response;
		}
		// KIND OF WORK
		public static List<KindOfWork> GetKindOfWorks(string tool, string stringToSearch)
		{
			// Lists kinds of work ordered by code, optionally narrowed by tool category, search
			// text or both; null means the query failed.
			List<KindOfWork> Response = new List<KindOfWork>();
			KindOfWork Item = new KindOfWork();
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
			{
				Conn.Open();
				using (SqliteCommand Cmd = Conn.CreateCommand())
				{
					string Query = "SELECT * FROM TbKindOfWorks";
					// Four cases are handled. Both filters combine with AND and a bracketed OR;
					// only a tool gives an exact ToolCategory match; only a search gives the LIKE
					// pair; neither leaves the table unfiltered. E.g. tool "A" with a blank search
					// returns every kind whose category is exactly "A".
					if (!string.IsNullOrWhiteSpace(tool) && !string.IsNullOrWhiteSpace(stringToSearch))
					{
						Query += " WHERE ToolCategory=@Tool";
						Query += " AND (KindOfWorkCode LIKE @Search OR KindOfWorkDescription LIKE @Search)";
						Cmd.Parameters.AddWithValue("@Tool", tool);
						Cmd.Parameters.AddWithValue("@Search", "%" + stringToSearch + "%");
					}
					else if (!string.IsNullOrWhiteSpace(tool))
					{
						Query += " WHERE ToolCategory=@Tool";
						Cmd.Parameters.AddWithValue("@Tool", tool);
					}
					else if (!string.IsNullOrWhiteSpace(stringToSearch))
					{
						Query += " WHERE KindOfWorkCode LIKE @Search OR KindOfWorkDescription LIKE @Search";
						Cmd.Parameters.AddWithValue("@Search", "%" + stringToSearch + "%");
					}
					Query += " ORDER BY KindOfWorkCode";
					Cmd.CommandText = Query;
					try
					{
						SqliteDataReader Reader = Cmd.ExecuteReader();
						while (Reader.Read())
						{
							// As in the other readers, a new object per row keeps each list entry
							// distinct.
							Item = new KindOfWork();
							Item.KindOfWorkCode = Reader["KindOfWorkCode"].ToString();
							Item.KindOfWorkDescription = Reader["KindOfWorkDescription"].ToString();
							Item.ToolCategory = Reader["ToolCategory"].ToString();
							Response.Add(Item);
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("*** ERROR DATABASE GetKindOfWorks(): Failed to execute the query '" + Query + "'. " + ex.Message);
						Conn.Close();
						return null;
					}
				}
				Conn.Close();
			}
			return Response;
		}
	}
}
