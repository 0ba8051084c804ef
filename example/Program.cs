//
// The example of xSQL: runs a script of stored procedures against a database file, doing the
// caller's part.  The data bridge is the stand-in of stubs/ over the DataSet that the file holds.
//
// Usage: xSQLExample <database.xml> <procedures.sql> [<procedure> [arguments...]]
//
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using Sage.Data.Pervasive;

namespace xSQLExample
{
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: xSQLExample <database.xml> <procedures.sql> [<procedure> [arguments...]]");
				return 1;
			}

			DataSet database = new DataSet();
			database.ReadXml(args[0]);
			DataSetBridge bridge = new DataSetBridge(database);

			xSQLController controller = new xSQLController();
			ArrayList procedures = controller.Parse(File.ReadAllText(args[1]));
			foreach (StoredProcedure procedure in procedures)
			{
				Console.WriteLine("{0}: {1}", procedure.Name, procedure.TypeOfQuery);
				Console.Write(procedure.Errors);
			}

			ArrayList valid = Valid(procedures);
			controller.Initialize(bridge);
			controller.GenerateCode(valid);
			foreach (StoredProcedure procedure in valid)
			{
				if (!procedure.Valid)
				{
					Console.Write("{0}: {1}", procedure.Name, procedure.Errors);
				}
			}

			valid = Valid(valid);
			controller.Compile(valid, "xSQLExample.Generated", "Procedures", "", "1.0.0.0", "1.0.0.0");

			if (args.Length == 2)
			{
				return 0;
			}

			foreach (StoredProcedure procedure in valid)
			{
				if (procedure.Name == args[2])
				{
					Run(procedure, args, bridge, database);
					return 0;
				}
			}

			Console.WriteLine("No valid procedure named {0}", args[2]);
			return 1;
		}

		private static ArrayList Valid(ArrayList procedures)
		{
			ArrayList valid = new ArrayList();
			foreach (StoredProcedure procedure in procedures)
			{
				if (procedure.Valid)
				{
					valid.Add(procedure);
				}
			}

			return valid;
		}

		//
		// The arguments, converted to the parameters' types, then the data bridge and the records affected
		//
		private static void Run(StoredProcedure procedure, string[] args, IDataBridge bridge, DataSet database)
		{
			int count = procedure.Parameters.Count;
			object[] parameters = new object[count + 2];
			for (int i = 0; i < count; i++)
			{
				parameters[i] = Convert.ChangeType(args[i + 3], ((SQLParameter)procedure.Parameters[i]).DataType, CultureInfo.InvariantCulture);
			}

			parameters[count] = bridge;
			parameters[count + 1] = 0;

			DataSet result = procedure.Execute(parameters) as DataSet;
			Console.WriteLine("Records affected: {0}", parameters[count + 1]);

			// The database as it is then, in the form of its file: with its schema, which shows a new file
			if (result == null)
			{
				database.WriteXml(Console.Out, XmlWriteMode.WriteSchema);
			}
			else
			{
				result.WriteXml(Console.Out);
			}

			Console.WriteLine();
		}
	}
}
