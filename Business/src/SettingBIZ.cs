/*
 * Serves dictionary items. A request names a dictionary type directly or through a field's
 * DICTYPEID, and the items go back sorted inside a JSON Result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Futil;
using Model;

namespace Business
{
    /// <summary>
    /// 系统设置：数据字典
    /// </summary>
    public class SettingBIZ
    {
        /// <summary>
        /// Each instance creates its own context on the fyydbconn connection name.
        /// </summary>
        public Elvirix_Dbcontext _Qy_Dbcontext = new Elvirix_Dbcontext("fyydbconn");

        /// <summary>
        /// 字典项列表：按 TYPEID，或按 FIELDID 所指字段的字典类型
        /// </summary>
        public void FetchDicList(HttpContext context)
        {
            int typeID = context.Request["TYPEID"].ToInt();
            // A zero TYPEID falls back to the field named by FIELDID; an unknown field leaves the
            // type at 0.
            if (typeID == 0)
            {
                Tbl_field field = _Qy_Dbcontext.Tbl_field.Fetch(context.Request["FIELDID"].ToInt());
                typeID = field == null ? 0 : field.DICTYPEID.ToInt();
            }
            Result<Key> result = new Result<Key>();
            result.Data = FetchDicKeys(typeID);
            result.Success = true;
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// 某字典类型的字典项，按 SORT 排序
        /// </summary>
        public List<Key> FetchDicKeys(int typeID)
        {
            // Items are sorted numerically by SORT before projection, and PID is carried into
            // PCode as a string.
            return _Qy_Dbcontext.Sz_dic.FetchList(new Sz_dic { TYPEID = typeID }).OrderBy(p => p.SORT.ToInt())
                .Select(p => new Key { Code = p.CODE, Name = p.NAME, PCode = p.PID.ToStringEx() }).ToList();
        }
    }
}
