/*
 * Opens and queries a SQLite file through Mono.Data.Sqlite as the platform's Database
 * implementation. Create stores a new instance in the shared database field and opens it. Opening
 * creates the file if missing, connects, then upgrades the schema. Queries and commands take SQL
 * plus alternating name/value arguments that become parameters.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;
using NLog;

namespace Connect.Dal.Mac {
	public class MonoSQLiteDB : Database {
		private SqliteConnection db;
		//get a logger for this class
		private static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "WebEdit");

		public static void Create(String dbPath) {
			database = new MonoSQLiteDB();
			database.open(dbPath);
		}

		public override void open(String dbPath) {
			// A second open call does nothing, even with another path, so the first file stays in
			// use.
			if (db == null) {
				_log.Info("Using Mono.Data.Sqlite database file: {0}", dbPath);
				checkIfExists(dbPath);
				db = new SqliteConnection("Data Source="+ dbPath + ";Version=3;");
				db.Open();
                // Runs only after Open succeeds, since the upgrade uses the live connection.
                upgradeDatabase();
			}
		}

		public override void close() {
			db.Close();
			database = null;
		}


		public override void checkIfExists(String dbPath) {
			//connection automatically creates the database if it doesn't exist
			if (!System.IO.File.Exists(dbPath)) {
				_log.Warn("Database doesn't exist. Creating...");
				SqliteConnection.CreateFile(dbPath);
			}
		}

		public override DbDataReader get(string sql, params Object[] strings) {
			// Disposing the command while its reader is open leaves the command to the reader's Close.
			using (SqliteCommand command = new SqliteCommand(sql, db)) {
				ArrayList parameters = getParameterList(strings);
				if (parameters != null) {
					command.Parameters.AddRange(parameters.ToArray());
				}
				// The caller owns the returned reader and must close it.
				return command.ExecuteReader();
			}
		}

		public override void execute(string sql, params Object[] strings) {
			ArrayList parameters = getParameterList(strings);
			_log.Debug("Database: executing SQL command: {0}; Parameters: {1}", sql, parameters);
			using (SqliteCommand command = new SqliteCommand(sql, db)) {
				if (parameters != null) {
					command.Parameters.AddRange(parameters.ToArray());
				}
				command.ExecuteNonQuery();
			}
		}

		private ArrayList getParameterList(params Object[] strings) {
			// For example, ("@id", 5, "@name", "x") gives two parameters, while an odd count
			// throws before any command runs.
			if (strings.Count() % 2 != 0) {
				throw new Exception("Parameter List is not an even number");
			}
			ArrayList parameters = new ArrayList();
			for (int i = 0; i < strings.Count(); i += 2) {
				parameters.Add(new SqliteParameter(strings[i].ToString(), strings[i+1]));
			}
			return parameters;
		}
	}
}
