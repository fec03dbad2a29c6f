using System;
using Futil;
namespace Model {
	/// <summary>
	/// A name/value pair on the report structure node STRUCTUREID.
	/// </summary>
	public class Rpt_reportelement {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? STRUCTUREID { get; set; }
		public string ELEMENTNAME { get; set; }
		public string ELEMENTVALUE { get; set; }
	}
}
