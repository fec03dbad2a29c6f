/*
 * Request for users by department code, with integer IsAll and Ver fields.
 */
namespace Model {
    public class SyncGetUserRequest {
        public string DeptCode { get; set; }
        public int IsAll { get; set; }
        public int Ver { get; set; }
    }
}
