// Stand-in for the maker's Fdb library (not available): table access for a model class T.
// The table is named after the class, its columns are T's public properties and its key is
// the property marked [DbKey].
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Fdb.DAL;
using Futil;

namespace Fdb
{
    public class Logic<T> : BaseDbLogic where T : new()
    {
        private static readonly PropertyInfo[] Columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType)).ToArray();

        private static readonly PropertyInfo Key = Columns.FirstOrDefault(p => p.IsDefined(typeof(DbKeyAttribute), true))
            ?? Columns.FirstOrDefault(p => p.Name.Equals("ID", StringComparison.OrdinalIgnoreCase));

        private static readonly string Table = typeof(T).Name;

        /// <summary>
        /// The first row matching every property that is set (a non-null value; a non-nullable
        /// value type only when it is not its default), or null.
        /// </summary>
        public T Fetch(T model)
        {
            return FetchList(model).FirstOrDefault();
        }

        public T Fetch(long id)
        {
            NHashtable parms = new NHashtable();
            parms.Add(Key.Name, id);
            return FetchList("select * from `" + Table + "` where `" + Key.Name + "`=@" + Key.Name, parms).FirstOrDefault();
        }

        public T Fetch(string sql)
        {
            return FetchList(sql).FirstOrDefault();
        }

        public List<T> FetchList()
        {
            return FetchList("select * from `" + Table + "`" + OrderByKey(), null);
        }

        public List<T> FetchList(T model)
        {
            NHashtable parms = new NHashtable();
            List<string> conditions = new List<string>();
            foreach (PropertyInfo p in Columns)
            {
                object value = p.GetValue(model, null);
                bool isDefault = value != null && Nullable.GetUnderlyingType(p.PropertyType) == null && p.PropertyType.IsValueType
                    && value.Equals(Activator.CreateInstance(p.PropertyType));
                if (value != null && !isDefault)
                {
                    conditions.Add("`" + p.Name + "`=@" + p.Name);
                    parms.Add(p.Name, value);
                }
            }
            return FetchList("select * from `" + Table + "`" + (conditions.Count > 0 ? " where " + string.Join(" and ", conditions) : "") + OrderByKey(), parms);
        }

        public List<T> FetchList(string sql)
        {
            return FetchList(sql, null);
        }

        /// <summary>
        /// Maps the columns of the result onto T's properties by name, ignoring case.
        /// </summary>
        public List<T> FetchList(string sql, NHashtable parms)
        {
            DataTable table = FetchDataTable(sql, parms);
            List<T> list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(ToModel(row));
            }
            return list;
        }

        /// <summary>
        /// Inserts the non-null properties (a key of 0 is left to auto-increment) and sets the new
        /// id on the model's key.
        /// </summary>
        public ExecuteResult Insert(T model)
        {
            NHashtable values = new NHashtable();
            foreach (PropertyInfo p in Columns)
            {
                object value = p.GetValue(model, null);
                if (value != null && !(p == Key && Convert.ToInt64(value) == 0))
                {
                    values.Add(p.Name, value);
                }
            }
            ExecuteResult result = Insert("`" + Table + "`", values);
            if (result.Success && Key != null && Convert.ToInt64(Key.GetValue(model, null)) == 0)
            {
                Key.SetValue(model, ConvertValue(result.ID, Key.PropertyType), null);
            }
            return result;
        }

        /// <summary>
        /// Writes every property (null included) to the row with the model's key.
        /// </summary>
        public ExecuteResult Update(T model)
        {
            NHashtable values = new NHashtable();
            foreach (PropertyInfo p in Columns)
            {
                values.Add(p.Name, p.GetValue(model, null));
            }
            ExecuteResult result = Update("`" + Table + "`", values, " where `" + Key.Name + "`=@" + Key.Name);
            result.ID = Convert.ToInt64(Key.GetValue(model, null));
            return result;
        }

        public ExecuteResult WriteToDb(T model)
        {
            return Convert.ToInt64(Key.GetValue(model, null)) == 0 ? Insert(model) : Update(model);
        }

        public ExecuteResult Delete(long id)
        {
            NHashtable parms = new NHashtable();
            parms.Add(Key.Name, id);
            return ExecuteSQLWithResult("delete from `" + Table + "` where `" + Key.Name + "`=@" + Key.Name, parms);
        }

        /// <summary>
        /// Creates the table from the properties when it does not exist yet.
        /// </summary>
        public void CreateTable()
        {
            List<string> defs = new List<string>();
            foreach (PropertyInfo p in Columns)
            {
                Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                string sqlType = type == typeof(long) ? "BIGINT"
                    : type == typeof(int) ? "INT"
                    : type == typeof(decimal) ? "DECIMAL(18,4)"
                    : type == typeof(DateTime) ? "DATETIME"
                    : "VARCHAR(255)";
                defs.Add("`" + p.Name + "` " + sqlType + (p == Key ? " AUTO_INCREMENT PRIMARY KEY" : " NULL"));
            }
            ExecuteResult result = ExecuteSQLWithResult("create table if not exists `" + Table + "` (" + string.Join(",", defs) + ")", null);
            if (!result.Success)
            {
                throw new InvalidOperationException(result.ResultString);
            }
        }

        private string OrderByKey()
        {
            return Key == null ? "" : " order by `" + Key.Name + "`";
        }

        private static T ToModel(DataRow row)
        {
            T model = new T();
            foreach (DataColumn column in row.Table.Columns)
            {
                PropertyInfo p = Columns.FirstOrDefault(c => c.Name.Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase));
                if (p != null)
                {
                    p.SetValue(model, ConvertValue(row[column], p.PropertyType), null);
                }
            }
            return model;
        }

        private static object ConvertValue(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull || (value is string && ((string)value).Length == 0 && target != typeof(string)))
            {
                return null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static bool IsSimple(Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);
        }
    }
}
