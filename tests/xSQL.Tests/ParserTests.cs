/*
 * Parses a nine-procedure script with no data bridge and checks what each StoredProcedure exposes.
 * It then checks how malformed procedures are reported, and tests regexhelper's escaping. A
 * mistake in a procedure leaves it invalid with a message in Errors, while an unknown parameter
 * type throws xSQLParserException.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Sage.Data.Pervasive;
using Xunit;

namespace xSQL.Tests
{
	//
	// Parsing a script, and regexhelper
	//
	public class ParserTests
	{
		/// <summary>
		/// Procedures are split at blank lines, so ByCity's WHERE on its second line stays in that
		/// procedure. The leading -- line yields no procedure.
		/// </summary>
		private const string Script =
			"-- procedures are separated by blank lines\n" +
			"CREATE PROCEDURE ByCity (@City String(20), @Since DateTime) AS SELECT AND LOCK DISTINCT Name, City FROM Customers\n" +
			"   WHERE City = @City AND Joined > @Since ORDER BY Name\n" +
			"\n" +
			"CREATE PROCEDURE FromTable (@Tbl String) AS SELECT * FROM @Tbl<Customers>\n" +
			"\n" +
			"CREATE PROCEDURE Release () AS UNLOCK @@Locked\n" +
			"\n" +
			"CREATE PROCEDURE Total () AS SELECT SUM(Balance) FROM Customers\n" +
			"\n" +
			"CREATE PROCEDURE Move (@Id Int32, @City String) AS UPDATE Customers SET City = @City, Balance = 0 WHERE Id = @Id\n" +
			"\n" +
			"CREATE PROCEDURE Add (@Id Int32) AS INSERT INTO Customers (Id, Name) VALUES(@Id, 'Bob')\n" +
			"\n" +
			"CREATE PROCEDURE Drop (@Id Int32) AS DELETE FROM Customers WHERE Id = @Id\n" +
			"\n" +
			"CREATE PROCEDURE NewFile () AS CREATE FILE \"C:\\data\\new.btr\" WITH \"Customers\"\n" +
			"\n" +
			"CREATE PROCEDURE Sorted (@Tbl String) AS SELECT Name FROM Customers, @Tbl<Customers> ORDER BY Name DESC\n";

		[Fact]
		public void ParsesEachPartOfTheProcedures()
		{
			ArrayList procedures = new xSQLController().Parse(Script);

			Assert.Equal(9, procedures.Count);
			foreach (StoredProcedure procedure in procedures)
			{
				// Parse alone marks all nine valid, since tables and fields are only checked
				// against a bridge by GenerateCode.
				Assert.True(procedure.Valid, procedure.Name + ": " + procedure.Errors);
			}

			StoredProcedure select = (StoredProcedure)procedures[0];
			Assert.Equal("ByCity", select.Name);
			Assert.Equal(StoredProcedure.QueryType.SELECT, select.TypeOfQuery);
			SQLParameter city = (SQLParameter)select.Parameters[0];
			// Each @name becomes __param plus the name, and String(20) gives Size 20. The WHERE
			// clause is rewritten with the same names.
			Assert.Equal("__paramCity", city.Name);
			Assert.Equal(typeof(string), city.DataType);
			Assert.Equal(20, city.Size);
			Assert.Equal(typeof(DateTime), ((SQLParameter)select.Parameters[1]).DataType);
			Assert.Equal(new string[] { "Customers" }, select.TableNames.ToArray(typeof(string)));
			Assert.Equal("Name", select.SelectFields[0]);
			Assert.Equal("City", select.SelectFields[1]);
			Assert.Equal("City = __paramCity AND Joined > __paramSince", select.WhereClause);
			Assert.Equal("Name", select.OrderByClause);
			Assert.True(select.Distinct);
			// AND LOCK and DISTINCT after SELECT set Lock and Distinct, and the fields keep their
			// order.
			Assert.Equal(StoredProcedure.LockAction.LOCK, select.Lock);

			// A parameter table keeps its <Customers> suffix after the renamed parameter.
			Assert.Equal("__paramTbl<Customers>", ((StoredProcedure)procedures[1]).TableNames[0]);

			StoredProcedure release = (StoredProcedure)procedures[2];
			Assert.Equal(StoredProcedure.LockAction.UNLOCK, release.Lock);
			// @@Locked comes back with one @ dropped and is not renamed like a parameter.
			Assert.Equal("@Locked", release.TableNames[0]);

			StoredProcedure total = (StoredProcedure)procedures[3];
			// An aggregate's field is kept as the only select field, with the function in
			// Aggregate.
			Assert.Equal(StoredProcedure.AggregateFunction.SUM, total.Aggregate);
			Assert.Equal("Balance", total.SelectFields[0]);

			StoredProcedure update = (StoredProcedure)procedures[4];
			Assert.Equal(StoredProcedure.QueryType.UPDATE, update.TypeOfQuery);
			Assert.Equal(new object[] { "City", "Balance" }, update.FieldNames.ToArray());
			// SET and VALUES keep each value as text: parameters are renamed, numbers stay bare
			// and string literals keep their quotes.
			Assert.Equal(new object[] { "__paramCity", "0" }, update.FieldValues.ToArray());
			Assert.Equal("Id = __paramId", update.WhereClause);

			StoredProcedure insert = (StoredProcedure)procedures[5];
			Assert.Equal(StoredProcedure.QueryType.INSERT, insert.TypeOfQuery);
			Assert.Equal(new object[] { "Id", "Name" }, insert.FieldNames.ToArray());
			Assert.Equal(new object[] { "__paramId", "'Bob'" }, insert.FieldValues.ToArray());

			Assert.Equal(StoredProcedure.QueryType.DELETE, ((StoredProcedure)procedures[6]).TypeOfQuery);

			StoredProcedure create = (StoredProcedure)procedures[7];
			Assert.Equal(StoredProcedure.QueryType.CREATE, create.TypeOfQuery);
			Assert.Equal("C:\\data\\new.btr", create.FileName);
			Assert.Equal("Customers", create.DictionaryName);

			StoredProcedure sorted = (StoredProcedure)procedures[8];
			// Several tables keep the order of the FROM list, and DESC stays in the ORDER BY text.
			Assert.Equal(new string[] { "Customers", "__paramTbl<Customers>" }, sorted.TableNames.ToArray(typeof(string)));
			Assert.Equal("Name DESC", sorted.OrderByClause);
		}

		[Theory]
		[InlineData("SELECT * FROM Customers", "missing name")]
		[InlineData("CREATE PROCEDURE Bad () AS FETCH Customers", "Illformed query")]
		[InlineData("CREATE PROCEDURE Bad (Id Int32) AS SELECT * FROM Customers", "Parameter format is invalid")]
		[InlineData("CREATE PROCEDURE Bad () AS SELECT * FROM @Tbl", "Parameterized table")]
		[InlineData("CREATE PROCEDURE Bad () AS UPDATE A,B SET X = 1 WHERE Y = 2", "Only single table UPDATEs")]
		[InlineData("CREATE PROCEDURE Bad () AS INSERT INTO A,B (X) VALUES(1)", "Only single table INSERTs")]
		[InlineData("CREATE PROCEDURE Bad () AS DELETE FROM A,B", "Only single table DELETEs")]
		[InlineData("CREATE PROCEDURE Bad () AS UPDATE A SET X WHERE Y = 2", "SET format is incorrect")]
		[InlineData("CREATE PROCEDURE Bad () AS SELECT TOTAL(X) FROM A", "Invalid aggregate function: TOTAL")]
		[InlineData("CREATE PROCEDURE Bad () AS SELECT SUM(*) FROM A", "* is not allowed")]
		[InlineData("CREATE PROCEDURE Bad () AS SELECT SUM(X), Y FROM A", "cannot be combined")]
		public void ReportsEachMistakeAsInvalid(string script, string error)
		{
			// Each of these is reported on the procedure, not thrown: a missing name, an unknown
			// verb, a parameter without @, a parameter table with no <...> part, more than one
			// table to change, a SET without =, and aggregates that are unknown, take *, or mix
			// with other fields.
			StoredProcedure procedure = (StoredProcedure)new xSQLController().Parse(script)[0];

			Assert.False(procedure.Valid);
			Assert.Contains(error, procedure.Errors);
		}

		[Fact]
		public void UnknownParameterTypeThrows()
		{
			// Unlike the mistakes above, a parameter type the parser does not know throws.
			Assert.Throws<xSQLParserException>(delegate { new xSQLController().Parse("CREATE PROCEDURE P (@X Money) AS SELECT * FROM A"); });
		}

		[Fact]
		public void EscapesRegexMetacharacters()
		{
			string text = @"a.b*c+(d)[e]{f}^$|?\";

			string escaped = regexhelper.EscapeSpecialChars(text);

			Assert.Equal(@"a\.b\*c\+\(d\)\[e\]\{f\}\^\$\|\?\\", escaped);
			// Every metacharacter gets a backslash, so the result used as a pattern matches the
			// text literally between x and y.
			Assert.Equal(text, Regex.Match("x" + text + "y", escaped).Value);
		}
	}
}
