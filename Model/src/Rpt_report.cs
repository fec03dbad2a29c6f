/*
 * Maps a report definition row. Rpt_reportstructure nodes and Org_resource entries point to it by
 * REPORTID, and TABLEID names the Tbl_table it reads.
 */
using System;
using Futil;
namespace Model {
	/// <summary>
	/// A report over the table TABLEID. TYPE: 1 form, 2 list, 3 statistic, 4 quick query.
	/// </summary>
	public class Rpt_report {
		/// <summary>
		/// ID is the key that the REPORTID references match.
		/// </summary>
		[DbKey]
		public Int64 ID { get; set; }
		public string NAME { get; set; }
		public string CODE { get; set; }
		public Int32? TYPE { get; set; }
		public Int32? SORT { get; set; }
		public string NOTE { get; set; }
		public Int32? MGROUPLAYOUT { get; set; }
		public Int32? GROUPWHEREFIELDID { get; set; }
		public Int32? TABLEID { get; set; }
		public string DSFIELDIDS { get; set; }
		public Int32? FGROUPWHEREFIELDID { get; set; }
		public DateTime? ADDTIME { get; set; }
		public DateTime? EDITTIME { get; set; }
		public Int32? USERID { get; set; }
		public string GUID { get; set; }
	}
}
