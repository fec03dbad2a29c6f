/*
 * Reads a report's definition (its table, fields, structure nodes and their name/value elements)
 * and turns it into query fields, list columns and, for cross reports, title trees and a numeric
 * grid. For a cross report, Fetch_Title_List fills TempKeyList. BuildTitleDependency,
 * BuildCalcuTitle and BuildTitleChildCount then complete the X and Y key lists. Build_Region_DS
 * runs one grouped SQL query per data column and Y composite title, Combin_Region_DS folds those
 * results into one row per Y leaf key, and Fill_Calcu_Region_DS adds the calculated rows and
 * columns to DataSource. Key codes tie the steps together: a node's ID, or "nodeID_value" for a
 * group value under a composite title, with Type starting "level#". The cross methods read lists
 * already set on Cross_Report (All_Structure_List, Fh_Title_List, Jh_Title_List, Calcu_Title_List,
 * leaf lists, Region_Ds_List), so those must be filled first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Futil;
using Model;

namespace Business
{
    public partial class ReportBIZ
    {
        #region 报表定义
        /// <summary>
        /// 报表对应的表
        /// </summary>
        public Tbl_table FetchTableByRPTID(int rptID)
        {
            // A missing report yields null instead of an exception; FetchFieldListByRPTID turns
            // that into an empty list.
            Rpt_report report = _Qy_Dbcontext.Rpt_report.Fetch(rptID);
            if (report == null)
            {
                return null;
            }
            return _Qy_Dbcontext.Tbl_table.Fetch(report.TABLEID.ToInt());
        }

        /// <summary>
        /// 报表对应表的全部字段，按 SORT 排序
        /// </summary>
        public List<Tbl_field> FetchFieldListByRPTID(int rptID)
        {
            Tbl_table table = FetchTableByRPTID(rptID);
            if (table == null)
            {
                return new List<Tbl_field>();
            }
            // Ties on SORT fall back to ID so the order is stable between calls.
            return _Qy_Dbcontext.Tbl_field.FetchList(new Tbl_field { TABLEID = table.ID.ToInt() })
                .OrderBy(p => p.SORT.ToInt()).ThenBy(p => p.ID).ToList();
        }

        /// <summary>
        /// 报表节点上名为 elementName（HBDZD、KBDZD、DBDZD）的要素所指的字段，按节点 SORT、ID 排序
        /// </summary>
        public List<Tbl_field> FetchFieldListByRPTID(int rptID, string elementName)
        {
            NHashtable parms = new NHashtable();
            parms.Add("rptid", rptID);
            parms.Add("elementname", elementName);
            // The join keeps only elements on this report's nodes, so the result follows node
            // SORT, ID and not the fields' own SORT.
            List<Rpt_reportelement> elements = _Qy_Dbcontext.Rpt_reportelement.FetchList("select e.* from Rpt_reportelement e join Rpt_reportstructure s on e.STRUCTUREID = s.ID where s.REPORTID = @rptid and e.ELEMENTNAME = @elementname order by s.SORT, s.ID", parms);
            // ELEMENTVALUE holds a field ID; IDs that no longer resolve are dropped, so the list
            // can be shorter than the element list.
            return elements.Select(p => _Qy_Dbcontext.Tbl_field.Fetch(p.ELEMENTVALUE.ToInt())).Where(p => p != null).ToList();
        }

        /// <summary>
        /// 要素列表中，名为 keyElementName、值为 keyElementValue 的要素所在节点上 elementName 的值
        /// </summary>
        public string FetchElementValue(List<Rpt_reportelement> elements, string keyElementName, string keyElementValue, string elementName)
        {
            // Two-step lookup: find the element that identifies a node (e.g. DBDZD = "17"), then
            // read a sibling element with the same STRUCTUREID. If several nodes match, only the
            // first counts.
            Rpt_reportelement key = elements.FirstOrDefault(p => p.ELEMENTNAME == keyElementName && p.ELEMENTVALUE == keyElementValue);
            if (key == null)
            {
                // Callers pass the empty result to ToInt or use it as expression text.
                return string.Empty;
            }
            Rpt_reportelement element = elements.FirstOrDefault(p => p.STRUCTUREID == key.STRUCTUREID && p.ELEMENTNAME == elementName);
            return element == null ? string.Empty : element.ELEMENTVALUE.ToStringEx();
        }
        #endregion

        #region 列表
        /// <summary>
        /// 输出失败的结果
        /// </summary>
        public void NoSuccess(string msg)
        {
            // The failure is written straight to the HTTP response as JSON rather than returned to
            // the caller.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(new Result { Success = false, ErrorString = msg }));
        }

        /// <summary>
        /// 查询条件字段
        /// </summary>
        public Result<QueryField> FetchQueryFieldList(int rptID)
        {
            Result<QueryField> result = new Result<QueryField>();
            // Elements are fetched once and searched in memory per field by FetchElementValue.
            List<Rpt_reportelement> elements = FetchElements(rptID, 4);
            // Control type and expression come from the DKJBXXS and DGSEXP elements on the node
            // whose DBDZD names this field's ID. A field without DICTYPEID gets KEYS null.
            result.Data = FetchFieldListByRPTID(rptID, "DBDZD").Select(p => new QueryField
            {
                FIELDCODE = p.CODE,
                FIELDNAME = p.NAME,
                FTABLEID = p.FTABLEID.ToInt(),
                CONTROLTYPE = FetchElementValue(elements, "DBDZD", p.ID.ToString(), "DKJBXXS").ToInt(),
                EXP = FetchElementValue(elements, "DBDZD", p.ID.ToString(), "DGSEXP"),
                DICTYPEID = p.DICTYPEID.ToInt(),
                KEYS = p.DICTYPEID > 0 ? _SettingBIZ.FetchDicKeys(p.DICTYPEID.ToInt()) : null,
                SORT = p.SORT.ToInt()
            }).ToList();
            result.Success = true;
            return result;
        }

        /// <summary>
        /// 列表列；字典列带上 data 中出现的字典项
        /// </summary>
        public Result<ColField> FetchColFieldList(int rptID, ArrayList data)
        {
            Result<ColField> result = new Result<ColField>();
            List<Rpt_reportelement> elements = FetchElements(rptID, 8);
            // For dictionary columns, KEYS keeps only codes found under the column's CODE in some
            // row of data. Codes 1, 2, 3 with rows holding 1 and 3 give keys 1 and 3; empty data
            // gives an empty list, not null. Every item of data must be an IDictionary or Cast
            // throws.
            result.Data = FetchFieldListByRPTID(rptID, "KBDZD").Select(p => new ColField
            {
                FIELDID = p.ID.ToInt(),
                FIELDCODE = p.CODE,
                FIELDNAME = p.NAME,
                EXP = FetchElementValue(elements, "KBDZD", p.ID.ToString(), "KGSEXP"),
                KEYS = p.DICTYPEID > 0 ? _SettingBIZ.FetchDicKeys(p.DICTYPEID.ToInt())
                    .Where(k => data.Cast<IDictionary>().Any(r => r[p.CODE].ToStringEx() == k.Code)).ToList() : null,
                SORT = p.SORT.ToInt()
            }).ToList();
            result.Success = true;
            return result;
        }
        #endregion

        #region 统计报表
        /// <summary>
        /// 交汇标题（TYPE 12）
        /// </summary>
        public List<JH_TITLE> Fetch_JH_TITLE_List(int rptID)
        {
            // These type numbers are the ones FetchChildStructure, FetchDataColumnList and
            // Build_Region_DS test.
            return FetchStructureModelList<JH_TITLE>(rptID, 12);
        }

        /// <summary>
        /// 复合标题（TYPE 11）
        /// </summary>
        public List<FH_TITLE> Fetch_FH_TITLE_List(int rptID)
        {
            return FetchStructureModelList<FH_TITLE>(rptID, 11);
        }

        /// <summary>
        /// 统计要素（TYPE 13）
        /// </summary>
        public List<SUM_ELEM> Fetch_SUM_ELEM_List(int rptID)
        {
            return FetchStructureModelList<SUM_ELEM>(rptID, 13);
        }

        /// <summary>
        /// 计算标题（TYPE 14）
        /// </summary>
        public List<CALCU_TITLE> Fetch_CALCU_TITLE_List(int rptID)
        {
            return FetchStructureModelList<CALCU_TITLE>(rptID, 14);
        }

        /// <summary>
        /// rootID 以下的叶子节点，深度优先，不含计算标题
        /// </summary>
        public List<Rpt_reportstructure> Fetch_Leaf_Title_List(Cross_Report cross_report, int rootID, int axis)
        {
            List<Rpt_reportstructure> result = new List<Rpt_reportstructure>();
            // Walks All_Structure_List, which must be loaded. Calculated titles (TYPE 14) and
            // everything under them are never visited.
            CollectStructure(cross_report, rootID, true, result);
            return result;
        }

        /// <summary>
        /// 复合标题的分组字段
        /// </summary>
        public Tbl_field Fetch_GroupField(Rpt_reportstructure structure, Cross_Report cross_report)
        {
            // A null structure or an unloaded Fh_Title_List gives null instead of throwing.
            FH_TITLE fh = structure == null || cross_report.Fh_Title_List == null ? null
                : cross_report.Fh_Title_List.FirstOrDefault(p => p.ID == structure.ID);
            // A GROUP_FIELDID of 0 or less means the composite title has no group field.
            if (fh == null || fh.GROUP_FIELDID <= 0)
            {
                return null;
            }
            return _Qy_Dbcontext.Tbl_field.Fetch(fh.GROUP_FIELDID);
        }

        /// <summary>
        /// rootID 以下的全部节点，深度优先，不含计算标题
        /// </summary>
        public List<Rpt_reportstructure> Fetch_Structure_Title_List(Cross_Report cross_report, int rootID, int axis)
        {
            List<Rpt_reportstructure> result = new List<Rpt_reportstructure>();
            CollectStructure(cross_report, rootID, false, result);
            return result;
        }

        /// <summary>
        /// parentID 以下的标题写入 TempKeyList；复合标题之后跟着它的行值（下一级）
        /// </summary>
        public void Fetch_Title_List(Cross_Report cross_report, int parentID, int level)
        {
            // Preorder: each node adds its key at level. A TYPE 11 node then adds one key per
            // group value at level+1, and its children follow at level+1. A composite node 5 at
            // level 1 with values A, B gives "5" (1#), "5_A" (2#), "5_B" (2#), then node 5's
            // children at 2#. Type holds only "level#" until BuildTitleChildCount appends the
            // count.
            foreach (Rpt_reportstructure node in FetchChildStructure(cross_report, parentID))
            {
                cross_report.TempKeyList.Add(new Key { Code = node.ID.ToString(), Name = node.NAME, Type = level + "#" });
                if (node.TYPE == 11)
                {
                    Tbl_field field = Fetch_GroupField(node, cross_report);
                    FH_TITLE fh = cross_report.Fh_Title_List.FirstOrDefault(p => p.ID == node.ID);
                    if (field != null)
                    {
                        // The dictionary is loaded once per composite title, not once per value.
                        List<Sz_dic> dics = field.DICTYPEID > 0
                            ? _Qy_Dbcontext.Sz_dic.FetchList(new Sz_dic { TYPEID = field.DICTYPEID }) : null;
                        foreach (string val in FetchGroupValList(cross_report, fh, field))
                        {
                            string name = val;
                            // Display name order: dictionary name, else department name when
                            // ORGKEY is 1, else the raw value; an unmatched code keeps the raw
                            // value.
                            if (dics != null)
                            {
                                Sz_dic dic = dics.FirstOrDefault(p => p.CODE == val);
                                name = dic != null ? dic.NAME : val;
                            }
                            else if (field.ORGKEY == 1)
                            {
                                Org_depart depart = _Qy_Dbcontext.Org_depart.Fetch(val.ToInt());
                                name = depart != null ? depart.NAME : val;
                            }
                            // BuildTitleDependency and Combin_Region_DS split this code at its
                            // first underscore.
                            cross_report.TempKeyList.Add(new Key { Code = node.ID + "_" + val, Name = name, Type = (level + 1) + "#" });
                        }
                    }
                }
                Fetch_Title_List(cross_report, node.ID.ToInt(), level + 1);
            }
        }

        /// <summary>
        /// 标题的上级：节点的 PID；行值的上级是它的复合标题
        /// </summary>
        public void BuildTitleDependency(Cross_Report cross_report, string parentCode, int axis)
        {
            foreach (Key key in FetchAxisKeyList(cross_report, axis))
            {
                // A code with an underscore after position 0 is a group value, and its parent is
                // the part before the first underscore. "5_A_1" gets parent "5", so values
                // containing underscores still map to their node.
                int split = key.Code.IndexOf('_');
                if (split > 0)
                {
                    key.PCode = key.Code.Substring(0, split);
                    continue;
                }
                Rpt_reportstructure node = cross_report.All_Structure_List.FirstOrDefault(p => p.ID.ToString() == key.Code);
                // A plain code takes its node's PID; a code not found in All_Structure_List falls
                // back to parentCode.
                key.PCode = node != null ? node.PID.ToInt().ToString() : parentCode;
            }
        }

        /// <summary>
        /// 追加该轴的计算标题（X 第 1 级，Y 第 2 级，上级为根）
        /// </summary>
        public void BuildCalcuTitle(Cross_Report cross_report, int axis)
        {
            // X_Root or Y_Root must be set before this runs.
            Rpt_reportstructure root = axis == 1 ? cross_report.X_Root : cross_report.Y_Root;
            // Calculated titles with TYPE 1 go to X and TYPE 2 to Y, sorted the same way as in
            // Fill_Calcu_Region_DS.
            foreach (CALCU_TITLE calcu in cross_report.Calcu_Title_List.Where(p => p.TYPE == axis).OrderBy(p => p.SORT).ThenBy(p => p.ID))
            {
                FetchAxisKeyList(cross_report, axis).Add(new Key
                {
                    Code = calcu.ID.ToString(),
                    Name = calcu.NAME,
                    PCode = root.ID.ToString(),
                    Type = axis == 1 ? "1#" : "2#"
                });
            }
        }

        /// <summary>
        /// Type 补成 "级别#下属叶子标题数"
        /// </summary>
        public void BuildTitleChildCount(Cross_Report cross_report, string parentCode, int axis)
        {
            // Relies on PCode, so BuildTitleDependency must run first.
            List<Key> keys = FetchAxisKeyList(cross_report, axis);
            List<Key> leaves = FetchLeafKeyList(keys);
            foreach (Key key in keys)
            {
                // Counts leaves whose ancestor chain reaches this key. A leaf counts 0 for itself
                // because IsKeyBelow starts from the leaf's PCode. "5" over leaves "5_A" and "5_B"
                // becomes "1#2", and "5_A" becomes "2#0".
                int count = leaves.Count(leaf => IsKeyBelow(keys, leaf, key.Code));
                // The level is re-read from Type, so running this again keeps the level and
                // recomputes the count.
                key.Type = FetchKeyLevel(key) + "#" + count;
            }
        }

        /// <summary>
        /// 每个 Y 叶子标题使分支号加 1
        /// </summary>
        public void BuildYBranchNO(Cross_Report cross_report, string parentCode, ref int branchNO)
        {
            // Adds the whole Y leaf count once; with 4 leaves branchNO goes from 10 to 14. PCode
            // must already be set, or every key counts as a leaf.
            branchNO += FetchLeafKeyList(cross_report.Y_Title_List).Count;
        }

        /// <summary>
        /// 每个数据列与每个 Y 方向复合标题交叉的区域数据
        /// </summary>
        public Result<REGION_DS> Build_Region_DS(Cross_Report cross_report)
        {
            Result<REGION_DS> result = new Result<REGION_DS>();
            result.Data = new List<REGION_DS>();
            // Only Y leaves of TYPE 11 with a resolvable group field get regions; other Y leaves
            // end up as rows of zeros in Combin_Region_DS.
            var groups = cross_report.Y_Leaf_Title_List.Where(p => p.TYPE == 11)
                .Select(p => new { Node = p, Field = Fetch_GroupField(p, cross_report) })
                .Where(p => p.Field != null).ToList();
            foreach (Rpt_reportstructure column in FetchDataColumnList(cross_report))
            {
                // Defaults count rows. A SUM_ELEM of TYPE 2 sums and TYPE 3 averages its field;
                // other columns keep count(*) with 0 decimals.
                string measure = "count(*)";
                int decimals = 0;
                SUM_ELEM elem = column.TYPE == 13 ? cross_report.Sum_Elem_List.FirstOrDefault(p => p.ID == column.ID) : null;
                if (elem != null && (elem.TYPE == 2 || elem.TYPE == 3))
                {
                    Tbl_field field = elem.FIELDID > 0 ? _Qy_Dbcontext.Tbl_field.Fetch(elem.FIELDID) : null;
                    // Returns at once with Success false; regions already added for earlier
                    // columns remain in Data.
                    if (field == null)
                    {
                        result.Success = false;
                        result.ErrorString = "统计列“" + column.NAME + "”未指定统计字段";
                        return result;
                    }
                    measure = (elem.TYPE == 2 ? "sum(" : "avg(") + field.CODE + ")";
                    decimals = field.DECIMALS.ToInt();
                }
                // A fresh parameter table per column, since BuildCrossFilterList adds names tied
                // to this column's ancestors; the report-wide values are copied in each time.
                NHashtable parms = new NHashtable();
                if (cross_report.WhereHashtable != null)
                {
                    foreach (DictionaryEntry entry in cross_report.WhereHashtable)
                    {
                        parms.Add(entry.Key.ToString(), entry.Value);
                    }
                }
                List<string> conditions = new List<string>();
                if (!string.IsNullOrEmpty(cross_report.WhereClause))
                {
                    // Parentheses stop an OR inside WhereClause from binding with the added
                    // conditions.
                    conditions.Add("(" + cross_report.WhereClause + ")");
                }
                conditions.AddRange(BuildCrossFilterList(cross_report, column, parms));
                foreach (var group in groups)
                {
                    // One grouped query per column and composite Y leaf, so 3 columns and 2
                    // composite leaves run 6 queries. Each result row holds GROUPVAL and VAL.
                    string sql = "select " + group.Field.CODE + " as GROUPVAL, " + measure + " as VAL from " + cross_report.Tbl_Table.CODE
                        + (conditions.Count > 0 ? " where " + string.Join(" and ", conditions) : "")
                        + " group by " + group.Field.CODE;
                    result.Data.Add(new REGION_DS
                    {
                        X_ID = column.ID.ToInt(),
                        Y_ID = group.Node.ID.ToInt(),
                        Y_GROUP_FIELDS = new List<Tbl_field> { group.Field },
                        DECIMALS = decimals,
                        DS = _Qy_Dbcontext.FetchBaseDbLogic().FetchDataTable(sql, parms)
                    });
                }
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// 组合区域数据：YCODE 列加每个数据列，每个 Y 叶子标题（计算标题除外）一行
        /// </summary>
        public DataTable Combin_Region_DS(Cross_Report cross_report)
        {
            // YCODE holds the Y key code; every other column is named by a data column's ID.
            DataTable dt = new DataTable();
            dt.Columns.Add("YCODE", typeof(string));
            List<Rpt_reportstructure> columns = FetchDataColumnList(cross_report);
            foreach (Rpt_reportstructure column in columns)
            {
                dt.Columns.Add(column.ID.ToString(), typeof(decimal));
            }
            // Calculated Y titles are left out here; Fill_Calcu_Region_DS appends them as rows.
            HashSet<string> calcuCodes = new HashSet<string>(cross_report.Calcu_Title_List.Select(p => p.ID.ToString()));
            foreach (Key key in FetchLeafKeyList(cross_report.Y_Title_List).Where(p => !calcuCodes.Contains(p.Code)))
            {
                DataRow row = dt.NewRow();
                row["YCODE"] = key.Code;
                // "7_A" gives yID 7 and val "A". A code without an underscore gives val null, so
                // all of its cells stay 0.
                int split = key.Code.IndexOf('_');
                int yID = (split > 0 ? key.Code.Substring(0, split) : key.Code).ToInt();
                string val = split > 0 ? key.Code.Substring(split + 1) : null;
                foreach (Rpt_reportstructure column in columns)
                {
                    decimal cell = 0;
                    REGION_DS region = cross_report.Region_Ds_List.FirstOrDefault(p => p.X_ID == column.ID && p.Y_ID == yID);
                    // The match compares GROUPVAL's invariant text with the value string, so a
                    // GROUP_VALS entry must equal the stored text exactly.
                    DataRow found = region == null || val == null ? null
                        : region.DS.Rows.Cast<DataRow>().FirstOrDefault(p => FetchCellText(p["GROUPVAL"]) == val);
                    if (found != null && !(found["VAL"] is DBNull))
                    {
                        // Rounded half away from zero to the region's DECIMALS clamped to 0..28,
                        // the range Math.Round accepts: 2.345 with DECIMALS 2 gives 2.35. A
                        // missing row or null VAL leaves 0.
                        cell = Math.Round(Convert.ToDecimal(found["VAL"], CultureInfo.InvariantCulture), Math.Min(Math.Max(region.DECIMALS, 0), 28), MidpointRounding.AwayFromZero);
                    }
                    row[column.ID.ToString()] = cell;
                }
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// 补充计算标题：TYPE 1 加一列（{code} 为本行的列），TYPE 2 加一行（{code} 为其他行的 YCODE）
        /// </summary>
        public DataTable Fill_Calcu_Region_DS(Cross_Report cross_report)
        {
            // Changes DataSource in place and returns the same table; it needs the YCODE column
            // from Combin_Region_DS.
            DataTable dt = cross_report.DataSource;
            List<CALCU_TITLE> calcuList = cross_report.Calcu_Title_List.OrderBy(p => p.SORT).ThenBy(p => p.ID).ToList();
            // Columns are added before rows, so calculated rows also fill the calculated columns,
            // using the row expression over other rows rather than the column expression.
            foreach (CALCU_TITLE calcu in calcuList.Where(p => p.TYPE == 1))
            {
                string name = calcu.ID.ToString();
                // A column that already exists is reused and overwritten.
                if (!dt.Columns.Contains(name))
                {
                    dt.Columns.Add(name, typeof(decimal));
                }
                foreach (DataRow row in dt.Rows)
                {
                    // {code} names a column (a data column ID or an earlier calculated column);
                    // YCODE and unknown names read as 0. Rows added further down are not covered.
                    row[name] = EvalCalcuExp(calcu.EXP, code => code != "YCODE" && dt.Columns.Contains(code) ? row[code] : null);
                }
            }
            foreach (CALCU_TITLE calcu in calcuList.Where(p => p.TYPE == 2))
            {
                DataRow newRow = dt.NewRow();
                newRow["YCODE"] = calcu.ID.ToString();
                foreach (DataColumn column in dt.Columns.Cast<DataColumn>().Where(p => p.ColumnName != "YCODE"))
                {
                    // {code} names another row's YCODE, e.g. "{7_A}+{7_B}". Each new row is added
                    // before the next is built, so later calculated rows can refer to earlier
                    // ones.
                    newRow[column] = EvalCalcuExp(calcu.EXP, code =>
                    {
                        DataRow other = dt.Rows.Cast<DataRow>().FirstOrDefault(p => FetchCellText(p["YCODE"]) == code);
                        return other == null ? null : other[column];
                    });
                }
                dt.Rows.Add(newRow);
            }
            return dt;
        }

        /// <summary>
        /// 该轴标题的最大级别
        /// </summary>
        public int GETMaxLevel(Cross_Report cross_report, int axis)
        {
            List<Key> keys = FetchAxisKeyList(cross_report, axis);
            // A null or empty list gives 0.
            return keys == null || keys.Count == 0 ? 0 : keys.Max(p => FetchKeyLevel(p));
        }

        /// <summary>
        /// 某类型的报表节点转为模型：ID、NAME、PID、SORT 取自节点，其余成员取自同名要素
        /// </summary>
        private List<T> FetchStructureModelList<T>(int rptID, int type) where T : new()
        {
            // Elements for the type are fetched once and matched to nodes by STRUCTUREID.
            List<Rpt_reportelement> elements = FetchElements(rptID, type);
            List<T> result = new List<T>();
            foreach (Rpt_reportstructure node in _Qy_Dbcontext.Rpt_reportstructure.FetchList(new Rpt_reportstructure { REPORTID = rptID, TYPE = type })
                .OrderBy(p => p.SORT.ToInt()).ThenBy(p => p.ID))
            {
                T model = new T();
                foreach (Rpt_reportelement element in elements.Where(p => p.STRUCTUREID == node.ID))
                {
                    // Element names match property names case-insensitively; names with no
                    // property are ignored.
                    SetModelMember(model, element.ELEMENTNAME, element.ELEMENTVALUE);
                }
                // Node columns are written after the elements, so an element named ID, NAME, PID
                // or SORT cannot override them.
                SetModelMember(model, "ID", node.ID);
                SetModelMember(model, "NAME", node.NAME);
                SetModelMember(model, "PID", node.PID);
                SetModelMember(model, "SORT", node.SORT);
                result.Add(model);
            }
            return result;
        }

        /// <summary>
        /// 按成员类型转换后赋值；无此成员时忽略
        /// </summary>
        private static void SetModelMember(object model, string name, object value)
        {
            PropertyInfo property = string.IsNullOrEmpty(name) ? null : model.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                return;
            }
            // int goes through ToInt and string through invariant text. Any other type, including
            // the underlying type of a nullable, goes through Convert.ChangeType, which throws on
            // text it cannot convert.
            object converted = property.PropertyType == typeof(int) ? value.ToInt()
                : property.PropertyType == typeof(string) ? (object)(value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture))
                : Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, CultureInfo.InvariantCulture);
            property.SetValue(model, converted, null);
        }

        /// <summary>
        /// 直接下级节点（不含计算标题），按 SORT、ID 排序
        /// </summary>
        private List<Rpt_reportstructure> FetchChildStructure(Cross_Report cross_report, long parentID)
        {
            // Excluding TYPE 14 here also hides every node below a calculated title from the
            // walks.
            return cross_report.All_Structure_List.Where(p => p.PID == parentID && p.TYPE != 14)
                .OrderBy(p => p.SORT.ToInt()).ThenBy(p => p.ID).ToList();
        }

        /// <summary>
        /// 深度优先收集下级节点；leafOnly 时只收无下级的节点
        /// </summary>
        private void CollectStructure(Cross_Report cross_report, long parentID, bool leafOnly, List<Rpt_reportstructure> result)
        {
            foreach (Rpt_reportstructure node in FetchChildStructure(cross_report, parentID))
            {
                // A node whose only children are calculated titles counts as a leaf.
                bool hasChild = FetchChildStructure(cross_report, node.ID).Count > 0;
                if (!leafOnly || !hasChild)
                {
                    result.Add(node);
                }
                // Recursion continues after a node is added, so in full mode parents come before
                // their descendants.
                CollectStructure(cross_report, node.ID, leafOnly, result);
            }
        }

        /// <summary>
        /// 数据列：X 叶子中的统计要素，或无下级的交汇标题
        /// </summary>
        private List<Rpt_reportstructure> FetchDataColumnList(Cross_Report cross_report)
        {
            // A TYPE 12 here is a leaf, so a cross title only becomes a data column when nothing
            // hangs below it.
            return cross_report.X_Leaf_Title_List.Where(p => p.TYPE == 13 || p.TYPE == 12).ToList();
        }

        /// <summary>
        /// 复合标题的行值：GROUP_VALS，或表中该字段的不重复值
        /// </summary>
        private List<string> FetchGroupValList(Cross_Report cross_report, FH_TITLE fh, Tbl_field field)
        {
            // An explicit list wins, in written order with blanks and duplicates removed.
            if (fh != null && !string.IsNullOrEmpty(fh.GROUP_VALS))
            {
                return SplitGroupVals(fh.GROUP_VALS);
            }
            // Otherwise the distinct non-null column values are used, in the order the database
            // sorts them.
            string sql = "select distinct " + field.CODE + " from " + cross_report.Tbl_Table.CODE
                + " where " + field.CODE + " is not null order by " + field.CODE;
            return _Qy_Dbcontext.FetchBaseDbLogic().FetchDataTable(sql, new NHashtable()).Rows.Cast<DataRow>()
                .Select(p => FetchCellText(p[0])).ToList();
        }

        /// <summary>
        /// 数据列自身及上级交汇标题的过滤条件，值作为参数加入 parms
        /// </summary>
        private List<string> BuildCrossFilterList(Cross_Report cross_report, Rpt_reportstructure column, NHashtable parms)
        {
            List<string> result = new List<string>();
            Rpt_reportstructure node = column;
            // Climbs through PID until TYPE 100, PID 0 or a missing parent. Each TYPE 12 ancestor
            // with a group field and values adds a filter, so a column is limited by every cross
            // title above it.
            while (node != null && node.TYPE != 100)
            {
                long nodeID = node.ID;
                JH_TITLE jh = node.TYPE == 12 ? cross_report.Jh_Title_List.FirstOrDefault(p => p.ID == nodeID) : null;
                List<string> vals = jh == null ? new List<string>() : SplitGroupVals(jh.GROUP_VALS);
                Tbl_field field = jh != null && jh.GROUP_FIELDID > 0 && vals.Count > 0 ? _Qy_Dbcontext.Tbl_field.Fetch(jh.GROUP_FIELDID) : null;
                if (field != null)
                {
                    List<string> names = new List<string>();
                    for (int i = 0; i < vals.Count; i++)
                    {
                        // Names carry node ID and index, so node 9 with "1, 2" gives "F in
                        // (@jh_9_0, @jh_9_1)" and different ancestors never collide.
                        string name = "jh_" + nodeID + "_" + i;
                        parms.Add(name, vals[i]);
                        names.Add("@" + name);
                    }
                    result.Add(field.CODE + " in (" + string.Join(", ", names) + ")");
                }
                int pid = node.PID.ToInt();
                node = pid == 0 ? null : cross_report.All_Structure_List.FirstOrDefault(p => p.ID == pid);
            }
            return result;
        }

        /// <summary>
        /// 逗号分隔的取值，去空、去重
        /// </summary>
        private static List<string> SplitGroupVals(string groupVals)
        {
            // " a, b,,a " gives ["a", "b"]; null gives an empty list.
            return (groupVals ?? string.Empty).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// 单元格的文本（与行值比对用）
        /// </summary>
        private static string FetchCellText(object value)
        {
            // Null and DBNull both become empty text, so they match an empty group value.
            return value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 1 为 X 轴标题，2 为 Y 轴标题
        /// </summary>
        private static List<Key> FetchAxisKeyList(Cross_Report cross_report, int axis)
        {
            // Any axis other than 1 selects Y.
            return axis == 1 ? cross_report.X_Title_List : cross_report.Y_Title_List;
        }

        /// <summary>
        /// 叶子标题：不是任何标题的上级
        /// </summary>
        private static List<Key> FetchLeafKeyList(List<Key> keys)
        {
            // Keys with a null PCode are parents of nothing; a leaf is any key whose Code is no
            // key's PCode.
            HashSet<string> parents = new HashSet<string>(keys.Where(p => p.PCode != null).Select(p => p.PCode));
            return keys.Where(p => !parents.Contains(p.Code)).ToList();
        }

        /// <summary>
        /// leaf 是否在 code 之下
        /// </summary>
        private static bool IsKeyBelow(List<Key> keys, Key leaf, string code)
        {
            string pcode = leaf.PCode;
            // The guard caps the climb at keys.Count + 1 steps, so a PCode cycle ends with false
            // instead of looping.
            for (int guard = keys.Count; pcode != null && guard >= 0; guard--)
            {
                if (pcode == code)
                {
                    return true;
                }
                Key parent = keys.FirstOrDefault(p => p.Code == pcode);
                pcode = parent == null ? null : parent.PCode;
            }
            return false;
        }

        /// <summary>
        /// Type 中 '#' 之前的级别
        /// </summary>
        private static int FetchKeyLevel(Key key)
        {
            // "2#5" gives 2.
            return (key.Type ?? string.Empty).Split('#')[0].ToInt();
        }

        /// <summary>
        /// 计算表达式：{code} 换成 lookup 的值（无值为 0）；除数为 0 或结果非有限数时为 0，保留 2 位小数
        /// </summary>
        private static decimal EvalCalcuExp(string exp, Func<string, object> lookup)
        {
            if (string.IsNullOrEmpty(exp))
            {
                return 0;
            }
            // Each {code} becomes its number in invariant form inside parentheses, so negatives
            // and decimals parse: "{3}/{4}" with 10 and -4 becomes "(10)/(-4)"; a missing value
            // becomes (0).
            string text = Regex.Replace(exp, @"\{([^{}]*)\}", m =>
            {
                object value = lookup(m.Groups[1].Value.Trim());
                decimal number = value == null || value is DBNull ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return "(" + number.ToString(CultureInfo.InvariantCulture) + ")";
            });
            try
            {
                // DataTable.Compute evaluates the arithmetic. A NaN or infinite double maps to 0
                // here, and any evaluation exception is caught below and also gives 0.
                object computed = new DataTable().Compute(text, string.Empty);
                if (computed is double && (double.IsNaN((double)computed) || double.IsInfinity((double)computed)))
                {
                    return 0;
                }
                // Always 2 places, half away from zero: 2.345 gives 2.35.
                return Math.Round(Convert.ToDecimal(computed, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        #endregion
    }
}
