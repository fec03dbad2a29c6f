/*
 * Serves the paged data list of a configured report, and its Excel export, from request
 * parameters. The handler first resolves the report id: it takes RPTID checked against the user's
 * role resources, or finds the TYPE 2 report of TABLEID in picker-box mode. It loads the report's
 * table and its grid and search fields, then fills a PagedQuery with the source table or flow
 * view, a scope or visibility filter, a parent-record filter for child tables, the selected
 * columns and one parameterized condition per search input. The finished query yields either one
 * page of rows with column metadata and a total count as JSON, or an unpaged SELECT written to an
 * .xlsx file for download. Exceptions are caught and returned in the JSON result.
 */
using System;
using System.Linq;
using System.Web;
using System.Collections;
using System.Data;
using System.IO;
using Futil;
using Fdb;
using Model;

namespace Business
{
    public partial class ReportBIZ
    {
        #region 外部方法
        /// <summary>
        /// 数据列表
        /// </summary>
        /// <param name="context"></param>
        public void FetchDataList(HttpContext context)
        {
            // Early exits call NoSuccess and return; the normal path and the exception path both
            // fall through to the JSON write at the end, while a successful export returns right
            // after the download.
            var result = new Result<ArrayList>();
            try
            {
                string pageindex = context.Request["pageindex"];
                string frptid = context.Request["FRPTID"];
                string fid = context.Request["FID"];

                string rptid = context.Request["RPTID"];
                string tableid = context.Request["TABLEID"];
                string threenavid = context.Request["THREENAVID"];
                string showinbox = context.Request["showinbox"];
                string keyword = context.Request["KEYWORD"];
                string orderby = context.Request["ORDERBY"];
                string ordertype = context.Request["ORDERTYPE"];
                string fromreport = context.Request["fromreport"];
                string export = context.Request["EXPORT"];

                // ftableid becomes the parent table id when FRPTID names a parent report, and
                // fFieldCode later holds this table's column that points to it; frptflag = 1
                // switches the query to the report's flow view.
                int ftableid = 0;
                string fFieldCode = "";

                int frptflag = 0;

                // Without RPTID only picker-box mode (showinbox=true) looks a report up; otherwise
                // rptid stays as sent, and a missing RPTID reaches Convert.ToInt32 as null, which
                // yields 0.
                if (string.IsNullOrEmpty(rptid))
                {
                    if (showinbox == "true")
                    {
                        if (string.IsNullOrEmpty(tableid))
                        {
                            NoSuccess("无 rptid");
                            return;
                        }

                        // The report of TYPE 2 bound to TABLEID is used; a non-numeric TABLEID
                        // throws and is reported through the catch.
                        var rptmodel = _Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report { TABLEID = Convert.ToInt32(tableid), TYPE = 2 });
                        if (rptmodel == null)
                        {
                            NoSuccess("无 tblid无对应rptid！");
                            return;
                        }
                        // From here on the request runs as if this report id had been sent as
                        // RPTID.
                        rptid = rptmodel.ID.ToInt().ToString();
                    }
                }
                else
                {
                    // ResourceIsPermit reads RPTID from the same request, so Success here means
                    // one of the user's roles grants a resource for this report.
                    var orgresource = _OrgBIZ.ResourceIsPermit(context);
                    if (!orgresource.Success)
                    {
                        NoSuccess("无权！");
                        return;
                    }

                    // A granted resource with RESOURCETYPE 4 and ACTIONTYPE 5 or 6 on this report
                    // turns on flow mode.
                    if (orgresource.Data.Count(p => p.RESOURCETYPE == 4 && (p.ACTIONTYPE == 5 || p.ACTIONTYPE == 6) && p.REPORTID == Convert.ToInt32(rptid)) > 0)
                    {
                        frptflag = 1;
                    }

                    // The parent report's table id is kept so the list can be narrowed to the
                    // children of one parent record, identified by FID.
                    if (!string.IsNullOrEmpty(frptid))
                    {
                        var ftbl = FetchTableByRPTID(Convert.ToInt32(frptid));
                        if (ftbl != null)
                        {
                            ftableid = ftbl.ID.ToInt();
                        }
                    }
                }
                int reportID = Convert.ToInt32(rptid);

                //查询 表
                var model = this.FetchTableByRPTID(reportID);
                if (model == null)
                {
                    NoSuccess("无 tbl");
                    return;
                }

                //查询 表格显示数据
                var list = FetchFieldListByRPTID(reportID, "KBDZD");
                if (list.Count == 0)
                {
                    NoSuccess("表格未设计字段！");
                    return;
                }

                //查询 搜索栏里的数据
                var list2 = FetchFieldListByRPTID(reportID, "DBDZD");
                foreach (var wherefield in list2)
                {
                    if (list.Count(p => p.ID == wherefield.ID.ToInt()) == 0)
                    {
                        list.Add(wherefield);
                    }
                }

                // Element settings of types 4 and 8: the first supplies each search field's
                // DKJBXXS and DGSEXP values, the second each grid field's KGSEXP value.
                var elementlist = FetchElements(reportID, 4);
                var elementlist2 = FetchElements(reportID, 8);

                //PagedQuery
                var pagedquery = new PagedQuery();

                // In flow mode rows come from the view v_<flow CODE>. They are filtered by the
                // IS_VIEWABLE database function for the current user and each row's flow columns.
                // With no FLOW_STATUS the function result has to be above 0; otherwise it has to
                // equal FLOW_STATUS passed through ToInt.
                if (frptflag == 1)
                {
                    Fw_flow fwmodel = this._Qy_Dbcontext.Fw_flow.Fetch(new Fw_flow { REPORTID = reportID });
                    if (fwmodel == null)
                    {
                        NoSuccess("无 流程");
                        return;
                    }
                    var flowstatus = context.Request["FLOW_STATUS"];

                    pagedquery.TableName = "v_" + fwmodel.CODE;
                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                    {
                        pagedquery.WhereClause += " and ";
                    }
                    pagedquery.WhereClause += "IS_VIEWABLE(" + SessionBIZ.FetchCurrUser().ID.ToInt() + ",'" + SessionBIZ.FetchCurrUser().ROLEIDS + "',t.adduserid,t.flowid,t.NEXTSN,t.bizstatus)";
                    pagedquery.WhereClause += (string.IsNullOrEmpty(flowstatus) ? ">0" : "=" + flowstatus.ToInt());
                }
                else
                {
                    // Outside flow mode the report's own table is queried. The
                    // added-by-current-user scope applies only when no parent report is involved,
                    // so a child list also shows rows that other users added.
                    pagedquery.TableName = model.CODE;
                    if (ftableid == 0)
                    {
                        pagedquery.WhereClause = _OrgBIZ.GetDataScopeWhere();
                    }
                }
                // FieldIDS starts with t.ID and each later column is appended after a comma;
                // newest ids come first unless ORDERBY is given.
                pagedquery.FieldIDS = "t.ID";
                pagedquery.IdField = "t.ID";
                pagedquery.SortClause = "t.ID desc";

                //子表，先确定子表信息，再根据前台传入的id参数确定name条件
                if (ftableid > 0)
                {
                    // This table's column whose FTABLEID is the parent table becomes the filter,
                    // bound to the FID request value; e.g. a column PARENTID gives
                    // PARENTID=@fid_PARENTID with parameter fid_PARENTID.
                    var dfieldmodel = this._Qy_Dbcontext.Tbl_field.Fetch(new Tbl_field { TABLEID = model.ID.ToInt(), FTABLEID = ftableid });
                    if (dfieldmodel != null)
                    {
                        fFieldCode = dfieldmodel.CODE;
                    }
                    if (!string.IsNullOrEmpty(fFieldCode))
                    {
                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                        {
                            pagedquery.WhereClause += " and ";
                        }
                        pagedquery.WhereClause += fFieldCode + "=@fid_" + fFieldCode;
                    }
                }

                //当前页
                if (!string.IsNullOrEmpty(pageindex))
                {
                    // Without pageindex PagedQuery keeps its own default; a non-numeric value
                    // throws and is reported through the catch.
                    pagedquery.PageIndex = Convert.ToInt32(pageindex);
                }

                //排序
                if (!string.IsNullOrEmpty(orderby))
                {
                    // ORDERBY 0 sorts by t.edittime; any other value is matched against a field ID
                    // in the merged list, and an unknown id keeps the t.ID default. ORDERTYPE 0
                    // means descending; anything else, including a missing value, means ascending.
                    if (orderby == "0")//时间
                    {
                        pagedquery.SortClause = "t.edittime ";
                        pagedquery.SortClause += (ordertype == "0" ? "desc" : "asc");
                    }
                    else//字段，
                    {
                        var ccmodel = list.FirstOrDefault(p => p.ID.ToInt().ToString() == orderby);
                        if (ccmodel != null)
                        {
                            pagedquery.SortClause = "t." + ccmodel.CODE + " ";
                            pagedquery.SortClause += (ordertype == "0" ? "desc" : "asc");
                        }
                    }
                }
                // Picker mode shows 5 rows per page; otherwise the class-wide _PageSize applies.
                pagedquery.PageSize = (showinbox == "true" ? 5 : _PageSize);
                //前台传入的参数
                pagedquery.ParamList = new NHashtable();
                if (!string.IsNullOrEmpty(fFieldCode))
                {
                    pagedquery.ParamList.Add("fid_" + fFieldCode, fid);
                }

                // index counts the fields, so picker mode can take the first two as the NAME and
                // CODE expressions, with -1 standing in when there is no such field. k is the
                // number of the next Q<k> search input: one per field, but range searches consume
                // two.
                int index = 0;

                string namestr = "-1";
                string codestr = "-1";

                int k = 1;
                foreach (var field in list)
                {

                    // MZD keeps the bare column name for parameter names and aliases. field.CODE
                    // is rewritten in place to the t.-qualified form, which the later field3
                    // lookup and the export loop see too; the export strips the t. again.
                    string MZD = field.CODE;
                    field.CODE = "t." + field.CODE;

                    //插入查询语句
                    if (showinbox != "true")
                    {
                        // fvalue chooses the search mode compared below and fvalue2 a date
                        // pattern; both come from the search-field element settings.
                        var fvalue = this.FetchElementValue(elementlist, "DBDZD", field.ID.ToString(), "DKJBXXS");
                        var fvalue2 = this.FetchElementValue(elementlist, "DBDZD", field.ID.ToString(), "DGSEXP");

                        //查询字段
                        if (!string.IsNullOrEmpty(pagedquery.FieldIDS))
                        {
                            pagedquery.FieldIDS += ",";
                        }
                        var ftable = new Tbl_table();
                        var ffield = new Tbl_field();
                        // A field with FTABLEID holds the GUID of a row in another table, so a
                        // subquery selects a display column of that table instead of the raw
                        // value. A positive KGSEXP within range picks that column by its 1-based
                        // position in SORT order, e.g. 2 selects the second field. Otherwise the
                        // first field that is TYPE 3 without FTABLEID, or TYPE 5, is used.
                        if (field.FTABLEID > 0)
                        {
                            ftable = _Qy_Dbcontext.Tbl_table.Fetch(field.FTABLEID.ToInt());
                            if (ftable != null)
                            {
                                var fvalue4 = this.FetchElementValue(elementlist2, "KBDZD", field.ID.ToString(), "KGSEXP");
                                int exp4 = fvalue4.ToInt();

                                var list3 = _Qy_Dbcontext.Tbl_field.FetchList(new Tbl_field { TABLEID = ftable.ID.ToInt() });
                                list3 = list3.OrderBy(p => p.SORT.ToInt()).ToList();
                                if (exp4 > 0 && list3.Count >= exp4)
                                {
                                    ffield = list3[exp4 - 1];
                                }
                                else
                                {
                                    ffield = list3.OrderBy(p => p.SORT.ToInt()).ThenBy(p => p.ID).FirstOrDefault(p => (p.TYPE == 3 && p.FTABLEID.ToInt() <= 0) || p.TYPE == 5);
                                }

                                if (ffield != null)
                                {
                                    // For column t.DEPT, table ORG and display column NAME this
                                    // appends (select NAME from ORG ORG2 where ORG2.guid = t.DEPT)
                                    // as DEPT, so the result keeps the field's own column name.
                                    pagedquery.FieldIDS += "(select " + ffield.CODE + " from " + ftable.CODE + " " + ftable.CODE + "2 where " + ftable.CODE + "2.guid = " + field.CODE + ") as " + MZD;
                                }
                                else
                                {
                                    pagedquery.FieldIDS += field.CODE;
                                }
                            }
                            else
                            {
                                pagedquery.FieldIDS += field.CODE;
                            }
                        }
                        else
                        {
                            pagedquery.FieldIDS += field.CODE;
                        }

                        // A condition is added when Q<k> is non-empty. Modes 2 and 7 also enter
                        // with an empty Q<k>, because they read their own two inputs and may add
                        // nothing.
                        var qvalue = context.Request["Q" + k];//搜索值
                        if (!string.IsNullOrEmpty(qvalue) || fvalue == "2" || fvalue == "7")
                        {
                            // For TYPE 1 and 2 fields, modes 1, 3, 4 and 5 give an equality test,
                            // or a contains match over the referenced table's display column when
                            // a TYPE 1 field references another table. Mode 2 gives a range, and
                            // modes 8 and 9 also give equality.
                            if (field.TYPE == 1 || field.TYPE == 2)
                            {
                                if (fvalue == "1" || fvalue == "3" || fvalue == "4" || fvalue == "5")
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    if (field.TYPE == 1 && field.FTABLEID > 0 && ftable != null && ffield != null)
                                    {
                                        // This selects the ids of rows in the referenced table
                                        // whose display column contains the input; the parameter
                                        // is named after that display column.
                                        pagedquery.WhereClause += field.CODE + " in (select id from " + ftable.CODE + " where " + ffield.CODE + " like @" + ffield.CODE + ")";
                                        pagedquery.ParamList.Add(ffield.CODE, "%" + qvalue + "%");
                                    }
                                    else
                                    {
                                        pagedquery.WhereClause += field.CODE + " = @" + MZD;
                                        pagedquery.ParamList.Add(MZD, qvalue);
                                    }

                                }
                                else if (fvalue == "2")//数值区间搜索
                                {
                                    // Mode 2 reads Q<k> as the lower bound and Q<k+1> as the upper
                                    // bound. It advances k so that the loop's own increment moves
                                    // past both: at k = 3 the bounds are Q3 and Q4, and the next
                                    // field reads Q5. An empty bound is skipped.
                                    var qvalue2 = context.Request["Q" + k];//搜索值1
                                    k++;
                                    var qvalue3 = context.Request["Q" + k];//搜索值2

                                    if (!string.IsNullOrEmpty(qvalue2))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + ">= @min_" + MZD;
                                        pagedquery.ParamList.Add("min_" + MZD, qvalue2);
                                    }
                                    if (!string.IsNullOrEmpty(qvalue3))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + "<= @max_" + MZD;
                                        pagedquery.ParamList.Add("max_" + MZD, qvalue3);
                                    }
                                }
                                else if (fvalue == "8")
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    pagedquery.WhereClause += field.CODE + "=@" + MZD;
                                    pagedquery.ParamList.Add(MZD, qvalue);
                                }
                                else if (fvalue == "9")
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    pagedquery.WhereClause += field.CODE + "=@" + MZD;
                                    pagedquery.ParamList.Add(MZD, qvalue);
                                }
                            }
                            else if (field.TYPE == 3)
                            {
                                if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                {
                                    pagedquery.WhereClause += " and ";
                                }
                                // TYPE 3 fields use a contains match, e.g. the input ab binds
                                // %ab%.
                                pagedquery.WhereClause += field.CODE + " like @" + MZD;
                                pagedquery.ParamList.Add(MZD, "%" + qvalue + "%");
                            }
                            else if (field.TYPE == 4)
                            {

                                // The configured pattern becomes a .NET format without separators,
                                // to line up with the digits DATE_FORMAT renders: YYYY-mm-dd
                                // becomes yyyyMMdd and HH:MM becomes HHmm. An empty pattern
                                // defaults to yyyyMMdd.
                                if (!string.IsNullOrEmpty(fvalue2))
                                {
                                    fvalue2 = fvalue2.Replace("YYYY", "yyyy").Replace("-mm", "-MM").Replace(":MM", ":mm");
                                    fvalue2 = fvalue2.Replace("-", "");
                                    fvalue2 = fvalue2.Replace(":", "");
                                }
                                else
                                {
                                    fvalue2 = "yyyyMMdd";//默认是天
                                }

                                // Mode 6 renders the input with that pattern and matches it
                                // anywhere in the column's digit string. With the default pattern,
                                // a date input binds % plus its eight yyyyMMdd digits plus %,
                                // which matches values from that day. An unparsable input throws
                                // into the catch.
                                if (fvalue == "6")
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    pagedquery.WhereClause += "DATE_FORMAT(" + field.CODE + ",'%Y%m%d%H%i%s') like @" + MZD;
                                    pagedquery.ParamList.Add(MZD, "%" + Convert.ToDateTime(qvalue).ToString(fvalue2) + "%");
                                }
                                else if (fvalue == "7")
                                {
                                    // Mode 7 is a date range: both inputs are formatted with the
                                    // same pattern and compared with >= and <= directly against
                                    // the column, and k advances as in mode 2.
                                    var qvalue2 = context.Request["Q" + k];//搜索值1
                                    k++;
                                    var qvalue3 = context.Request["Q" + k];//搜索值2


                                    if (!string.IsNullOrEmpty(qvalue2))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + ">= @min_" + MZD;
                                        pagedquery.ParamList.Add("min_" + MZD, Convert.ToDateTime(qvalue2).ToString(fvalue2));
                                    }
                                    if (!string.IsNullOrEmpty(qvalue3))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + "<= @max_" + MZD;
                                        pagedquery.ParamList.Add("max_" + MZD, Convert.ToDateTime(qvalue3).ToString(fvalue2));
                                    }


                                }
                            }
                        }

                    }
                    else
                    {
                        //查询字段
                        if (index == 0)
                        {
                            // In picker mode fields are not appended to FieldIDS; the first two
                            // only supply the NAME and CODE expressions.
                            namestr = field.CODE;
                        }
                        else if (index == 1)
                        {
                            codestr = field.CODE;
                        }

                        if (!string.IsNullOrEmpty(keyword))
                        {
                            // KEYWORD becomes a contains match on every TYPE 3 field, joined with
                            // AND, so a row must contain the keyword in each of them.
                            if (field.TYPE == 3)
                            {
                                if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                {
                                    pagedquery.WhereClause += " and ";
                                }
                                pagedquery.WhereClause += field.CODE + " like @" + MZD;
                                pagedquery.ParamList.Add(MZD, "%" + keyword + "%");
                            }
                        }
                    }
                    index++;
                    k++;
                }

                // With fromreport=1, extra filters come from request parameters named after each
                // field's bare column code, with min_, max_, month_ and year_ prefixes, for the
                // fields FetchFieldListByRPTID returns. They are independent of the Q<k> inputs.
                if ("1".Equals(fromreport))
                {
                    var list5 = FetchFieldListByRPTID(rptid.ToInt());
                    foreach (var field in list5)
                    {
                        var fieldcode = context.Request[field.CODE];
                        var fieldcodemin = context.Request["min_" + field.CODE];
                        var fieldcodemax = context.Request["max_" + field.CODE];
                        switch (field.TYPE)
                        {
                            case 1:
                            case 2:
                                // TYPE 1 and 2 fields take optional min_ and max_ bounds, each
                                // added only when present.
                                if (!string.IsNullOrEmpty(fieldcodemin) || !string.IsNullOrEmpty(fieldcodemax))
                                {
                                    if (!string.IsNullOrEmpty(fieldcodemin))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + ">= @min_" + field.CODE;
                                        pagedquery.ParamList.Add("min_" + field.CODE, fieldcodemin);
                                    }
                                    if (!string.IsNullOrEmpty(fieldcodemax))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + "<= @max_" + field.CODE;
                                        pagedquery.ParamList.Add("max_" + field.CODE, fieldcodemax);
                                    }
                                }
                                break;
                            case 3:
                                if (!string.IsNullOrEmpty(fieldcode))
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    // A TYPE 3 field with a DICTYPEID holds a dictionary code and
                                    // is matched exactly; other TYPE 3 fields use a contains
                                    // match.
                                    if (field.DICTYPEID > 0)
                                    {
                                        pagedquery.WhereClause += field.CODE + " = @" + field.CODE;
                                        pagedquery.ParamList.Add(field.CODE, fieldcode);
                                    }
                                    else
                                    {
                                        pagedquery.WhereClause += field.CODE + " like @" + field.CODE;
                                        pagedquery.ParamList.Add(field.CODE, "%" + fieldcode + "%");
                                    }
                                }
                                break;
                            case 4:
                                if (!string.IsNullOrEmpty(fieldcode))
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    // This is the same contains match on the field's DATE_FORMAT
                                    // digits as mode 6, but the request value is bound as sent,
                                    // without reformatting.
                                    pagedquery.WhereClause += "DATE_FORMAT(" + field.CODE + ",'%Y%m%d%H%i%s') like @" + field.CODE;
                                    pagedquery.ParamList.Add(field.CODE, "%" + fieldcode + "%");
                                }
                                var monthvalue = context.Request["month_" + field.CODE];
                                var yearvalue = context.Request["year_" + field.CODE];
                                // A month above 0 adds a month() test. When no exact value was
                                // sent, the year defaults to the current one, so month_<CODE>=3
                                // alone selects March of this year. A year of 0 or less adds no
                                // year test.
                                if (!string.IsNullOrEmpty(monthvalue))
                                {
                                    if (monthvalue.ToInt() > 0)
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += "month(" + field.CODE + ") = @" + "month_" + field.CODE;
                                        pagedquery.ParamList.Add("month_" + field.CODE, monthvalue.ToInt());
                                    }
                                    if (string.IsNullOrEmpty(fieldcode))
                                    {
                                        if (string.IsNullOrEmpty(yearvalue))
                                        {
                                            yearvalue = DateTime.Now.Year.ToString();
                                        }
                                        if (yearvalue.ToInt() > 0)
                                        {
                                            if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                            {
                                                pagedquery.WhereClause += " and ";
                                            }
                                            pagedquery.WhereClause += "year(" + field.CODE + ") = @" + "year_" + field.CODE;
                                            pagedquery.ParamList.Add("year_" + field.CODE, yearvalue.ToInt());
                                        }

                                    }
                                }

                                // The min_ and max_ bounds apply only when none of the exact
                                // value, month or year parameters was sent.
                                if (string.IsNullOrEmpty(fieldcode) && string.IsNullOrEmpty(monthvalue) && string.IsNullOrEmpty(yearvalue))
                                {
                                    if (!string.IsNullOrEmpty(fieldcodemin))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + ">= @min_" + field.CODE;
                                        pagedquery.ParamList.Add("min_" + field.CODE, fieldcodemin);
                                    }
                                    if (!string.IsNullOrEmpty(fieldcodemax))
                                    {
                                        if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                        {
                                            pagedquery.WhereClause += " and ";
                                        }
                                        pagedquery.WhereClause += field.CODE + "<= @max_" + field.CODE;
                                        pagedquery.ParamList.Add("max_" + field.CODE, fieldcodemax);
                                    }
                                }
                                break;
                            case 5:
                                // TYPE 5 fields use a contains match on the raw value.
                                if (!string.IsNullOrEmpty(fieldcode))
                                {
                                    if (!string.IsNullOrEmpty(pagedquery.WhereClause))
                                    {
                                        pagedquery.WhereClause += " and ";
                                    }
                                    pagedquery.WhereClause += field.CODE + " like @" + field.CODE;
                                    pagedquery.ParamList.Add(field.CODE, "%" + fieldcode + "%");
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                // In picker mode, the first field by SORT then ID that is TYPE 3 without FTABLEID,
                // or TYPE 5, becomes NAME, and CODE becomes the empty string literal ''. Only
                // without such a field do the first two fields' expressions stand.
                var field3 = list.OrderBy(p => p.SORT.ToInt()).ThenBy(p => p.ID).FirstOrDefault(p => (p.TYPE == 3 && p.FTABLEID.ToInt() <= 0) || p.TYPE == 5);
                if (field3 != null)
                {
                    namestr = field3.CODE;
                    codestr = "''";
                }

                pagedquery.TMPWhereClause = pagedquery.WhereClause;
                pagedquery.TMPParamList = pagedquery.ParamList;

                if (showinbox == "true")
                {
                    // Picker mode replaces the whole column list, e.g. with a single
                    // non-qualifying field X it selects t.GUID,t.ID,t.X as NAME,-1 as CODE.
                    pagedquery.FieldIDS = "t.GUID,t.ID," + namestr + " as NAME," + codestr + " as CODE";
                }
                else
                {
                    if (pagedquery.FieldIDS != "*")
                    {
                        // In flow mode the first field of this table with an FTABLEID is followed
                        // to that table's TYPE 2 report and its flow. The referenced record's
                        // bizstatus from v_<that flow CODE>, matched on bizid, is added as
                        // flow_bizstatus.
                        if (frptflag == 1)
                        {
                            var flowfield = this._Qy_Dbcontext.Tbl_field.FetchList(new Tbl_field { TABLEID = model.ID.ToInt() });
                            var flowfield2 = flowfield.FirstOrDefault(p => p.FTABLEID > 0);

                            if (flowfield2 != null)
                            {
                                var rptmodel2 = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report { TABLEID = flowfield2.FTABLEID.ToInt(), TYPE = 2 });
                                if (rptmodel2 != null)
                                {
                                    Fw_flow fwmodel2 = this._Qy_Dbcontext.Fw_flow.Fetch(new Fw_flow { REPORTID = rptmodel2.ID.ToInt() });
                                    if (fwmodel2 != null)
                                    {
                                        pagedquery.FieldIDS += ",(select bizstatus from v_" + fwmodel2.CODE + " v_" + fwmodel2.CODE + "2 where v_" + fwmodel2.CODE + "2.bizid = t." + flowfield2.CODE + ") as flow_bizstatus";
                                    }
                                }
                            }

                        }

                        // Audit columns, GUID and the adder's departid are appended after the
                        // report fields. Flow mode also adds the flow text columns, the current
                        // node columns and FETCH_OPCODE's result for the current user as
                        // for_user_status.
                        pagedquery.FieldIDS += ",t.ADDUSERID,t.ADDTIME,t.EDITUSERID,t.EDITTIME,t.GUID,u.departid";
                        if (frptflag == 1)
                        {
                            pagedquery.FieldIDS += ",t.bizstatus_txt,t.latestnodemsg,t.roleids,";
                            pagedquery.FieldIDS += "FETCH_OPCODE(" + SessionBIZ.FetchCurrUser().ID.ToInt() + ",'" + SessionBIZ.FetchCurrUser().ROLEIDS + "',t.adduserid,t.bizstatus,t.FLOWID,t.CURRFLOWNODESN,t.NEXTSN) as for_user_status,t.CURRFLOWNODESN,t.NEXTSN";
                        }
                    }
                }

                // The org_user join under alias u is what makes u.departid resolvable in the
                // column list.
                pagedquery.JoinStr += "left join org_user u on t.ADDUSERID=u.id";

                // For the normal list, FetchDataTable returns the page and the rows go into Model.
                // Then the report's query fields and its column fields are loaded;
                // FetchColFieldList receives the fetched rows. A failure in either sets Success
                // false with its message, but the rows are kept.
                if (export != "true")
                {
                    var table = _Qy_Dbcontext.FetchBaseDbLogic().FetchDataTable(pagedquery);
                    var arrlist = DataTableHelper.DataTableToArrayList(table);

                    result.Success = true;
                    result.Model = arrlist;

                    //自定义报表显示的字段
                    var result2 = FetchQueryFieldList(reportID);
                    var result3 = new Result<ColField>();
                    if (!result2.Success)
                    {
                        result.Success = false;
                        result.ErrorString = result2.ErrorString;
                    }
                    else
                    {
                        //报表的columnfield
                        result3 = FetchColFieldList(reportID, arrlist);
                        if (!result3.Success)
                        {
                            result.Success = false;
                            result.ErrorString = result3.ErrorString;
                        }
                    }

                    // Obj and Obj2 are filled only when both lookups succeeded. Obj3 reports
                    // whether flow mode was on, and Total comes from a separate FetchCount on the
                    // same query.
                    if (result.Success)
                    {
                        result.Obj = result2.Data;
                        result.Obj2 = result3.Data;
                    }

                    result.Obj3 = frptflag == 1;
                    result.PageSize=pagedquery.PageSize;
                    result.Total = _Qy_Dbcontext.FetchBaseDbLogic().FetchCount(pagedquery);
                }
                else
                {
                    // The export builds one SELECT from the same pieces without SortClause or
                    // paging, so every matching row is exported, e.g. select t.ID,t.A,... from TBL
                    // t left join org_user u on t.ADDUSERID=u.id where ...
                    string sql = "select " + (string.IsNullOrEmpty(pagedquery.FieldIDS) ? "*" : pagedquery.FieldIDS)
                                + " from " + pagedquery.TableName + " t " + pagedquery.JoinStr
                                + (string.IsNullOrEmpty(pagedquery.WhereClause) ? "" : " where " + pagedquery.WhereClause);
                    var table = _Qy_Dbcontext.FetchBaseDbLogic().FetchDataTable(sql, pagedquery.ParamList);

                    //生成excel文件
                    var filename = model.NAME + "导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                    var dirname = context.Server.MapPath("~/Affix/file/");
                    var fullfilename = dirname + filename;

                    //如果目录不存在则创建
                    if (!Directory.Exists(dirname))
                    {
                        Directory.CreateDirectory(dirname);
                    }
                    var helper = new ExcelHelper(fullfilename);
                    var dt = new DataTable();

                    // Columns are headed by field NAME, grid fields first and then search-only
                    // fields. Each value is read by its bare column code, which is why the t.
                    // prefix added in the field loop is stripped.
                    foreach (var field in list)
                    {
                        dt.Columns.Add(field.NAME);
                    }
                    foreach (DataRow row in table.Rows)
                    {
                        DataRow dr = dt.NewRow();
                        foreach (var field in list)
                        {
                            var value = row[field.CODE.ToStringEx().Replace("t.", string.Empty)];
                            if (value != null && !string.IsNullOrEmpty(value.ToString()))
                            {
                                if (field.TYPE == 3)
                                {
                                    //字典类型特殊转换
                                    if (field.DICTYPEID > 0)
                                    {
                                        var dic = _Qy_Dbcontext.Sz_dic.Fetch(new Sz_dic { TYPEID = field.DICTYPEID.ToInt(), CODE = value.ToString() });
                                        if (dic != null)
                                        {
                                            value = dic.NAME;
                                        }
                                    }
                                }
                            }
                            dr[field.NAME] = value;
                        }
                        dt.Rows.Add(dr);
                    }

                    var result3 = helper.DataTableToExcel(dt, model.NAME, true);
                    // When DataTableToExcel returns more than 0, the file is sent and the method
                    // returns; otherwise execution falls through to writing the Result JSON, where
                    // nothing on this path has set Success.
                    if (result3 > 0)
                    {
                        HttpHelper.DownLoadFile(filename, fullfilename);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a non-numeric id or an unparsable date, is returned as
                // the full exception text in ErrorString.
                result.Success = false;
                result.ErrorString = e.ToString();
            }

            // Dates in the result are serialized as yyyy-MM-dd HH:mm:ss.
            var json = JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm:ss");
            HttpHelper.ResponseJsonWrite(json);
        }
        #endregion
    }
}
