/*
 * Request for department data by department code.
 */
namespace Model {
    public class SyncGetDepartRequest {
        public string DeptCode { get; set; }
    }
}
