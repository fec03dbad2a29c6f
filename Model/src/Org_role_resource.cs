using System;
using Futil;
namespace Model {
	/// <summary>
	/// Grants the resource RESOURCEID to the role ROLEID.
	/// </summary>
	public class Org_role_resource {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? ROLEID { get; set; }
		public Int32? RESOURCEID { get; set; }
	}
}
