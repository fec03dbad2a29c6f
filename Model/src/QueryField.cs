/*
 * Describes one query input: field code and name, linked table id, control type, expression,
 * dictionary type, dropdown keys and sort order.
 */
using System.Collections.Generic;
using Futil;

namespace Model
{
    public class QueryField
    {
        public string FIELDCODE { get; set; }
        public string FIELDNAME { get; set; }
        public int FTABLEID { get; set; }
        public int CONTROLTYPE { get; set; }
        public string EXP { get; set; }
        public int DICTYPEID { get; set; }
        public List<Key> KEYS { get; set; }
        public int SORT { get; set; }
    }
}
