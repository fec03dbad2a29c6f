/*
 * Department record returned to a sync caller: GUID, name, code, parent GUID, and nullable status
 * and version.
 */
using Fdb;

namespace Model {
    public class SyncGetDepartResponseData {
        public string DeptGUID { get; set; }
        public string DeptName { get; set; }
        public string DeptCode { get; set; }
        public string PDeptGUID { get; set; }
        public int? Status { get; set; }
        public int? Ver { get; set; }
    }

}
