/*
 * Entity for an attachment record: AFFIXGUID, CURNAME, ORINAME and THUNAME strings, plus a user id
 * and add and edit times.
 */
using System;
using Futil;
namespace Model {
	public class Ot_Affix {
		[DbKey]
		public Int64 ID { get; set; }
		public string AFFIXGUID { get; set; }
		public string CURNAME { get; set; }
		public string ORINAME { get; set; }
		public string THUNAME { get; set; }
		public Int32? USERID { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
	}
}
