// Stand-in for the maker's Futil library (not available): DataTable helpers (rows as
// dictionaries, two tables side by side) and ExcelHelper, which writes a DataTable to an
// .xls/.xlsx file with NPOI, optionally under a two-row title header.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Futil
{
    public static class DataTableHelper
    {
        /// <summary>
        /// One Dictionary&lt;string, object&gt; per row: column name -> value, DBNull as null.
        /// </summary>
        public static ArrayList DataTableToArrayList(DataTable dt)
        {
            ArrayList list = new ArrayList();
            if (dt == null)
            {
                return list;
            }
            foreach (DataRow row in dt.Rows)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                foreach (DataColumn column in dt.Columns)
                {
                    object value = row[column];
                    item[column.ColumnName] = value is DBNull ? null : value;
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// A new table named tableName with dt1's columns, then dt2's (a clashing name gets a
        /// suffix "_1", "_2"...); rows are joined by position, as many as the longer table has.
        /// </summary>
        public static DataTable UniteDataTable(DataTable dt1, DataTable dt2, string tableName)
        {
            DataTable result = new DataTable(tableName);
            List<DataTable> sources = new List<DataTable>();
            if (dt1 != null)
            {
                sources.Add(dt1);
            }
            if (dt2 != null)
            {
                sources.Add(dt2);
            }
            int rowCount = 0;
            foreach (DataTable source in sources)
            {
                foreach (DataColumn column in source.Columns)
                {
                    string name = column.ColumnName;
                    for (int i = 1; result.Columns.Contains(name); i++)
                    {
                        name = column.ColumnName + "_" + i;
                    }
                    result.Columns.Add(name, column.DataType);
                }
                rowCount = Math.Max(rowCount, source.Rows.Count);
            }
            for (int r = 0; r < rowCount; r++)
            {
                DataRow row = result.NewRow();
                int target = 0;
                foreach (DataTable source in sources)
                {
                    for (int c = 0; c < source.Columns.Count; c++, target++)
                    {
                        if (r < source.Rows.Count)
                        {
                            row[target] = source.Rows[r][c];
                        }
                    }
                }
                result.Rows.Add(row);
            }
            return result;
        }
    }

    public class ExcelHelper
    {
        private readonly string fileName;

        /// <summary>
        /// fileName: the file to write; ".xlsx" gives an .xlsx workbook, anything else .xls.
        /// </summary>
        public ExcelHelper(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Writes the table to one sheet (a header row of column names when isColumnWritten).
        /// Returns the number of rows written, header included, or -1 on failure.
        /// </summary>
        public int DataTableToExcel(DataTable data, string sheetName, bool isColumnWritten)
        {
            return DataTableToExcel(data, sheetName, null, isColumnWritten);
        }

        /// <summary>
        /// As above, under a title header: title is cells split on '#'. A cell "Parent A,B" puts
        /// Parent over as many columns as it has children in the first header row and the children
        /// in the second; a plain cell spans both header rows when there is a second one.
        /// </summary>
        public int DataTableToExcel(DataTable data, string sheetName, string title, bool isColumnWritten)
        {
            try
            {
                IWorkbook workbook = ".xlsx".Equals(Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase)
                    ? (IWorkbook)new XSSFWorkbook()
                    : new HSSFWorkbook();
                string safeName = string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : WorkbookUtil.CreateSafeSheetName(sheetName);
                ISheet sheet = workbook.CreateSheet(safeName);
                ICellStyle headStyle = workbook.CreateCellStyle();
                headStyle.Alignment = HorizontalAlignment.Center;
                headStyle.VerticalAlignment = VerticalAlignment.Center;

                int rowIndex = string.IsNullOrEmpty(title) ? 0 : WriteTitle(sheet, title, headStyle);
                if (isColumnWritten)
                {
                    IRow head = sheet.CreateRow(rowIndex++);
                    for (int c = 0; c < data.Columns.Count; c++)
                    {
                        SetText(head, c, data.Columns[c].ColumnName, headStyle);
                    }
                }
                foreach (DataRow dataRow in data.Rows)
                {
                    IRow row = sheet.CreateRow(rowIndex++);
                    for (int c = 0; c < data.Columns.Count; c++)
                    {
                        row.CreateCell(c).SetCellValue(CellText(dataRow[c]));
                    }
                }

                string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(stream);
                }
                return rowIndex;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Writes the one or two title rows and returns how many were written. A cell is taken as
        /// "Parent A,B" when it holds a comma: Parent ends at the last space before the first comma.
        /// A parent with a single child ("Parent A") cannot be told from a name with a space and is
        /// written as a plain cell.
        /// </summary>
        private static int WriteTitle(ISheet sheet, string title, ICellStyle style)
        {
            List<KeyValuePair<string, string[]>> cells = new List<KeyValuePair<string, string[]>>();
            bool twoRows = false;
            foreach (string text in title.Split('#'))
            {
                int comma = text.IndexOf(',');
                int space = comma < 0 ? -1 : text.LastIndexOf(' ', comma);
                if (space > 0)
                {
                    cells.Add(new KeyValuePair<string, string[]>(text.Substring(0, space), text.Substring(space + 1).Split(',')));
                    twoRows = true;
                }
                else
                {
                    cells.Add(new KeyValuePair<string, string[]>(text, new string[0]));
                }
            }

            IRow first = sheet.CreateRow(0);
            IRow second = twoRows ? sheet.CreateRow(1) : null;
            int col = 0;
            foreach (KeyValuePair<string, string[]> cell in cells)
            {
                SetText(first, col, cell.Key, style);
                if (cell.Value.Length == 0)
                {
                    if (twoRows)
                    {
                        SetText(second, col, string.Empty, style);
                        sheet.AddMergedRegion(new CellRangeAddress(0, 1, col, col));
                    }
                    col++;
                    continue;
                }
                for (int i = 0; i < cell.Value.Length; i++)
                {
                    SetText(second, col + i, cell.Value[i], style);
                    if (i > 0)
                    {
                        SetText(first, col + i, string.Empty, style);
                    }
                }
                if (cell.Value.Length > 1)
                {
                    sheet.AddMergedRegion(new CellRangeAddress(0, 0, col, col + cell.Value.Length - 1));
                }
                col += cell.Value.Length;
            }
            return twoRows ? 2 : 1;
        }

        private static void SetText(IRow row, int col, string text, ICellStyle style)
        {
            ICell cell = row.CreateCell(col);
            cell.SetCellValue(text);
            cell.CellStyle = style;
        }

        private static string CellText(object value)
        {
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            }
            return value.ToString();
        }
    }
}
