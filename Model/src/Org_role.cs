using System;
using Futil;
namespace Model {
	/// <summary>
	/// A role; users name their roles in Org_user.ROLEIDS.
	/// </summary>
	public class Org_role {
		[DbKey]
		public Int64 ID { get; set; }
		public string NAME { get; set; }
	}
}
