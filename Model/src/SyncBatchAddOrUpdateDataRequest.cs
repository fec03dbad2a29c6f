/*
 * Batch form of the add-or-update data request. It holds one report code and a list of entries,
 * each pairing a record GUID with its own key-value list.
 */
using System.Collections.Generic;
using Futil;

namespace Model {
    public class SyncBatchAddOrUpdateDataRequestData {
        public string GUID { get; set; }
        public List<KeyValue> DataList { get; set; }
    }

    public class SyncBatchAddOrUpdateDataRequest {
        public string RptCode { get; set; }
        public List<SyncBatchAddOrUpdateDataRequestData> DataList { get; set; }
    }
}
