/*
 * Entity for a flow definition, with an optional report link, sort, note, timestamps, user and
 * GUID.
 */
using System;
using Futil;
namespace Model {
	public class Fw_flow {
		/// <summary>
		/// [DbKey] marks ID for the Futil data layer.
		/// </summary>
		[DbKey]
		public Int64 ID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
		public Int32? REPORTID { get; set; }
		public Int32? SORT { get; set; }
		public string NOTE { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
		public string GUID { get; set; }
	}
}
