/*
 * Request payload naming a report code and a record GUID, together with a list of key-value pairs.
 */
using System.Collections.Generic;
using Futil;

namespace Model {
    public class SyncAddOrUpdateDataRequest {
        public string RptCode { get; set; }
        public string GUID { get; set; }
		public List<KeyValue> DataList { get; set; }
    }
}
