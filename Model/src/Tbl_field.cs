/*
 * Entity for one field of a table definition. It holds table id, name, code, type, length,
 * decimals, required, linked table, ORGKEY, dictionary type, ISDATANAME and ISDATACODE markers,
 * sort, timestamps, user and GUID. All columns except ID are nullable.
 */
using System;
using Futil;
namespace Model {
	public class Tbl_field {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? TABLEID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
		public Int32? TYPE { get; set; }
		public Int32? LENGTH { get; set; }
		public Int32? DECIMALS { get; set; }
		public Int32? REQUIRED { get; set; }
		public Int32? FTABLEID { get; set; }
		public Int32? ORGKEY { get; set; }
		public Int32? DICTYPEID { get; set; }
		public Int32? ISDATANAME { get; set; }
		public Int32? ISDATACODE { get; set; }
		public Int32? SORT { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
        public string GUID { get; set; }
	}
}
