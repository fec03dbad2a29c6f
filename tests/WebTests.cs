/*
 * Checks the login page, the handler route, dictionary listing and report permissions over HTTP.
 * It also provides two helpers used by other test classes: Dictionary inserts a dictionary type
 * with its entries, and GrantedUser creates a user whose role holds a resource on a given report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Web login, the current user, permissions and the handler route, through the running site.</summary>
    public class WebTests
    {
        /// <summary>A dictionary type with entries inserted out of SORT order; its ID.</summary>
        public static long Dictionary(params string[] codeNameSort)
        {
            // Each call makes a new type with a unique code. codeNameSort is read in triples of
            // code, name and SORT, so a length that is not a multiple of three fails on the index.
            long type = Site.Insert("insert into Sz_dictype (NAME, CODE) values ('类型', @c)", "c", Site.Unique("dt"));
            for (int i = 0; i < codeNameSort.Length; i += 3)
            {
                Site.Insert("insert into Sz_dic (TYPEID, CODE, NAME, SORT) values (@t, @c, @n, @s)", "t", type, "c", codeNameSort[i], "n", codeNameSort[i + 1], "s", codeNameSort[i + 2]);
            }
            return type;
        }

        /// <summary>A role granted a resource on the report, and a user holding it; the user's login name.</summary>
        public static string GrantedUser(long reportId, int resourceType = 2, int actionType = 0)
        {
            // Role, resource and link are inserted in this order because each later insert needs
            // the earlier IDs. The user gets the role ID as its role list, and its login name is
            // returned.
            long role = Site.Insert("insert into Org_role (NAME) values (@n)", "n", Site.Unique("role"));
            long resource = Site.Insert("insert into Org_resource (NAME, CODE, REPORTID, RESOURCETYPE, ACTIONTYPE) values ('r', @c, @r, @t, @a)",
                "c", Site.Unique("res"), "r", reportId, "t", resourceType, "a", actionType);
            Site.Insert("insert into Org_role_resource (ROLEID, RESOURCEID) values (@r, @s)", "r", role, "s", resource);
            string name = Site.Unique("granted");
            Site.AddUser(name, role.ToString());
            return name;
        }

        [Fact]
        public void LoginPageThenTheCookieOpensTheHandlers()
        {
            var page = Site.Get("/login.html");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("bralevan_cookie", page.Text());
            JObject departs = Site.Get("/biz/Org/FetchDepartList.ashx", Site.Login()).Json();
            Assert.True(departs["Success"].Value<bool>());
            // Department 1, 总部 with PCode 0, is expected to exist already.
            Assert.Contains(departs["Data"], p => p["Code"].Value<string>() == "1" && p["Name"].Value<string>() == "总部" && p["PCode"].Value<string>() == "0");
        }

        [Fact]
        public void FetchDicListListsEntriesInSortOrder()
        {
            // B is inserted before A, so getting A first shows the handler sorts by SORT.
            long type = Dictionary("B", "乙", "2", "A", "甲", "1");
            var table = BizTable.Create(new Field("KIND", 3, dicTypeId: type));
            var byType = Site.Get("/biz/Setting/FetchDicList.ashx?TYPEID=" + type, Site.Login()).Json()["Data"];
            Assert.Equal(new[] { "A", "B" }, byType.Select(p => p["Code"].Value<string>()));
            // FIELDID reaches the same dictionary through the field bound to the type.
            var byField = Site.Get("/biz/Setting/FetchDicList.ashx?FIELDID=" + table["KIND"].ID, Site.Login()).Json()["Data"];
            Assert.Equal(new[] { "甲", "乙" }, byField.Select(p => p["Name"].Value<string>()));
        }

        [Fact]
        public void TheRouteAnswers404ForWhatDoesNotExist()
        {
            Assert.Equal(HttpStatusCode.NotFound, Site.Get("/biz/Nothing/FetchDicList.ashx", Site.Login()).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Site.Get("/biz/Setting/NoSuchMethod.ashx", Site.Login()).StatusCode);
            // GETRoot is a public ReportBIZ method, called directly in StatisticTests, yet the
            // route answers 404 for it.
            Assert.Equal(HttpStatusCode.NotFound, Site.Get("/biz/Report/GETRoot.ashx", Site.Login()).StatusCode);
        }

        [Fact]
        public void UploadWithoutLoginGoesToTheLoginPage()
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "a.bin" } };
            var answer = Site.Send(HttpMethod.Post, "/biz/Affix/UploadHND.ashx", form);
            // Found is the 302 redirect, here to the login page, since no login cookie is sent.
            Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
            Assert.EndsWith("/login.html", answer.Headers.Location.ToString());
        }

        [Fact]
        public void ListsNeedTheReportsResourceAndShowOwnRows()
        {
            var table = BizTable.Create(new Field("NAME", 3));
            long list = table.Report(2);
            table.FieldNodes(list, "KBDZD", "NAME");
            string granted = GrantedUser(list), other = Site.Unique("plain");
            long grantedId = System.Convert.ToInt64(Site.Scalar("select ID from Org_user where LOGINNAME = @n", "n", granted));
            Site.AddUser(other);
            table.Row(grantedId, "NAME", "own");
            // A row owned by user 1 that the granted user must not see.
            table.Row(1, "NAME", "admin's");
            JObject answer = Site.Get("/biz/Report/FetchDataList.ashx?RPTID=" + list, Site.Login(granted, "pw")).Json();
            Assert.True(answer["Success"].Value<bool>(), answer.ToString());
            Assert.Equal(new[] { "own" }, answer["Model"].Select(p => p["NAME"].Value<string>()));
            answer = Site.Get("/biz/Report/FetchDataList.ashx?RPTID=" + list, Site.Login(other, "pw")).Json();
            // A user without the grant is refused outright.
            Assert.False(answer["Success"].Value<bool>());
            Assert.Equal("无权！", answer["ErrorString"].Value<string>());
        }
    }
}
