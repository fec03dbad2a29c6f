/*
 * Entity for one logged page access: URL, module, IP, referring URL, THREE_NAVID, FROMSS, add time
 * and user.
 */
using System;
using Futil;
namespace Model {
	public class Sz_accesslog {
		[DbKey]
		public Int64 ID { get; set; }
		public string URL { get; set; }
		public Int32? MODULE { get; set; }
		public string IP { get; set; }
		public string REFER_URL { get; set; }
		public Int32? THREE_NAVID { get; set; }
		public Int32? FROMSS { get; set; }
		public DateTime? ADDTIME { get; set; }
		public Int32? USERID { get; set; }
	}
}
