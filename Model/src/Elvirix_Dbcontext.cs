/*
 * Groups one Futil Logic accessor per entity type behind a single context object derived from
 * BaseDbContext. The connection-string constructor passes the string to the base class. It then
 * copies the same string, plus the static database type, into every Logic field, so all accessors
 * use one database. After that wiring it makes sure the user-token table exists, creating it
 * through its own accessor when it is missing. The parameterless constructor does none of this and
 * leaves each accessor in its default state.
 */
using Fdb;
using Futil;

namespace Model {
	public class Elvirix_Dbcontext : BaseDbContext {
		/// <summary>
		/// The fields are readonly, so the accessor objects are created once with the context and
		/// never replaced; only their settings change afterwards. Any field added here must also be
		/// configured in the connection-string constructor, or it keeps no connection string.
		/// </summary>
		public readonly Logic<Sz_syncapp> Sz_syncapp=new Logic<Sz_syncapp>();
		public readonly Logic<Sz_accesslog> Sz_accesslog=new Logic<Sz_accesslog>();
		public readonly Logic<Org_depart> Org_depart=new Logic<Org_depart>();
		public readonly Logic<Sz_dic> Sz_dic=new Logic<Sz_dic>();
		public readonly Logic<Sz_dictype> Sz_dictype=new Logic<Sz_dictype>();
		
		public readonly Logic<Tbl_field> Tbl_field=new Logic<Tbl_field>();
		
		public readonly Logic<Fw_flow> Fw_flow=new Logic<Fw_flow>();
		public readonly Logic<Fw_flownode> Fw_flownode=new Logic<Fw_flownode>();
		public readonly Logic<Fw_flowcurrent> Fw_flowcurrent=new Logic<Fw_flowcurrent>();
		public readonly Logic<Fw_flowhistory> Fw_flowhistory=new Logic<Fw_flowhistory>();
		
		public readonly Logic<Rpt_report> Rpt_report=new Logic<Rpt_report>();
		public readonly Logic<Rpt_reportelement> Rpt_reportelement=new Logic<Rpt_reportelement>();
		public readonly Logic<Rpt_reportstructure> Rpt_reportstructure=new Logic<Rpt_reportstructure>();
		
		public readonly Logic<Org_resource> Org_resource=new Logic<Org_resource>();
		public readonly Logic<Org_role> Org_role=new Logic<Org_role>();
		public readonly Logic<Org_role_resource> Org_role_resource=new Logic<Org_role_resource>();
		public readonly Logic<Suggestion> Suggestion=new Logic<Suggestion>();
		public readonly Logic<Tbl_table> Tbl_table=new Logic<Tbl_table>();
		public readonly Logic<Org_user> Org_user=new Logic<Org_user>();
		public readonly Logic<Org_UserToken> Org_UserToken=new Logic<Org_UserToken>();
		public readonly Logic<Ot_Affix> Ot_Affix=new Logic<Ot_Affix>();
		public readonly Logic<Person> Person=new Logic<Person>();
        
        /// <summary>
        /// Sets no connection string or database type on any accessor, and does not check for the
        /// user-token table.
        /// </summary>
        public Elvirix_Dbcontext() {
		}
		
		/// <summary>
		/// base(connectionString) runs first, so each accessor below reads _DatabaseType only after
		/// the base constructor has finished. Every declared Logic field receives the same pair of
		/// values.
		/// </summary>
		public Elvirix_Dbcontext(string connectionString) : base(connectionString) {
            this.Fw_flow.ConnectionString = connectionString;
			this.Fw_flow.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Fw_flownode.ConnectionString = connectionString;
			this.Fw_flownode.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Fw_flowcurrent.ConnectionString = connectionString;
			this.Fw_flowcurrent.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Fw_flowhistory.ConnectionString = connectionString;
			this.Fw_flowhistory.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Org_depart.ConnectionString = connectionString;
			this.Org_depart.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Org_resource.ConnectionString = connectionString;
			this.Org_resource.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Org_role.ConnectionString = connectionString;
			this.Org_role.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Org_role_resource.ConnectionString = connectionString;
			this.Org_role_resource.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Org_user.ConnectionString = connectionString;
			this.Org_user.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Org_UserToken.ConnectionString = connectionString;
			this.Org_UserToken.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Rpt_report.ConnectionString = connectionString;
			this.Rpt_report.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Rpt_reportelement.ConnectionString = connectionString;
			this.Rpt_reportelement.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Rpt_reportstructure.ConnectionString = connectionString;
			this.Rpt_reportstructure.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Suggestion.ConnectionString = connectionString;
			this.Suggestion.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Sz_accesslog.ConnectionString = connectionString;
			this.Sz_accesslog.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Sz_dic.ConnectionString = connectionString;
			this.Sz_dic.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Sz_dictype.ConnectionString = connectionString;
			this.Sz_dictype.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Tbl_field.ConnectionString = connectionString;
			this.Tbl_field.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Tbl_table.ConnectionString = connectionString;
			this.Tbl_table.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Ot_Affix.ConnectionString = connectionString;
			this.Ot_Affix.DatabaseType = Elvirix_Dbcontext._DatabaseType;
            this.Person.ConnectionString = connectionString;
			this.Person.DatabaseType = Elvirix_Dbcontext._DatabaseType;
			this.Sz_syncapp.ConnectionString = connectionString;
			this.Sz_syncapp.DatabaseType = Elvirix_Dbcontext._DatabaseType;
			// This check must come after the Org_UserToken accessor has been given its connection
			// above, because CreateTable runs through that accessor. When the table already exists
			// nothing is created, so building the context again does not recreate it.
			if(!FetchBaseDbLogic().IsTableExist("Org_UserToken")){
					this.Org_UserToken.CreateTable();
			}
		}
	}
}
