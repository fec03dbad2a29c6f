<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Futil" %>
<%@ Import Namespace="Model" %>
<%@ Import Namespace="Business" %>
<script runat="server">
    // 应用页：appid 所指的应用（RESOURCETYPE 1）及其下挂的报表
    protected ApplicationEx App;
    protected List<Rpt_report_EX> Reports = new List<Rpt_report_EX>();
    static readonly string[] TypeTexts = { "", "表单", "列表", "统计", "快速查询" };

    protected void Page_Load(object sender, EventArgs e)
    {
        Elvirix_Dbcontext db = new Elvirix_Dbcontext("fyydbconn");
        Org_resource resource = db.Org_resource.Fetch((long)Request["appid"].ToInt());
        if (resource == null || resource.RESOURCETYPE != 1)
        {
            Response.StatusCode = 404;
            Response.End();
            return;
        }
        App = new ApplicationEx(resource);
        foreach (Org_resource item in db.Org_resource.FetchList(new Org_resource { PID = resource.ID.ToInt() }).Where(p => p.REPORTID > 0))
        {
            Rpt_report report = db.Rpt_report.Fetch((long)item.REPORTID.ToInt());
            if (report == null)
            {
                continue;
            }
            Rpt_report_EX ex = new Rpt_report_EX(report);
            int type = report.TYPE.ToInt();
            ex.TYPE_TEXT = type > 0 && type < TypeTexts.Length ? TypeTexts[type] : string.Empty;
            Tbl_table table = db.Tbl_table.Fetch((long)report.TABLEID.ToInt());
            ex.TABLE_CODE = table == null ? string.Empty : table.CODE;
            ex.TABLE_NAME = table == null ? string.Empty : table.NAME;
            Reports.Add(ex);
        }
        App.RPTCOUNT = Reports.Count;
        App.TBLCOUNT = Reports.Select(p => p.TABLEID).Distinct().Count();
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"><title><%: App.NAME %></title></head>
<body>
<h1><%: App.NAME %></h1>
<p>编码：<%: App.CODE %>　<%: App.NOTE %></p>
<p>报表数：<span id="rptcount"><%= App.RPTCOUNT %></span>　表数：<span id="tblcount"><%= App.TBLCOUNT %></span></p>
<table border="1">
<tr><th>名称</th><th>编码</th><th>类型</th><th>表</th></tr>
<% foreach (Rpt_report_EX report in Reports) { %>
<tr><td><%: report.NAME %></td><td><%: report.CODE %></td><td><%: report.TYPE_TEXT %></td><td><%: report.TABLE_NAME %></td></tr>
<% } %>
</table>
</body>
</html>
