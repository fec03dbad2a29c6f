/*
 * Entity for a registered sync application: third-party name, app name, APPID and APPSECRET
 * strings, user, status and timestamps.
 */
using System;
using Futil;
namespace Model {
	public class Sz_syncapp {
		[DbKey]
		public Int64 ID { get; set; }
		public string THIRDNAME { get; set; }
		public string APPNAME { get; set; }
		public string APPID { get; set; }
		public string APPSECRET { get; set; }
		public Int32? USERID { get; set; }
		public Int32? STATUS { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
	}
}
