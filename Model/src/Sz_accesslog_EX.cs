/*
 * Extends an access-log entry with a PAGENAME string.
 */
namespace Model {
	public class Sz_accesslog_EX:Sz_accesslog {
		/// <summary>
		/// Copies all nine Sz_accesslog columns from the argument, which must not be null. PAGENAME
		/// stays null until it is set.
		/// </summary>
		public Sz_accesslog_EX(Sz_accesslog sz_accesslog) {
			this.ID = sz_accesslog.ID;
			this.USERID = sz_accesslog.USERID;
			this.URL = sz_accesslog.URL;
			this.MODULE = sz_accesslog.MODULE;
			this.IP = sz_accesslog.IP;
			this.ADDTIME = sz_accesslog.ADDTIME;
			this.REFER_URL = sz_accesslog.REFER_URL;
			this.FROMSS = sz_accesslog.FROMSS;
			this.THREE_NAVID = sz_accesslog.THREE_NAVID;
		}
		public string PAGENAME { get; set; }	
	}
}
