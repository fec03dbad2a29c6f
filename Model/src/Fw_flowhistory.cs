/*
 * Entity for one recorded flow action on a business record. It holds flow and node ids, business
 * id, GUID and status, opinion text, an attachment GUID, and the adding user and time.
 */
using System;
using Futil;
namespace Model {
	public class Fw_flowhistory {
		[DbKey]
		public Int64 ID { get; set; }
		public string GUID { get; set; }
		public Int32? FLOWID { get; set; }
		public Int32? FLOWNODEID { get; set; }
		public Int32? BIZID { get; set; }
		public string BIZGUID { get; set; }
		public Int32? BIZSTATUS { get; set; }
		public string OPINION { get; set; }
		public string AFFIXGUID { get; set; }
		public Int32? ADDUSERID { get; set; }
		public DateTime? ADDTIME { get; set; }
	}
}
