/*
 * Extends a resource record with two integer counts. The constructor copies the values of an
 * existing Org_resource into a new instance, so the counts can be attached without changing the
 * source object.
 */
namespace Model {
	public class ApplicationEx : Org_resource {
		public int TBLCOUNT {get; set;}
		public int RPTCOUNT {get; set;}
		/// <summary>
		/// Throws NullReferenceException if org_Resource is null. TBLCOUNT and RPTCOUNT stay 0
		/// until the caller sets them.
		/// </summary>
		public ApplicationEx(Org_resource org_Resource) {
			this.ID = org_Resource.ID;
			this.NAME = org_Resource.NAME;
			this.CODE = org_Resource.CODE;
			this.NOTE = org_Resource.NOTE;
			this.ICON = org_Resource.ICON;
			this.SORT = org_Resource.SORT;
			this.REPORTID = org_Resource.REPORTID;
			this.ACTIONTYPE = org_Resource.ACTIONTYPE;
			this.PID = org_Resource.PID;
			this.RESOURCETYPE = org_Resource.RESOURCETYPE;
			this.TEMPLATENAME = org_Resource.TEMPLATENAME;
			this.FUNNAME = org_Resource.FUNNAME;
			this.GUID = org_Resource.GUID;
			this.ADDTIME = org_Resource.ADDTIME;
			this.EDITTIME = org_Resource.EDITTIME;
			this.USERID = org_Resource.USERID;
		}
	}	
}
