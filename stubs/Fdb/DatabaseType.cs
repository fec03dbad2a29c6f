// Stand-in for the maker's Fdb library (not available): the kinds of database a context can
// name. Only MySql (MariaDB) is actually served by this replacement.
namespace Fdb
{
    public enum DatabaseType
    {
        MySql,
        SQLite
    }
}
