// Stand-in for the maker's Fdb library (not available): plain SQL access over
// MySql.Data.MySqlClient (MariaDB). Parameters are named "@key" after the NHashtable keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Futil;
using MySql.Data.MySqlClient;

namespace Fdb.DAL
{
    public class BaseDbLogic
    {
        private string _ConnectionString;

        public DatabaseType DatabaseType { get; set; }

        /// <summary>
        /// A connection string, or the name of a connectionStrings entry (resolved to its string).
        /// </summary>
        public string ConnectionString
        {
            get { return _ConnectionString; }
            set
            {
                ConnectionStringSettings entry = string.IsNullOrEmpty(value) ? null : ConfigurationManager.ConnectionStrings[value];
                _ConnectionString = entry != null ? entry.ConnectionString : value;
            }
        }

        public bool IsTableExist(string tableName)
        {
            NHashtable parms = new NHashtable();
            parms.Add("tablename", tableName);
            object count = FetchDataObject("select count(*) from information_schema.tables where table_schema = database() and lower(table_name) = lower(@tablename)", parms);
            return Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// One page of rows: PageIndex counts from 1, PageSize 0 gives every row.
        /// </summary>
        public DataTable FetchDataTable(PagedQuery query)
        {
            string sql = "select " + (string.IsNullOrEmpty(query.FieldIDS) ? "*" : query.FieldIDS)
                + " from " + query.TableName + " t " + query.JoinStr
                + (string.IsNullOrEmpty(query.WhereClause) ? "" : " where " + query.WhereClause)
                + (string.IsNullOrEmpty(query.SortClause) ? "" : " order by " + query.SortClause);
            if (query.PageSize > 0)
            {
                sql += " limit " + ((long)(Math.Max(query.PageIndex, 1) - 1) * query.PageSize) + "," + query.PageSize;
            }
            return FetchDataTable(sql, query.ParamList);
        }

        public int FetchCount(PagedQuery query)
        {
            string sql = "select count(*) from " + query.TableName + " t " + query.JoinStr
                + (string.IsNullOrEmpty(query.TMPWhereClause) ? "" : " where " + query.TMPWhereClause);
            return Convert.ToInt32(FetchDataObject(sql, query.TMPParamList));
        }

        public DataTable FetchDataTable(string sql, NHashtable parms)
        {
            using (MySqlConnection conn = OpenConnection())
            using (MySqlCommand cmd = MakeCommand(conn, sql, parms))
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public int FetchCount(string sql)
        {
            return Convert.ToInt32(FetchDataObject(sql, null));
        }

        public object FetchDataObject(string sql, NHashtable parms)
        {
            using (MySqlConnection conn = OpenConnection())
            using (MySqlCommand cmd = MakeCommand(conn, sql, parms))
            {
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Inserts the keys as columns; ID is the new auto-increment id.
        /// </summary>
        public ExecuteResult Insert(string tableName, NHashtable values)
        {
            List<string> columns = new List<string>();
            List<string> names = new List<string>();
            foreach (object key in values.Keys)
            {
                columns.Add("`" + key + "`");
                names.Add("@" + key);
            }
            return ExecuteSQLWithResult("insert into " + tableName + " (" + string.Join(",", columns)
                + ") values (" + string.Join(",", names) + ")", values);
        }

        /// <summary>
        /// Sets every key to its value; whereClause is appended as given (" where ...") and may
        /// use the same parameters.
        /// </summary>
        public ExecuteResult Update(string tableName, NHashtable values, string whereClause)
        {
            List<string> sets = new List<string>();
            foreach (object key in values.Keys)
            {
                sets.Add("`" + key + "`=@" + key);
            }
            return ExecuteSQLWithResult("update " + tableName + " set " + string.Join(",", sets) + " " + whereClause, values);
        }

        /// <summary>
        /// Runs a statement; a failure gives Success false and the message, never an exception.
        /// </summary>
        public ExecuteResult ExecuteSQLWithResult(string sql, NHashtable parms)
        {
            ExecuteResult result = new ExecuteResult();
            try
            {
                using (MySqlConnection conn = OpenConnection())
                using (MySqlCommand cmd = MakeCommand(conn, sql, parms))
                {
                    cmd.ExecuteNonQuery();
                    result.Success = true;
                    result.ID = cmd.LastInsertedId;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ResultString = ex.Message;
            }
            return result;
        }

        private MySqlConnection OpenConnection()
        {
            MySqlConnection conn = new MySqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        private static MySqlCommand MakeCommand(MySqlConnection conn, string sql, Hashtable parms)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            if (parms != null)
            {
                foreach (DictionaryEntry entry in parms)
                {
                    cmd.Parameters.AddWithValue("@" + entry.Key, entry.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }
    }
}
