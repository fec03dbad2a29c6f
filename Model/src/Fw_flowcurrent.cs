/*
 * Entity for the running flow state of one business record. It holds flow and node ids, business
 * id, GUID and status, the next sequence number, the last node message, and the add and edit user
 * and time.
 */
using System;
using Futil;
namespace Model {
	public class Fw_flowcurrent {
		[DbKey]
		public Int64 ID { get; set; }
		public string GUID { get; set; }
		public Int32? FLOWID { get; set; }
		public Int32? FLOWNODEID { get; set; }
		public Int32? BIZID { get; set; }
		public string BIZGUID { get; set; }
		public Int32? BIZSTATUS { get; set; }
		public Int32? NEXTSN { get; set; }
		public string LATESTNODEMSG { get; set; }
		public Int32? ADDUSERID { get; set; }
		public DateTime? ADDTIME { get; set; }
		public Int32? EDITUSERID { get; set; }
		public DateTime? EDITTIME { get; set; }
	}
}
