/*
 * Paged list request by report code. The page size, page index and version may each be null.
 */
namespace Model {
    public class SyncFetchListRequest {
        public string RptCode { get; set; }
        public int? PageSize { get; set; }
        public int? PageIndex { get; set; }
        public int? Ver { get; set; }
    }

}
