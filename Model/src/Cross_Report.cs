/*
 * Gathers everything one cross report needs into a single object. It holds the report and table
 * records, the filter clause and its parameters, both axis roots, the title, summary and
 * calculation lists, per-region data sets, the final DataTable and a query URL.
 */
using System.Collections.Generic;
using System.Data;
using Fdb;
using Futil;
namespace Model {
	public class Cross_Report {
		public Rpt_report Rpt_Report { get; set; }
		public Tbl_table Tbl_Table { get; set; }
		public string WhereClause { get; set; }
		public NHashtable WhereHashtable { get; set; }
		#region 复杂报表
		public Rpt_reportstructure X_Root { get; set; } // x轴根节点
		public Rpt_reportstructure Y_Root { get; set; } // y轴根节点
		public List<Rpt_reportstructure> All_Structure_List { get; set; } //全部的行或列枝组合集合
		public List<JH_TITLE> Jh_Title_List { get; set; } //全部的交汇语句集合
		public List<FH_TITLE> Fh_Title_List { get; set; } //全部的汇总语句集合
		public List<SUM_ELEM> Sum_Elem_List { get; set; } //全部的汇总要素
		public List<CALCU_TITLE> Calcu_Title_List { get; set; } //全部的计算指标
		public List<Rpt_reportstructure> X_Leaf_Title_List { get; set; } //交叉表的横轴叶子
		public List<Rpt_reportstructure> Y_Leaf_Title_List { get; set; } //交叉表的纵轴叶子
		public List<Key> X_Title_List { get; set; } //横坐标的标题集合
		public List<Key> Y_Title_List { get; set; } //纵坐标的标题集合
		public List<Key> TempKeyList { get; set; }
		public List<REGION_DS> Region_Ds_List { get; set; } //各个数据区域的数据集
		#endregion

		public DataTable DataSource { get; set; }
		public string QueryURL { get; set; }

		/// <summary>
		/// Only TempKeyList is created here. Every other list and reference stays null until the
		/// building code assigns it.
		/// </summary>
		public Cross_Report() {
			TempKeyList = new List<Key>();
		}

	}
}
