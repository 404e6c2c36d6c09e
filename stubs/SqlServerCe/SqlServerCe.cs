// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which exists only on Windows: hands
// the work on to SQLite through Mono.Data.Sqlite and translates the SQL CE forms SQLite lacks.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public class SqlCeException : Exception
	{
		internal SqlCeException(Exception e) : base(e.Message, e)
		{
		}
	}

	[Flags]
	public enum ResultSetOptions
	{
		None = 0,
		Scrollable = 1,
		Updatable = 2
	}

	public class SqlCeConnection
	{
		internal SqliteConnection conn;
		private string db;

		// Only the Data Source is handed on: SQLite here has no encryption for Password/Encrypt.
		public SqlCeConnection(string connectionString)
		{
			DbConnectionStringBuilder b = new DbConnectionStringBuilder();
			b.ConnectionString = connectionString;
			db = ((string)b["Data Source"]).Replace('\\', Path.DirectorySeparatorChar);
		}

		public string Database
		{
			get { return db; }
		}

		/// <summary>
		/// A missing file gives a new empty database here, because SQLite creates it on open,
		/// whereas SQL Server Compact throws a SqlCeException.
		/// </summary>
		public void Open()
		{
			conn = new SqliteConnection("Data Source=" + db);
			conn.Open();
		}

		public void Close()
		{
			if(conn != null) conn.Close();
			conn = null;
		}
	}

	public class SqlCeEngine
	{
		private string connString;

		public SqlCeEngine(string connectionString)
		{
			connString = connectionString;
		}

		// Opening creates the file, and leaves an existing one as it is.
		public void CreateDatabase()
		{
			SqlCeConnection c = new SqlCeConnection(connString);
			c.Open();
			c.Close();
		}
	}

	public class SqlCeParameter
	{
		public string ParameterName;
		public object Value;
	}

	public class SqlCeParameterCollection : List<SqlCeParameter>
	{
		/// <summary>
		/// These overloads ignore the type and size, since this stub's parameter has no place for
		/// them, whereas the real collection sets both on the new parameter.
		/// </summary>
		public SqlCeParameter Add(string name, SqlDbType type)
		{
			return AddWithValue(name, null);
		}

		public SqlCeParameter Add(string name, SqlDbType type, int size)
		{
			return AddWithValue(name, null);
		}

		public SqlCeParameter AddWithValue(string name, object value)
		{
			SqlCeParameter p = new SqlCeParameter();
			p.ParameterName = name;
			p.Value = value;
			base.Add(p);
			return p;
		}
	}

	public class SqlCeCommand
	{
		// Pairs of SQL CE form and SQLite replacement.
		private static readonly string[] forms = {
			@"INFORMATION_SCHEMA\.TABLES", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type='table')",
			"@@IDENTITY", "last_insert_rowid()",
			@"DATALENGTH\(", "length(",
			"int IDENTITY NOT NULL PRIMARY KEY", "INTEGER PRIMARY KEY AUTOINCREMENT",
			@"nVarChar\(\d+\)", "$0 COLLATE NOCASE"
		};

		public string CommandText;
		public SqlCeConnection Connection;
		public SqlCeParameterCollection Parameters = new SqlCeParameterCollection();

		public SqlCeCommand(string commandText, SqlCeConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
		}

		private SqliteCommand Prepare(string sql)
		{
			for(int i = 0; i < forms.Length; i += 2)
				sql = Regex.Replace(sql, forms[i], forms[i + 1], RegexOptions.IgnoreCase);
			SqliteCommand c = new SqliteCommand(sql, Connection.conn);
			foreach(SqlCeParameter p in Parameters)
				c.Parameters.AddWithValue(p.ParameterName, p.Value);
			return c;
		}

		public int ExecuteNonQuery()
		{
			try
			{
				using(SqliteCommand c = Prepare(CommandText))
					return c.ExecuteNonQuery();
			}
			catch(SqliteException e)
			{
				throw new SqlCeException(e);
			}
		}

		// The rows are read into memory; an updatable set also keeps each row's rowid and table.
		public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
		{
			SqlCeResultSet rs = new SqlCeResultSet();
			rs.conn = Connection;
			string sql = CommandText.TrimStart();
			int o = 0;
			if((options & ResultSetOptions.Updatable) != 0)
			{
				sql = "SELECT rowid," + sql.Substring(6);
				rs.table = Regex.Match(sql, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
				o = 1;
			}
			try
			{
				using(SqliteCommand c = Prepare(sql))
				using(SqliteDataReader r = c.ExecuteReader())
				{
					rs.names = new string[r.FieldCount - o];
					for(int i = 0; i < rs.names.Length; i++)
						rs.names[i] = r.GetName(i + o);
					while(r.Read())
					{
						object[] row = new object[rs.names.Length];
						for(int i = 0; i < row.Length; i++)
							row[i] = r.GetValue(i + o);
						rs.rows.Add(row);
						rs.ids.Add(o == 1 ? r.GetInt64(0) : 0);
					}
				}
			}
			catch(SqliteException e)
			{
				throw new SqlCeException(e);
			}
			return rs;
		}

		public void Dispose()
		{
		}
	}

	public class SqlCeUpdatableRecord
	{
		internal object[] v;

		internal SqlCeUpdatableRecord(object[] values)
		{
			v = values;
		}

		public void SetString(int i, string value)
		{
			v[i] = value;
		}

		public void SetSqlBinary(int i, SqlBinary value)
		{
			v[i] = value.IsNull ? (object)DBNull.Value : value.Value;
		}

		public bool IsDBNull(int i)
		{
			return v[i] is DBNull;
		}

		public string GetString(int i)
		{
			return (string)v[i];
		}

		public int GetInt32(int i)
		{
			return Convert.ToInt32(v[i]);
		}

		public decimal GetDecimal(int i)
		{
			return Convert.ToDecimal(v[i]);
		}

		public DateTime GetDateTime(int i)
		{
			return Convert.ToDateTime(v[i]);
		}

		public SqlBinary GetSqlBinary(int i)
		{
			return new SqlBinary(v[i] as byte[]);
		}

		/// <summary>
		/// A null buffer makes Array.Copy throw here, whereas the ADO.NET data readers return the
		/// field's full length for a null buffer.
		/// </summary>
		public long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length)
		{
			byte[] b = (byte[])v[i];
			length = (int)Math.Min(length, b.Length - offset);
			Array.Copy(b, offset, buffer, bufferOffset, length);
			return length;
		}
	}

	// Rows in memory; Insert, Update and Delete are applied to the table by rowid.
	public class SqlCeResultSet : SqlCeUpdatableRecord
	{
		internal SqlCeConnection conn;
		internal string table;
		internal string[] names;
		internal List<object[]> rows = new List<object[]>();
		internal List<long> ids = new List<long>();
		private int pos = -1;

		internal SqlCeResultSet() : base(null)
		{
		}

		public bool Read()
		{
			return Move(pos + 1);
		}

		public bool ReadFirst()
		{
			return Move(0);
		}

		private bool Move(int p)
		{
			pos = Math.Min(p, rows.Count);
			v = pos < rows.Count ? rows[pos] : null;
			return v != null;
		}

		public SqlCeUpdatableRecord CreateRecord()
		{
			return new SqlCeUpdatableRecord(new object[names.Length]);
		}

		public void Insert(SqlCeUpdatableRecord record)
		{
			Exec("INSERT INTO " + table + " (" + string.Join(",", names) + ") VALUES (" + List("@p{0}") + ")", record.v);
		}

		public void Update()
		{
			Exec("UPDATE " + table + " SET " + List("{1}=@p{0}") + " WHERE rowid=@id", v);
		}

		public void Delete()
		{
			Exec("DELETE FROM " + table + " WHERE rowid=@id", v);
		}

		private string List(string format)
		{
			string[] s = new string[names.Length];
			for(int i = 0; i < s.Length; i++)
				s[i] = string.Format(format, i, names[i]);
			return string.Join(",", s);
		}

		private void Exec(string sql, object[] values)
		{
			SqlCeCommand c = new SqlCeCommand(sql, conn);
			for(int i = 0; i < values.Length; i++)
				c.Parameters.AddWithValue("@p" + i, values[i]);
			c.Parameters.AddWithValue("@id", pos < ids.Count ? ids[pos] : 0);
			c.ExecuteNonQuery();
		}

		public void Close()
		{
		}

		public void Dispose()
		{
		}
	}
}
