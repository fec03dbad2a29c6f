/*
 * Holds one data region keyed by X_ID and Y_ID, together with its grouping fields, DataTable and
 * decimal count.
 */
using System.Collections.Generic;
using System.Data;

namespace Model {
	public class REGION_DS {
		public int X_ID { get; set; }
		public int Y_ID { get; set; }
		public List<Tbl_field> Y_GROUP_FIELDS { get; set; }
		public DataTable DS { get; set; }
        public int DECIMALS { get; set; } //数据精度，保留几位小数
	}
}
