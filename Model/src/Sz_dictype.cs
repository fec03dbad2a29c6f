/*
 * Entity for a dictionary type: PID, name, code, note, sort, GUID, timestamps and user.
 */
using System;
using Futil;
namespace Model {
	public class Sz_dictype {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? PID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
		public string NOTE { get; set; }
		public Int32? SORT { get; set; }
		public string GUID { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
	}
}
