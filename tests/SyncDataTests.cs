/*
 * Exercises the sync API's data functions by posting to /api as a logged-in user, then checks both
 * the returned messages and the stored rows. The fixture creates one table with a form report, a
 * list report and a user. Form functions take the form report's code and list functions take the
 * list report's code, which EachFunctionChecksItsReport confirms by swapping them. The table is
 * shared, so tests that count rows use a fresh user or unique names.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>A business table with a form report (HBDZD, a datetime field among them) and a list report (KBDZD) on it.</summary>
    public class SyncFixture
    {
        public BizTable Table = BizTable.Create(new Field("NAME", 3), new Field("DAY", 4), new Field("QTY", 1));
        public string FormCode = Site.Unique("form"), ListCode = Site.Unique("list"), User = Site.Unique("syncuser");
        public long FormId, ListId, UserId;

        public SyncFixture()
        {
            FormId = Table.Report(1, FormCode);
            // HBDZD nodes make the three fields the form's fields. The list gets KBDZD nodes for
            // NAME and QTY only.
            Table.FieldNodes(FormId, "HBDZD", "NAME", "DAY", "QTY");
            ListId = Table.Report(2, ListCode);
            Table.FieldNodes(ListId, "KBDZD", "NAME", "QTY");
            UserId = Site.AddUser(User);
        }

        public JObject Api(string function, object data, string user = null)
        {
            // Logs in again on every call with password pw, as the fixture user unless another
            // name is given.
            return Site.Api(function, data, Site.Login(user ?? User, "pw"));
        }

        /// <summary>
        /// The lowercase key "name" still lands in NAME, as the create test shows. DAY and QTY are
        /// sent as text.
        /// </summary>
        public object[] Pairs(string name, string day = "2024-03-05 10:20:00")
        {
            return new object[] { new { Key = "name", Val = name }, new { Key = "DAY", Val = day }, new { Key = "QTY", Val = "7" } };
        }
    }

    /// <summary>The sync API's data functions through POST /api.</summary>
    public class SyncDataTests : IClassFixture<SyncFixture>
    {
        readonly SyncFixture f;

        public SyncDataTests(SyncFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void AddOrUpdateDataCreatesThenEdits()
        {
            string name = Site.Unique("rec");
            // Without a GUID the call creates a record, and the record is then found by its unique
            // name.
            JObject answer = f.Api("addorupdatedata", new { RptCode = f.FormCode, DataList = f.Pairs(name) });
            Assert.Equal("新建成功", answer["Message"].Value<string>());
            string guid = (string)Site.Scalar("select GUID from " + f.Table.Code + " where NAME = @n", "n", name);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 0), Site.Scalar("select DAY from " + f.Table.Code + " where GUID = @g", "g", guid));

            // Passing the GUID edits that same record: VER becomes 2 and NAME takes the new value.
            answer = f.Api("addorupdatedata", new { RptCode = f.FormCode, GUID = guid, DataList = f.Pairs(name + "x") });
            Assert.Equal("编辑成功", answer["Message"].Value<string>());
            Assert.Equal(2, Convert.ToInt32(Site.Scalar("select VER from " + f.Table.Code + " where GUID = @g", "g", guid)));
            Assert.Equal(name + "x", Site.Scalar("select NAME from " + f.Table.Code + " where GUID = @g", "g", guid));
        }

        [Fact]
        public void BatchAddOrUpdateDataStoresEachAndChecksTheSize()
        {
            string a = Site.Unique("ba"), b = Site.Unique("bb");
            // Each DataList element is an object holding its own DataList of pairs. Status 0 marks
            // success.
            JObject answer = f.Api("batchaddorupdatedata", new { RptCode = f.FormCode, DataList = new[] { new { DataList = f.Pairs(a) }, new { DataList = f.Pairs(b) } } });
            Assert.Equal(0, answer["Status"].Value<int>());
            // count(*) comes back as a long, hence 2L.
            Assert.Equal(2L, Site.Scalar("select count(*) from " + f.Table.Code + " where NAME in (@a, @b)", "a", a, "b", b));
            Assert.Equal("数据空", f.Api("batchaddorupdatedata", new { RptCode = f.FormCode, DataList = new object[0] })["Message"].Value<string>());
            // 501 items, one over the stated cap of 500.
            var many = Enumerable.Range(0, 501).Select(i => new { DataList = f.Pairs("m") }).ToArray();
            Assert.Equal("单次批量上传数据量不能超过500", f.Api("batchaddorupdatedata", new { RptCode = f.FormCode, DataList = many })["Message"].Value<string>());
        }

        [Fact]
        public void FetchGivesOnlyTheCallersRecord()
        {
            long id = f.Table.Row(f.UserId, "NAME", "mine");
            string guid = (string)Site.Scalar("select GUID from " + f.Table.Code + " where ID = @i", "i", id);
            JObject answer = f.Api("fetch", new { RptCode = f.FormCode, GUID = guid });
            // Data is a JSON string that has to be parsed a second time.
            Assert.Equal("mine", JObject.Parse(answer["Data"].Value<string>())["NAME"].Value<string>());
            // The default login is a different user, for whom the same GUID finds nothing.
            Assert.Equal("数据不存在！", Site.Api("fetch", new { RptCode = f.FormCode, GUID = guid }, Site.Login())["Message"].Value<string>());
        }

        [Fact]
        public void FetchListPagesTheCallersRows()
        {
            string user = Site.Unique("pager");
            long userId = Site.AddUser(user);
            for (int i = 0; i < 5; i++)
            {
                long id = f.Table.Row(userId, "NAME", "p" + i);
                // p0 and p1 get VER 1, and p2 to p4 get VER 3.
                Site.Insert("update " + f.Table.Code + " set VER = @v where ID = @i", "v", i < 2 ? 1 : 3, "i", id);
            }
            f.Table.Row(f.UserId, "NAME", "other");
            // Pages of 2 over 5 rows leave one row on page 3, and it is p0, the first inserted.
            // The other user's row is not counted.
            JObject data = JObject.Parse(f.Api("fetchlist", new { RptCode = f.ListCode, PageSize = 2, PageIndex = 3 }, user)["Data"].Value<string>());
            Assert.Equal(5, data["Total"].Value<int>());
            Assert.Equal(new[] { "p0" }, data["Model"].Select(p => p["NAME"].Value<string>()));
            // Ver 2 keeps the three VER 3 rows and drops the two VER 1 rows.
            data = JObject.Parse(f.Api("fetchlist", new { RptCode = f.ListCode, Ver = 2 }, user)["Data"].Value<string>());
            Assert.Equal(3, data["Total"].Value<int>());
        }

        [Fact]
        public void DeleteRemovesTheRecord()
        {
            long id = f.Table.Row(f.UserId, "NAME", "gone");
            string guid = (string)Site.Scalar("select GUID from " + f.Table.Code + " where ID = @i", "i", id);
            Assert.Equal("删除成功", f.Api("delete", new { RptCode = f.ListCode, GUID = guid })["Message"].Value<string>());
            Assert.Equal(0L, Site.Scalar("select count(*) from " + f.Table.Code + " where ID = @i", "i", id));
        }

        [Fact]
        public void GetFlowStatusReadsTheFlowView()
        {
            var table = BizTable.Create(new Field("NAME", 3));
            long list = table.Report(2, Site.Unique("flist"));
            // The flow hangs on the list report, and getflowstatus takes that list's code, read
            // back from Rpt_report.
            long flow = table.Flow(list, out string flowCode);
            long node = Site.Insert("insert into Fw_flownode (FLOWID, SN, ROLEIDS) values (@f, 1, '1')", "f", flow);
            long a = table.Row(f.UserId, "NAME", "a"), b = table.Row(f.UserId, "NAME", "b");
            // Only record a gets a Fw_flowcurrent row.
            Site.Insert("insert into Fw_flowcurrent (FLOWID, FLOWNODEID, BIZID, BIZSTATUS, NEXTSN, LATESTNODEMSG) values (@f, @n, @b, 2, 1, '请审批')", "f", flow, "n", node, "b", a);
            string code = (string)Site.Scalar("select CODE from Rpt_report where ID = @i", "i", list);
            // Ver 0 lists both records, including b, which has no flow row.
            JArray rows = JArray.Parse(f.Api("getflowstatus", new { RptCode = code, Ver = 0 })["Data"].Value<string>());
            Assert.Equal(2, rows.Count);
            string guid = (string)Site.Scalar("select GUID from " + table.Code + " where ID = @i", "i", a);
            // a's GUID narrows the answer to one row, whose status and message come from its flow
            // row.
            JToken row = JArray.Parse(f.Api("getflowstatus", new { RptCode = code, GUID = guid, Ver = 0 })["Data"].Value<string>()).Single();
            Assert.Equal(2, row["Status"].Value<int>());
            Assert.Equal("审批中", row["StatusTxt"].Value<string>());
            Assert.Equal("请审批", row["Message"].Value<string>());
        }

        [Fact]
        public void EachFunctionChecksItsReport()
        {
            // Reports with no field nodes, used for the last two checks.
            var empty = BizTable.Create(new Field("NAME", 3));
            string emptyForm = Site.Unique("ef"), emptyList = Site.Unique("el");
            empty.Report(1, emptyForm);
            empty.Report(2, emptyList);
            foreach (string function in new[] { "fetchlist", "delete", "getflowstatus" })
            {
                Assert.Equal("列表编码空", f.Api(function, new { RptCode = "" })["Message"].Value<string>());
                Assert.Equal("列表编码不存在", f.Api(function, new { RptCode = f.FormCode })["Message"].Value<string>());
            }
            foreach (string function in new[] { "fetch", "addorupdatedata" })
            {
                Assert.Equal("表单编码不存在", f.Api(function, new { RptCode = f.ListCode, DataList = f.Pairs("x") })["Message"].Value<string>());
            }
            Assert.Equal("表单编码空", f.Api("addorupdatedata", new { RptCode = "" })["Message"].Value<string>());
            Assert.Equal("没有获取到列标题字段", f.Api("fetchlist", new { RptCode = emptyList })["Message"].Value<string>());
            Assert.Equal("没有获取到表单字段", f.Api("fetch", new { RptCode = emptyForm })["Message"].Value<string>());
        }

        [Fact]
        public void AddOrUpdateDataStopsAtTenThousandRecords()
        {
            string user = Site.Unique("full");
            long userId = Site.AddUser(user);
            // MariaDB's seq_1_to_10000 table gives a fresh user exactly 10000 rows in one
            // statement.
            Site.Insert("insert into " + f.Table.Code + " (GUID, VER, ADDUSERID) select uuid(), 1, @u from seq_1_to_10000", "u", userId);
            JObject answer = f.Api("addorupdatedata", new { RptCode = f.FormCode, DataList = f.Pairs("one more") }, user);
            Assert.Equal(-1, answer["Status"].Value<int>());
            Assert.StartsWith("记录数不得超过10000", answer["Message"].Value<string>());
        }
    }
}
