using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Configuration;


using LinqToExcel;

namespace DataImporter
{
    class Program
    {
        static void Main(string[] args)
        {
            var appSettings = ConfigurationManager.AppSettings;

            if (appSettings.Count == 0)
            {
                Console.WriteLine("AppSettings is empty.");
            }
            else
            {
                foreach (var key in appSettings.AllKeys)
                {
                    // The connection string value is masked so it does not appear in the console
                    // output.
                    Console.WriteLine("Key: {0} Value: {1}", key, key == "ConnectionString" ? "********" : appSettings[key]);
                }
            }

            string cs = ConfigurationManager.AppSettings["ConnectionString"];
            SqlConnection con = new SqlConnection(cs);
            con.Open();
            string sql = "select * from customtable where ctimportfolder<>'' and ctissystemtable=0";
            Console.WriteLine("test - " + con.DataSource + ";" + con.Database);

            SqlCommand cmd = new SqlCommand(sql, con);
            SqlDataReader reader = cmd.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    Console.WriteLine(String.Format("{0}, {1}, {2}",
                        reader["CTName"], reader["ctdbname"], reader["ctimportfolder"]));
                    String foldername = reader["ctimportfolder"].ToString();
                    String ctid = reader["ctid"].ToString();
                    bool firstFile = true;
                    // Files are picked by extension, in any case. A missing folder throws and
                    // stops the whole run.
                    string[] files = Directory.GetFiles(foldername, "*.*");
                    foreach (String file in files)
                    {
                        if (file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("file = " + file);
                            // ProcessFile runs further commands on the same connection while this
                            // reader is still open, so the connection must allow more than one
                            // active result set.
                            ProcessFile(con, ctid, file, firstFile);
                            firstFile = false;
                        }
                    }

                }
            }
            finally
            {
                // Always call Close when done reading.
                reader.Close();
            }
            con.Close();
            Console.WriteLine("Press any key to close");
            Console.ReadKey();
        }

        private static void ProcessFile(SqlConnection conn, String ctid,string filename, bool firstFile) {
            String primaryFieldName1 = "";
            String primaryFieldName2 = "";
            int primaryField1 = 0;
            int primaryField2 = 0;
            int primaryFieldIndex1 = -1;
            int primaryFieldIndex2 = -1;
            String CTDBName = "";

            bool CTDeleteBeforeImport = false;


            // The isnull defaults give 0 and an empty name when a table has no key field
            // configured. Id 0 is assumed never to match a real fiid, so the key-field indexes
            // stay at -1.
            String primaryFieldSQL = "select customtable.*,isnull(a.fiid,0) as primaryField1,isnull(b.fiid,0) as primaryField2, " + 
                " isnull(a.finame,'') as primaryFieldName1,isnull(b.finame,'') as primaryFieldName2 " +
                " from customtable " +
                " left join fieldinfo a on a.fiid=CTPrimaryField1 left join fieldinfo b on b.fiid=CTPrimaryField2" +
                " where ctid=@ctid";


            Console.WriteLine("sql - " + primaryFieldSQL);
            SqlCommand command = new SqlCommand(primaryFieldSQL, conn);
            command.Parameters.Add("@ctid", System.Data.SqlDbType.NVarChar).Value = ctid;
            SqlDataReader reader = command.ExecuteReader();
            try
            {
                // ctid is treated as unique; if several records were returned, the last one read
                // would supply the settings.
                while (reader.Read())
                {
                    if (reader["CTDBName"]!=null)
                       CTDBName = reader["CTDBName"].ToString();
                    if (reader["CTDeleteBeforeImport"] != null)
                        CTDeleteBeforeImport = (bool)reader["CTDeleteBeforeImport"];
                    if (reader["primaryField1"] != null)
                        primaryField1 = (int)reader["primaryField1"];
                    if (reader["primaryField2"] != null)
                        primaryField2 = (int)reader["primaryField2"];
                    if (reader["primaryField1"] != null)
                        primaryFieldName1 = reader["primaryFieldName1"].ToString();
                    if (reader["primaryField2"] != null)
                        primaryFieldName2 = reader["primaryFieldName2"].ToString();

                    Console.WriteLine(String.Format("{0}, {1}, {2}",
                        reader["CTName"], primaryField1, primaryField2));
                }
            }
            finally
            {
                reader.Close();
            }


           command.CommandText = "select * from fieldinfo where fiImportAlias<>'' and fiusage=@ctid";

         

            reader = command.ExecuteReader();


            ExcelQueryFactory excel = new ExcelQueryFactory(filename);
            excel.ReadOnly = true;
            // All sheet data is read into memory without a header. Row 0 is then treated as the
            // header row whenever columns are matched by name.
            List<RowNoHeader> rows = excel.WorksheetNoHeader().ToList();

            bool UseHeaderNames = true;

            List<String> fieldNames = new List<String>();
            List<int> fieldIds = new List<int>();
            List<int> fieldIndex   = new List<int>();
            List<String> fieldImportAliases = new List<String>();
            /////////////////////////////////////
            //    field/index matching
            /////////////////////////////////////



            try
            {
                while (reader.Read())
                {
                    if (reader["finame"] != null)
                        fieldNames.Add(reader["finame"].ToString());
                    if (reader["fiid"] != null)
                        fieldIds.Add((int)reader["fiid"]);
                    if (reader["fiImportAlias"] != null)
                        fieldImportAliases.Add(reader["fiImportAlias"].ToString());
                    // The key-field positions are indexes into this field list, not worksheet
                    // columns. They are turned into columns through fieldIndex when the rows are
                    // read.
                    if (fieldIds[fieldIds.Count - 1] == primaryField1)
                        primaryFieldIndex1 = fieldIds.Count - 1;
                    if (fieldIds[fieldIds.Count - 1] == primaryField2)
                        primaryFieldIndex2 = fieldIds.Count - 1;
                    Console.WriteLine(String.Format("{0}, {1}, {2}",
                        fieldNames[fieldNames.Count - 1], fieldIds[fieldIds.Count - 1],fieldImportAliases[fieldImportAliases.Count - 1]));

                    if (int.TryParse(fieldImportAliases[fieldImportAliases.Count - 1], out _))
                        UseHeaderNames = false;

                    // UseHeaderNames starts true and only ever turns false, so once one alias
                    // parses as a number, every later field is taken by column number, and fields
                    // read earlier have already been matched by header name.
                    if (UseHeaderNames)
                    {
                        // Header matching always uses the first worksheet row. Each field gets one
                        // entry: the first column whose header equals the alias, or -1 when none
                        // does, so fieldIndex stays in step with fieldNames and fieldIds.
                        fieldIndex.Add(-1);
                        for (int i = 0; i < rows[0].Count; i++)
                        {
                           
                            if (rows[0][i] == fieldImportAliases[fieldImportAliases.Count - 1])
                            {
                               
                                
                                fieldIndex[fieldIndex.Count - 1] = i;
                                break;
                            }
                        }
                    }
                    else {
                       
                        fieldIndex.Add(int.Parse(fieldImportAliases[fieldImportAliases.Count - 1]));
                    }



                 }
            }
            finally
            {
                reader.Close();
            }
            // The truncate runs once the file has been read and matched, and only before the
            // table's first file, so a file that fails to load leaves the table as it was and
            // later files do not erase the earlier ones.
            if (CTDeleteBeforeImport && firstFile)
            {
                command.CommandText = "TRUNCATE TABLE " + CTDBName;
                command.ExecuteNonQuery();
            }
            // A key field whose header is missing from the file is treated like a key field
            // with no import alias.
            if (primaryFieldIndex1 > -1 && fieldIndex[primaryFieldIndex1] == -1)
                primaryFieldIndex1 = -1;
            if (primaryFieldIndex2 > -1 && fieldIndex[primaryFieldIndex2] == -1)
                primaryFieldIndex2 = -1;
            int index = 0;
            ///////////////////////////////////////
            ///   process the new items
            ///////////////////////////

            
            if (UseHeaderNames)
                index = 1;
            // Runs from the first data row to the last row. Starting at 1 skips the header row
            // when columns were matched by name; with numeric aliases the first row counts as data.
            for (int row = index; row < rows.Count; row++)
            {

                Console.WriteLine("row=" + row );
                bool ExistingRow = false;
                string updateCommand = "";
                int rowId = 1;
                // A lookup uses both key fields only when both were found among the aliased
                // fields and the file's headers. A second key on its own is never used, and with no
                // key found every row is inserted as new.
                if (primaryFieldIndex1>-1 && primaryFieldIndex2>-1)
                {
                    // The same command object is used for the table settings, the truncate, the
                    // field list, the lookups and the writes. Parameters must be cleared before
                    // each new text so that names from the previous row or query do not clash.
                    command.Parameters.Clear();
                    command.CommandText = "select * from " + CTDBName + " where " + primaryFieldName1 + "=@field1Data and " + 
                        primaryFieldName2 + "=@field2Data ";
                    command.Parameters.Add("@field1Data", System.Data.SqlDbType.NVarChar).Value = rows[row][fieldIndex[primaryFieldIndex1]].ToString();
                    command.Parameters.Add("@field2Data", System.Data.SqlDbType.NVarChar).Value = rows[row][fieldIndex[primaryFieldIndex2]].ToString();
                    try
                    {
                        reader = command.ExecuteReader();
                        // If several records match the key fields, the last one read decides which
                        // id is updated.
                        while (reader.Read())
                        {
                            ExistingRow = true;
                            rowId = (int)reader[CTDBName+"id"]; 
                        }
                    }
                    finally
                    {
                        reader.Close();
                    }

                }
                else if (primaryFieldIndex1>-1)
                {
                    command.Parameters.Clear();
                    command.CommandText = "select * from " + CTDBName + " where " + primaryFieldName1 + "=@field1Data ";   
                    command.Parameters.Add("@field1Data", System.Data.SqlDbType.NVarChar).Value = rows[row][fieldIndex[primaryFieldIndex1]].ToString();
                    try
                    {
                        reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            ExistingRow = true;
                            rowId = (int)reader[CTDBName + "id"];
                        }
                    }
                    finally
                    {
                        reader.Close();
                    }
                }

                if (!ExistingRow)
                {
                    // Any parameters left from the key lookup are cleared here, so the loop
                    // further down adds cell parameters to an empty list.
                    command.Parameters.Clear();
                    // The next id is one above the highest id in the table. rowId starts at 1, so
                    // an empty table gets id 1; for example, a highest id of 41 gives 42.
                    command.CommandText = "select top 1 * from " + CTDBName + " order by "+CTDBName+"id desc";


                    try
                    {
                        reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            rowId = (int)reader[CTDBName + "id"] + 1;
                        }
                    }
                    finally
                    {
                        reader.Close();
                    }
                    command.Parameters.Clear();
                }


                 ////Collect Row Information




            

                string cellValue = "";
                string sqlPostFieldsPart = "";
                string updateValues = "";
                string sqlPreFieldsPart = "";
                for (int field = 0; field <= fieldIds.Count - 1; field++)
                {
                    // fieldIndex holds one entry per field, looked up by the same position as
                    // fieldIds and fieldNames; the loop relies on every field having been matched
                    // exactly once.
                    if (fieldIndex[field] >-1)
                    {
                        cellValue = rows[row][fieldIndex[field]].ToString();
                        // Empty cells are left out of both the insert and the update, so an update
                        // never blanks an existing value.
                        if (cellValue != "") { 

                            if (ExistingRow)
                            {
                                updateValues = updateValues  + ","+fieldNames[field] + "=@" + fieldNames[field] ;

                                command.Parameters.Add("@" + fieldNames[field], System.Data.SqlDbType.NVarChar).Value = cellValue;

                            }
                            else
                            {
                                sqlPreFieldsPart = sqlPreFieldsPart + ","+ fieldNames[field];
                                sqlPostFieldsPart = sqlPostFieldsPart + ",@" + fieldNames[field];
                                command.Parameters.Add("@" + fieldNames[field], System.Data.SqlDbType.NVarChar).Value = cellValue;
                            }
                            Console.WriteLine(updateValues);

                        }
                    }
                }



                if (!ExistingRow)
                {
                    // New rows always get fkid 0. The id comes from rowId, so the column list and
                    // the value list both start with id and fkid before the fields gathered from
                    // the row.
                    updateCommand = "insert into " + CTDBName + " ("+ CTDBName+ "id,"+CTDBName + "fkid" + sqlPreFieldsPart 
                        + ")  values (" + rowId.ToString() + ",0" + sqlPostFieldsPart + ")";

                    Console.WriteLine("updateCommand="+ updateCommand);
                }
                else
                {

                    // The update also rewrites the id column to the value it already has and
                    // resets the fkid column to 0. updateValues starts with a comma, so it can be
                    // added straight after the fkid assignment.
                    updateCommand = "update " + CTDBName + " set " + CTDBName + "id=" + rowId.ToString() + ","+ CTDBName + "fkid = 0" + updateValues + " where " + CTDBName + "id=" + rowId.ToString();
                    Console.WriteLine("updateCommand=" + updateCommand);
                }





                command.CommandText = updateCommand;
                command.ExecuteNonQuery();


                }
        }
    }
}
