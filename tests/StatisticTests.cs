/*
 * Tests the cross-tab statistic endpoint on one shared StatisticFixture. Cross builds a report
 * whose node tree has an X root, a Y root, titles, measures and a calculated column. Rows turns
 * each answer row into "YCODE:count,sum,calc" so whole results compare as strings. The fixture's
 * five records are chosen so that area W falls outside the N,S title and AMT rounding shows. Later
 * tests build broken or flow-bound reports of their own and read the error or row strings.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A cross-tab on a table of NAME, KIND (dictionary), AREA, AMT (DECIMALS 2, stored with 3) and DAY: Y root, a TYPE 11
    /// title on KIND; X root, a TYPE 12 title on AREA N,S with a count and a sum of AMT, a TYPE 14 column sum - count;
    /// conditions NAME (text) and DAY (range, Q2 and Q3).
    /// </summary>
    public class Cross
    {
        public long Rpt, X, Y, Fh, Jh, Count, Sum, Calc;

        public static BizTable Table(long dic, params Field[] more)
        {
            // AMT is declared with 2 decimals, but the column is widened to 3, so 1.005 is stored
            // as is and rounding happens in the statistic.
            var table = BizTable.Create(new[] { new Field("NAME", 3), new Field("KIND", 3, dicTypeId: dic), new Field("AREA", 3), new Field("AMT", 2, 2), new Field("DAY", 4) }.Concat(more).ToArray());
            Site.Insert("alter table " + table.Code + " modify AMT DECIMAL(18,3)");
            return table;
        }

        public Cross(BizTable t, int type = 3, string groupVals = null)
        {
            Rpt = t.Report(type);
            // Node TYPE 100 is the X root and TYPE 200 is the Y root. The titles, measures and
            // calculation hang under them by pid.
            X = BizTable.Node(Rpt, 0, 100, "X", 1);
            Y = BizTable.Node(Rpt, 0, 200, "Y", 2);
            // groupVals, when given, becomes GROUP_VALS on the Y title to pick and order the KIND
            // rows.
            Fh = groupVals == null ? BizTable.Node(Rpt, Y, 11, "类别", 1, "GROUP_FIELDID", t["KIND"].ID)
                : BizTable.Node(Rpt, Y, 11, "类别", 1, "GROUP_FIELDID", t["KIND"].ID, "GROUP_VALS", groupVals);
            // Only AREA values N and S are columns, so records in area W count nowhere.
            Jh = BizTable.Node(Rpt, X, 12, "北南", 1, "GROUP_FIELDID", t["AREA"].ID, "GROUP_VALS", "N,S");
            Count = BizTable.Node(Rpt, Jh, 13, "数量", 1, "TYPE", 1);
            Sum = BizTable.Node(Rpt, Jh, 13, "金额", 2, "TYPE", 2, "FIELDID", t["AMT"].ID);
            // The expression refers to measures by node ID in braces, for example {Sum}-{Count}.
            Calc = BizTable.Node(Rpt, X, 14, "差", 2, "TYPE", 1, "EXP", "{" + Sum + "}-{" + Count + "}");
            BizTable.Node(Rpt, 0, 4, "NAME", 3, "DBDZD", t["NAME"].ID, "DKJBXXS", 1);
            BizTable.Node(Rpt, 0, 4, "DAY", 4, "DBDZD", t["DAY"].ID, "DKJBXXS", 7);
        }

        public static JObject Get(string query, string token)
        {
            return Site.Get("/biz/Report/StatisticHND.ashx?" + query, token).Json();
        }

        /// <summary>The rows as "YCODE:count,sum,calc".</summary>
        public string[] Rows(JObject answer)
        {
            Assert.True(answer["Success"].Value<bool>(), answer.ToString());
            // Answer columns are keyed by node ID, so count, sum and calc are read by those IDs.
            // They are printed invariant, for example 3.51.
            return answer["Model"].Select(r => r["YCODE"] + ":" + string.Join(",", new[] { Count, Sum, Calc }
                .Select(c => r[c.ToString()].Value<decimal>().ToString(CultureInfo.InvariantCulture)))).ToArray();
        }
    }

    /// <summary>
    /// Shares one dictionary, table and reports among the statistic tests. All five records belong
    /// to user 1, and the token comes from a user granted C.Rpt.
    /// </summary>
    public class StatisticFixture
    {
        public long Dic = WebTests.Dictionary("A", "甲", "1", "B", "乙", "2", "C", "丙", "3");
        public BizTable T;
        public Cross C, Picked;
        public long List;
        public string Token;

        public StatisticFixture()
        {
            T = Cross.Table(Dic);
            C = new Cross(T);
            // Picked is the same cross-tab, but limited to KIND C then A.
            Picked = new Cross(T, 3, "C,A");
            // The answer's Obj4 is expected to name this list report on the same table.
            List = T.Report(2);
            Token = Site.Login(WebTests.GrantedUser(C.Rpt), "pw");
            T.Row(1, "NAME", "apple", "KIND", "A", "AREA", "N", "AMT", 1.005m, "DAY", new DateTime(2024, 1, 10));
            T.Row(1, "NAME", "apricot", "KIND", "A", "AREA", "S", "AMT", 2.5m, "DAY", new DateTime(2024, 2, 10));
            T.Row(1, "NAME", "avocado", "KIND", "A", "AREA", "W", "AMT", 100m, "DAY", new DateTime(2024, 2, 15));
            T.Row(1, "NAME", "banana", "KIND", "B", "AREA", "N", "AMT", 3.25m, "DAY", new DateTime(2024, 3, 10));
            T.Row(1, "NAME", "cherry", "KIND", "C", "AREA", "W", "AMT", 7m, "DAY", new DateTime(2024, 3, 20));
        }
    }

    /// <summary>ReportBIZ.Statistic through /biz/Report/StatisticHND.ashx with a logged-in cookie.</summary>
    public class StatisticTests : IClassFixture<StatisticFixture>
    {
        readonly StatisticFixture f;

        public StatisticTests(StatisticFixture fixture)
        {
            f = fixture;
        }

        static string[] Keys(JToken keys)
        {
            // Each key is printed as Code|Name|PCode|Type.
            return keys.Select(k => k["Code"] + "|" + k["Name"] + "|" + k["PCode"] + "|" + k["Type"]).ToArray();
        }

        [Fact]
        public void TheAnswerHoldsRowsTitlesAndReportFacts()
        {
            Cross c = f.C;
            JObject answer = Cross.Get("RPTID=" + c.Rpt, f.Token);
            // For A, the N and S records are apple and apricot: count 2, sum 1.005 + 2.5 = 3.505,
            // shown as 3.51. The calculation gives 3.51 − 2 = 1.51. avocado is in W, and cherry
            // (C) is in W too, so C is all zeros but still present.
            Assert.Equal(new[] { c.Fh + "_A:2,3.51,1.51", c.Fh + "_B:1,3.25,2.25", c.Fh + "_C:0,0,0" }, c.Rows(answer));
            Assert.Equal(new[] { c.Jh + "|北南|0|1#2", c.Count + "|数量|" + c.Jh + "|2#0", c.Sum + "|金额|" + c.Jh + "|2#0", c.Calc + "|差|0|1#0" }, Keys(answer["Obj"]));
            Assert.Equal(new[] { c.Fh + "|类别|0|1#3", c.Fh + "_A|甲|" + c.Fh + "|2#0", c.Fh + "_B|乙|" + c.Fh + "|2#0", c.Fh + "_C|丙|" + c.Fh + "|2#0" }, Keys(answer["Obj2"]));
            Assert.Equal(new[] { "NAME", "DAY" }, answer["Obj3"].Select(p => p["FIELDCODE"].Value<string>()));
            Assert.Equal(f.List, answer["Obj4"].Value<long>());
            Assert.Equal(new[] { "2", "3", "2" }, new[] { "Reserve", "Reserve2", "Reserve3" }.Select(p => answer[p].Value<string>()));
        }

        [Fact]
        public void QueryConditionsNarrowTheRows()
        {
            Cross c = f.C;
            JObject answer = Cross.Get("RPTID=" + c.Rpt + "&Q1=an", f.Token);
            // Q1=an keeps banana, so only B counts: 1, 3.25, 3.25 − 1 = 2.25. MSG echoes the
            // condition by field code.
            Assert.Equal(new[] { c.Fh + "_A:0,0,0", c.Fh + "_B:1,3.25,2.25", c.Fh + "_C:0,0,0" }, c.Rows(answer));
            Assert.Equal("NAME=an", answer["MSG"].Value<string>());
            answer = Cross.Get("RPTID=" + c.Rpt + "&Q2=2024-02-01&Q3=2024-02-28", f.Token);
            // February holds apricot (S, 2.5) and avocado (W), so A gets 1, 2.5, 1.5. The dates
            // come back in MSG as yyyyMMdd bounds.
            Assert.Equal(new[] { c.Fh + "_A:1,2.5,1.5", c.Fh + "_B:0,0,0", c.Fh + "_C:0,0,0" }, c.Rows(answer));
            Assert.Equal("min_DAY=20240201&max_DAY=20240228", answer["MSG"].Value<string>());
        }

        [Fact]
        public void GroupValsGiveExactlyThoseRowsInOrder()
        {
            Cross c = f.Picked;
            JObject answer = Cross.Get("RPTID=" + c.Rpt, f.Token);
            // With GROUP_VALS C,A, B is left out and the rows follow the listed order.
            Assert.Equal(new[] { c.Fh + "_C:0,0,0", c.Fh + "_A:2,3.51,1.51" }, c.Rows(answer));
            Assert.Equal(new[] { "类别", "丙", "甲" }, answer["Obj2"].Select(p => p["Name"].Value<string>()));
            Assert.Equal("2", answer["Reserve2"].Value<string>());
        }

        [Fact]
        public void ExportGivesTheTableAsXls()
        {
            HttpResponseMessage download = Site.Get("/biz/Report/StatisticHND.ashx?EXPORT=true&RPTID=" + f.C.Rpt, f.Token);
            Assert.Equal("application/octet-stream", download.Content.Headers.ContentType.MediaType);
            ISheet sheet = WorkbookFactory.Create(new MemoryStream(download.Content.ReadAsByteArrayAsync().Result)).GetSheetAt(0);
            Func<int, string[]> row = i => sheet.GetRow(i).Cells.Select(p => p.StringCellValue).ToArray();
            // Two header rows: the Y title and the X title are over the first row, and the measure
            // names are on the second. The calculation column has no second-row title.
            Assert.Equal(new[] { "类别", "北南", "", "差" }, row(0));
            Assert.Equal(new[] { "", "数量", "金额", "" }, row(1));
            Assert.Equal(new[] { "甲", "2", "3.51", "1.51" }, row(2));
            Assert.Equal(new[] { "乙", "1", "3.25", "2.25" }, row(3));
            Assert.Equal(new[] { "丙", "0", "0", "0" }, row(4));
            // Rows 2 to 4 are the three KIND rows, and LastRowNum 4 allows no row after them.
            Assert.Equal(4, sheet.LastRowNum);
        }

        string Error(string query)
        {
            JObject answer = Cross.Get(query, f.Token);
            // Every error answer is expected to carry Success false.
            Assert.False(answer["Success"].Value<bool>());
            return answer["ErrorString"].Value<string>();
        }

        /// <summary>A report with the X root, the Y root and a TYPE 11 title with these elements, as asked; its error.</summary>
        string Broken(bool x, bool y, params object[] fh)
        {
            // Each call makes a new report on the shared table, so the fixture's reports stay
            // whole.
            long rpt = f.T.Report(3);
            if (x)
            {
                BizTable.Node(rpt, 0, 100, "X", 1);
            }
            if (y)
            {
                long root = BizTable.Node(rpt, 0, 200, "Y", 2);
                if (fh.Length > 0)
                {
                    // fh is passed on as the title's element pairs.
                    BizTable.Node(rpt, root, 11, "类别", 1, fh);
                }
            }
            return Error("RPTID=" + rpt);
        }

        [Fact]
        public void TheStatisticChecksItsDefinition()
        {
            Assert.Equal("无rptid", Error(""));
            // ID 2000000000 is used as a report that is not in the database.
            Assert.Equal("不存在 rptid的报表", Error("RPTID=2000000000"));
            Assert.Equal("无 x", Broken(false, true, "GROUP_FIELDID", f.T["KIND"].ID));
            Assert.Equal("无 y", Broken(true, false));
            Assert.Equal("Y方向无标题定义", Broken(true, true));
            // A title with GROUP_VALS but no GROUP_FIELDID fails with this message.
            Assert.Equal("Y方向复合标题未定义分组字段，请完善~~", Broken(true, true, "GROUP_VALS", "A"));
        }

        [Fact]
        public void GETRootGivesTheAxisRootAboveANode()
        {
            Site.InProcess();
            var biz = new Business.ReportBIZ();
            // From a measure, GETRoot climbs through its X title to the X root. A root gives
            // itself.
            Assert.Equal(f.C.X, biz.GETRoot((int)f.C.Count).ID);
            Assert.Equal(f.C.X, biz.GETRoot((int)f.C.X).ID);
            Assert.Equal(f.C.Y, biz.GETRoot((int)f.C.Fh).ID);
            // The orphan's parent ID does not exist, so the climb from its child is expected to
            // end in null.
            long orphan = BizTable.Node(f.C.Rpt, 2000000000, 13, "孤", 9);
            Assert.Null(biz.GETRoot((int)BizTable.Node(f.C.Rpt, orphan, 13, "下", 1)));
        }

        [Fact]
        public void AQuickQueryKeepsRecordsWhoseParentWaitsForTheUser()
        {
            var parent = BizTable.Create(new Field("NAME", 3));
            string flowCode;
            // The parent table gets a flow and its view, which the type 4 cross-tab on the child
            // is expected to use.
            long flow = parent.Flow(parent.Report(2), out flowCode);
            BizTable child = Cross.Table(f.Dic, new Field("PID", 1, fTableId: parent.ID));
            var c = new Cross(child, 4);
            string user = WebTests.GrantedUser(c.Rpt);
            string role = (string)Site.Scalar("select ROLEIDS from Org_user where LOGINNAME = @n", "n", user);
            // Flow nodes SN 1 and 2 carry the user's role, and SN 3 carries "0".
            long[] nodes = new[] { role, role, "0" }.Select((r, i) => Site.Insert("insert into Fw_flownode (FLOWID, SN, ROLEIDS) values (@f, @s, @r)", "f", flow, "s", i + 1, "r", r)).ToArray();
            // waiting at SN 1 (kept); only submitted; NEXTSN past the current node; waiting for another role; no flow
            int[][] states = { new[] { 0, 2, 1 }, new[] { 0, 1, 1 }, new[] { 0, 2, 2 }, new[] { 2, 2, 3 } };
            long[] parents = Enumerable.Range(0, 5).Select(i => parent.Row(1, "NAME", "p" + i)).ToArray();
            for (int i = 0; i < states.Length; i++)
            {
                Site.Insert("insert into Fw_flowcurrent (FLOWID, FLOWNODEID, BIZID, BIZSTATUS, NEXTSN) values (@f, @n, @b, @s, @x)",
                    "f", flow, "n", nodes[states[i][0]], "b", parents[i], "s", states[i][1], "x", states[i][2]);
            }
            // Only p0's children should count: A/N/1 gives A:1,1,0, and B/S/2 gives B:1,2,1
            // because its calculation is 2 − 1.
            child.Row(1, "PID", parents[0], "KIND", "A", "AREA", "N", "AMT", 1m);
            child.Row(1, "PID", parents[0], "KIND", "B", "AREA", "S", "AMT", 2m);
            for (int i = 1; i < 5; i++)
            {
                // Children of p1 to p4 have AMT 4, 8, 12 and 16. Any of them leaking in would
                // change the expected sums.
                child.Row(1, "PID", parents[i], "KIND", i % 2 == 0 ? "A" : "B", "AREA", "N", "AMT", 4m * i);
            }
            Assert.Equal(new[] { c.Fh + "_A:1,1,0", c.Fh + "_B:1,2,1" }, c.Rows(Cross.Get("RPTID=" + c.Rpt, Site.Login(user, "pw"))));
        }
    }
}
