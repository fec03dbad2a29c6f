/*
 * Maps an Org_user row: login name and password, display name, department, status, sync version
 * and login times.
 */
using System;
using Futil;
namespace Model {
	/// <summary>
	/// A user. ROLEIDS lists the user's roles, comma-separated; TOKEN is the latest login token.
	/// </summary>
	public class Org_user {
		[DbKey]
		public Int64 ID { get; set; }
		/// <summary>
		/// GUID and DEPARTGUID are the identifiers the sync API matches a user and the user's
		/// department by.
		/// </summary>
		public string GUID { get; set; }
		public string LOGINNAME { get; set; }
		public string PASSWORD { get; set; }
		public string CNNAME { get; set; }
		public Int32? DEPARTID { get; set; }
		public string DEPARTGUID { get; set; }
		public string ROLEIDS { get; set; }
		public string EMAIL { get; set; }
		public string PHONE { get; set; }
		/// <summary>
		/// Login refuses a user whose STATUS is 0 as not yet activated.
		/// </summary>
		public Int32? STATUS { get; set; }
		/// <summary>
		/// VER is 1 on insert and rises by one on each sync update; getuser returns the users above
		/// a given VER.
		/// </summary>
		public Int32? VER { get; set; }
		public string TOKEN { get; set; }
		public DateTime? LASTLOGINTIME { get; set; }
		public DateTime? BEFORELOGINTIME { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
	}
}
