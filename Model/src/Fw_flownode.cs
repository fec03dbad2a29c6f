/*
 * Entity for one node of a flow: its flow id, name, sequence number, ROLEIDS text, note, OK_TEXT
 * and RE_TEXT strings, timestamps, user and GUID.
 */
using System;
using Futil;
namespace Model {
	public class Fw_flownode {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? FLOWID { get; set; }
		public string NAME { get; set; }
		public Int32? SN { get; set; }
		public string ROLEIDS { get; set; }
		public string NOTE { get; set; }
		public string OK_TEXT { get; set; }
		public string RE_TEXT { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
		public string GUID { get; set; }

    }
}
