/*
 * Maps rows of the files table to entities that hold a path and a serialized metadata string, with
 * static methods that read and write through Database.Get and Database.Execute. Query parameters
 * follow the SQL as alternating name and value arguments. The size column is never read or written
 * here, so inserted rows keep its default of 0.
 */
using System.Collections.Generic;

namespace Connect.Dal
{
    public class MetaFileEntity
    {
        public string filePath { get; set; }
        public string metaFileSerialized { get; set; }

        public static IList<MetaFileEntity> Get()
        {
            var list = new List<MetaFileEntity>();

            // The reader is disposed when the loop ends, and a NULL metaFileObject comes back as
            // an empty string because DBNull converts to empty text.
            using (var dataReader = Database.Get("SELECT * FROM files;"))
            while (dataReader.Read())
            {
                var file = dataReader["filePath"].ToString();
                var metaFileObject = dataReader["metaFileObject"].ToString();
                var entity = new MetaFileEntity
                {
                    filePath = file,
                    metaFileSerialized = metaFileObject
                };
                list.Add(entity);
            }
            return list;
        }

        public static IList<string> GetFilePaths()
        {
            var list = new List<string>();

            using (var dataReader = Database.Get("SELECT filePath FROM files;"))
            while (dataReader.Read())
            {
                var file = dataReader["filePath"].ToString();
                list.Add(file);
            }
            return list;
        }

        public static void Insert(MetaFileEntity entity)
        {

            // INSERT OR IGNORE keeps any existing row with the same filePath, so inserting a
            // duplicate path is silently dropped and Update is needed to change it.
            Database.Execute("INSERT OR IGNORE INTO files (filePath,metaFileObject) " +
                    "VALUES (@file,@metaFileObject)",
                    "file", entity.filePath, "metaFileObject", entity.metaFileSerialized);

        }

        public static void Update(MetaFileEntity entity)
        {

            // Only metaFileObject changes, and a path with no row updates nothing without raising
            // an error.
            Database.Execute("UPDATE files SET metaFileObject = @metaFileObject WHERE filePath = @file;",
                    "file", entity.filePath, "metaFileObject", entity.metaFileSerialized);

        }

        public static void Remove(MetaFileEntity entity)
        {
            Remove(entity.filePath);
        }

        public static void Remove(string filePath)
        {
            Database.Execute("DELETE FROM files WHERE filePath = @file;",
                    "file", filePath);

        }

        public static bool Exists(string filePath)
        {
            // HasRows is true when at least one matching row exists.
            using (var dataReader = Database.Get("SELECT filePath FROM files WHERE filePath = @file;",
                    "file", filePath))
            return dataReader.HasRows;
        }
    }
}
