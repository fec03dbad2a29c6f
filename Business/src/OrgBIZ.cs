/*
 * Organization and permission helpers over one database context opened with the fyydbconn
 * connection name. They build a department's full path by walking parent ids, load the resources
 * granted to the signed-in user's roles and check one report against them, produce a SQL fragment
 * limiting rows to those the current user added, and write the department list as JSON. The
 * permission check and the scope fragment read the session user through SessionBIZ; ReportBIZ uses
 * both when it builds list queries.
 */
using System.Linq;
using System.Web;
using Futil;
using Model;

namespace Business
{
    /// <summary>
    /// 组织机构与权限
    /// </summary>
    public class OrgBIZ
    {
        public Elvirix_Dbcontext _Qy_Dbcontext = new Elvirix_Dbcontext("fyydbconn");

        /// <summary>
        /// 部门全称：从顶级部门到本部门的名称，以 / 连接
        /// </summary>
        public string FetchDepartFullName(Org_depart depart)
        {
            string fullName = depart.NAME;
            // Each loop pass prepends one ancestor, e.g. C under B under A gives A/B/C; a PID of 0
            // or less, or a parent Fetch that returns null, ends the walk.
            Org_depart parent = depart.PID > 0 ? _Qy_Dbcontext.Org_depart.Fetch(depart.PID.ToInt()) : null;
            while (parent != null)
            {
                fullName = parent.NAME + "/" + fullName;
                parent = parent.PID > 0 ? _Qy_Dbcontext.Org_depart.Fetch(parent.PID.ToInt()) : null;
            }
            return fullName;
        }

        /// <summary>
        /// 当前用户的角色所授权的资源；请求带 RPTID 时须有该报表的资源
        /// </summary>
        public Result<Org_resource> ResourceIsPermit(HttpContext context)
        {
            Result<Org_resource> result = new Result<Org_resource>();
            Org_user user = SessionBIZ.FetchCurrUser();
            if (user == null)
            {
                result.Success = false;
                result.ErrorString = "未登录";
                return result;
            }
            NHashtable parms = new NHashtable();
            // ROLEIDS is bound as one string and split by MySQL FIND_IN_SET, so it has to be a
            // comma-separated id list.
            parms.Add("roleids", user.ROLEIDS.ToStringEx());
            result.Data = _Qy_Dbcontext.Org_resource.FetchList("select * from Org_resource where ID in (select RESOURCEID from Org_role_resource where FIND_IN_SET(ROLEID, @roleids))", parms);
            string rptid = context.Request["RPTID"];
            // Without RPTID the check passes; Data holds all granted resources either way.
            result.Success = string.IsNullOrEmpty(rptid) || result.Data.Any(p => p.REPORTID == rptid.ToInt());
            return result;
        }

        /// <summary>
        /// 数据范围：当前用户添加的记录
        /// </summary>
        public string GetDataScopeWhere()
        {
            return "t.ADDUSERID = " + SessionBIZ.FetchCurrUser().ID.ToInt();
        }

        /// <summary>
        /// 部门列表
        /// </summary>
        public void FetchDepartList(HttpContext context)
        {
            Result<Key> result = new Result<Key>();
            result.Data = _Qy_Dbcontext.Org_depart.FetchList().OrderBy(p => p.SORT.ToInt())
                .Select(p => new Key { Code = p.ID.ToString(), Name = p.NAME, PCode = p.PID.ToStringEx() }).ToList();
            result.Success = true;
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }
    }
}
