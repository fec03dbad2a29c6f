namespace Model {
    /// <summary>
    /// Asks for the flow status of one record of a report.
    /// </summary>
    public class SyncGetFlowStatusRequest {

        /// <summary>
        /// 报表唯一标识
        /// </summary>
        public string RptCode { get; set; }
        /// <summary>
        /// 单据GUID
        /// </summary>
        public string GUID { get; set; }
        public int Ver { get; set; }
    }

}
