/*
 * Drives the xSQL pipeline. Initialize stores the data bridge, Parse turns source text into
 * StoredProcedure objects, and GenerateCode builds each procedure's method. Compile gathers those
 * methods into one class, compiles it, and attaches the assembly and an instance to every
 * procedure. GenerateCode needs Initialize first.
 */
using System.Collections;
using System.Reflection;
using System.CodeDom;
using System.Security.Cryptography;
using System.Security;

namespace Sage.Data.Pervasive
{
	public class xSQLController
	{
		public void Initialize(IDataBridge connection)
		{
			_dbConnection = connection;
		}

		public ArrayList Parse(string storedProcedures)
		{
			xSQLParser parser = new xSQLParser();
			return parser.Parse( storedProcedures );

		}

		/// <summary>
		/// Apart from a missing connection, failures are recorded on each procedure and the loop
		/// continues.
		/// </summary>
		public void GenerateCode(ArrayList storedProcedures)
		{
			xSQLCodeGenerator generator = new xSQLCodeGenerator();
			foreach(StoredProcedure procedure in storedProcedures)
			{
				generator.GenerateCode(_dbConnection, procedure);
			}
		}

		public Assembly Compile(ArrayList storedProcedures, string nameSpace, string className, string fileName, string fileVersion, string assemblyVersion)
		{

			xSQLCodeGenerator generator = new xSQLCodeGenerator();
			CodeNamespace generatedNamespace = generator.GenerateNamespace( nameSpace );
			CodeTypeDeclaration generatedClass = generator.GenerateClass(generatedNamespace, className);
			foreach(StoredProcedure procedure in storedProcedures)
			{
				generatedClass.Members.Add( procedure.Code );
			}

			xSQLCompiler compiler = new xSQLCompiler();
			compiler.FileVersion = fileVersion;
			compiler.AssemblyVersion = assemblyVersion;
			Assembly compiledAssembly = compiler.Compile(generatedNamespace, fileName);

			// Every procedure shares the one assembly and gets its own instance, created by the
			// full type name nameSpace.className.
			foreach(StoredProcedure procedure in storedProcedures)
			{
				procedure.spAssembly = compiledAssembly;
				procedure.spClass = compiledAssembly.CreateInstance( nameSpace+"."+className );
			}

			return compiledAssembly;
		}

		private IDataBridge _dbConnection = null;
	}
}
