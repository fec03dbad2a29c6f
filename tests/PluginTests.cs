/*
 * Sends real HTTP requests to the running site through Site to test three things. A plug-in is
 * called by name; an application code is opened as a page listing its reports, and an OPTIONS
 * request is answered. The application test writes its own table, reports and Org_resource rows
 * first, so each test is independent of the others.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Tests
{
    /// <summary>Plug-ins, application pages and CORS preflight, through the running site.</summary>
    public class PluginTests
    {
        [Fact]
        public void PluginRunsAndAnUnknownOneAnswersTheReason()
        {
            var form = new Dictionary<string, string> { { "STRIN", "hello" } };
            // UpperPlugin is expected to return the STRIN field in upper case. An unknown plug-in
            // answers with text starting 异常 and naming its DLL.
            Assert.Equal("HELLO", Site.Post("/plugins/UpperPlugin/Upper", form).Text());
            string answer = Site.Post("/plugins/NoSuchPlugin/Upper", form).Text();
            Assert.StartsWith("异常 ", answer);
            Assert.Contains("nosuchplugin.dll", answer.ToLowerInvariant());
        }

        [Fact]
        public void ApplicationCodeShowsItsPageWithItsReports()
        {
            var table = BizTable.Create(new Field("NAME", 3));
            string listCode = Site.Unique("rpt"), formCode = Site.Unique("rpt");
            long list = table.Report(2, listCode), form = table.Report(1, formCode);
            string code = Site.Unique("app"), name = Site.Unique("应用");
            // The application is a root Org_resource of RESOURCETYPE 1. Its reports hang under it
            // as RESOURCETYPE 2 rows with REPORTID.
            long app = Site.Insert("insert into Org_resource (NAME, CODE, RESOURCETYPE, PID) values (@n, @c, 1, 0)", "n", name, "c", code);
            foreach (long report in new[] { list, form })
            {
                Site.Insert("insert into Org_resource (NAME, CODE, RESOURCETYPE, PID, REPORTID) values ('r', @c, 2, @p, @r)", "c", Site.Unique("res"), "p", app, "r", report);
            }
            var page = Site.Get("/" + code);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            string html = page.Text();
            Assert.Contains("<h1>" + name + "</h1>", html);
            // Two reports on the same table are expected to count as 2 reports and 1 table.
            Assert.Contains("<span id=\"rptcount\">2</span>", html);
            Assert.Contains("<span id=\"tblcount\">1</span>", html);
            // Each report row shows the NAME that Report gave it, its code, 列表 for TYPE 2 or 表单
            // for TYPE 1, and the table code.
            Assert.Contains("<td>报表" + table.Code + "</td><td>" + listCode + "</td><td>列表</td><td>" + table.Code + "</td>", html);
            Assert.Contains("<td>报表" + table.Code + "</td><td>" + formCode + "</td><td>表单</td><td>" + table.Code + "</td>", html);
            Assert.Equal(HttpStatusCode.NotFound, Site.Get("/" + Site.Unique("noapp")).StatusCode);
        }

        [Fact]
        public void OptionsAnswersWithTheCorsHeaders()
        {
            // Any path under /biz answers OPTIONS with OK and the CORS headers checked below.
            var answer = Site.Send(HttpMethod.Options, "/biz/anything/at/all");
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("*", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("OPTIONS", answer.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("Content-Type", answer.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("3600", answer.Headers.GetValues("Access-Control-Max-Age").Single());
        }
    }
}
