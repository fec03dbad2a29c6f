/*
 * Flow status of one business record for a sync caller: business GUID, status code and text,
 * message, and the add and edit user and time.
 */
using System;
using Fdb;

namespace Model {
    public class SyncGetFlowStatusResponseData {
        public string BIZGUID { get; set; }
        public int? Status { get; set; }
        public string StatusTxt { get; set; }
        public string Message { get; set; }
        public int? AddUserID { get; set; }
        public DateTime? AddTime { get; set; }
        public int? EditUserID { get; set; }
        public DateTime? EditTime { get; set; }
    }

}
