/*
 * Describes one display column: field id, code and name, minimum width, alignment, expression,
 * image flag and sort position.
 */
using System.Collections.Generic;
using Futil;

namespace Model
{
    public class ColField
    {
        public int FIELDID { get; set; }
        public string FIELDCODE { get; set; }
        public string FIELDNAME { get; set; }
        public int MINWIDTH { get; set; }
        public int ALIGN { get; set; }
        public string EXP { get; set; }
        public int ISONEIMG { get; set; }        
        /// <summary>
        /// Null until assigned, because no initializer creates the list.
        /// </summary>
        public List<Key> KEYS { get; set; } //下拉字典值
        public int SORT { get; set; }
    }
}
