/*
 * Checks the data layer against a real MariaDB through Logic<Sz_dic> and BaseDbLogic: lookup by
 * example, insert-or-update, and one page of rows with a separate count. Every row carries a
 * unique CODE, so each test sees only its own rows.
 */
using System.Linq;
using Fdb;
using Fdb.DAL;
using Futil;
using Model;
using Xunit;

namespace Tests
{
    /// <summary>The rules of the database layer (stubs/Fdb) that the jobs rest on, against the real MariaDB.</summary>
    public class FdbTests
    {
        readonly Logic<Sz_dic> dic = new Logic<Sz_dic> { ConnectionString = Site.Db, DatabaseType = DatabaseType.MySql };

        [Fact]
        public void FetchByExampleFiltersOnWhatIsSet()
        {
            string code = Site.Unique("ex");
            dic.Insert(new Sz_dic { CODE = code, PID = 0, NAME = "top" });
            dic.Insert(new Sz_dic { CODE = code, PID = 5, NAME = "child" });
            // PID 0 picks out the top row and PID 7 finds nothing, so a set PID filters; ID 0
            // still returns both rows, so a zero key does not narrow the match.
            Assert.Equal("top", dic.Fetch(new Sz_dic { CODE = code, PID = 0 }).NAME);
            Assert.Equal(2, dic.FetchList(new Sz_dic { ID = 0, CODE = code }).Count);
            Assert.Null(dic.Fetch(new Sz_dic { CODE = code, PID = 7 }));
        }

        [Fact]
        public void WriteToDbInsertsThenUpdates()
        {
            var model = new Sz_dic { CODE = Site.Unique("w"), NAME = "a" };
            // A model with ID 0 is inserted and its new key comes back in ID; once ID is set,
            // WriteToDb updates that row, and Single confirms no second row appeared.
            ExecuteResult inserted = dic.WriteToDb(model);
            Assert.True(inserted.Success && inserted.ID > 0, inserted.ResultString);
            model.ID = inserted.ID;
            model.NAME = "b";
            Assert.True(dic.WriteToDb(model).Success);
            Assert.Equal("b", dic.Fetch(inserted.ID).NAME);
            Assert.Single(dic.FetchList(new Sz_dic { CODE = model.CODE }));
        }

        [Fact]
        public void PagedQueryGivesOnePageAndCountsAll()
        {
            string code = Site.Unique("pg");
            for (int i = 1; i <= 5; i++)
            {
                dic.Insert(new Sz_dic { CODE = code, NAME = "n" + i, SORT = i });
            }
            var parms = new NHashtable();
            parms.Add("code", code);
            // Pages count from 1: page 2 of size 2 skips n1 and n2 in SORT order and returns n3
            // and n4, while FetchCount applies TMPWhereClause to all five rows.
            var query = new PagedQuery { TableName = "Sz_dic", FieldIDS = "t.NAME", WhereClause = "t.CODE = @code", TMPWhereClause = "t.CODE = @code", ParamList = parms, TMPParamList = parms, SortClause = "t.SORT", PageIndex = 2, PageSize = 2 };
            var logic = new BaseDbLogic { ConnectionString = Site.Db };
            Assert.Equal(new[] { "n3", "n4" }, logic.FetchDataTable(query).Rows.Cast<System.Data.DataRow>().Select(p => (string)p["NAME"]));
            Assert.Equal(5, logic.FetchCount(query));
        }
    }
}
