/*
 * Names the private folder kinds: file edits, their backups, and logs.
 */
namespace Connect.Bll
{
    public static class StaticEnums
    {
        public enum PrivateFolders { fileEdits, backupEdits, logs }
    }
}
