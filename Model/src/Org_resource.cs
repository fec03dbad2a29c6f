using System;
using Futil;
namespace Model {
	/// <summary>
	/// A resource granted through roles: an application (RESOURCETYPE 1) or an entry that opens the
	/// report named by REPORTID. PID places it under another resource.
	/// </summary>
	public class Org_resource {
		[DbKey]
		public Int64 ID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
		public string NOTE { get; set; }
		public string ICON { get; set; }
		public Int32? SORT { get; set; }
		public Int32? REPORTID { get; set; }
		public Int32? ACTIONTYPE { get; set; }
		public Int32? PID { get; set; }
		public Int32? RESOURCETYPE { get; set; }
		public string TEMPLATENAME { get; set; }
		public string FUNNAME { get; set; }
		public string GUID { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
	}
}
