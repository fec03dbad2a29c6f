/*
 * One user record returned to a sync caller: department and user GUIDs, name, code, email, phone,
 * and nullable status and version.
 */
using Fdb;

namespace Model {
    public class SyncGetUserResponseData {
        public string DeptGUID { get; set; }
        public string UserGUID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public int? Status { get; set; }
        public int? Ver { get; set; }
    }

}
