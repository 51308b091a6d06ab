// Stand-in for LinqToExcel, which is not served here and whose OLE DB provider runs on Windows
// only: with only the members the program calls, it reads the first worksheet of an .xls or .xlsx
// file, or a .csv file, through ExcelDataReader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace LinqToExcel
{
    public class Cell
    {
        private readonly object value;

        public Cell(object value)
        {
            this.value = value;
        }

        // The cell's text, "" when it is empty.
        public override string ToString() => value?.ToString() ?? "";

        public static implicit operator string(Cell cell) => cell.ToString();
    }

    public class RowNoHeader : List<Cell>
    {
    }

    public class ExcelQueryFactory
    {
        private readonly string fileName;

        public ExcelQueryFactory(string fileName)
        {
            this.fileName = fileName;
        }

        public bool ReadOnly { get; set; }

        // Every row of the first worksheet, the first row included.
        public IEnumerable<RowNoHeader> WorksheetNoHeader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var rows = new List<RowNoHeader>();
            using (FileStream stream = File.OpenRead(fileName))
            using (IExcelDataReader reader = fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? ExcelReaderFactory.CreateCsvReader(stream) : ExcelReaderFactory.CreateReader(stream))
            {
                while (reader.Read())
                {
                    var row = new RowNoHeader();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row.Add(new Cell(reader.GetValue(i)));
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
