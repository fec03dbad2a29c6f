/*
 * Entity holding a token string, a user id and an add time. The context creates its table when the
 * table is missing.
 */
using System;
using Futil;
namespace Model {
	public class Org_UserToken {
		[DbKey]
		public Int64 ID { get; set; }
		public Int32? USERID { get; set; }
		public string TOKEN { get; set; }
		public DateTime? ADDTIME { get; set; }
	}
}
