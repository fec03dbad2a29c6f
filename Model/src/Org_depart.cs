/*
 * Entity for a department: parent id and parent GUID, name and full name, code, GUID, sort, note,
 * status, VER, timestamps and user. All columns except ID are nullable.
 */
using System;
using Futil;
namespace Model {
	public class Org_depart {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? PID { get; set; }
		public string NAME { get; set; }
		public string FULLNAME { get; set; }
		public string CODE { get; set; }
		public string GUID { get; set; }
		public string PGUID { get; set; }
		public Int32? SORT { get; set; }
		public string NOTE { get; set; }
		public Int32? STATUS { get; set; }
		public Int32? VER { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
	}
}
