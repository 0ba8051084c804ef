/*
 * Runs the example program on its sample files and checks what it writes to the console.
 */
using System;
using System.IO;
using Xunit;

namespace xSQL.Tests
{
	//
	// The example program runs the chain on its sample database and script
	//
	public class ExampleTests
	{
		[Fact]
		public void RunsANamedProcedureOfTheScript()
		{
			// Console.Out is swapped for a StringWriter and restored in finally, so later tests
			// write to the real console again.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Assert.Equal(0, xSQLExample.Program.Main(new string[] { "database.xml", "procedures.sql", "CustomersIn", "Paris" }));
			}
			finally
			{
				Console.SetOut(console);
			}

			string text = output.ToString();
			Assert.Contains("AddCustomer: INSERT", text);
			Assert.Contains("AllOrders: Bad Table: Orders", text);
			Assert.Contains("Records affected: 2", text);
			Assert.Contains("<Name>Cid</Name>", text);
		}
	}
}
