/*
 * Compiles a script of fifteen procedures once, then runs them against a three-row Customers
 * DataSet through DataSetBridge and checks the rows, the records affected and the changed tables.
 * Generate parses the script and generates code against a bridge over the same schema. Compile
 * also asserts that every procedure is valid and builds the assembly. Run hands in the arguments,
 * then the bridge, then a slot for the records affected. The bridge is an argument of each call,
 * so one compiled set of procedures serves every test's own DataSet.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Sage.Data.Pervasive;
using Xunit;

namespace xSQL.Tests
{
	//
	// GenerateCode, Compile and StoredProcedure.Execute, with the stand-in data bridge
	//
	public class ExecuteTests
	{
		/// <summary>
		/// Covers every query type. Move's Balance = Id copies a field rather than a literal, and
		/// FromTable takes its table from a parameter.
		/// </summary>
		private const string Script =
			"CREATE PROCEDURE InCity (@City String) AS SELECT Name, Balance FROM Customers WHERE City = @City ORDER BY Name DESC\n\n" +
			"CREATE PROCEDURE CitiesSince (@Since DateTime) AS SELECT DISTINCT City FROM Customers WHERE Joined >= @Since ORDER BY City\n\n" +
			"CREATE PROCEDURE LockAll () AS SELECT AND LOCK * FROM Customers\n\n" +
			"CREATE PROCEDURE Release () AS UNLOCK Customers\n\n" +
			"CREATE PROCEDURE FromTable (@Tbl String) AS SELECT * FROM @Tbl<Customers>\n\n" +
			"CREATE PROCEDURE CountAll () AS SELECT COUNT(*) FROM Customers\n\n" +
			"CREATE PROCEDURE SumIn (@City String) AS SELECT SUM(Balance) FROM Customers WHERE City = @City\n\n" +
			"CREATE PROCEDURE AvgAll () AS SELECT AVG(Balance) FROM Customers\n\n" +
			"CREATE PROCEDURE MinAll () AS SELECT MIN(Balance) FROM Customers\n\n" +
			"CREATE PROCEDURE MaxAll () AS SELECT MAX(Balance) FROM Customers\n\n" +
			"CREATE PROCEDURE AddOne (@Id Int32, @Name String) AS INSERT INTO Customers (Id, Name, City, Balance, Joined) VALUES(@Id, @Name, 'Oslo', 5, '2007-03-04')\n\n" +
			"CREATE PROCEDURE Move (@From String, @To String) AS UPDATE Customers SET City = @To, Balance = Id WHERE City = @From\n\n" +
			"CREATE PROCEDURE DropCity (@City String) AS DELETE FROM Customers WHERE City = @City\n\n" +
			"CREATE PROCEDURE DropAll () AS DELETE FROM Customers\n\n" +
			"CREATE PROCEDURE NewFile () AS CREATE FILE \"C:\\data\\archive.btr\" WITH \"Customers\"\n";

		/// <summary>
		/// Built once for the class into an in-memory assembly, since the file name is empty. A
		/// procedure that fails to parse or generate fails every test through the assertion in
		/// Compile.
		/// </summary>
		private static Hashtable _procedures = Compile(Script, "");

		/// <summary>
		/// Ids 1 to 3: Ann in Paris with balance 10, Bob in Rome with 20, Cid in Paris with 30.
		/// Each call returns a new copy, so changes made by one test don't reach another.
		/// </summary>
		private static DataSet Database()
		{
			DataSet database = new DataSet("Sales");
			DataTable customers = database.Tables.Add("Customers");
			customers.Columns.Add("Id", typeof(int));
			customers.Columns.Add("Name", typeof(string));
			customers.Columns.Add("City", typeof(string));
			customers.Columns.Add("Balance", typeof(double));
			customers.Columns.Add("Joined", typeof(DateTime));
			customers.Rows.Add(new object[] { 1, "Ann", "Paris", 10.0, new DateTime(2005, 1, 1) });
			customers.Rows.Add(new object[] { 2, "Bob", "Rome", 20.0, new DateTime(2006, 6, 1) });
			customers.Rows.Add(new object[] { 3, "Cid", "Paris", 30.0, new DateTime(2007, 1, 1) });
			return database;
		}

		private static ArrayList Generate(string script)
		{
			xSQLController controller = new xSQLController();
			ArrayList procedures = controller.Parse(script);
			// GenerateCode records each failure on its procedure instead of throwing, so callers
			// read Valid and Errors.
			controller.Initialize(new DataSetBridge(Database()));
			controller.GenerateCode(procedures);
			return procedures;
		}

		private static Hashtable Compile(string script, string fileName)
		{
			ArrayList procedures = Generate(script);
			Hashtable byName = new Hashtable();
			foreach (StoredProcedure procedure in procedures)
			{
				Assert.True(procedure.Valid, procedure.Name + ": " + procedure.Errors);
				byName[procedure.Name] = procedure;
			}

			// The fifth argument becomes the file version and the sixth the assembly version.
			new xSQLController().Compile(procedures, "Sales.Procedures", "Customers", fileName, "2.1.0.7", "2.1.0.0");
			return byName;
		}

		//
		// Runs a procedure as a caller does: its arguments, the data bridge and the records affected
		//
		private static object Run(DataSet database, string name, out int recordsAffected, params object[] arguments)
		{
			// Execute takes the arguments in parameter order, then the bridge, then a boxed zero.
			// After the call the count is read back from that last slot.
			object[] parameters = new object[arguments.Length + 2];
			arguments.CopyTo(parameters, 0);
			parameters[arguments.Length] = new DataSetBridge(database);
			parameters[arguments.Length + 1] = 0;

			object result = ((StoredProcedure)_procedures[name]).Execute(parameters);
			recordsAffected = (int)parameters[arguments.Length + 1];
			return result;
		}

		private static DataTable Select(string name, params object[] arguments)
		{
			int recordsAffected;
			DataSet result = (DataSet)Run(Database(), name, out recordsAffected, arguments);
			// A SELECT reports its row count as the records affected, so for Release both are
			// zero.
			Assert.Equal(result.Tables[0].Rows.Count, recordsAffected);
			return result.Tables[0];
		}

		[Fact]
		public void GeneratesAMethodForEachProcedureFromTheTemplates()
		{
			ArrayList procedures = Generate(Script);

			foreach (StoredProcedure procedure in procedures)
			{
				// Each generated method carries the procedure's name and a single snippet
				// statement holding the whole body.
				Assert.Equal(procedure.Name, procedure.Code.Name);
				Assert.Single(procedure.Code.Statements);
			}

			string body = ((System.CodeDom.CodeSnippetStatement)((StoredProcedure)procedures[0]).Code.Statements[0]).Value;
			// InCity's body leaves the parameter name in the where clause for the bridge to bind,
			// and passes the ORDER BY text as parsed.
			Assert.Contains("dbconnection.Select(\"Customers\", \"City = __paramCity\", selectFields, parameterHash, \"Name DESC\", false, false, LockAction.NONE)", body);
		}

		[Theory]
		[InlineData("CREATE PROCEDURE P () AS SELECT * FROM Orders", "Bad Table: Orders")]
		[InlineData("CREATE PROCEDURE P () AS INSERT INTO Customers (Phone) VALUES('1')", "Unable to locate field Phone in database table Customers.")]
		[InlineData("CREATE PROCEDURE P () AS SELECT MAX(Phone) FROM Customers", "Phone is not a valid field.")]
		[InlineData("CREATE PROCEDURE P () AS SELECT SUM(Name) FROM Customers", "Name cannot be used with SUM.")]
		public void GenerateCodeChecksAgainstTheDataBridge(string script, string error)
		{
			// The bridge decides these: Orders is no table, Phone is no field, and Name is a
			// string column that SUM refuses.
			StoredProcedure procedure = (StoredProcedure)Generate(script)[0];

			Assert.False(procedure.Valid);
			Assert.Contains(error, procedure.Errors);
		}

		[Fact]
		public void CompilesInMemoryWithTheMetaInfo()
		{
			StoredProcedure procedure = (StoredProcedure)_procedures["InCity"];
			// spClass is an instance of the generated class, so its type gives the method and the
			// attributes on it.
			MethodInfo method = procedure.spClass.GetType().GetMethod("InCity");

			Assert.Same(procedure.spAssembly, procedure.spClass.GetType().Assembly);
			StoredProcedureColumnsAttribute columns = (StoredProcedureColumnsAttribute)Attribute.GetCustomAttribute(method, typeof(StoredProcedureColumnsAttribute));
			Assert.Equal(new string[] { "Name", "Balance" }, columns.Columns);
			StoredProcedureTableNameAttribute table = (StoredProcedureTableNameAttribute)Attribute.GetCustomAttribute(method, typeof(StoredProcedureTableNameAttribute));
			Assert.Equal("Customers", table.TableName);
		}

		[Fact]
		public void CompilesToASignedFileWithItsVersions()
		{
			// A unique temp name keeps runs apart, and the finally removes the file even when an
			// assertion fails. A non-empty public key token shows that the assembly was signed.
			string fileName = Path.Combine(Path.GetTempPath(), "xSQLTests" + Guid.NewGuid().ToString("N") + ".dll");
			try
			{
				StoredProcedure procedure = (StoredProcedure)Compile("CREATE PROCEDURE CountAll () AS SELECT COUNT(*) FROM Customers", fileName)["CountAll"];

				AssemblyName name = procedure.spAssembly.GetName();
				Assert.Equal(new Version(2, 1, 0, 0), name.Version);
				Assert.NotEmpty(name.GetPublicKeyToken());
				Assert.Equal("2.1.0.7", FileVersionInfo.GetVersionInfo(fileName).FileVersion);
			}
			finally
			{
				File.Delete(fileName);
			}
		}

		[Fact]
		public void CodeThatDoesNotCompileThrowsWithTheCompilerMessages()
		{
			ArrayList procedures = Generate("CREATE PROCEDURE P () AS INSERT INTO Customers (Id) VALUES('x')");

			// Generation accepts the string 'x' for the Int32 Id, so the mismatch only shows when
			// compiling. The message then carries the C# error CS0030.
			xSQLCompilerException e = Assert.Throws<xSQLCompilerException>(delegate { new xSQLController().Compile(procedures, "N", "C", "", "1.0.0.0", "1.0.0.0"); });
			Assert.Contains("CS0030", e.Message);
		}

		[Fact]
		public void SelectsTheChosenFieldsWhereOrderedBy()
		{
			// Paris matches Ann and Cid. Name DESC puts Cid first and Ann, with balance 10,
			// second, and only the two selected columns come back.
			DataTable rows = Select("InCity", "Paris");

			Assert.Equal(2, rows.Columns.Count);
			Assert.Equal(2, rows.Rows.Count);
			Assert.Equal("Cid", rows.Rows[0]["Name"]);
			Assert.Equal(10.0, rows.Rows[1]["Balance"]);
		}

		[Fact]
		public void SelectsDistinctLockedUnlockedAndFromAParameterTable()
		{
			// All three rows pass the Joined test, but DISTINCT City leaves Paris and Rome, with
			// Paris sorted first.
			DataTable cities = Select("CitiesSince", new DateTime(2005, 1, 1));
			Assert.Equal(2, cities.Rows.Count);
			Assert.Equal("Paris", cities.Rows[0]["City"]);

			Assert.Equal(3, Select("LockAll").Rows.Count);
			// UNLOCK returns no rows because DataSetBridge.Select clears them.
			Assert.Empty(Select("Release").Rows);

			// The table comes from the argument, and * gives all five columns.
			DataTable all = Select("FromTable", "Customers");
			Assert.Equal(5, all.Columns.Count);
			Assert.Equal(3, all.Rows.Count);
		}

		[Theory]
		[InlineData("CountAll", null, 3)]
		[InlineData("SumIn", "Paris", 40.0)]
		[InlineData("AvgAll", null, 20.0)]
		[InlineData("MinAll", null, 10.0)]
		[InlineData("MaxAll", null, 30.0)]
		public void AggregatesReturnOneRowWithTheValue(string name, string city, double expected)
		{
			DataTable result = city == null ? Select(name) : Select(name, city);

			Assert.Single(result.Rows);
			Assert.Equal(expected, Convert.ToDouble(result.Rows[0][0]));
		}

		[Fact]
		public void InsertsARow()
		{
			DataSet database = Database();
			int recordsAffected;

			// The literals 'Oslo', 5 and the date string end up as the column types, so Balance
			// reads back as 5.0. DataSetBridge.Insert reports 1.
			Run(database, "AddOne", out recordsAffected, 4, "Dee");

			Assert.Equal(1, recordsAffected);
			DataRow row = database.Tables["Customers"].Select("Id = 4")[0];
			Assert.Equal("Dee", row["Name"]);
			Assert.Equal("Oslo", row["City"]);
			Assert.Equal(5.0, row["Balance"]);
			Assert.Equal(new DateTime(2007, 3, 4), row["Joined"]);
		}

		[Fact]
		public void UpdatesTheMatchingRowsAlsoFromAnotherField()
		{
			DataSet database = Database();
			int recordsAffected;

			Run(database, "Move", out recordsAffected, "Paris", "Lyon");

			// Ann (Id 1) and Cid (Id 3) move to Lyon. Sorted by Id, the second is Cid, whose
			// Balance takes its own Id, 3.0, while Bob keeps 20.
			Assert.Equal(2, recordsAffected);
			DataRow[] moved = database.Tables["Customers"].Select("City = 'Lyon'", "Id");
			Assert.Equal(2, moved.Length);
			Assert.Equal(3.0, moved[1]["Balance"]);
			Assert.Equal(20.0, database.Tables["Customers"].Select("City = 'Rome'")[0]["Balance"]);
		}

		[Fact]
		public void DeletesTheMatchingRowsOrAll()
		{
			DataSet database = Database();
			int recordsAffected;

			Run(database, "DropCity", out recordsAffected, "Paris");
			Assert.Equal(2, recordsAffected);
			Assert.Equal("Bob", database.Tables["Customers"].Rows[0]["Name"]);

			// DropAll runs on the same DataSet, so it removes only Bob and reports 1.
			Run(database, "DropAll", out recordsAffected);
			Assert.Equal(1, recordsAffected);
			Assert.Empty(database.Tables["Customers"].Rows);
		}

		[Fact]
		public void CreatesAFileWithTheDictionaryFields()
		{
			DataSet database = Database();
			int recordsAffected;

			Run(database, "NewFile", out recordsAffected);

			// The new table takes the file path from the script as its name and is cloned from
			// Customers: five columns, no rows, and the records affected stay 0.
			DataTable file = database.Tables["C:\\data\\archive.btr"];
			Assert.Equal(5, file.Columns.Count);
			Assert.Empty(file.Rows);
			Assert.Equal(0, recordsAffected);
		}
	}
}
