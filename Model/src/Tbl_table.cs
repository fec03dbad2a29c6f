using System;
using Futil;
namespace Model {
	/// <summary>
	/// A user-defined business table; CODE is its name in the database.
	/// </summary>
	public class Tbl_table {
		[DbKey]
		public Int64 ID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
	}
}
