/*
 * Defines an abstract database backend whose static Get and Execute forward each call to the one
 * instance in the shared database field, which must be set before either is used. A subclass
 * supplies open, close, checkIfExists, get and execute; upgradeDatabase runs createSchemas, which
 * checks the SQLite catalog and creates the files table and its path index only when that table is
 * missing.
 */
using System.Data.Common;
using NLog;
namespace Connect.Dal
{
    public abstract class Database
    {
        protected static Database database;
        private static NLog.Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "WebEdit");

        public abstract void open(string dbPath);

        public abstract void close();

        public abstract void checkIfExists(string dbPath);

        public abstract DbDataReader get(string sql, params object[] strings);

        public abstract void execute(string sql, params object[] strings);

        public static DbDataReader Get(string sql, params object[] strings)
        {
            return database.get(sql, strings);
        }

        public static void Execute(string sql, params object[] strings)
        {
            database.execute(sql, strings);
        }

        protected void upgradeDatabase()
        {
            createSchemas();
        }

        protected void createSchemas()
        {
            bool hasTable;
            // HasRows is read inside the using block, so the catalog reader is closed before any
            // execute runs.
            using (var catalog = get("SELECT name FROM sqlite_master WHERE type='table' AND name='files';"))
                hasTable = catalog.HasRows;
            if (!hasTable)
            {
                _log.Warn("Database: creating table 'files'");
                execute(@"CREATE TABLE files (
                            filePath TEXT PRIMARY KEY,
                            metaFileObject TEXT,
                            size INTEGER DEFAULT 0
                            )");
                execute("CREATE INDEX pathIndex ON files(filePath);");
            }
        }
    }
}
