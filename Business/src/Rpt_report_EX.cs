/*
 * Extends a report record with display fields for type text, application ID and name, and business
 * table code and name, which the constructor leaves unset, and builds itself from an existing
 * report.
 */
using Fdb.DAL;
using Model;

namespace Business
{
    public class Rpt_report_EX : Rpt_report
    {
        /// <summary>
        /// Only the fifteen properties assigned below are copied from the given report, so any
        /// other base member keeps its default; a null argument throws NullReferenceException on
        /// the first read.
        /// </summary>
        public Rpt_report_EX(Rpt_report rpt_Report)
        {
            this.ID = rpt_Report.ID;
            this.NAME = rpt_Report.NAME;
            this.CODE = rpt_Report.CODE;
            this.TYPE = rpt_Report.TYPE;
            this.SORT = rpt_Report.SORT;
            this.NOTE = rpt_Report.NOTE;
            this.MGROUPLAYOUT = rpt_Report.MGROUPLAYOUT;
            this.GROUPWHEREFIELDID = rpt_Report.GROUPWHEREFIELDID;
            this.TABLEID = rpt_Report.TABLEID;
            this.DSFIELDIDS = rpt_Report.DSFIELDIDS;
            this.FGROUPWHEREFIELDID = rpt_Report.FGROUPWHEREFIELDID;
            this.ADDTIME = rpt_Report.ADDTIME;
            this.EDITTIME = rpt_Report.EDITTIME;
            this.USERID = rpt_Report.USERID;
            this.GUID = rpt_Report.GUID;
        }

        /// <summary>
        /// 报表类型
        /// </summary>
        public string TYPE_TEXT { get; set; }

        //应用ID
        public long APPID { get; set; }
        //应用名
        public string APPNAME { get; set; }
        //报表对应业务数据表
        public string TABLE_CODE { get; set; }
        //报表对应业务表名
        public string TABLE_NAME { get; set; }


    }
}
