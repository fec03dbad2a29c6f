// Stand-in for the maker's Fdb library (not available): a database context that reads a
// connectionStrings entry by name and hands out data-access objects bound to it.
using System.Configuration;
using Fdb.DAL;

namespace Fdb
{
    public class BaseDbContext
    {
        /// <summary>
        /// The database type of the last context built from a connectionStrings entry.
        /// </summary>
        public static DatabaseType _DatabaseType;

        private readonly string _ConnectionString;

        public BaseDbContext()
        {
        }

        /// <summary>
        /// name is a connectionStrings entry of the application's config; its providerName
        /// decides the database type. A name that is no entry is taken as the connection string.
        /// </summary>
        public BaseDbContext(string name)
        {
            _ConnectionString = name;
            ConnectionStringSettings entry = string.IsNullOrEmpty(name) ? null : ConfigurationManager.ConnectionStrings[name];
            if (entry != null)
            {
                _ConnectionString = entry.ConnectionString;
                string provider = entry.ProviderName ?? "";
                _DatabaseType = provider.IndexOf("SQLite", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DatabaseType.SQLite : DatabaseType.MySql;
            }
        }

        public BaseDbLogic FetchBaseDbLogic()
        {
            return new BaseDbLogic() { ConnectionString = _ConnectionString, DatabaseType = _DatabaseType };
        }

        public Logic<T> FetchDbLogic<T>() where T : new()
        {
            return new Logic<T>() { ConnectionString = _ConnectionString, DatabaseType = _DatabaseType };
        }
    }
}
