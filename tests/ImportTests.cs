/*
 * Tests drive the whole importer end to end: each test seeds a fresh SQLite importer.db with the
 * shared schema, a person table and its import settings, writes files into the import folder, runs
 * the program's entry point and checks the person rows. The constructor and Dispose give each test
 * its own temporary working directory. Run captures console output, and Sql reads rows back as
 * pipe-joined strings with NULL for database nulls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DataImporter.Tests
{
    // Each test starts the program through its entry point with the program's App.config, in a new
    // folder that holds importer.db and the import folder of the table person.
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own new temporary folder, so tests never see each other's
        /// database or files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        static ImportTests()
        {
            // Points ConfigurationManager at the program's own config file so the invoked entry
            // point reads the same appSettings it would when run alone.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "DataImporter.dll.config"));
            ConfigurationManager.RefreshSection("appSettings");
        }

        public ImportTests()
        {
            // The relative paths "importer.db" and "import" used by the helpers and the tests
            // resolve against this folder.
            Environment.CurrentDirectory = folder;
            Directory.CreateDirectory("import");
            // Field headers Code, Name and City map to the person columns code, name and city.
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")) +
                "create table person (personid int, personfkid int, code nvarchar(10), name nvarchar(50), city nvarchar(50));" +
                "insert into customtable values (1, 'People', 'person', 'import', 0, 0, 1, null);" +
                "insert into fieldinfo values (1, 'code', 'Code', 1), (2, 'name', 'Name', 1), (3, 'city', 'City', 1);");
        }

        public void Dispose()
        {
            // Pooled connections to importer.db would otherwise open the previous test's file.
            SqliteConnection.ClearAllPools();
            // Moves out of the folder before deleting it recursively.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ListsSettingsMaskedAndImportsEveryCsvRowAsNewRows()
        {
            // Tables that are not imported have no target table, so importing them would fail.
            Sql("insert into customtable values (2, 'Notes', 'note', '', 0, 0, null, null), (3, 'Logins', 'login', 'import', 1, 0, null, null);");
            File.WriteAllText("import/people.csv", "Code,Name,City\nA1,Ann,Oslo\nB2,,Bergen\nC3,Cid,Rome\n");
            // The .txt file is not imported: Z9 never appears in the expected rows.
            File.WriteAllText("import/people.txt", "Code,Name,City\nZ9,Zed,Paris\n");

            string output = Run();

            Assert.Contains("Key: ConnectionString Value: ********", output);
            Assert.DoesNotContain("Data Source=", output);
            // B2's empty Name cell is stored as NULL, and ids run 1 to 3 in file order.
            Assert.Equal(new[] { "1|0|A1|Ann|Oslo", "2|0|B2|NULL|Bergen", "3|0|C3|Cid|Rome" }, People());
        }

        [Fact]
        public void UpdatesRowsFoundByKeyInAnotherColumnAndInsertsTheRestWithNextIds()
        {
            Sql("insert into person values (1, 5, 'A1', 'Ann', 'Oslo'), (2, 0, 'B2', 'Bob', 'Bergen');");
            // A1 is matched through the Code header even though it is the third column; Annie
            // replaces Ann, the empty City leaves Oslo unchanged, personfkid 5 is reset to 0, and
            // the new D4 row takes id 3, one past the highest existing id.
            File.WriteAllText("import/people.csv", "Name,City,Code\nAnnie,,A1\nDan,Rome,D4\n");

            Run();

            Assert.Equal(new[] { "1|0|A1|Annie|Oslo", "2|0|B2|Bob|Bergen", "3|0|D4|Dan|Rome" }, People());
        }

        [Fact]
        public void FindsRowsByBothKeyFields()
        {
            Sql("update customtable set ctprimaryfield2 = 3; insert into person values (1, 0, 'A1', 'Ann', 'Oslo');");
            // With City as a second key, the Rome row does not match A1 in Oslo, so it is inserted
            // as id 2.
            File.WriteAllText("import/people.csv", "City,Name,Code\nOslo,Annie,A1\nRome,Ann,A1\n");

            Run();

            Assert.Equal(new[] { "1|0|A1|Annie|Oslo", "2|0|A1|Ann|Rome" }, People());
        }

        [Fact]
        public void TakesFieldsByColumnNumberWithTheFirstRowAsData()
        {
            // Headers are given as column numbers: code comes from column 2, name from column 0
            // and city from column 1.
            Sql("delete from fieldinfo; insert into fieldinfo values (1, 'code', '2', 1), (2, 'name', '0', 1), (3, 'city', '1', 1);");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "people.xlsx"), "import/people.xlsx");

            Run();

            Assert.Equal(new[] { "1|0|A1|Ann|Oslo", "2|0|B2|Bob|Bergen" }, People());
        }

        [Fact]
        public void EmptiesTheTableOnceBeforeImportWhenSetToAndNotForAFileThatFailsToLoad()
        {
            Sql("update customtable set ctdeletebeforeimport = 1; insert into person values (1, 0, 'Z9', 'Zed', 'Paris');");
            File.WriteAllText("import/people.csv", "Code,Name,City\nA1,Ann,Oslo\n");
            File.WriteAllText("import/more.csv", "Code,Name,City\nB2,Bob,Bergen\n");

            Run();

            // The folder's order gives the ids, so only the codes are compared.
            Assert.Equal(new[] { "A1", "B2" }, Sql("select code from person order by code"));

            Directory.Delete("import", true);
            Directory.CreateDirectory("import");
            File.WriteAllText("import/people.xlsx", "not a workbook");

            // The file that fails to load throws before the table is emptied, so the two rows from
            // the first run remain.
            Assert.ThrowsAny<Exception>(() => Run());
            Assert.Equal(2, People().Count);
        }

        [Fact]
        public void LeavesOutAKeyFieldWhoseHeaderIsMissingAndTakesTheFirstOfTwoMatchingHeaders()
        {
            File.WriteAllText("import/people.csv", "Name,City,Name\nAnn,Oslo,Bob\n");

            Run();

            // The missing Code header leaves code NULL, and of the two Name columns only the
            // first, Ann, is used.
            Assert.Equal(new[] { "1|0|NULL|Ann|Oslo" }, People());
        }

        private static string Run()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.Load("DataImporter").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            // The program ends waiting for a key, which throws when input is redirected.
            catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException && e.InnerException.StackTrace.Contains("ReadKey"))
            {
            }
            return output.ToString();
        }

        private static List<string> People() => Sql("select * from person order by personid");

        private static List<string> Sql(string sql)
        {
            using var connection = new SqliteConnection("Data Source=importer.db");
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            using SqliteDataReader reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetString(i))));
            return rows;
        }
    }
}
