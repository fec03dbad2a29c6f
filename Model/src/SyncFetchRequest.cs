/*
 * Request for one record by report code and GUID.
 */
namespace Model {
    public class SyncFetchRequest {
        public string RptCode { get; set; }
        public string GUID { get; set; }
    }
}
