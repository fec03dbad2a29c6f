using System;
using Futil;
namespace Model {
	/// <summary>
	/// A node of a report's definition tree; PID is the parent node or 0.
	/// </summary>
	public class Rpt_reportstructure {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? REPORTID { get; set; }
		public Int32? PID { get; set; }
		public Int32? TYPE { get; set; }
		public string NAME { get; set; }
		public Int32? SORT { get; set; }
	}
}
