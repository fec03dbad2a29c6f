/*
 * Exercises the site's single POST /api endpoint end to end. Each test builds requests through the
 * Site helpers, reads the JSON envelope (Status, Message, Data, Sign) and checks database effects
 * with direct SQL. Data arrives as a JSON string and needs a second parse. The tests rely on
 * seeded data: an admin account with password admin and a root department ROOT-DEPART named 总部.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>POST /api: login, the envelope checks and the sync functions, through the running site.</summary>
    public class ApiTests
    {
        /// <summary>
        /// Posts the body unchanged to /api, so empty or malformed requests can be tested.
        /// </summary>
        static JObject Raw(string body)
        {
            return Site.Send(HttpMethod.Post, "/api", new StringContent(body, Encoding.UTF8)).Json();
        }

        /// <summary>
        /// Asserts Status 0 and shows the whole answer on failure, then parses Data, a JSON string
        /// holding an array.
        /// </summary>
        static JArray DataArray(JObject answer)
        {
            Assert.True(answer["Status"].Value<int>() == 0, answer.ToString());
            return JArray.Parse(answer["Data"].Value<string>());
        }

        [Fact]
        public void LoginGivesATokenThatTheOtherFunctionsAccept()
        {
            JObject answer = Site.Api("login", new { Name = "admin", Password = "admin" }, null);
            Assert.Equal(0, answer["Status"].Value<int>());
            // Data is itself a JSON string, so the token needs a second parse.
            string token = JObject.Parse(answer["Data"].Value<string>())["TOKEN"].Value<string>();
            Assert.Equal(0, Site.Api("getdepart", new { }, token)["Status"].Value<int>());

            // A wrong password gives Status -1 and the generic wrong-credentials message.
            answer = Site.Api("login", new { Name = "admin", Password = "wrong" }, null);
            Assert.Equal(-1, answer["Status"].Value<int>());
            Assert.Equal("用户名或密码错误，请重新输入。", answer["Message"].Value<string>());

            // A user with STATUS 0 is refused with the not-activated message even though the
            // password is right.
            string name = Site.Unique("inactive");
            Site.AddUser(name);
            Site.Insert("update Org_user set STATUS = 0 where LOGINNAME = @n", "n", name);
            Assert.Equal("该用户名暂未激活。", Site.Api("login", new { Name = name, Password = "pw" }, null)["Message"].Value<string>());
        }

        [Fact]
        public void DispatchChecksTheEnvelope()
        {
            // Each case fails one envelope check: empty body, unparsable body, missing token,
            // unknown token, and finally an unknown function with a valid token.
            Assert.Equal("空请求", Raw("")["Message"].Value<string>());
            Assert.Equal("请求格式不对", Raw("this is no request")["Message"].Value<string>());
            Assert.Equal("TOKEN空", Site.Api("getdepart", new { }, null)["Message"].Value<string>());
            Assert.Equal("无效TOKEN!", Site.Api("getdepart", new { }, "NO-SUCH-TOKEN")["Message"].Value<string>());
            JObject answer = Site.Api("nosuchfunction", new { }, Site.Login());
            Assert.Equal(-1, answer["Status"].Value<int>());
            Assert.Equal("接口方法不存在", answer["Message"].Value<string>());
        }

        [Fact]
        public void GetDepartListsTheDepartmentsSigned()
        {
            JObject answer = Site.Api("getdepart", new { }, Site.Login());
            Assert.Contains(DataArray(answer), p => p["DeptGUID"].Value<string>() == "ROOT-DEPART" && p["DeptName"].Value<string>() == "总部");
            // Sign must equal the MD5 of the Data string, as the uppercase hex that the Forms
            // hashing helper produces.
            Assert.Equal(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(answer["Data"].Value<string>(), "MD5"), answer["Sign"].Value<string>());
        }

        [Fact]
        public void GetUserGivesOnlyUsersAboveVer()
        {
            string name = Site.Unique("ver");
            Site.AddUser(name);
            // Ver 899999 asks for users with a higher VER. The user set to 900000 must appear, and
            // every returned Ver must exceed 899999.
            Site.Insert("update Org_user set VER = 900000 where LOGINNAME = @n", "n", name);
            JArray users = DataArray(Site.Api("getuser", new { Ver = 899999 }, Site.Login()));
            Assert.Contains(users, p => p["Code"].Value<string>() == name);
            Assert.All(users, p => Assert.True(p["Ver"].Value<int>() > 899999));
        }

        [Fact]
        public void AddOrUpdateDepartPlacesTheDepartment()
        {
            string token = Site.Login(), guid = Guid.NewGuid().ToString(), name = Site.Unique("部门");
            var request = new { DeptGUID = guid, DeptName = name, DeptCode = name, PDeptGUID = "ROOT-DEPART", Status = 1 };
            // The first call inserts the department; FULLNAME becomes the parent's name, a slash,
            // then the new name.
            Assert.Equal("成功", Site.Api("addorupdatedepart", request, token)["Message"].Value<string>());
            Assert.Equal("总部/" + name, Site.Scalar("select FULLNAME from Org_depart where GUID = @g", "g", guid));
            // Sending identical data again reports no change instead of success.
            Assert.Equal("未变化", Site.Api("addorupdatedepart", request, token)["Message"].Value<string>());

            // An unknown parent GUID does not fail; the department is placed under ROOT-DEPART.
            string orphan = Guid.NewGuid().ToString();
            Site.Api("addorupdatedepart", new { DeptGUID = orphan, DeptName = "孤", DeptCode = "GU", PDeptGUID = "NO-SUCH-PARENT", Status = 1 }, token);
            Assert.Equal("ROOT-DEPART", Site.Scalar("select PGUID from Org_depart where GUID = @g", "g", orphan));

            // Moving the department under the orphan updates PGUID. A later call with Status 0
            // keeps the row and stores STATUS 0.
            Assert.Equal("成功", Site.Api("addorupdatedepart", new { request.DeptGUID, request.DeptName, request.DeptCode, PDeptGUID = orphan, request.Status }, token)["Message"].Value<string>());
            Assert.Equal(orphan, Site.Scalar("select PGUID from Org_depart where GUID = @g", "g", guid));
            Assert.Equal("成功", Site.Api("addorupdatedepart", new { request.DeptGUID, request.DeptName, request.DeptCode, PDeptGUID = orphan, Status = 0 }, token)["Message"].Value<string>());
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select STATUS from Org_depart where GUID = @g", "g", guid)));
        }

        [Fact]
        public void AddOrUpdateUserAddsThenChanges()
        {
            string token = Site.Login(), guid = Guid.NewGuid().ToString(), code = Site.Unique("sync");
            // A new GUID inserts the user with VER 1; the changing update that follows raises it
            // to 2.
            Assert.Equal("成功", Site.Api("addorupdateuser", new { GUID = guid, Name = "甲", Code = code, DeptGUID = "ROOT-DEPART", Status = 1 }, token)["Message"].Value<string>());
            Assert.Equal(1, Convert.ToInt32(Site.Scalar("select VER from Org_user where GUID = @g", "g", guid)));
            Assert.Equal("成功", Site.Api("addorupdateuser", new { GUID = guid, Name = "乙", Code = code, DeptGUID = "ROOT-DEPART", Status = 1 }, token)["Message"].Value<string>());
            Assert.Equal(2, Convert.ToInt32(Site.Scalar("select VER from Org_user where GUID = @g", "g", guid)));
            Assert.Equal("乙", Site.Scalar("select CNNAME from Org_user where GUID = @g", "g", guid));

            string depart = Guid.NewGuid().ToString();
            // A second department lets the test move the user. Changing DeptGUID updates
            // DEPARTGUID, and changing Code renames LOGINNAME under the same GUID.
            Site.Api("addorupdatedepart", new { DeptGUID = depart, DeptName = "乙部", DeptCode = "YB", PDeptGUID = "ROOT-DEPART", Status = 1 }, token);
            var user = new { GUID = guid, Name = "乙", Code = code, Email = "e", Phone = "p", DeptGUID = "ROOT-DEPART", Status = 1 };
            // This call sets Email and Phone first, so the next call changes only the department.
            Site.Api("addorupdateuser", user, token);
            Assert.Equal("成功", Site.Api("addorupdateuser", new { user.GUID, user.Name, user.Code, user.Email, user.Phone, DeptGUID = depart, user.Status }, token)["Message"].Value<string>());
            Assert.Equal(depart, Site.Scalar("select DEPARTGUID from Org_user where GUID = @g", "g", guid));
            Assert.Equal("成功", Site.Api("addorupdateuser", new { user.GUID, user.Name, Code = code + "x", user.Email, user.Phone, DeptGUID = depart, user.Status }, token)["Message"].Value<string>());
            Assert.Equal(code + "x", Site.Scalar("select LOGINNAME from Org_user where GUID = @g", "g", guid));
        }
    }
}
