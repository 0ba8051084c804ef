using System;

namespace Sage.Data.Pervasive
{
	// A script that the parser cannot take
	public class xSQLParserException : Exception
	{
		public xSQLParserException(string message) : base(message)
		{
		}
	}

	// Generated code that does not compile
	public class xSQLCompilerException : Exception
	{
		public xSQLCompilerException(string message) : base(message)
		{
		}
	}

	// A procedure that code cannot be generated for
	public class xSQLCodeGeneratorException : Exception
	{
		public xSQLCodeGeneratorException(string message) : base(message)
		{
		}
	}
}
