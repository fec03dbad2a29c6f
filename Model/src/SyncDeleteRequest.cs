/*
 * Request payload naming the report code and record GUID to delete.
 */
namespace Model {
    public class SyncDeleteRequest {
        public string RptCode { get; set; }
        public string GUID { get; set; }
    }
}
