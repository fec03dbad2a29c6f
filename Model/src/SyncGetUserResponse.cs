/*
 * Response wrapper holding a status, a message, a data size and the list of user records.
 */
using System.Collections.Generic;
using Fdb;

namespace Model {
    public class SyncGetUserResponse {
        public int Status { get; set; }
        public string Message { get; set; }
        public int DataSize { get; set; }
        public List<SyncGetUserResponseData> DataArr{ get; set; }
    }

}
