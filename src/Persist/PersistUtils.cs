/*
 * Stores typed key/value records in one SQL Server CE table, DB, keyed by Data_Type and Data_Key
 * with a binary Data_Value. A lazily created singleton builds the connection string once, creates
 * the database file and the table if they are missing, and from then on every operation opens its
 * own connection and closes it in a finally block. Record supplies the row type and the encryption
 * used by SetRecordEncrypted. Separately, a static background thread runs delegates queued through
 * QueueUpdate one at a time, oldest first.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.WindowsCE.Forms;
using System.Data.SqlServerCe;

using Prireria.DotNetUtils;

namespace Prireria.JiveTalk.Persist
{
	public class PersistUtils
	{
		private string connString;

		private static PersistUtils _instance;
		public static PersistUtils INSTANCE
		{
			get
			{
				if(_instance == null) _instance = new PersistUtils();
				return _instance;
			}
		}

		/// <summary>
		/// Builds the password from every fourth character of the device ID, starting at index 0.
		/// For a 10-character ID, characters 0, 4 and 8 are used. When JiveTalkParams.IsSmartphone
		/// is true, Encrypt=TRUE is left out.
		/// </summary>
		private string buildDBParam()
		{
			string ID = Win32.GetDeviceIDAsString("jtdatabase");
			StringBuilder pwdBuilder = new StringBuilder();
			for(int i = 0; i < ID.Length; i += 4)
			{
				pwdBuilder.Append(ID[i]);
			}

			if(JiveTalkParams.IsSmartphone)
				return "Data Source = " + DBPath + "; Password='" + pwdBuilder.ToString() + "';";
			else
				return "Data Source = " + DBPath + "; Password='" + pwdBuilder.ToString() + "'; Encrypt=TRUE;";
		}

		private string DBPath {
			get { return JiveTalkParams.AssemblyDirectory + "\\JiveTalk.sdf"; }
		}

		private PersistUtils()
		{
			connString = buildDBParam();

			SqlCeConnection conn = new SqlCeConnection(connString);
			
			// This connection is never opened; it only resolves the database file path from the
			// connection string. The file must exist before CheckCreateTable connects to it.
			if(!File.Exists(conn.Database))
			{
				SqlCeEngine engine = new SqlCeEngine(connString);
				engine.CreateDatabase();
			}

			// The column order here must match the positions SetRecord writes by index: 0 type, 1
			// key, 2 value.
			CheckCreateTable("DB", "CREATE TABLE DB (\n" +
				"Data_Type nVarChar(40) NOT NULL,\n" +
				"Data_Key nVarChar(100) NOT NULL,\n" +
				"Data_Value IMAGE NOT NULL)");

		}

		/// <summary>
		/// Removes every row of every type and logs the count; the table itself remains.
		/// </summary>
		public void WipeDB()
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();

				SqlCeCommand cmd = new SqlCeCommand("DELETE FROM DB", conn);
				int affected = cmd.ExecuteNonQuery();
				Log.info(string.Format("{0} Records Deleted", affected));

			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Checks INFORMATION_SCHEMA first, so an absent table is a no-op rather than a DROP error.
		/// Unlike CheckCreateTable, SQL errors reach the caller.
		/// </summary>
		public void CheckDropTable(string table)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();
				string q = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@table";
				SqlCeCommand cmd = new SqlCeCommand(q, conn);
				cmd.Parameters.AddWithValue("@table", table ?? "");
				rset = cmd.ExecuteResultSet(ResultSetOptions.None);
				if(!rset.Read())
				{
					// no table, done
					return;
				}

				// drop table
				string dq = "DROP TABLE " + table;
				cmd = new SqlCeCommand(dq, conn);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Runs createScript only when no table of that name exists, so repeated startup calls are
		/// harmless. A SqlCeException is logged instead of thrown.
		/// </summary>
		public void CheckCreateTable(string table, string createScript)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();
				string q = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@table";
				SqlCeCommand cmd = new SqlCeCommand(q, conn);
				cmd.Parameters.AddWithValue("@table", table ?? "");
				rset = cmd.ExecuteResultSet(ResultSetOptions.None);
				if(rset.Read())
				{
					// already created, done
					return;
				}

				cmd = new SqlCeCommand(createScript, conn);
				cmd.ExecuteNonQuery();

			}
			catch(SqlCeException ex)
			{
				Log.error(ex);
			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Stores the text as plain UTF-8 bytes; Record.ValueAsString reads it back.
		/// </summary>
		public void SetRecord(string type, string key, string value, out bool isAdded)
		{
			this.SetRecord(type, key, System.Text.Encoding.UTF8.GetBytes(value), out isAdded);
		}

		/// <summary>
		/// Stores the value through Record.encryptString; Record.DecryptedString reads it back.
		/// </summary>
		public void SetRecordEncrypted(string type, string key, string value, out bool isAdded)
		{
			this.SetRecord(type, key, Record.encryptString(value), out isAdded);
		}

		/// <summary>
		/// Throws the cause when the open fails, after closing the connection.
		/// </summary>
		public SqlCeConnection OpenConnection()
		{
			// On success the returned connection is open and owned by the caller, who must close
			// it.
			SqlCeConnection conn = null;
			try
			{
				conn = new SqlCeConnection(connString);
				conn.Open();
				return conn;
			}
			catch(Exception ex)
			{
				if(conn != null)
					conn.Close();
				throw;
			}
		}

		/// <summary>
		/// Expects a command on a connection the caller already opened. Returns the new identity,
		/// or -1 when the command did not affect exactly one row or no identity row came back.
		/// </summary>
		public int InsertRecordAndGetIdentity(SqlCeCommand cmd)
		{
			if(1 != cmd.ExecuteNonQuery())
			{
				Log.error("Unable to insert record: " + cmd.CommandText);
				return -1;
			}

			// Uses the insert's own connection, since @@IDENTITY reports the last identity
			// generated in that session.
			SqlCeCommand idcmd = new SqlCeCommand("SELECT @@IDENTITY", cmd.Connection);
			SqlCeResultSet rs = idcmd.ExecuteResultSet(ResultSetOptions.Scrollable);
			if(!rs.ReadFirst())
			{
				Log.error("Unable to get identity from query " + cmd.CommandText);
				return -1;
			}
			// @@IDENTITY is read as a decimal and narrowed to int.
			int id = (int)rs.GetDecimal(0);
			rs.Close();
			rs.Dispose();
			return id;
		}

		/// <summary>
		/// Upserts the (type, key) row. When no row matches, it inserts one and sets isAdded to
		/// true. Otherwise it overwrites Data_Value in place and sets isAdded to false. The lookup
		/// treats a null type or key as an empty string.
		/// </summary>
		public void SetRecord(string type, string key, byte[] value, out bool isAdded)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();
				SqlCeCommand cmd = new SqlCeCommand("SELECT Data_Type, Data_Key, Data_Value FROM DB WHERE Data_Type=@type AND Data_Key=@key", conn);
				cmd.Parameters.AddWithValue("@type", type ?? "");
				cmd.Parameters.AddWithValue("@key", key ?? "");
				rset = cmd.ExecuteResultSet(ResultSetOptions.Updatable | ResultSetOptions.Scrollable);
				if(!rset.ReadFirst())
				{
					// no records - insert
					SqlCeUpdatableRecord rec = rset.CreateRecord();
					// Columns are set by position, following the SELECT order.
					rec.SetString(0, type);
					rec.SetString(1, key);
					rec.SetSqlBinary(2, new System.Data.SqlTypes.SqlBinary(value));
					rset.Insert(rec);
					isAdded = true;
				}
				else
				{
					// update
					rset.SetSqlBinary(2, new System.Data.SqlTypes.SqlBinary(value));
					rset.Update();
					isAdded = false;
				}
			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Deletes every row of one type and logs how many went; other types are untouched.
		/// </summary>
		public void DeleteAllRecords(string type)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();

				SqlCeCommand cmd = new SqlCeCommand("DELETE FROM DB WHERE Data_Type=@type", conn);
				cmd.Parameters.AddWithValue("@type", type ?? "");
				int affected = cmd.ExecuteNonQuery();
				Log.info(string.Format("{0} Records Deleted", affected));

			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Returns false when no row matches; otherwise deletes the first match through the
		/// updatable result set and returns true.
		/// </summary>
		public bool DeleteRecord(string type, string key)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();
				SqlCeCommand cmd = new SqlCeCommand("SELECT Data_Type, Data_Key, Data_Value FROM DB WHERE Data_Type=@type AND Data_Key=@key", conn);
				cmd.Parameters.AddWithValue("@type", type ?? "");
				cmd.Parameters.AddWithValue("@key", key ?? "");
				rset = cmd.ExecuteResultSet(ResultSetOptions.Updatable | ResultSetOptions.Scrollable);
				if(!rset.ReadFirst())
				{
					return false;
				}
				rset.Delete();
				return true;
			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Returns null when no row matches; otherwise a Record with the requested type and key and
		/// the stored bytes.
		/// </summary>
		public Record GetRecord(string type, string key)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();
				SqlCeCommand cmd = new SqlCeCommand("SELECT Data_Value FROM DB WHERE Data_Type=@type AND Data_Key=@key", conn);
				cmd.Parameters.AddWithValue("@type", type ?? "");
				cmd.Parameters.AddWithValue("@key", key ?? "");
				rset = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
				bool hasMore = rset.ReadFirst();
				Record r = null;
				if(hasMore)
				{
					r = new Record();
					r.Type = type;
					r.Key = key;

					System.Data.SqlTypes.SqlBinary bin = rset.GetSqlBinary(0);
					r.Value = bin.Value;
				}
				return r;
			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Returns all records of one type in the order the query yields them, or an empty list
		/// when there are none.
		/// </summary>
		public List<Record> LoadAllRecords(string type)
		{
			SqlCeConnection conn = null;
			SqlCeResultSet rset = null;
			try
			{
				conn = OpenConnection();
				// DATALENGTH is selected so each value's byte count is known first and its buffer
				// can be sized exactly.
				SqlCeCommand cmd = new SqlCeCommand("SELECT Data_Key, DATALENGTH(Data_Value), Data_Value FROM DB WHERE Data_Type=@type", conn);
				cmd.Parameters.AddWithValue("@type", type ?? "");
				rset = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
				bool hasMore = rset.ReadFirst();
				List<Record> res = new List<Record>();
				while(hasMore)
				{
					Record r = new Record();
					r.Type = type;
					r.Key = rset.GetString(0);

					int length = rset.GetInt32(1);
					byte[] value = new byte[length];
					int c = (int)rset.GetBytes(2, 0L, value, 0, length);
					// Keeps reading from offset c until the buffer is full. For example, with
					// length 10000 and a first read of 8000, the next call reads the remaining
					// 2000 from offset 8000.
					while(c < length)
					{
						c += (int)rset.GetBytes(2, c, value, c, length - c);
					}
					r.Value = value;

					res.Add(r);
					hasMore = rset.Read();
				}
				return res;
			}
			finally
			{
				if(rset != null) rset.Close();
				if(conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Pairs a queued delegate with a text description.
		/// </summary>
		private struct UpdateDelegateStruct
		{
			internal InvokeDelegate del;
			internal string desc;
		}

		/// <summary>
		/// Shared by QueueUpdate callers and the worker thread. Adds, reads and removals take a
		/// lock on this list.
		/// </summary>
		private static List<UpdateDelegateStruct> _dbUpdateDelegates = new List<UpdateDelegateStruct>();
		/// <summary>
		/// QueueUpdate signals this to wake the worker before its 10-second timeout.
		/// </summary>
		private static AutoResetEvent _dbUpdateNotifier = new AutoResetEvent(false);

		/// <summary>
		/// Starts the worker once, the first time the class is used. As a background thread, it
		/// does not keep the process alive at exit.
		/// </summary>
		static PersistUtils()
		{
			Thread logThread = new Thread(new ThreadStart(run_db_update_loop));
			logThread.Name = "ChatLogThread";
			logThread.IsBackground = true;
			logThread.Start();
		}

		/// <summary>
		/// Runs delegates strictly in sequence. An entry is removed only after its delegate returns
		/// or throws. A thrown exception is logged and the next entry still runs.
		/// </summary>
		private static void run_db_update_loop()
		{
			while(true)
			{

				while(_dbUpdateDelegates.Count > 0)
				{
					UpdateDelegateStruct us;
					lock(_dbUpdateDelegates) us = _dbUpdateDelegates[0];
					try
					{
						us.del();
					}
					catch(Exception e)
					{
						Log.error("run delegate failed: " + us, e);
					}
					finally
					{
						lock(_dbUpdateDelegates) _dbUpdateDelegates.RemoveAt(0);
					}
				}

				// Sleeps until signalled or 10000 ms pass, then drains the queue again.
				_dbUpdateNotifier.WaitOne(10000, false);
			}
		}

		/// <summary>
		/// The delegate runs later on the worker thread, not on the caller's thread, after every
		/// entry queued before it.
		/// </summary>
		internal static void QueueUpdate(InvokeDelegate del, string desc)
		{
			UpdateDelegateStruct us;
			us.del = del;
			us.desc = desc;
			lock(_dbUpdateDelegates) _dbUpdateDelegates.Add(us);
			_dbUpdateNotifier.Set();
		}
	}
}
