/*
 * Describes one form input: field code and name, linked table id, control type, expression,
 * current value, dictionary type, dropdown keys, tab page, required flag and sort order.
 */
using System.Collections.Generic;
using Futil;

namespace Model
{
    public class FormField
    {
        public string FIELDCODE { get; set; }
        public string FIELDNAME { get; set; }        
        public int FTABLEID { get; set; }
        public int CONTROLTYPE { get; set; }
        public string EXP { get; set; }
        public string FIELDVALUE { get; set; }
        public int DICTYPEID { get; set; }
        public List<Key> KEYS {get; set;}
        public int TABPAGEID { get; set; }
        public bool REQUIRED { get; set; }
        public int SORT { get; set; }
    }
}
