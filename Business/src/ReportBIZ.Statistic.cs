/*
 * Turns a stored report definition into a cross-tabulated statistics table for an HTTP request,
 * and also serves a few related report downloads and lookups. Statistic loads the report, its
 * table, the X and Y title structures and their leaf titles, then builds title lists,
 * dependencies, child counts and Y branch numbers on one shared Cross_Report object. After that it
 * calls Build_Where, which turns the request parameters Q1, Q2 and so on into a parameterized
 * WhereClause, a WhereHashtable of values and a QueryURL string. Finally it builds, combines and
 * completes the region data sources, and either returns them with the title lists or writes them
 * to an Excel file. Fetch_GroupVal_List, GETRoot, Down_IMPTL and the private fetch helpers each
 * read report metadata through the same _Qy_Dbcontext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using Fdb;
using Futil;
using Model;
using System.Web;
using System.Collections;
using MySql.Data.MySqlClient;

namespace Business
{
    public partial class ReportBIZ
    {

        /// <summary>
        /// 构造查询条件
        /// </summary>
        /// <param name="cross_report"></param>
        /// <param name="context"></param>
        public void Build_Where(HttpContext context, Cross_Report cross_report)
        {
            //快速查询会有特殊条件
            if (cross_report.Rpt_Report.TYPE == 4)
            {
                // The quick-query visibility filter is built only when the database is not SQLite,
                // because it uses a flow view and the IS_VIEWABLE function.
                if (_Qy_Dbcontext.FetchBaseDbLogic().DatabaseType != DatabaseType.SQLite)
                {
                    List<Tbl_field> fieldList = this._Qy_Dbcontext.Tbl_field.FetchList(new Tbl_field()
                    {
                        TABLEID = Futil.ConvertExt.ToInt(cross_report.Tbl_Table.ID)
                    });
                    // Only the first field that references another table (FTABLEID > 0) drives the
                    // filter; any later referencing fields are ignored here.
                    Tbl_field custField = fieldList.FirstOrDefault(p => p.FTABLEID > 0);
                    if (custField != null)
                    {
                        // The filter depends on a type 2 report defined on the referenced table,
                        // and then on the flow attached to that report.
                        Rpt_report reportFilterFlow = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report()
                        {
                            TABLEID = Futil.ConvertExt.ToInt(custField.FTABLEID),
                            TYPE = 2
                        });
                        if (reportFilterFlow != null)
                        {
                            Fw_flow flow = this._Qy_Dbcontext.Fw_flow.Fetch(new Fw_flow()
                            {
                                REPORTID = Futil.ConvertExt.ToInt(reportFilterFlow.ID)
                            });
                            if (flow != null)
                            {
                                // This assigns WhereClause instead of appending to it, so the flow
                                // filter becomes the first condition and every condition added
                                // below is joined to it with " and ". Rows are kept only when
                                // their referencing field appears among the flow view's bizids
                                // that the current user and roles may view, with bizstatus above 1
                                // and the next node equal to the current node.
                                cross_report.WhereClause = custField.CODE + " in (select bizid from v_" + flow.CODE + " where IS_VIEWABLE(" + Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) + ",'" + SessionBIZ.FetchCurrUser().ROLEIDS + "',adduserid,flowid,NEXTSN,bizstatus) and bizstatus>1 and NEXTSN = CURRFLOWNODESN)";
                            }
                        }
                    }
                }
            }
            // A new parameter table is created on each call, so no parameter names are carried
            // over from an earlier build.
            cross_report.WhereHashtable = new NHashtable();
            // Structure type 4 elements hold each query field's settings: DKJBXXS gives the
            // condition type and DGSEXP gives the date format, both keyed by field ID.
            List<Rpt_reportelement> apiList = FetchElements(Futil.ConvertExt.ToInt(cross_report.Rpt_Report.ID), 4);
            // The order of this list fixes which Q parameter belongs to which field.
            List<Tbl_field> dbList = FetchFieldListByRPTID(Futil.ConvertExt.ToInt(cross_report.Rpt_Report.ID), "DBDZD");
            // j is the request parameter index. Each field uses one Q value, and range conditions
            // (types 2 and 7) use two. For example, with fields A (equality), B (range) and C
            // (like), A reads Q1, B reads Q2 and Q3, and C reads Q4.
            int j = 1;
            cross_report.QueryURL = string.Empty;
            foreach (Tbl_field field in dbList)
            {
                // A field that has no matching element gets whatever FetchElementValue returns for
                // a missing setting, so none of the condition branches below may match it.
                string condition_type = FetchElementValue(apiList, "DBDZD", field.ID.ToString(), "DKJBXXS");
                string condition_format = FetchElementValue(apiList, "DBDZD", field.ID.ToString(), "DGSEXP");
                string val = context.Request["Q" + j.ToString()];
                if (string.IsNullOrEmpty(val))
                {
                    // A year condition on a type 4 field with no input falls back to the current
                    // year, so the report is filtered by default instead of being skipped.
                    if (field.TYPE == 4)
                    {
                        if (condition_type == "3")
                        {
                            val = DateTime.Now.Year.ToString();
                        }
                    }
                }
                // An empty value skips the field unless its condition type is 2, 6 or 7, because
                // those read their own Q values or supply a default. j is still advanced before
                // continue so later fields keep their Q numbers.
                if (string.IsNullOrEmpty(val)
                    && condition_type != "2"
                    && condition_type != "6"
                    && condition_type != "7")
                {
                    j++;
                    continue;
                }
                if (field.TYPE == 1 || field.TYPE == 2)
                {
                    // Condition types 1, 3, 4 and 5 all become a plain equality on field types 1
                    // and 2.
                    if (condition_type == "1" || condition_type == "3" || condition_type == "4" || condition_type == "5")
                    {
                        if (!string.IsNullOrEmpty(cross_report.WhereClause))
                        {
                            cross_report.WhereClause += " and ";
                        }
                        // The SQL uses the named parameter @CODE, and the value is stored in
                        // WhereHashtable under the bare CODE without the @ sign.
                        cross_report.WhereClause += field.CODE + " = @" + field.CODE;
                        cross_report.WhereHashtable.Add(field.CODE, val);

                        if (!string.IsNullOrEmpty(cross_report.QueryURL))
                        {
                            cross_report.QueryURL += "&";
                        }
                        cross_report.QueryURL += field.CODE + "=" + val;
                    }
                    else if (condition_type == "2")
                    {
                        // min re-reads the same Q value as val. Advancing j here makes max read
                        // the next one, and the j++ at the end of the loop then moves past both.
                        string min = context.Request["Q" + j.ToString()];
                        j++;
                        string max = context.Request["Q" + j.ToString()];
                        // Each bound is added on its own, so giving only a minimum yields just ">=
                        // @min_CODE", and giving neither adds nothing.
                        if (!string.IsNullOrEmpty(min))
                        {
                            if (!string.IsNullOrEmpty(cross_report.WhereClause))
                            {
                                cross_report.WhereClause += " and ";
                            }
                            cross_report.WhereClause += field.CODE + ">= @min_" + field.CODE;
                            cross_report.WhereHashtable.Add("min_" + field.CODE, min);

                            if (!string.IsNullOrEmpty(cross_report.QueryURL))
                            {
                                cross_report.QueryURL += "&";
                            }
                            cross_report.QueryURL += "min_" + field.CODE + "=" + min;
                        }
                        if (!string.IsNullOrEmpty(max))
                        {
                            if (!string.IsNullOrEmpty(cross_report.WhereClause))
                            {
                                cross_report.WhereClause += " and ";
                            }
                            cross_report.WhereClause += field.CODE + "<= @max_" + field.CODE;
                            cross_report.WhereHashtable.Add("max_" + field.CODE, max);

                            if (!string.IsNullOrEmpty(cross_report.QueryURL))
                            {
                                cross_report.QueryURL += "&";
                            }
                            cross_report.QueryURL += "max_" + field.CODE + "=" + max;
                        }
                    }
                }
                else if (field.TYPE == 3)
                {
                    // Type 3 fields get a contains match: an input "abc" is stored as "%abc%",
                    // while QueryURL keeps the raw "abc".
                    if (!string.IsNullOrEmpty(cross_report.WhereClause))
                    {
                        cross_report.WhereClause += " and ";
                    }
                    cross_report.WhereClause += field.CODE + " like @" + field.CODE;
                    cross_report.WhereHashtable.Add(field.CODE, "%" + val + "%");

                    if (!string.IsNullOrEmpty(cross_report.QueryURL))
                    {
                        cross_report.QueryURL += "&";
                    }
                    cross_report.QueryURL += field.CODE + "=" + val;
                }
                else if (field.TYPE == 4)
                {
                    // The configured format is converted to .NET casing: YYYY becomes yyyy, "-mm"
                    // becomes "-MM" (month) and ":MM" becomes ":mm" (minutes). Then the separators
                    // are removed, so "YYYY-mm-dd" ends up as "yyyyMMdd".
                    if (!string.IsNullOrEmpty(condition_format))
                    {
                        condition_format = condition_format.Replace("YYYY", "yyyy")
                                                           .Replace("-mm", "-MM")
                                                           .Replace(":MM", ":mm");
                        condition_format = condition_format.Replace("-", "");
                        condition_format = condition_format.Replace(":", "");
                    }
                    else
                    {
                        // With no configured format, dates default to the compact eight-digit
                        // yyyyMMdd form.
                        condition_format = "yyyyMMdd";
                    }

                    if (condition_type == "3")
                    {
                        if (!string.IsNullOrEmpty(cross_report.WhereClause))
                        {
                            cross_report.WhereClause += " and ";
                        }
                        // Condition type 3 compares only the year part of the date column with the
                        // input value.
                        cross_report.WhereClause += "year(" + field.CODE + ")= @" + field.CODE;
                        cross_report.WhereHashtable.Add(field.CODE, val);

                        if (!string.IsNullOrEmpty(cross_report.QueryURL))
                        {
                            cross_report.QueryURL += "&";
                        }
                        cross_report.QueryURL += field.CODE + "=" + val;

                    }
                    else if (condition_type == "6")
                    {
                        if (!string.IsNullOrEmpty(cross_report.WhereClause))
                        {
                            cross_report.WhereClause += " and ";
                        }
                        // DATE_FORMAT with '%Y%m%d%H%i%s' turns the column into a compact 14-digit
                        // string, so the like pattern is matched against digits without
                        // separators.
                        cross_report.WhereClause += "DATE_FORMAT(" + field.CODE + ",'%Y%m%d%H%i%s') like @" + field.CODE;

                        string val_format = "";
                        // condition_format already holds the separator-free form from above, so
                        // the default here applies only when stripping the separators left it
                        // empty. The replacements in the else branch then find nothing left to
                        // change.
                        if (string.IsNullOrEmpty(condition_format))
                        {
                            condition_format = "yyyy-MM-dd";
                        }
                        else
                        {
                            condition_format = condition_format.Replace("YYYY", "yyyy")
                                                 .Replace("-mm", "-MM")
                                                 .Replace(":MM", ":mm");
                        }
                        // With no input, today's date is used. With yyyyMMdd this gives eight
                        // digits that, wrapped in %, match any time on that day within the
                        // 14-digit column text.
                        val_format = string.IsNullOrEmpty(val) ? DateTime.Now.ToString(condition_format) : val;
                        cross_report.WhereHashtable.Add(field.CODE, "%" + val_format + "%");

                        if (!string.IsNullOrEmpty(cross_report.QueryURL))
                        {
                            cross_report.QueryURL += "&";
                        }
                        cross_report.QueryURL += field.CODE + "=" + val_format;
                    }
                    else if (condition_type == "7")
                    {
                        // As in condition type 6, the format reaching this point is already
                        // normalized and has no separators.
                        if (string.IsNullOrEmpty(condition_format))
                        {
                            condition_format = "yyyy-MM-dd";
                        }
                        else
                        {
                            condition_format = condition_format.Replace("YYYY", "yyyy")
                                                     .Replace("-mm", "-MM")
                                                     .Replace(":MM", ":mm");
                        }

                        // The date range reads two Q values in the same way as numeric ranges,
                        // advancing j between min and max.
                        string min = context.Request["Q" + j.ToString()];
                        j++;
                        string max = context.Request["Q" + j.ToString()];
                        string val_format = "";
                        if (!string.IsNullOrEmpty(min))
                        {
                            if (!string.IsNullOrEmpty(cross_report.WhereClause))
                            {
                                cross_report.WhereClause += " and ";
                            }
                            cross_report.WhereClause += field.CODE + ">= @min_" + field.CODE;
                            // Convert.ToDateTime throws on text it cannot parse. The exception
                            // propagates to Statistic's catch, which returns it as ErrorString.
                            val_format = Convert.ToDateTime(min).ToString(condition_format);
                            cross_report.WhereHashtable.Add("min_" + field.CODE, val_format);

                            if (!string.IsNullOrEmpty(cross_report.QueryURL))
                            {
                                cross_report.QueryURL += "&";
                            }
                            cross_report.QueryURL += "min_" + field.CODE + "=" + val_format;
                        }
                        if (!string.IsNullOrEmpty(max))
                        {
                            if (!string.IsNullOrEmpty(cross_report.WhereClause))
                            {
                                cross_report.WhereClause += " and ";
                            }

                            // The bound is parsed before the clause text is appended. The stored
                            // value is the reformatted date, not the raw input, and QueryURL
                            // records the same reformatted value.
                            val_format = Convert.ToDateTime(max).ToString(condition_format);
                            cross_report.WhereClause += field.CODE + "<= @max_" + field.CODE;
                            cross_report.WhereHashtable.Add("max_" + field.CODE, val_format);

                            if (!string.IsNullOrEmpty(cross_report.QueryURL))
                            {
                                cross_report.QueryURL += "&";
                            }
                            cross_report.QueryURL += "max_" + field.CODE + "=" + val_format;
                        }
                    }
                }
                // This moves to the next field's Q parameter, or past the max parameter for range
                // conditions.
                j++;
            }
        }

        /// <summary>
        /// 统计报表handle
        /// </summary>
        /// <param name="context"></param>
        public void StatisticHND(HttpContext context)
        {
            // Runs the whole statistic build and writes the result, including any failure, as a
            // JSON response.
            Result<System.Collections.ArrayList> result = this.Statistic(context);
            string json = JsonHelper.SerializeObject(result);
            HttpHelper.ResponseJsonWrite(json);
        }

        /// <summary>
        /// 统计报表handle
        /// </summary>
        /// <param name="context"></param>
        public Result<System.Collections.ArrayList> Statistic(HttpContext context)
        {
            Result<System.Collections.ArrayList> result = new Result<System.Collections.ArrayList>();
            string rptID = context.Request["RPTID"];
            // Only the exact string "true" selects Excel export; any other value, or none, returns
            // the data as the result.
            string export = context.Request["EXPORT"];
            int rptIDInt = 0;
            try
            {
                if (string.IsNullOrEmpty(rptID))
                {
                    result.Success = false;
                    result.ErrorString = "无rptid";
                    return result;
                }
                // A non-numeric RPTID throws here, and the catch below turns it into a failed
                // result that carries the exception text.
                rptIDInt = Convert.ToInt32(rptID);
                Cross_Report cross_report = new Cross_Report();
                //读取报表格式
                cross_report.Rpt_Report = _Qy_Dbcontext.Rpt_report.Fetch(rptIDInt);
                if (cross_report.Rpt_Report == null)
                {
                    result.Success = false;
                    result.ErrorString = "不存在 rptid的报表";
                    return result;
                }
                // Build_Where later needs both Rpt_Report and Tbl_Table, so the method stops early
                // when either is missing.
                cross_report.Tbl_Table = FetchTableByRPTID(rptIDInt);
                if (cross_report.Tbl_Table == null)
                {
                    result.Success = false;
                    result.ErrorString = "不存在 rptid的报表对应的表格";
                    return result;
                }
                //横向标题定义
                cross_report.Jh_Title_List = Fetch_JH_TITLE_List(rptIDInt);
                //竖向标题定义
                cross_report.Fh_Title_List = Fetch_FH_TITLE_List(rptIDInt);
                //统计指标定义
                cross_report.Sum_Elem_List = Fetch_SUM_ELEM_List(rptIDInt);
                //统计计算定义
                cross_report.Calcu_Title_List = Fetch_CALCU_TITLE_List(rptIDInt);

                //读取报表结构
                cross_report.All_Structure_List = _Qy_Dbcontext.Rpt_reportstructure.FetchList(new Rpt_reportstructure() { REPORTID = rptIDInt });
                // The X axis root is the first structure with TYPE 100 and the Y axis root is the
                // first with TYPE 200. Every later step is anchored on their IDs.
                cross_report.X_Root = cross_report.All_Structure_List.FirstOrDefault(p => p.TYPE == 100);
                if (cross_report.X_Root == null)
                {
                    result.Success = false;
                    result.ErrorString = "无 x";
                    return result;
                }
                cross_report.Y_Root = cross_report.All_Structure_List.FirstOrDefault(p => p.TYPE == 200);
                if (cross_report.Y_Root == null)
                {
                    result.Success = false;
                    result.ErrorString = "无 y";
                    return result;
                }
                //读取叶子结点的名称
                cross_report.X_Leaf_Title_List = Fetch_Leaf_Title_List(cross_report, Futil.ConvertExt.ToInt(cross_report.X_Root.ID), 1);
                // The Y leaves must include a type 11 title, because its group field decides how
                // the Y titles are built.
                cross_report.Y_Leaf_Title_List = Fetch_Leaf_Title_List(cross_report, Futil.ConvertExt.ToInt(cross_report.Y_Root.ID), 2);
                Rpt_reportstructure group_top_y = cross_report.Y_Leaf_Title_List.FirstOrDefault(p => p.TYPE == 11);
                if (group_top_y == null)
                {
                    result.Success = false;
                    result.ErrorString = "Y方向无标题定义";
                    return result;
                }
                Tbl_field groupField = Fetch_GroupField(group_top_y, cross_report);
                if (groupField == null)
                {
                    result.Success = false;
                    result.ErrorString = "Y方向复合标题未定义分组字段，请完善~~";
                    return result;
                }
                // When the group field is an organization key, the Y titles come from the report
                // structure itself instead of the leaf titles.
                if (groupField.ORGKEY == 1)
                {
                    cross_report.Y_Leaf_Title_List = Fetch_Structure_Title_List(cross_report, Futil.ConvertExt.ToInt(cross_report.Y_Root.ID), 2);
                }
                //得到横向标题列表
                Fetch_Title_List(cross_report, Futil.ConvertExt.ToInt(cross_report.X_Root.ID), 1);
                cross_report.X_Title_List = cross_report.TempKeyList;
                cross_report.TempKeyList = new List<Key>();

                //得到竖向标题列表
                Fetch_Title_List(cross_report, Futil.ConvertExt.ToInt(cross_report.Y_Root.ID), 1);
                cross_report.Y_Title_List = cross_report.TempKeyList;

                //构造横向标题间的依赖关系
                BuildTitleDependency(cross_report, Futil.ConvertExt.ToInt(cross_report.X_Root.ID).ToString(), 1);
                //构造竖向标题间的依赖关系
                BuildTitleDependency(cross_report, Futil.ConvertExt.ToInt(cross_report.Y_Root.ID).ToString(), 2);
                //构造横向统计标题
                BuildCalcuTitle(cross_report, 1);
                //构造竖向统计标题
                BuildCalcuTitle(cross_report, 2);
                //构造横向标题子节点数
                BuildTitleChildCount(cross_report, Futil.ConvertExt.ToInt(cross_report.X_Root.ID).ToString(), 1);
                //构造竖向标题子节点数
                BuildTitleChildCount(cross_report, Futil.ConvertExt.ToInt(cross_report.Y_Root.ID).ToString(), 2);
                //构造竖向标题分支号
                int branchNO = 1;
                // branchNO starts at 1 and is passed by ref. Its final value is reported below as
                // branchNO - 1 Y branches, or as 1 when it was never advanced.
                BuildYBranchNO(cross_report, Futil.ConvertExt.ToInt(cross_report.Y_Root.ID).ToString(), ref branchNO);
                //移除第1级标题的上级code
                foreach (Key item in cross_report.X_Title_List)
                {
                    // First-level titles still point at the axis root ID as their parent. Setting
                    // that parent to "0" marks them as top level for the caller, and this is done
                    // only after the structure steps above have used the root IDs.
                    if (item.PCode == Futil.ConvertExt.ToInt(cross_report.X_Root.ID).ToString())
                    {
                        item.PCode = "0";
                    }
                }
                foreach (Key item in cross_report.Y_Title_List)
                {
                    if (item.PCode == Futil.ConvertExt.ToInt(cross_report.Y_Root.ID).ToString())
                    {
                        item.PCode = "0";
                    }
                }
                //构造查询条件
                Build_Where(context, cross_report);
                //构造区域数据源
                Result<REGION_DS> result_build = Build_Region_DS(cross_report);
                if (!result_build.Success)
                {
                    result.Success = false;
                    result.ErrorString = result_build.ErrorString;
                    return result;
                }
                cross_report.Region_Ds_List = result_build.Data;
                //组合区域表格数据
                cross_report.DataSource = Combin_Region_DS(cross_report);
                //补充统计计算列
                cross_report.DataSource = Fill_Calcu_Region_DS(cross_report);
                if (export != "true")
                {
                    ArrayList dataList = DataTableHelper.DataTableToArrayList(cross_report.DataSource);
                    //data
                    result.Model = dataList;
                    //x
                    result.Obj = cross_report.X_Title_List;
                    //maxrow
                    result.Reserve = GETMaxLevel(cross_report, 1).ToString();
                    //y
                    result.Obj2 = cross_report.Y_Title_List;
                    //查询字段
                    Result<QueryField> result_getquerylist = FetchQueryFieldList(rptIDInt);
                    if (result_getquerylist.Success)
                    {
                        result.Obj3 = result_getquerylist.Data;
                    }
                    else
                    {
                        // A failure to list the query fields marks the whole result as failed, but
                        // the data already placed in Model is still returned.
                        result.Success = false;
                        result.ErrorString = result_getquerylist.ErrorString;
                    }
                    //读取明细ID
                    Rpt_report listReport = FetchReport(Futil.ConvertExt.ToInt(cross_report.Tbl_Table.ID), 2);
                    result.Obj4 = listReport != null ? Futil.ConvertExt.ToInt(listReport.ID) : 0;
                    //root y有几个
                    result.Reserve2 = branchNO == 1 ? "1" : (branchNO - 1).ToString();
                    result.Reserve3 = GETMaxLevel(cross_report, 2).ToString();
                    // MSG returns the field=value pairs built by Build_Where, joined with "&".
                    result.MSG = cross_report.QueryURL;
                }
                else
                {

                    // The export file is named from the report name and a timestamp and written
                    // under ~/Affix/file/ on the server.
                    string fileName = cross_report.Rpt_Report.NAME + "导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xls";
                    string filePath = context.Server.MapPath("~/Affix/file/") + fileName;
                    ExcelHelper _ExcelHelper = new ExcelHelper(filePath);
                    
                    string first_title = string.Empty;
                    #region 拼一个头,表头的格式:Y轴肯定在左侧,X轴在表头

                    //Y标题的级数
                    int y_max = 1;
                    foreach (Key y_title in cross_report.Y_Title_List)
                    {
                        string[] type = y_title.Type.Split('#');
                        int type_child = Convert.ToInt32(type[0]);

                        if (type_child > y_max)
                        {
                            y_max = type_child;
                        }
                    }
                    DataTable first_dt = new DataTable();
                    // This creates y_max - 1 label columns, so a depth of 3 gives the columns Y1
                    // and Y2.
                    for (int i = 1; i < y_max; i++)
                    {
                        first_dt.Columns.Add("Y" + i, typeof(string));
                    }
                    // Only level 2 Y titles produce rows. A title without children gives one row
                    // with its name. A title with children gives one row per child, with the
                    // parent name only on the first row. Writing drow[1] needs the second column,
                    // which exists only when y_max is at least 3.
                    foreach (Key y_title in cross_report.Y_Title_List)
                    {
                        string[] type = y_title.Type.Split('#');
                        int type_child = Convert.ToInt32(type[0]);
                        if (type_child == 2)
                        {
                            List<Key> child = cross_report.Y_Title_List.Where(p => p.PCode == y_title.Code).ToList();
                            if (child.Count == 0)
                            {
                                DataRow drow = first_dt.NewRow();
                                drow[0] = y_title.Name;
                                first_dt.Rows.Add(drow);
                            }
                            else
                            {
                                int i = 0;
                                foreach (Key key in child)
                                {
                                    DataRow drow = first_dt.NewRow();
                                    //(类别1)是要显示出来的,其他的子类是不用显示
                                    if (i == 0)
                                    {
                                        drow[0] = y_title.Name;
                                    }
                                    drow[1] = key.Name;
                                    first_dt.Rows.Add(drow);
                                    i++;
                                }
                            }
                        }
                    }

                    #region 这一块主要是画上Y标题的形状,将第一行的Y定义出来
                    // first_title is a '#'-separated header. At depth 3, an extra '#' after the
                    // first Y title name makes that label cover both label columns.
                    if (y_max == 3)
                    {
                        first_title = cross_report.Y_Title_List[0].Name + "#";
                    }
                    else
                    {
                        first_title = cross_report.Y_Title_List[0].Name;
                    }
                    #endregion
                    #region 这一块主要是画上X标题的形状,将第一列的X定义出来
                    // Each level 1 X title is appended after a '#', followed by a space and its
                    // children's names separated by commas. A title A with children B and C adds
                    // "#A B,C".
                    foreach (Key x_title in cross_report.X_Title_List)
                    {
                        string[] type = x_title.Type.Split('#');
                        int type_num = Convert.ToInt32(type[0]);
                        if (type_num == 1)
                        {
                            if (!string.IsNullOrEmpty(first_title))
                            {
                                first_title += "#";
                            }
                            first_title += x_title.Name;
                            List<Key> child = cross_report.X_Title_List.Where(p => p.PCode == x_title.Code).ToList();
                            string group = string.Empty;
                            foreach (Key key in child)
                            {
                                if (!string.IsNullOrEmpty(group))
                                {
                                    group += ",";
                                }
                                group += key.Name;
                            }
                            if (!string.IsNullOrEmpty(group))
                            {
                                first_title += " ";
                            }
                            first_title += group;
                        }
                    }
                    #endregion

                    // The data table's first column is dropped so that the Y label columns from
                    // first_dt take its place in the merged table.
                    cross_report.DataSource.Columns.RemoveAt(0);
                    DataTable merge_dt = Futil.DataTableHelper.UniteDataTable(first_dt, cross_report.DataSource, "report_ds");
                    #endregion

                    // The file is sent for download when DataTableToExcel returns zero or more.
                    int excelResult = _ExcelHelper.DataTableToExcel(merge_dt, cross_report.Rpt_Report.NAME, first_title,false);
                    if (excelResult >= 0)
                    {
                        HttpHelper.DownLoadFile(fileName, filePath);
                    }
                }
                // Success is derived from ErrorString, so a failed query-field lookup set above
                // still marks the result as failed even though the data was filled.
                result.Success = result.ErrorString == null;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Any exception is returned as its full text instead of being thrown to the
                // handler.
                result.ErrorString = ex.ToString();
            }
            return result;
        }


         /// <summary>
        /// 查询Filed对应的值
        /// </summary>
        /// <param name="context"></param>
        public void Fetch_GroupVal_List(HttpContext context)
        {
            string fieldID = context.Request["FIELDID"];
            if (string.IsNullOrEmpty(fieldID))
            {
                return;
            }
            // The field's kind decides the lookup: a dictionary type first, then an organization
            // key, then a referenced table. A field with none of these writes no response.
            Tbl_field field = _Qy_Dbcontext.Tbl_field.Fetch(Convert.ToInt32(fieldID));
            if (field.DICTYPEID > 0)
            {
                _SettingBIZ.FetchDicList(context);
            }
            else if (field.ORGKEY == 1)
            {
                _OrgBIZ.FetchDepartList(context);
            }
            else if (field.FTABLEID > 0)
            {
                FetchDataList(context);
            }
        }

        /// <summary>
        /// 得到报表的根节点
        /// </summary>
        /// <param name="elemID">当前节点ID</param>
        public Rpt_reportstructure GETRoot(int elemID)
        {
            // Walks up the structure tree through PID, one fetch per level, until it reaches an X
            // (100) or Y (200) root. It returns null when a node along the way is missing.
            Rpt_reportstructure target = _Qy_Dbcontext.Rpt_reportstructure.Fetch(elemID);
            if (target != null)
            {
                if (target.TYPE == 100 || target.TYPE == 200)
                {
                    return target;
                }
                else
                {
                    return GETRoot(Futil.ConvertExt.ToInt(target.PID));
                }
            }
            return null;
        }
       
        /// <summary>
        /// 下载简化的导入模板
        /// </summary>
        /// <param name="context"></param>
        public void Down_IMPTL(HttpContext context)
        {
            string rptID = context.Request["RPTID"];
            if (string.IsNullOrEmpty(rptID))
            {
                return;
            }
            DataTable tempDt = new DataTable();

            Tbl_table table = FetchTableByRPTID(Convert.ToInt32(rptID));
            if (table == null)
            {
                return;
            }
            // The template is based on the table's type 1 report, and its HBDZD-bound fields
            // supply the columns.
            Rpt_report hbReport = _Qy_Dbcontext.Rpt_report.Fetch("select * from Rpt_report where TYPE = 1 and TABLEID = " + Futil.ConvertExt.ToInt(table.ID));

            if (hbReport == null)
            {
                return;
            }

            List<Tbl_field> fieldList = FetchFieldListByRPTID(Futil.ConvertExt.ToInt(hbReport.ID), "HBDZD");

            foreach (Tbl_field field in fieldList)
            {
               // Each column header is NAME_CODE, so an imported file can be matched back to field
               // codes.
               tempDt.Columns.Add(field.NAME + "_" + field.CODE, typeof(string));
            }

            // A single empty row is added so the template has one data row below the headers.
            DataRow dr = tempDt.NewRow();
            tempDt.Rows.Add(dr);

            string fileName = table.NAME+ "导入模板.xlsx";
            string filePath = context.Server.MapPath("~/Affix/file/") + fileName;
            ExcelHelper _ExcelHelper = new ExcelHelper(filePath);
            int excelResult = _ExcelHelper.DataTableToExcel(tempDt, table.NAME, true);
            // Unlike the statistic export, the template is downloaded only when DataTableToExcel
            // returns a value above zero.
            if (excelResult > 0)
            {
                HttpHelper.DownLoadFile(fileName, filePath);
            }
        }
        private Rpt_report FetchReport(int tblID, int rptType)
        {
            // Returns the report matched for the given table ID and report type, or null when
            // there is none.
            return _Qy_Dbcontext.Rpt_report.Fetch("select * from Rpt_report where TABLEID=" + tblID + " and TYPE=" + rptType);
        }
        private Rpt_reportelement FetchReportElement(int tblID, int rptType, int fieldID, string elementName)
        {
            // The result is resolved in two steps. First it finds the element whose name contains
            // BDZD and whose value equals the field ID. Then it returns the element with the
            // requested name on that same structure, or null if either step finds nothing.
            Rpt_report hbReport = FetchReport(tblID, rptType);
            if (hbReport == null)
            {
                return null;
            }
            List<Rpt_reportelement> elementList = _Qy_Dbcontext.Rpt_reportelement.FetchList("select * from Rpt_reportelement where STRUCTUREID in (select ID from Rpt_reportstructure where REPORTID = " + hbReport.ID + ")");
            Rpt_reportelement bdzdReportelement = elementList.FirstOrDefault(p => p.ELEMENTNAME.Contains("BDZD") && Futil.ConvertExt.ToStringEx(p.ELEMENTVALUE) == fieldID.ToString());
            if (bdzdReportelement == null)
            {
                return null;
            }
            return elementList.FirstOrDefault(p => p.STRUCTUREID == Futil.ConvertExt.ToInt(bdzdReportelement.STRUCTUREID) && p.ELEMENTNAME == elementName);
        }
        private List<Rpt_reportelement> FetchElements(int reportID, int structureType)
        {
            // Loads every element of the report's structures that have the given structure type;
            // Build_Where uses type 4 for its query settings.
            string sql = "select * from rpt_reportelement where STRUCTUREID in (select id from  rpt_reportstructure where REPORTID = " + reportID + " and TYPE = " + structureType + ")";
            return _Qy_Dbcontext.Rpt_reportelement.FetchList(sql);
        }

        /// <summary>
        /// Each ReportBIZ instance creates its own database context on the fyydbconn connection,
        /// and every method in this class reads through it.
        /// </summary>
        public Elvirix_Dbcontext _Qy_Dbcontext = new Elvirix_Dbcontext("fyydbconn");
        public OrgBIZ _OrgBIZ = new OrgBIZ();
        public AffixBIZ _AffixBIZ = new AffixBIZ();
        public SettingBIZ _SettingBIZ = new SettingBIZ();
        public int _PageSize = 20;
    }
}
