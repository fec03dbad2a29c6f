/*
 * Entity for one dictionary entry: parent id and parent GUID, its own GUID, name, code, type id
 * and type GUID, integer ISSYS and ISSTAR columns, sort, note, status, timestamps and user.
 */
using System;
using Futil;
namespace Model {
	public class Sz_dic {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? PID { get; set; }
		public string GUID { get; set; }
		public string PGUID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
		public Int32? TYPEID { get; set; }
		public string TYPEGUID { get; set; }
		public Int32? ISSYS { get; set; }
		public Int32? SORT { get; set; }
		public string NOTE { get; set; }
		public Int32? STATUS { get; set; }
		public Int32? ISSTAR { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
	}
}
