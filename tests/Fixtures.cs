/*
 * Builds test data directly in the database through Site's SQL helpers. Create registers a table
 * in Tbl_table, adds one Tbl_field row per Field, and then creates the physical table with its
 * bookkeeping columns and one column per field. Row adds records to that table. Report, Node and
 * FieldNodes write report definitions into Rpt_report, Rpt_reportstructure and Rpt_reportelement.
 * Flow adds a Fw_flow row and a view that joins the table to its current flow state. Create fills
 * each Field's ID, so FieldNodes and any code that reads Fields[...].ID must run after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tests
{
    /// <summary>A field of a business table that a test makes.</summary>
    public class Field
    {
        public string Code;
        public int Type;
        public int Decimals;
        public long FTableId;
        public long DicTypeId;
        public int OrgKey;
        public long ID;

        public Field(string code, int type, int decimals = 0, long fTableId = 0, long dicTypeId = 0, int orgKey = 0)
        {
            Code = code; Type = type; Decimals = decimals; FTableId = fTableId; DicTypeId = dicTypeId; OrgKey = orgKey;
        }
    }

    /// <summary>A business table (Tbl_table, its Tbl_field rows and the table itself), made by SQL.</summary>
    public class BizTable
    {
        public long ID;
        public string Code;
        public Dictionary<string, Field> Fields = new Dictionary<string, Field>();

        public Field this[string code] { get { return Fields[code]; } }

        public static BizTable Create(params Field[] fields)
        {
            // The unique code is the physical table name, and it is also both NAME and CODE in
            // Tbl_table, because the single @n parameter fills both columns.
            var table = new BizTable { Code = Site.Unique("tb") };
            table.ID = Site.Insert("insert into Tbl_table (NAME, CODE) values (@n, @n)", "n", table.Code);
            var columns = new List<string>();
            int sort = 1;
            foreach (Field field in fields)
            {
                // NAME is the code followed by 名, which the export header and import template
                // tests rely on. sort++ numbers the fields 1, 2, 3… in argument order.
                field.ID = Site.Insert("insert into Tbl_field (TABLEID, NAME, CODE, TYPE, DECIMALS, FTABLEID, DICTYPEID, ORGKEY, SORT) values (@t, @n, @c, @ty, @d, @f, @dic, @o, @s)",
                    "t", table.ID, "n", field.Code + "名", "c", field.Code, "ty", field.Type, "d", field.Decimals, "f", field.FTableId, "dic", field.DicTypeId, "o", field.OrgKey, "s", sort++);
                // A repeated code replaces the earlier dictionary entry, but both Tbl_field rows
                // stay.
                table.Fields[field.Code] = field;
                // Type indexes this array: 1 INT, 2 DECIMAL, 3 VARCHAR(255), 4 DATETIME, 5 TEXT. A
                // Decimals value of 2 gives DECIMAL(18,2). A Type above 5 throws
                // IndexOutOfRangeException.
                string[] types = { "", "INT", "DECIMAL(18," + field.Decimals + ")", "VARCHAR(255)", "DATETIME", "TEXT" };
                columns.Add(field.Code + " " + types[field.Type]);
            }
            // Row fills the GUID, VER and add/edit user and time columns. The value Site.Insert
            // returns is ignored here.
            Site.Insert("create table " + table.Code + " (ID BIGINT AUTO_INCREMENT PRIMARY KEY, GUID VARCHAR(64), VER INT, ADDUSERID INT, ADDTIME DATETIME, EDITUSERID INT, EDITTIME DATETIME"
                + string.Concat(columns.Select(p => ", " + p)) + ")");
            return table;
        }

        /// <summary>A record added by the user; values as field code, value, ...; its ID.</summary>
        public long Row(long userId, params object[] values)
        {
            var codes = new List<string>();
            // args alternates parameter name and value. @u is used for both ADDUSERID and
            // EDITUSERID.
            var args = new List<object> { "g", Guid.NewGuid().ToString(), "u", userId };
            // values is read in code/value pairs. An odd length throws IndexOutOfRangeException at
            // values[i + 1].
            for (int i = 0; i < values.Length; i += 2)
            {
                codes.Add((string)values[i]);
                args.Add("v" + i);
                args.Add(values[i + 1]);
            }
            // Placeholder k is @v(2k), which matches the name "v" + i given for the pair at index
            // i. For example, ("NAME", "apple", "QTY", 5) gives columns NAME, QTY with @v0 = apple
            // and @v2 = 5.
            return Site.Insert("insert into " + Code + " (GUID, VER, ADDUSERID, ADDTIME, EDITUSERID, EDITTIME" + string.Concat(codes.Select(p => ", " + p))
                + ") values (@g, 1, @u, NOW(), @u, NOW()" + string.Concat(codes.Select((p, i) => ", @v" + (i * 2))) + ")", args.ToArray());
        }

        /// <summary>A report on this table; its ID.</summary>
        public long Report(int type, string code = null)
        {
            // The report NAME is 报表 followed by the table code, which the application page test
            // expects. Without a code, a unique one is made.
            return Site.Insert("insert into Rpt_report (NAME, CODE, TYPE, TABLEID) values (@n, @c, @t, @tb)", "n", "报表" + Code, "c", code ?? Site.Unique("rpt"), "t", type, "tb", ID);
        }

        /// <summary>A report node with its elements (name, value, ...); its ID.</summary>
        public static long Node(long reportId, long pid, int type, string name, int sort, params object[] elements)
        {
            long id = Site.Insert("insert into Rpt_reportstructure (REPORTID, PID, TYPE, NAME, SORT) values (@r, @p, @t, @n, @s)", "r", reportId, "p", pid, "t", type, "n", name, "s", sort);
            for (int i = 0; i < elements.Length; i += 2)
            {
                // Element values are stored as text: a field ID 42 becomes "42". A null value
                // throws NullReferenceException.
                Site.Insert("insert into Rpt_reportelement (STRUCTUREID, ELEMENTNAME, ELEMENTVALUE) values (@s, @n, @v)", "s", id, "n", elements[i], "v", elements[i + 1].ToString());
            }
            return id;
        }

        /// <summary>A form (HBDZD), list (KBDZD, node TYPE 8) or condition (DBDZD, node TYPE 4) node per field, in order.</summary>
        public void FieldNodes(long reportId, string elementName, params string[] codes)
        {
            // KBDZD gives node TYPE 8, DBDZD gives TYPE 4, and any other element name gives TYPE
            // 1.
            int type = elementName == "KBDZD" ? 8 : elementName == "DBDZD" ? 4 : 1;
            for (int i = 0; i < codes.Length; i++)
            {
                // Each node sits at the root (pid 0) with sort i + 1 and carries the field's ID. A
                // code missing from Fields throws KeyNotFoundException.
                Node(reportId, 0, type, codes[i], i + 1, elementName, Fields[codes[i]].ID);
            }
        }

        /// <summary>A flow on the report with its view v_CODE (the README's statement); its ID and CODE.</summary>
        public long Flow(long reportId, out string flowCode)
        {
            flowCode = Site.Unique("fl");
            // The generated code is both the flow's NAME and its CODE.
            long id = Site.Insert("insert into Fw_flow (NAME, CODE, REPORTID) values (@c, @c, @r)", "c", flowCode, "r", reportId);
            // The LEFT JOIN keeps records that have no Fw_flowcurrent row, and IFNULL gives those
            // a bizstatus of 0. roleids comes from the node of the same flow whose SN equals
            // NEXTSN. The flow ID is concatenated into the join, so the view only sees this flow's
            // state.
            Site.Insert("CREATE VIEW v_" + flowCode + " AS SELECT t.*, t.ID AS bizid, t.GUID AS bizguid, c.FLOWID AS flowid, IFNULL(c.BIZSTATUS, 0) AS bizstatus,"
                + " CASE IFNULL(c.BIZSTATUS, 0) WHEN 0 THEN '草稿' WHEN 1 THEN '已提交' WHEN 2 THEN '审批中' WHEN 3 THEN '已完成' WHEN -1 THEN '已退回' END AS bizstatus_txt,"
                + " c.NEXTSN, c.LATESTNODEMSG AS latestnodemsg, c.LATESTNODEMSG AS note, (SELECT n.SN FROM Fw_flownode n WHERE n.ID = c.FLOWNODEID) AS CURRFLOWNODESN,"
                + " (SELECT n.ROLEIDS FROM Fw_flownode n WHERE n.FLOWID = c.FLOWID AND n.SN = c.NEXTSN) AS roleids"
                + " FROM " + Code + " t LEFT JOIN Fw_flowcurrent c ON c.BIZID = t.ID AND c.FLOWID = " + id);
            return id;
        }
    }
}
