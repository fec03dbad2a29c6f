/*
 * Serves a JSON sync API. Dispatch parses a request envelope, checks its token for every function
 * except login, and sends the inner Data string to one handler chosen by the lower-cased function
 * name. Login hashes the password, issues a GUID token and stores it as a session row. CheckToken
 * later turns that token into a user ID, which is kept in _UserID for the rest of the call.
 * Department and user handlers read and write organisation records that carry a VER counter, and
 * clients use it for incremental pulls. The data handlers go from a report code to its report,
 * table and field list, then read, write or delete rows of that table whose ADDUSERID is the
 * caller; failures come back as Status -1 with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections;
using Futil;
using Model;

namespace Business
{
    /// <summary>
    /// 移动云同步接口类
    /// </summary>
    public class ApiBIZ
    {
        /// <summary>
        /// 数据库上下文
        /// </summary>
        public Elvirix_Dbcontext _Qy_Dbcontext = new Elvirix_Dbcontext("fyydbconn");
        /// <summary>
        /// ID of the user whose token passed CheckToken in the current Dispatch, 0 until then; the
        /// login path never sets it. Write paths stamp it as the owner and every data query filters
        /// ADDUSERID by it, so a handler called directly without Dispatch acts as user 0. It is
        /// instance state and is not reset, so one ApiBIZ serving several requests keeps the last
        /// value.
        /// </summary>
        private int _UserID = 0;

        //业务逻辑
        private ReportBIZ _ReportBIZ = new ReportBIZ();
        /// <summary>
        /// _ReportBIZ above supplies the field lists for a report; this one builds a department's
        /// FULLNAME in AddOrUpdateDepart.
        /// </summary>
        private OrgBIZ _OrgBIZ = new OrgBIZ();

        /// <summary>
        /// 方法调度器
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public SyncResponseBase Dispatch(string request)
        {
            // One response object is filled in by whichever branch ends the call; the handlers
            // below replace it with their own.
            SyncResponseBase syncResponse = new SyncResponseBase();
            // A null or empty body is refused before any parsing.
            if (string.IsNullOrEmpty(request))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "空请求";
                return syncResponse;
            }

            // Catches parse failures, token lookup failures and any handler exception that
            // escapes. They come back as Status -1, with the raw request text placed before the
            // exception text.
            try
            {
                //请求内容转换
                SyncRequestBase syncRequest = JsonHelper.DeserializeJsonToObject<SyncRequestBase>(request);
                // The envelope carries FunctionName, TOKEN and Data; Data is itself a JSON string
                // that is parsed again into the type each function expects.
                if (syncRequest == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "请求格式不对";
                    return syncResponse;
                }

                #region token验证

                // Names are compared after lower-casing, so "Login" or "LOGIN" skips the token
                // check just as "login" does. Every other name, unknown ones included, must pass
                // the token check first; an unknown name with a bad token gets the token error,
                // not the missing-method message.
                if (!Futil.ConvertExt.ToStringEx(syncRequest.FunctionName).ToLower().Equals("login"))
                {
                    if (string.IsNullOrEmpty(syncRequest.TOKEN))
                    {
                        syncResponse.Status = -1;
                        syncResponse.Message = "TOKEN空";
                        return syncResponse;
                    }
                    // CheckToken returns the user ID in result.Obj, and the handler chosen below
                    // runs as that user.
                    Result result = CheckToken(syncRequest.TOKEN);
                    if (!result.Success)
                    {
                        syncResponse.Status = -1;
                        syncResponse.Message = result.ErrorString;
                        return syncResponse;
                    }
                    else
                    {
                        this._UserID = result.Obj;
                    }
                }
                #endregion

                 // Each case parses Data into its own request type and hands it over. If Data
                 // parses to null, the handler's first member access throws, and the handler's
                 // catch or the catch below reports Status -1.
                 switch (Futil.ConvertExt.ToStringEx(syncRequest.FunctionName).ToLower())
                {
                    case "login":
                        {
                            LoginRequest loginRequest = JsonHelper.DeserializeJsonToObject<LoginRequest>(syncRequest.Data);
                            syncResponse = this.Login(loginRequest);
                        }
                        break;
                    case "getdepart":
                        {
                            SyncGetDepartRequest getDepartRequest = JsonHelper.DeserializeJsonToObject<SyncGetDepartRequest>(syncRequest.Data);
                            syncResponse = this.GetDepart(getDepartRequest);
                        }
                        break;
                    case "getuser":
                        {
                            SyncGetUserRequest getUserRequest = JsonHelper.DeserializeJsonToObject<SyncGetUserRequest>(syncRequest.Data);
                            syncResponse = this.GetUser(getUserRequest);
                        }
                        break;
                    case "addorupdatedepart":
                        {
                            SyncAddOrUpdateDepartRequest addOrUpdateDepartRequest = JsonHelper.DeserializeJsonToObject<SyncAddOrUpdateDepartRequest>(syncRequest.Data);
                            syncResponse = this.AddOrUpdateDepart(addOrUpdateDepartRequest);
                        }
                        break;
                    case "addorupdateuser":
                        {
                            SyncAddOrUpdateUserRequest addOrUpdateUserRequest = JsonHelper.DeserializeJsonToObject<SyncAddOrUpdateUserRequest>(syncRequest.Data);
                            syncResponse = this.AddOrUpdateUser(addOrUpdateUserRequest);
                        }
                        break;
                    case "fetchlist":
                        {
                            SyncFetchListRequest fetchListRequest = JsonHelper.DeserializeJsonToObject<SyncFetchListRequest>(syncRequest.Data);
                            syncResponse = this.FetchList(fetchListRequest);
                        }
                        break;
                    case "fetch":
                        {
                            SyncFetchRequest fetchRequest = JsonHelper.DeserializeJsonToObject<SyncFetchRequest>(syncRequest.Data);
                            syncResponse = this.Fetch(fetchRequest);
                        }
                        break;
                    case "addorupdatedata":
                        {
                            SyncAddOrUpdateDataRequest addOrUpdateDataRequest = JsonHelper.DeserializeJsonToObject<SyncAddOrUpdateDataRequest>(syncRequest.Data);
                            syncResponse = this.AddOrUpdateData(addOrUpdateDataRequest);
                        }
                        break;
                    case "batchaddorupdatedata":
                        {
                            SyncBatchAddOrUpdateDataRequest addOrUpdateDataRequest = JsonHelper.DeserializeJsonToObject<SyncBatchAddOrUpdateDataRequest>(syncRequest.Data);
                            syncResponse = this.BatchAddOrUpdateData(addOrUpdateDataRequest);
                        }
                        break;
                    case "delete":
                        {
                            SyncDeleteRequest deleteRequest = JsonHelper.DeserializeJsonToObject<SyncDeleteRequest>(syncRequest.Data);
                            syncResponse = this.Delete(deleteRequest);
                        }
                        break;
                    case "getflowstatus":
                        {
                            SyncGetFlowStatusRequest getFlowStatusRequest = JsonHelper.DeserializeJsonToObject<SyncGetFlowStatusRequest>(syncRequest.Data); syncResponse = this.GetFlowStatus(getFlowStatusRequest);
                        } break;
                    // Reached only after a valid token.
                    default:
                        syncResponse.Status = -1;
                        syncResponse.Message = "接口方法不存在";
                        break;
                }
                return syncResponse;

            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = request + " " + ex.ToString();
                return syncResponse;
            }
        }

        /// <summary>
        /// 验证token是否有效
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private Result CheckToken(string token)
        {
            // Three checks in a row, each failing with the same message: an empty token, no
            // session row with this TOKEN, and no user with the row's USERID. ADDTIME on the
            // session row is not checked here.
            Result result = new Result();
            if (string.IsNullOrEmpty(token))
            {
                result.Success = false;
                result.ErrorString = "无效TOKEN!";
                return result;
            }

            // Only the Org_UserToken rows that Login inserts are consulted, not the TOKEN column
            // Login also writes on the user.
            Org_UserToken _Token = this._Qy_Dbcontext.Org_UserToken.Fetch(new Org_UserToken() { TOKEN = token });
            if (_Token == null)
            {
                result.Success = false;
                result.ErrorString = "无效TOKEN!";
                return result;
            }

            Org_user _User = this._Qy_Dbcontext.Org_user.Fetch(_Token.USERID.ToInt());
            if (_User == null)
            {
                result.Success = false;
                result.ErrorString = "无效TOKEN!";
                return result;
            }

            result.Success = true;
            // Success carries the user's ID in Obj, which Dispatch copies into _UserID.
            result.Obj = _User.ID.ToInt();
            return result;

        }

        /// <summary>
        /// 系统登录
        /// </summary>
        /// <param name="loginRequest"></param>
        /// <returns></returns>
        public SyncResponseBase Login(LoginRequest loginRequest)
        {
            // Reached without a token; it creates the token that every other call must present.
            SyncResponseBase syncResponse = new SyncResponseBase();
            ResponseLogin responseLogin = new ResponseLogin();
            try
            {
                Org_user model = new Org_user();
                model.LOGINNAME = loginRequest.Name;
                model.PASSWORD = loginRequest.Password;
                // The request password is hashed to the MD5 hex string from FormsAuthentication
                // before the lookup, so stored passwords must be in that same form to match on
                // LOGINNAME and PASSWORD together.
                model.PASSWORD = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(model.PASSWORD, "MD5");
                model = this._Qy_Dbcontext.Org_user.Fetch(model);
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "用户名或密码错误，请重新输入。";
                    return syncResponse;
                }
                // STATUS 0 blocks login as not yet activated; any other value lets it through.
                if (model.STATUS == 0)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "该用户名暂未激活。";
                    return syncResponse;
                }

                //生成随机的的TOKEN 用于保持登录状态
                String _TOKEN = Guid.NewGuid().ToString().ToUpper();
                // A fresh upper-case GUID for each login; the same value goes on the user row and
                // into a new Org_UserToken row.
                model.TOKEN = _TOKEN;
                // BEFORELOGINTIME must take the old LASTLOGINTIME before the next line overwrites
                // it, or the previous login time is lost.
                model.BEFORELOGINTIME = model.LASTLOGINTIME;
                model.LASTLOGINTIME = DateTime.Now;
                // If this update succeeds but the insert below fails, the user row holds the new
                // TOKEN, yet CheckToken will reject it because it reads only Org_UserToken.
                ExecuteResult executeResult = this._Qy_Dbcontext.Org_user.Update(model);
                if (!executeResult.Success)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "更新用户状态失败！" + executeResult.ResultString;
                    return syncResponse;
                }

                //插入用户会话表
                Org_UserToken userToken = new Org_UserToken();
                userToken.USERID = model.ID.ToInt();
                userToken.TOKEN = _TOKEN;
                userToken.ADDTIME = DateTime.Now;
                // Each login adds a row, and rows from earlier logins are not removed here, so
                // their tokens still pass CheckToken.
                executeResult = this._Qy_Dbcontext.Org_UserToken.Insert(userToken);
                if (!executeResult.Success)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "登录令牌创建失败！" + executeResult.ResultString;
                    return syncResponse;
                }

                responseLogin.TOKEN = _TOKEN;
                responseLogin.UserName = model.LOGINNAME;
                responseLogin.CnUserName = model.CNNAME;

                syncResponse.Status = 0;
                syncResponse.Message = "成功";
                // Data holds the token, the login name and CNNAME as CnUserName; the client sends
                // TOKEN with later requests.
                syncResponse.Data = JsonHelper.SerializeObject(responseLogin);
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = ex.ToString();
            }

            return syncResponse;
        }

        /// <summary>
        /// 获取部门列表
        /// </summary>
        /// <param name="syncGetDepartRequest"></param>
        /// <returns></returns>
        public SyncResponseBase GetDepart(SyncGetDepartRequest syncGetDepartRequest)
        {
            SyncResponseBase syncResponse = new SyncResponseBase();
            List<SyncGetDepartResponseData> getDepartResponseData = new List<SyncGetDepartResponseData>();
            try
            {
                // All departments are read with no filter; each row carries its VER so the client
                // can compare versions itself.
                List<Org_depart> _DepartList = this._Qy_Dbcontext.Org_depart.FetchList();
                foreach (Org_depart m in _DepartList)
                {
                    SyncGetDepartResponseData responseData = new SyncGetDepartResponseData();
                    responseData.DeptGUID = m.GUID;
                    responseData.PDeptGUID = m.PGUID;
                    responseData.DeptName = m.NAME;
                    responseData.DeptCode = m.CODE;
                    responseData.Status = m.STATUS;
                    responseData.Ver = m.VER;
                    getDepartResponseData.Add(responseData);
                }
                syncResponse.Status = 0;
                syncResponse.Message = "成功";
                syncResponse.Data = JsonHelper.SerializeObject(getDepartResponseData);
                // Sign is the MD5 hex of the exact Data string, so a client verifies it by hashing
                // the Data it received as is, without serializing it again.
                syncResponse.Sign = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(syncResponse.Data, "MD5");
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }
            return syncResponse;
        }

        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <param name="syncGetUserRequest"></param>
        /// <returns></returns>
        public SyncResponseBase GetUser(SyncGetUserRequest syncGetUserRequest)
        {
            SyncResponseBase syncResponse = new SyncResponseBase();
            List<SyncGetUserResponseData> getUserResponseData = new List<SyncGetUserResponseData>();
            try
            {
                // Incremental pull: only users whose VER is greater than the request's Ver come
                // back. For example, Ver 5 returns rows at VER 6 and above, and Ver 0 returns
                // every user with a positive VER.
                List<Org_user> orgUserList = this._Qy_Dbcontext.Org_user.FetchList("select * from Org_user where ver > " + syncGetUserRequest.Ver);
                foreach (Org_user m in orgUserList)
                {
                    SyncGetUserResponseData responseData = new SyncGetUserResponseData();
                    responseData.DeptGUID = m.DEPARTGUID;
                    responseData.UserGUID = m.GUID;
                    responseData.Name = m.CNNAME;
                    // LOGINNAME goes out as Code, which is the field AddOrUpdateUser writes back
                    // into LOGINNAME.
                    responseData.Code = m.LOGINNAME;
                    responseData.Email = m.EMAIL;
                    responseData.Phone = m.PHONE;
                    responseData.Status = m.STATUS;
                    responseData.Ver = m.VER;
                    getUserResponseData.Add(responseData);
                }
                syncResponse.Status = 0;
                syncResponse.Message = "成功";
                syncResponse.Data = JsonHelper.SerializeObject(getUserResponseData);
                // Signed the same way as GetDepart.
                syncResponse.Sign = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(syncResponse.Data, "MD5");
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }

        /// <summary>
        /// 添加或者更新部门信息
        /// </summary>
        /// <param name="syncAddOrUpdateDepartRequest"></param>
        /// <returns></returns>
        public SyncResponseBase AddOrUpdateDepart(SyncAddOrUpdateDepartRequest syncAddOrUpdateDepartRequest)
        {
            // isEdit decides at the end whether anything is written. It becomes true for a new
            // department, for any changed compared field, or when the parent had to be redirected
            // to the root.
            SyncResponseBase syncResponse = new SyncResponseBase();
            bool isEdit = false;
            try
            {
                // Both GUID lookups run first: the department itself decides insert or update, and
                // the parent decides PID below.
                Org_depart existsModel = this._Qy_Dbcontext.Org_depart.Fetch(new Org_depart() { GUID = syncAddOrUpdateDepartRequest.DeptGUID });

                Org_depart pdeptModel = this._Qy_Dbcontext.Org_depart.Fetch(new Org_depart() { GUID = syncAddOrUpdateDepartRequest.PDeptGUID });

                //不存在，新建
                if (existsModel == null)
                {
                    // New department: the owner is the calling user and VER starts at 1.
                    existsModel = new Org_depart();
                    existsModel.USERID = this._UserID;
                    existsModel.ADDTIME = DateTime.Now;
                    existsModel.VER = 1;

                    isEdit = true;
                }
                else
                {
                    //存在，编辑
                    //判断更新内容是否变更
                    if (!syncAddOrUpdateDepartRequest.DeptName.ToStringEx().Equals(existsModel.NAME))
                    {
                        // Each test compares the request value, passed through ToStringEx, with
                        // the stored value. A stored null counts as changed for any request
                        // string, because Equals(null) is false, so the first sync over such a row
                        // always writes.
                        isEdit = true;
                    }

                    if (!syncAddOrUpdateDepartRequest.DeptCode.ToStringEx().Equals(existsModel.CODE))
                    {
                        isEdit = true;
                    }

                    // Status is compared as a value, not through ToStringEx.
                    if (syncAddOrUpdateDepartRequest.Status != existsModel.STATUS)
                    {
                        isEdit = true;
                    }

                    // Both sides of the parent comparison go through ToStringEx.
                    string existsPGUID = existsModel.PGUID.ToStringEx();

                    if (!syncAddOrUpdateDepartRequest.PDeptGUID.ToStringEx().Equals(existsPGUID))
                    {
                        isEdit = true;
                    }

                    // VER goes up by one on every call for an existing department, but the new
                    // value reaches the database only when isEdit is true. Example: stored VER 3
                    // with nothing changed gives 4 in memory, no write, and the row stays at 3.
                    existsModel.VER = existsModel.VER + 1;
                }

                // Request values overwrite the model whether or not they changed; without isEdit
                // they are simply not saved.
                existsModel.NAME = syncAddOrUpdateDepartRequest.DeptName;
                existsModel.CODE = syncAddOrUpdateDepartRequest.DeptCode;
                existsModel.GUID = syncAddOrUpdateDepartRequest.DeptGUID;

                existsModel.PGUID = syncAddOrUpdateDepartRequest.PDeptGUID;
                // Parent found: PID becomes its ID and PGUID stays as sent.
                if (pdeptModel != null)
                {
                    existsModel.PID = pdeptModel.ID.ToInt();
                }
                else
                {
                    // Parent GUID not found: the record found with PID 0 becomes the parent and
                    // replaces the PGUID that was sent, and the write is forced even if nothing
                    // else changed. Such a department is written, with VER bumped, on every sync
                    // while its parent stays unknown.
                    Org_depart o = this._Qy_Dbcontext.Org_depart.Fetch(new Org_depart() { PID = 0 });
                    if (o != null)
                    {
                        existsModel.PGUID = o.GUID;
                        existsModel.PID = o.ID.ToInt();
                        if (!isEdit)
                        {
                            isEdit = true; //串级异常 强制覆盖 根目录
                        }
                    }
                    else
                    {
                        // No PID 0 record exists, so this department is stored with PID 0 and
                        // keeps the PGUID from the request.
                        existsModel.PID = 0;
                    }

                }

                // Computed after PID and PGUID are final, so FetchDepartFullName receives the
                // resolved parent.
                existsModel.FULLNAME = this._OrgBIZ.FetchDepartFullName(existsModel);
                existsModel.STATUS = syncAddOrUpdateDepartRequest.Status;
                existsModel.EDITTIME = DateTime.Now;

                if (isEdit)
                {
                    // WriteToDb is used for both a new and an existing department, and its Success
                    // flag maps to Status 0 or -1.
                    ExecuteResult executeResult = this._Qy_Dbcontext.Org_depart.WriteToDb(existsModel);
                    syncResponse.Status = executeResult.Success ? 0 : -1;
                    syncResponse.Message = executeResult.Success ? "成功" : "失败 " + executeResult.ResultString;
                }
                else
                {
                    syncResponse.Status = 0; //内容未变更，无须更新数据库
                    syncResponse.Message = "未变化";
                }
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }

        /// <summary>
        /// 添加或者更新用户信息
        /// </summary>
        /// <param name="syncAddOrUpdateUserRequest"></param>
        /// <returns></returns>
        public SyncResponseBase AddOrUpdateUser(SyncAddOrUpdateUserRequest syncAddOrUpdateUserRequest)
        {
            SyncResponseBase syncResponse = new SyncResponseBase();
            bool isEdit = false;
            try
            {
                // The user lookup by GUID decides insert or update; the department lookup by
                // DeptGUID feeds DEPARTID and DEPARTGUID below.
                Org_user existsModel = this._Qy_Dbcontext.Org_user.Fetch(new Org_user() { GUID = syncAddOrUpdateUserRequest.GUID });
                Org_depart departModel = this._Qy_Dbcontext.Org_depart.Fetch(new Org_depart() { GUID = syncAddOrUpdateUserRequest.DeptGUID });

                //不存在，新建
                if (existsModel == null)
                {
                    // New user: USERID records the calling user and VER starts at 1. No PASSWORD
                    // is set on this path, so Login can only match a password stored by other
                    // means.
                    existsModel = new Org_user();
                    existsModel.USERID = this._UserID;
                    existsModel.ADDTIME = DateTime.Now;
                    existsModel.VER = 1;
                    isEdit = true;
                }
                else
                {
                    //存在，编辑
                    //判断更新内容是否变更
                    if (!syncAddOrUpdateUserRequest.Name.ToStringEx().Equals(existsModel.CNNAME))
                    {
                        // Same change test as for departments, covering name, email, phone,
                        // status, code and department GUID, each request value through ToStringEx
                        // against the stored one.
                        isEdit = true;
                    }
                    if (!syncAddOrUpdateUserRequest.Email.ToStringEx().Equals(existsModel.EMAIL))
                    {
                        isEdit = true;
                    }

                    if (!syncAddOrUpdateUserRequest.Phone.ToStringEx().Equals(existsModel.PHONE))
                    {
                        isEdit = true;
                    }

                    if (syncAddOrUpdateUserRequest.Status != existsModel.STATUS)
                    {
                        isEdit = true;
                    }

                    if (!syncAddOrUpdateUserRequest.Code.ToStringEx().Equals(existsModel.LOGINNAME))
                    {
                        isEdit = true;
                    }

                    string existsDGUID = existsModel.DEPARTGUID.ToStringEx();

                    // When DeptGUID names no department, DEPARTGUID keeps its old value below, so
                    // this comparison sees a change and forces a write on every sync.
                    if (!syncAddOrUpdateUserRequest.DeptGUID.ToStringEx().Equals(existsDGUID))
                    {
                        isEdit = true;
                    }

                    // VER goes up in memory each time and is saved only if isEdit is true.
                    existsModel.VER = existsModel.VER + 1;

                }

                // Department fields change only when the GUID resolves; an unknown DeptGUID leaves
                // DEPARTID and DEPARTGUID as they were, or unset for a new user.
                if (departModel != null)
                {
                    existsModel.DEPARTID = departModel.ID.ToInt();
                    existsModel.DEPARTGUID = departModel.GUID;

                }
                // GUID, code, name, email, phone and status are copied from the request
                // unconditionally.
                existsModel.GUID = syncAddOrUpdateUserRequest.GUID;
                existsModel.LOGINNAME = syncAddOrUpdateUserRequest.Code;
                existsModel.CNNAME = syncAddOrUpdateUserRequest.Name;
                existsModel.EMAIL = syncAddOrUpdateUserRequest.Email;
                existsModel.PHONE = syncAddOrUpdateUserRequest.Phone;

                existsModel.STATUS = syncAddOrUpdateUserRequest.Status;
                existsModel.EDITTIME = DateTime.Now;

                if (isEdit)
                {
                    // WriteToDb handles both the insert and the update path.
                    ExecuteResult executeResult = this._Qy_Dbcontext.Org_user.WriteToDb(existsModel);
                    syncResponse.Status = executeResult.Success ? 0 : -1;
                    syncResponse.Message = executeResult.Success ? "成功" : "失败 " + executeResult.ResultString;
                }
                else
                {
                    syncResponse.Status = 0; //内容未变更，无须更新数据库
                    syncResponse.Message = "未变化";
                }
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }

        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="syncFetchListRequest"></param>
        /// <returns></returns>
        public SyncResponseBase FetchList(SyncFetchListRequest syncFetchListRequest)
        {
            // Returns one page of the table behind a list report, limited to the caller's own
            // rows.
            SyncResponseBase syncResponse = new SyncResponseBase();
            Result<ArrayList> result = new Result<ArrayList>();

            PagedQuery pQuery = new PagedQuery();

            // This check sits outside the try, so a null request object throws here and Dispatch's
            // catch reports it.
            if (string.IsNullOrEmpty(syncFetchListRequest.RptCode))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "列表编码空";
                return syncResponse;
            }

            try
            {
                // List codes are matched against reports with TYPE 2; Fetch and the data writes
                // use TYPE 1 for the same lookup.
                Rpt_report model = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report() { CODE = syncFetchListRequest.RptCode, TYPE = 2 });
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "列表编码不存在";
                    return syncResponse;
                }

                // TABLEID leads to the table definition, whose CODE is the table name used in the
                // query.
                Tbl_table modelTable = this._Qy_Dbcontext.Tbl_table.Fetch(model.TABLEID.ToInt());
                if (modelTable == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表格不存在";
                    return syncResponse;
                }

                //获取KBDZD字段
                List<Tbl_field> tblFieldListKBDZD = this._ReportBIZ.FetchFieldListByRPTID(model.ID.ToInt(), "KBDZD");
                // The report's KBDZD fields are the columns the list returns; a report without any
                // is refused.
                if (tblFieldListKBDZD.Count == 0)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "没有获取到列标题字段";
                    return syncResponse;
                }

                // Missing paging values default to Ver 0, page 1 and 500 rows per page.
                if (!syncFetchListRequest.Ver.HasValue)
                {
                    syncFetchListRequest.Ver = 0;
                }

                if (!syncFetchListRequest.PageIndex.HasValue)
                {
                    syncFetchListRequest.PageIndex = 1;
                }

                if (!syncFetchListRequest.PageSize.HasValue)
                {
                    syncFetchListRequest.PageSize = 500;
                }

                //赋值操作
                pQuery.TableName = modelTable.CODE;
                // Six system columns always lead the column list and the report fields follow.
                // Example: fields A and B give GUID,ID,ADDUSERID,ADDTIME,EDITUSERID,EDITTIME,A,B.
                pQuery.FieldIDS = "GUID,ID,ADDUSERID,ADDTIME,EDITUSERID,EDITTIME";
                pQuery.IdField = "ID";
                // Newest IDs come first.
                pQuery.SortClause = "ID desc";
                // VER >= Ver, unlike the strict > in GetUser and GetFlowStatus, so Ver 3 includes
                // rows at VER 3 and Ver 0 includes every row. Only rows whose ADDUSERID is the
                // caller are listed.
                pQuery.WhereClause = "VER >= " + syncFetchListRequest.Ver + " and ADDUSERID = " + this._UserID;

                pQuery.PageIndex = syncFetchListRequest.PageIndex.ToInt();
                // A zero or negative PageSize falls back to 500; PageIndex is passed as given.
                pQuery.PageSize = syncFetchListRequest.PageSize.ToInt() > 0 ? syncFetchListRequest.PageSize.ToInt() : 500;

                //字段
                foreach (Tbl_field m in tblFieldListKBDZD)
                {
                    // FieldIDS is never empty here because of the fixed columns, so a comma comes
                    // before each field.
                    if (!string.IsNullOrEmpty(pQuery.FieldIDS))
                    {
                        pQuery.FieldIDS += ",";
                    }
                    pQuery.FieldIDS += m.CODE;
                }

                //查询
                pQuery.TMPWhereClause = pQuery.WhereClause;
                // TMPWhereClause gets the same filter just before the query; the page and the
                // total both come from this one pQuery.
                DataTable dt = this._Qy_Dbcontext.FetchBaseDbLogic().FetchDataTable(pQuery);

                //转换
                ArrayList dataList = DataTableHelper.DataTableToArrayList(dt);

                result.Success = true;
                result.Model = dataList;
                result.PageSize = pQuery.PageSize;
                // Model holds the page as an ArrayList of rows and Total the count from FetchCount
                // on the same query, so a client pages with Total and PageSize.
                result.Total = this._Qy_Dbcontext.FetchBaseDbLogic().FetchCount(pQuery);

                syncResponse.Status = 0;
                syncResponse.Message = "成功";
                syncResponse.Data = JsonHelper.SerializeObject(result);
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="syncFetchRequest"></param>
        /// <returns></returns>
        public SyncResponseBase Fetch(SyncFetchRequest syncFetchRequest)
        {
            // Returns one row of a form's table by GUID, limited to the caller's rows.
            SyncResponseBase syncResponse = new SyncResponseBase();

            if (string.IsNullOrEmpty(syncFetchRequest.RptCode))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "列表编码空";
                return syncResponse;
            }

            try
            {
                // Forms are reports with TYPE 1.
                Rpt_report model = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report() { CODE = syncFetchRequest.RptCode, TYPE = 1 });
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表单编码不存在";
                    return syncResponse;
                }

                Tbl_table modelTable = this._Qy_Dbcontext.Tbl_table.Fetch(model.TABLEID.ToInt());
                if (modelTable == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表格不存在";
                    return syncResponse;
                }

                //获取HBDZD字段 
                List<Tbl_field> tblFieldListHBDZD = this._ReportBIZ.FetchFieldListByRPTID(model.ID.ToInt(), "HBDZD");
                // HBDZD fields define the form's columns; a report without any is refused.
                if (tblFieldListHBDZD.Count == 0)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "没有获取到表单字段";
                    return syncResponse;
                }

                // The same six system columns come first, then each HBDZD field code after a
                // comma.
                string fnames = "GUID,ID,ADDUSERID,ADDTIME,EDITUSERID,EDITTIME";
                //字段
                foreach (Tbl_field m in tblFieldListHBDZD)
                {
                    if (!string.IsNullOrEmpty(fnames))
                    {
                        fnames += ",";
                    }
                    fnames += m.CODE;
                }

                // GUID is bound as @GUID. The owner filter means a GUID belonging to another user
                // reads as not found.
                string sql = "select " + fnames + " from " + modelTable.CODE + " where GUID = @GUID and ADDUSERID = " + this._UserID;

                NHashtable parms = new NHashtable();
                parms.Add("GUID", syncFetchRequest.GUID);

                //获取
                DataTable dt = this._Qy_Dbcontext.FetchBaseDbLogic().FetchDataTable(sql, parms);

                // Only the first row is serialized, as a single object rather than a list.
                if (dt.Rows.Count > 0)
                {
                    syncResponse.Status = 0;
                    syncResponse.Message = "成功";

                    //转换
                    ArrayList dataList = DataTableHelper.DataTableToArrayList(dt);

                    syncResponse.Data = JsonHelper.SerializeObject(dataList[0]);
                }
                else
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "数据不存在！";
                }
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }

        /// <summary>
        /// 添加或者更新表数据
        /// </summary>
        /// <param name="syncAddOrUpdateDataRequest"></param>
        /// <returns></returns>
        public SyncResponseBase AddOrUpdateData(SyncAddOrUpdateDataRequest syncAddOrUpdateDataRequest)
        {
            // Single-record write: resolves the form and its table, then passes the request's GUID
            // and key/value list to the private overload.
            SyncResponseBase syncResponse = new SyncResponseBase();

            if (string.IsNullOrEmpty(syncAddOrUpdateDataRequest.RptCode))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "表单编码空";
                return syncResponse;
            }

            try
            {
                // The form is looked up as a TYPE 1 report, as in Fetch.
                Rpt_report model = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report() { CODE = syncAddOrUpdateDataRequest.RptCode, TYPE = 1 });
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表单编码不存在";
                    return syncResponse;
                }

                Tbl_table modelTable = this._Qy_Dbcontext.Tbl_table.Fetch(model.TABLEID.ToInt());
                if (modelTable == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表格不存在";
                    return syncResponse;
                }

                // The overload's ResultString becomes the Message on success as well as on
                // failure, so the client sees the new-record or edit wording either way.
                ExecuteResult result = this.AddOrUpdateData(model.ID.ToInt(), modelTable.CODE, syncAddOrUpdateDataRequest.GUID, syncAddOrUpdateDataRequest.DataList);

                syncResponse.Status = result.Success ? 0 : -1;
                syncResponse.Message = result.ResultString;
            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }


            return syncResponse;
        }

        /// <summary>
        /// 批量添加或者更新表数据
        /// </summary>
        /// <param name="syncBatchAddOrUpdateDataRequest"></param>
        /// <returns></returns>
        public SyncResponseBase BatchAddOrUpdateData(SyncBatchAddOrUpdateDataRequest syncBatchAddOrUpdateDataRequest)
        {
            // Runs the private write once per item, with no transaction around the items.
            SyncResponseBase syncResponse = new SyncResponseBase();

            if (string.IsNullOrEmpty(syncBatchAddOrUpdateDataRequest.RptCode))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "表单编码空";
                return syncResponse;
            }

            // A null or empty list is refused before any lookup.
            if (syncBatchAddOrUpdateDataRequest.DataList == null || syncBatchAddOrUpdateDataRequest.DataList.Count == 0)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "数据空";
                return syncResponse;
            }

            // At most 500 items per call; a list of 501 is refused whole.
            if (syncBatchAddOrUpdateDataRequest.DataList.Count > 500)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "单次批量上传数据量不能超过500";
                return syncResponse;
            }

            try
            {
                Rpt_report model = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report() { CODE = syncBatchAddOrUpdateDataRequest.RptCode, TYPE = 1 });
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表单编码不存在";
                    return syncResponse;
                }

                Tbl_table modelTable = this._Qy_Dbcontext.Tbl_table.Fetch(model.TABLEID.ToInt());
                if (modelTable == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表格不存在";
                    return syncResponse;
                }

                // Items run in order and independently: a failed item leaves earlier ones saved
                // and later ones still attempted. Example: with three items where the second
                // fails, items one and three are saved and Message holds only the second item's
                // failure text.
                foreach (SyncBatchAddOrUpdateDataRequestData data in syncBatchAddOrUpdateDataRequest.DataList)
                {

                    ExecuteResult result = this.AddOrUpdateData(model.ID.ToInt(), modelTable.CODE, data.GUID, data.DataList);
                    if (!result.Success)
                    {
                        // Failure texts are joined with no separator; success texts are dropped.
                        syncResponse.Message += result.ResultString;
                    }
                }

                // Status is 0 only when no item added a message.
                syncResponse.Status = string.IsNullOrEmpty(syncResponse.Message) ? 0 : -1;

            }
            catch (Exception ex)
            {
                // An exception in any item, such as an unparsable date, ends the loop here and
                // replaces the collected messages.
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }


            return syncResponse;
        }

        //添加或者更新数据
        private ExecuteResult AddOrUpdateData(int reportID, string tblCode, string guid, List<KeyValue> dataList)
        {
            // Shared by the single and batch paths: checks the caller's row cap, chooses insert or
            // update from the stored VER, builds column values from the report's HBDZD fields and
            // writes them.
            ExecuteResult result = new ExecuteResult();

            //验证记录限制
            int cnt = this._Qy_Dbcontext.FetchBaseDbLogic().FetchCount("select count(1) from " + tblCode + " where ADDUSERID=" + this._UserID);
            // Cap of 10000 rows per caller per table, counted before insert or update is chosen,
            // so at 10000 even edits of existing rows are refused. In a batch the count is taken
            // per item: at 9999 the first new item inserts and the ones after it fail.
            if (cnt >= 10000)
            {
                result.Success = false;
                result.ResultString = "记录数不得超过10000，如需扩大记录数，请联系开发者！感谢支持！邮箱：dev@vendor.example";
                return result;
            }

            // ver stays 0 unless a row with this GUID and owner has a non-empty VER; 0 leads to
            // insert.
            int ver = 0;

            if (!string.IsNullOrEmpty(guid))
            {

                #region 有GUID

                NHashtable parms = new NHashtable();
                parms.Add("guid", guid);
                // GUID is bound as a parameter; the table name comes from the report and the owner
                // ID from the token.
                object obj = this._Qy_Dbcontext.FetchBaseDbLogic().FetchDataObject("select ver from " + tblCode + " where guid=@guid and ADDUSERID = " + this._UserID, parms);
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    // A stored VER of 0 also leads to the insert branch below.
                    ver = obj.ToInt();
                }
                #endregion

            }

            //获取HBDZD字段 
            List<Tbl_field> tblFieldListHBDZD = this._ReportBIZ.FetchFieldListByRPTID(reportID, "HBDZD");


            // Column-to-value map for the write; only HBDZD fields and the system columns added
            // below go in.
            NHashtable ht = new NHashtable();


            //HBDZD
            foreach (Tbl_field tbl_field in tblFieldListHBDZD)
            {
                string val = string.Empty;

                // Request keys match field codes case-insensitively and the first match wins; keys
                // that name no HBDZD field are ignored. A null dataList throws here as soon as
                // there is at least one field.
                KeyValue kv = dataList.FirstOrDefault(p => tbl_field.CODE.ToStringEx().ToLower().Equals(p.Key.ToStringEx().ToLower()));
                if (kv != null)
                {
                    val = kv.Val;
                }

                // Empty or missing values stay out of the map, so an update leaves those columns
                // untouched and cannot clear them.
                if (!string.IsNullOrEmpty(val))
                {
                    // Fields of TYPE 4 go through Convert.ToDateTime; a value it cannot parse
                    // throws a FormatException, which the public caller's catch turns into Status
                    // -1.
                    if (tbl_field.TYPE == 4)
                    {
                        ht.Add(tbl_field.CODE, Convert.ToDateTime(val));
                    }
                    else
                    {
                        ht.Add(tbl_field.CODE, val);
                    }
                }
            }


            // Insert branch: a new GUID is generated even when the caller supplied one that was
            // not found, so the stored row gets a different GUID. Owner, editor, both timestamps
            // and VER 1 are set here.
            if (ver == 0)
            {
                ht.Add("GUID", Guid.NewGuid().ToString());
                ht.Add("ADDUSERID", this._UserID);
                ht.Add("ADDTIME", DateTime.Now);
                ht.Add("EDITUSERID", this._UserID);
                ht.Add("EDITTIME", DateTime.Now);
                ht.Add("VER", 1);

                result = this._Qy_Dbcontext.FetchBaseDbLogic().Insert(tblCode, ht);
                // ResultString is rewritten into new-record wording, with the underlying error
                // appended on failure.
                result.ResultString = result.Success ? "新建成功" : "新建失败 " + result.ResultString;
            }
            else
            {
                // Update branch: editor, edit time and a VER one above the stored value; for
                // example 4 becomes 5, so a FetchList with Ver 5 picks the row up. ADDUSERID and
                // ADDTIME are not touched.
                ht.Add("EDITUSERID", this._UserID);
                ht.Add("EDITTIME", DateTime.Now);
                ht.Add("VER", ver + 1);
                // GUID keeps the existing value; the where clause below refers to @guid and limits
                // the update to the caller's row.
                ht.Add("GUID", guid);

                result = this._Qy_Dbcontext.FetchBaseDbLogic().Update(tblCode, ht, " where guid=@guid and ADDUSERID = " + this._UserID);
                result.ResultString = result.Success ? "编辑成功" : "编辑失败 " + result.ResultString;

            }

            return result;
        }


        /// <summary>
        /// 删除数据
        /// </summary>
        /// <param name="syncDeleteRequest"></param>
        /// <returns></returns>
        public SyncResponseBase Delete(SyncDeleteRequest syncDeleteRequest)
        {
            // Deletes one row by GUID from the table behind a list report, only among the caller's
            // rows.
            SyncResponseBase syncResponse = new SyncResponseBase();

            if (string.IsNullOrEmpty(syncDeleteRequest.RptCode))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "列表编码空";
                return syncResponse;
            }

            try
            {
                // The code is resolved as a list, TYPE 2, not as a form.
                Rpt_report model = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report() { CODE = syncDeleteRequest.RptCode, TYPE = 2 });
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "列表编码不存在";
                    return syncResponse;
                }

                Tbl_table modelTable = this._Qy_Dbcontext.Tbl_table.Fetch(model.TABLEID.ToInt());
                if (modelTable == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "表格不存在";
                    return syncResponse;
                }

                // Because of the owner filter, a GUID belonging to another user matches no row.
                string sql = "delete from " + modelTable.CODE + " where GUID = @GUID and ADDUSERID = " + this._UserID;

                NHashtable parms = new NHashtable();
                parms.Add("GUID", syncDeleteRequest.GUID);

                //删除
                ExecuteResult result = this._Qy_Dbcontext.FetchBaseDbLogic().ExecuteSQLWithResult(sql, parms);

                // Status follows the Success flag from ExecuteSQLWithResult.
                syncResponse.Status = result.Success ? 0 : -1;

                syncResponse.Message = result.Success ? "删除成功" : "删除失败 " + result.ResultString;

            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }


        /// <summary>
        /// 获取流程状态
        /// </summary>
        /// <param name="syncGetFlowStatusRequest"></param>
        /// <returns></returns>
        public SyncResponseBase GetFlowStatus(SyncGetFlowStatusRequest syncGetFlowStatusRequest) 
        {
            // Reads flow status rows for a list report from a view named after the flow bound to
            // that report.
            SyncResponseBase syncResponse = new SyncResponseBase();

            if (string.IsNullOrEmpty(syncGetFlowStatusRequest.RptCode))
            {
                syncResponse.Status = -1;
                syncResponse.Message = "列表编码空";
                return syncResponse;
            }

            try
            {
                Rpt_report model = this._Qy_Dbcontext.Rpt_report.Fetch(new Rpt_report() { CODE = syncGetFlowStatusRequest.RptCode, TYPE = 2 });
                if (model == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "列表编码不存在";
                    return syncResponse;
                }

                // The flow is found by the report's ID; a list with no bound flow is refused.
                Fw_flow flowModel = this._Qy_Dbcontext.Fw_flow.Fetch(new Fw_flow() { REPORTID = model.ID.ToInt() });
                if (flowModel == null)
                {
                    syncResponse.Status = -1;
                    syncResponse.Message = "该列表未绑定流程";
                    return syncResponse;
                }

                // The view name is v_ followed by the flow's CODE; the select aliases its columns
                // so they bind to SyncGetFlowStatusResponseData by name.
                string tblAlias = "v_" + flowModel.CODE;

                NHashtable parms = new NHashtable();

                // As in GetUser, only rows with VER strictly above the request's Ver are returned.
                string sql = "select bizguid,bizstatus as status,bizstatus_txt as statustxt,note as message,adduserid,addtime,edituserid,edittime from " + tblAlias + " where ver > " + syncGetFlowStatusRequest.Ver;

                // A GUID narrows the result to one business record through a bound @bizguid
                // parameter; without it, all rows above Ver come back.
                if (!string.IsNullOrEmpty(syncGetFlowStatusRequest.GUID))
                {
                    sql+=" and bizguid=@bizguid";
                    parms.Add("bizguid",syncGetFlowStatusRequest.GUID);
                }

                // FetchList maps each row to the response type, and the list is serialized into
                // Data.
                List<SyncGetFlowStatusResponseData> getFlowStatusResponseData = this._Qy_Dbcontext.FetchDbLogic<SyncGetFlowStatusResponseData>().FetchList(sql, parms);

                syncResponse.Data = JsonHelper.SerializeObject(getFlowStatusResponseData);

            }
            catch (Exception ex)
            {
                syncResponse.Status = -1;
                syncResponse.Message = "失败 " + ex.ToString();
            }

            return syncResponse;
        }

    }
}
