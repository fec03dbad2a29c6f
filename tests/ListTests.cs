/*
 * Exercises the list endpoints of the running site against one shared ListFixture. The fixture
 * builds a parent table, a list table with dictionary, number, date and linked fields, several
 * reports granted to one user, and that user's records. Each test reads JSON, or an NPOI sheet for
 * downloads, through the user's token. Names drops the 20 filler rows, so assertions only see
 * apple, banana and cherry. Tests that need their own table, report or user build them inline so
 * the shared counts stay unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A parent table P (6 records) and a list table L (23 records of the user, one of admin's) with a dictionary,
    /// a number, a date and two fields linked to P: list report A (ranges), list report B (equals, date like),
    /// a form report and P's list report, all granted to the user's role.
    /// </summary>
    public class ListFixture
    {
        public BizTable P = BizTable.Create(new Field("NAME", 3));
        public BizTable L;
        public long Dic, A, B, PList, UserId, P2;
        public string Token;

        public ListFixture()
        {
            // The dictionary holds codes A, B and C. The KIND field points at it, so lists and
            // exports can show its names.
            Dic = WebTests.Dictionary("A", "甲", "1", "B", "乙", "2", "C", "丙", "3");
            // PID holds P's ID and LINK holds P's GUID, and both are linked to P through fTableId.
            // DEPT has orgKey 1 and is used by the group value test.
            L = BizTable.Create(new Field("NAME", 3), new Field("KIND", 3, dicTypeId: Dic), new Field("QTY", 1), new Field("DAY", 4),
                new Field("PID", 1, fTableId: P.ID), new Field("LINK", 3, fTableId: P.ID), new Field("DEPT", 1, orgKey: 1));
            A = L.Report(2);
            L.FieldNodes(A, "KBDZD", "NAME", "KIND", "QTY", "DAY");
            // On report A, PID and LINK list nodes also carry KGSEXP 1. The search test expects
            // LINK to show the parent's NAME rather than the GUID.
            BizTable.Node(A, 0, 8, "PID", 5, "KBDZD", L["PID"].ID, "KGSEXP", 1);
            BizTable.Node(A, 0, 8, "LINK", 6, "KBDZD", L["LINK"].ID, "KGSEXP", 1);
            // Condition nodes on report A are QTY, DAY and PID in sort order. The first test
            // expects Obj to keep that order and DAY to carry DKJBXXS 7 and DGSEXP.
            BizTable.Node(A, 0, 4, "QTY", 7, "DBDZD", L["QTY"].ID, "DKJBXXS", 2);
            BizTable.Node(A, 0, 4, "DAY", 8, "DBDZD", L["DAY"].ID, "DKJBXXS", 7, "DGSEXP", "YYYY-mm-dd");
            BizTable.Node(A, 0, 4, "PID", 9, "DBDZD", L["PID"].ID, "DKJBXXS", 1);
            B = L.Report(2);
            L.FieldNodes(B, "KBDZD", "NAME", "QTY", "DAY");
            // On report B, QTY uses DKJBXXS 1 and DAY uses DKJBXXS 6 with a year-month pattern.
            // The tests expect an exact QTY value and a month match there.
            BizTable.Node(B, 0, 4, "QTY", 4, "DBDZD", L["QTY"].ID, "DKJBXXS", 1);
            BizTable.Node(B, 0, 4, "DAY", 5, "DBDZD", L["DAY"].ID, "DKJBXXS", 6, "DGSEXP", "YYYY-mm");
            long form = L.Report(1);
            // The form report only has NAME and QTY. The import template test expects exactly
            // these two fields.
            L.FieldNodes(form, "HBDZD", "NAME", "QTY");
            PList = P.Report(2);
            P.FieldNodes(PList, "KBDZD", "NAME");

            // GrantedUser receives report A. B and PList are granted below to the same role.
            string user = WebTests.GrantedUser(A);
            UserId = Convert.ToInt64(Site.Scalar("select ID from Org_user where LOGINNAME = @n", "n", user));
            // This converts ROLEIDS to a single number, so it only works while the user has one
            // role ID.
            long role = Convert.ToInt64(Site.Scalar("select ROLEIDS from Org_user where ID = @u", "u", UserId));
            foreach (long report in new[] { B, PList })
            {
                long resource = Site.Insert("insert into Org_resource (NAME, REPORTID, RESOURCETYPE) values ('r', @r, 2)", "r", report);
                Site.Insert("insert into Org_role_resource (ROLEID, RESOURCEID) values (@r, @s)", "r", role, "s", resource);
            }
            // The token is taken once and shared by every test that uses the fixture.
            Token = Site.Login(user, "pw");

            long p1 = P.Row(UserId, "NAME", "北京");
            P2 = P.Row(UserId, "NAME", "上海");
            for (int i = 0; i < 4; i++)
            {
                P.Row(UserId, "NAME", "x" + i);
            }
            for (int i = 0; i < 20; i++)
            {
                L.Row(UserId, "NAME", "filler");
            }
            // Rows are added in this order, so the first test expects cherry, banana, apple at the
            // top of the first page. apple links to p1 (北京) and banana links to P2 (上海).
            L.Row(UserId, "NAME", "apple", "KIND", "A", "QTY", 5, "DAY", new DateTime(2024, 1, 10), "PID", p1, "LINK", Guid(P, p1));
            L.Row(UserId, "NAME", "banana", "KIND", "B", "QTY", 15, "DAY", new DateTime(2024, 2, 20), "PID", P2, "LINK", Guid(P, P2));
            L.Row(UserId, "NAME", "cherry", "KIND", "A", "QTY", 25, "DAY", new DateTime(2024, 3, 30));
            L.Row(1, "NAME", "admin's");
        }

        public static string Guid(BizTable table, long id)
        {
            // This reads a record's GUID, which the LINK field stores.
            return (string)Site.Scalar("select GUID from " + table.Code + " where ID = @i", "i", id);
        }

        public JObject List(string query)
        {
            return Site.Get("/biz/Report/FetchDataList.ashx?" + query, Token).Json();
        }

        public string[] Names(string query)
        {
            JObject answer = List(query);
            Assert.True(answer["Success"].Value<bool>(), answer.ToString());
            // Success is checked first, so a failing query reports the whole answer. NAME is read
            // from every model row, so each list queried this way must carry NAME.
            return answer["Model"].Select(p => p["NAME"].Value<string>()).Where(p => p != "filler").ToArray();
        }
    }

    /// <summary>ReportBIZ.FetchDataList, Fetch_GroupVal_List and Down_IMPTL through /biz/Report/... with a logged-in cookie.</summary>
    public class ListTests : IClassFixture<ListFixture>
    {
        readonly ListFixture f;

        public ListTests(ListFixture fixture)
        {
            f = fixture;
        }

        static ISheet Sheet(HttpResponseMessage answer)
        {
            // The content type is checked before the body is parsed as a workbook.
            Assert.Equal("application/octet-stream", answer.Content.Headers.ContentType.MediaType);
            return WorkbookFactory.Create(new MemoryStream(answer.Content.ReadAsByteArrayAsync().Result)).GetSheetAt(0);
        }

        [Fact]
        public void AListGivesTheUsersRowsPagedWithFieldsAndColumns()
        {
            JObject answer = f.List("RPTID=" + f.A);
            // 20 fillers plus apple, banana and cherry make 23 user records, and admin's record is
            // not counted. With 20 per page, page 1 has 20 rows and page 2 has 3.
            Assert.Equal(23, answer["Total"].Value<int>());
            Assert.Equal(20, answer["Model"].Count());
            Assert.Equal(new[] { "cherry", "banana", "apple" }, answer["Model"].Take(3).Select(p => p["NAME"].Value<string>()));
            Assert.Equal(new[] { "QTY", "DAY", "PID" }, answer["Obj"].Select(p => p["FIELDCODE"].Value<string>()));
            Assert.Equal("YYYY-mm-dd", answer["Obj"][1]["EXP"].Value<string>());
            Assert.Equal(7, answer["Obj"][1]["CONTROLTYPE"].Value<int>());
            JToken kind = answer["Obj2"].Single(p => p["FIELDCODE"].Value<string>() == "KIND");
            // Only A and B are expected as KIND keys, although the dictionary also holds C.
            Assert.Equal(new[] { "A", "B" }, kind["KEYS"].Select(p => p["Code"].Value<string>()));
            Assert.Equal(3, f.List("RPTID=" + f.A + "&pageindex=2")["Model"].Count());
            // Ordering by QTY with ORDERTYPE=1, page 2 is expected to end with apple (5), banana
            // (15) and cherry (25), once the fillers are dropped.
            Assert.Equal(new[] { "apple", "banana", "cherry" }, f.Names("RPTID=" + f.A + "&ORDERBY=" + f.L["QTY"].ID + "&ORDERTYPE=1&pageindex=2"));
        }

        [Fact]
        public void SearchConditionsNarrowTheList()
        {
            // Q1=an leaves banana as the only named row.
            Assert.Equal(new[] { "banana" }, f.Names("RPTID=" + f.A + "&Q1=an"));
            // The range 10 to 20 holds only banana's QTY of 15. The range 2024-02-01 to 2024-03-01
            // holds only banana's 2024-02-20.
            Assert.Equal(new[] { "banana" }, f.Names("RPTID=" + f.A + "&Q3=10&Q4=20"));
            Assert.Equal(new[] { "banana" }, f.Names("RPTID=" + f.A + "&Q5=2024-02-01&Q6=2024-03-01"));
            // Q7 matches the linked parent's name, so 上 finds banana through P2 (上海).
            Assert.Equal(new[] { "banana" }, f.Names("RPTID=" + f.A + "&Q7=" + Uri.EscapeDataString("上")));
            Assert.Equal(new[] { "banana" }, f.Names("RPTID=" + f.B + "&Q2=15"));
            // Report B's DAY condition matches the month, so 2024-03-01 finds cherry's 2024-03-30.
            Assert.Equal(new[] { "cherry" }, f.Names("RPTID=" + f.B + "&Q3=2024-03-01"));
            JToken banana = f.List("RPTID=" + f.A + "&Q1=banana")["Model"].Single();
            Assert.Equal("上海", banana["LINK"].Value<string>());
        }

        [Fact]
        public void ThePickerListsNameAndCodeFivePerPage()
        {
            // A picker query names a TABLEID instead of a report. P's 6 rows come back 5 to a
            // page, with GUID, ID, NAME and CODE first.
            JObject answer = f.List("showinbox=true&TABLEID=" + f.P.ID);
            Assert.Equal(6, answer["Total"].Value<int>());
            Assert.Equal(5, answer["Model"].Count());
            Assert.Equal(new[] { "GUID", "ID", "NAME", "CODE" }, ((JObject)answer["Model"][0]).Properties().Select(p => p.Name).Take(4));
            Assert.Equal(new[] { "北京" }, f.Names("showinbox=true&TABLEID=" + f.P.ID + "&KEYWORD=" + Uri.EscapeDataString("北")));
        }

        [Fact]
        public void AChildListKeepsTheParentsRows()
        {
            // FID=P2 with P's list report keeps only L records whose PID is P2, and that is banana
            // alone.
            Assert.Equal(new[] { "banana" }, f.Names("RPTID=" + f.A + "&FRPTID=" + f.PList + "&FID=" + f.P2));
        }

        [Fact]
        public void FromReportFiltersByFieldCodes()
        {
            // With fromreport, conditions are named by field code: QTY 10 to 30 keeps banana (15)
            // and cherry (25). min_QTY=20 keeps only cherry. KIND A in March 2024 also keeps only
            // cherry.
            Assert.Equal(new[] { "banana", "cherry" }, f.Names("RPTID=" + f.A + "&fromreport=1&min_QTY=10&max_QTY=30").OrderBy(p => p));
            Assert.Equal(new[] { "cherry" }, f.Names("RPTID=" + f.A + "&fromreport=1&min_QTY=20"));
            Assert.Equal(new[] { "cherry" }, f.Names("RPTID=" + f.A + "&fromreport=1&KIND=A&month_DAY=3&year_DAY=2024"));
        }

        [Fact]
        public void AFlowListShowsWhatWaitsForTheUserWithItsOperation()
        {
            var table = BizTable.Create(new Field("NAME", 3));
            long list = table.Report(2);
            table.FieldNodes(list, "KBDZD", "NAME");
            string user = WebTests.GrantedUser(list, 4, 5);
            long userId = Convert.ToInt64(Site.Scalar("select ID from Org_user where LOGINNAME = @n", "n", user));
            long flow = table.Flow(list, out string flowCode);
            // The node carries the user's own ROLEIDS, so a record waiting at SN 1 is waiting for
            // this user.
            long node = Site.Insert("insert into Fw_flownode (FLOWID, SN, ROLEIDS) values (@f, 1, (select ROLEIDS from Org_user where ID = @u))", "f", flow, "u", userId);
            table.Row(userId, "NAME", "own draft");
            long waiting = table.Row(1, "NAME", "waiting");
            table.Row(1, "NAME", "admin's draft");
            // Only admin's "waiting" record gets a flow state: BIZSTATUS 2 with NEXTSN 1. Admin's
            // draft has none and is expected to stay hidden.
            Site.Insert("insert into Fw_flowcurrent (FLOWID, FLOWNODEID, BIZID, BIZSTATUS, NEXTSN) values (@f, @n, @b, 2, 1)", "f", flow, "n", node, "b", waiting);
            JObject answer = Site.Get("/biz/Report/FetchDataList.ashx?RPTID=" + list, Site.Login(user, "pw")).Json();
            Assert.True(answer["Obj3"].Value<bool>(), answer.ToString());
            // The user's own draft is expected with for_user_status 1, and the waiting record with
            // 2.
            Assert.Equal(new[] { "own draft:1", "waiting:2" }, answer["Model"].Select(p => p["NAME"] + ":" + p["for_user_status"]).OrderBy(p => p));
            answer = Site.Get("/biz/Report/FetchDataList.ashx?FLOW_STATUS=2&RPTID=" + list, Site.Login(user, "pw")).Json();
            Assert.Equal(new[] { "waiting" }, answer["Model"].Select(p => p["NAME"].Value<string>()));
        }

        [Fact]
        public void ExportGivesTheListAsXlsx()
        {
            ISheet sheet = Sheet(Site.Get("/biz/Report/FetchDataList.ashx?EXPORT=true&RPTID=" + f.A + "&Q1=banana", f.Token));
            // Header cells are the Tbl_field names, which are the code plus 名, for the six list
            // fields in node order.
            Assert.Equal(new[] { "NAME名", "KIND名", "QTY名", "DAY名", "PID名", "LINK名" }, sheet.GetRow(0).Cells.Select(p => p.StringCellValue));
            Assert.Equal("banana", sheet.GetRow(1).GetCell(0).StringCellValue);
            // KIND B is exported as its dictionary name 乙 rather than the code.
            Assert.Equal("乙", sheet.GetRow(1).GetCell(1).StringCellValue);
        }

        [Fact]
        public void TheListChecksItsInput()
        {
            var empty = BizTable.Create(new Field("NAME", 3));
            long report = empty.Report(2);
            // This table has a field, but its report has no nodes, so the list answers with the
            // design error.
            Assert.Equal("表格未设计字段！", Site.Get("/biz/Report/FetchDataList.ashx?RPTID=" + report, Site.Login(WebTests.GrantedUser(report), "pw")).Json()["ErrorString"].Value<string>());
            // showinbox without TABLEID fails with the missing rptid message.
            Assert.Equal("无 rptid", f.List("showinbox=true")["ErrorString"].Value<string>());
        }

        [Fact]
        public void GroupValuesComeFromTheFieldsSource()
        {
            JObject dic = Site.Get("/biz/Report/Fetch_GroupVal_List.ashx?FIELDID=" + f.L["KIND"].ID, f.Token).Json();
            // A dictionary field gives the dictionary's names in the order they were entered.
            Assert.Equal(new[] { "甲", "乙", "丙" }, dic["Data"].Select(p => p["Name"].Value<string>()));
            JObject departs = Site.Get("/biz/Report/Fetch_GroupVal_List.ashx?FIELDID=" + f.L["DEPT"].ID, f.Token).Json();
            // DEPT's orgKey makes the values come from the organisation tree, which the test
            // expects to include 总部.
            Assert.Contains(departs["Data"], p => p["Name"].Value<string>() == "总部");
            JObject linked = Site.Get("/biz/Report/Fetch_GroupVal_List.ashx?showinbox=true&TABLEID=" + f.P.ID + "&FIELDID=" + f.L["PID"].ID, f.Token).Json();
            // With showinbox and TABLEID, the linked PID field lists all 6 of P's records.
            Assert.Equal(6, linked["Total"].Value<int>());
        }

        [Fact]
        public void TheImportTemplateNamesTheFormFields()
        {
            ISheet sheet = Sheet(Site.Get("/biz/Report/Down_IMPTL.ashx?RPTID=" + f.A, f.Token));
            // The request names list report A, yet the template is expected to hold only the form
            // report's fields on L, each as name_code.
            Assert.Equal(new[] { "NAME名_NAME", "QTY名_QTY" }, sheet.GetRow(0).Cells.Select(p => p.StringCellValue));
        }
    }
}
