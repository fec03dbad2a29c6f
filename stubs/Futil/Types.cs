// Stand-in for the maker's Futil library (not available): the small data types shared by the
// model and business code: the [DbKey] marker, titles and pairs, the parameter table, the paged
// query description and the result envelopes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Futil
{
    /// <summary>
    /// Marks the key property of a table class (the data layer reads it).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DbKeyAttribute : Attribute
    {
    }

    /// <summary>
    /// A title: code, name, parent code and a type text such as "level#leafcount".
    /// </summary>
    public class Key
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string PCode { get; set; }
        public string Type { get; set; }
    }

    public class KeyValue
    {
        public string Key { get; set; }
        public string Val { get; set; }
    }

    /// <summary>
    /// Only named as a list element type by the model; no members are used.
    /// </summary>
    public class TKey
    {
    }

    /// <summary>
    /// Only named as a list element type by the model; no members are used.
    /// </summary>
    public class fTreeNode
    {
    }

    /// <summary>
    /// Named SQL parameters (key without '@' -> value).
    /// </summary>
    public class NHashtable : Hashtable
    {
        /// <summary>
        /// Adds or replaces the value of a parameter (a second Add of the same name does not throw).
        /// </summary>
        public void Add(string key, object value)
        {
            this[key] = value;
        }
    }

    /// <summary>
    /// One page of "select FieldIDS from TableName t JoinStr where WhereClause order by SortClause";
    /// TMPWhereClause / TMPParamList describe the rows to count.
    /// </summary>
    public class PagedQuery
    {
        public string TableName { get; set; }
        public string FieldIDS { get; set; }
        public string IdField { get; set; }
        public string SortClause { get; set; }
        public string WhereClause { get; set; }
        public string TMPWhereClause { get; set; }
        public string JoinStr { get; set; }
        public NHashtable ParamList { get; set; }
        public NHashtable TMPParamList { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }

    public class ExecuteResult
    {
        public bool Success { get; set; }
        public string ResultString { get; set; }
        public long ID { get; set; }
    }

    public class Result
    {
        public bool Success { get; set; }
        public string ErrorString { get; set; }
        public dynamic Obj { get; set; }
    }

    public class Result<T> : Result
    {
        public List<T> Data { get; set; } = new List<T>();
        public T Model { get; set; }
        public object Obj2 { get; set; }
        public object Obj3 { get; set; }
        public object Obj4 { get; set; }
        public int PageSize { get; set; }
        public int Total { get; set; }
        public string Reserve { get; set; }
        public string Reserve2 { get; set; }
        public string Reserve3 { get; set; }
        public string MSG { get; set; }
    }
}
