using System;

namespace Sage.Data.Pervasive
{
	//
	// Put on each generated procedure: the fields its SELECT returns
	//
	[AttributeUsage(AttributeTargets.Method)]
	public class StoredProcedureColumnsAttribute : Attribute
	{
		private string[] _columns;

		public StoredProcedureColumnsAttribute(string[] columns)
		{
			_columns = columns;
		}

		public string[] Columns
		{
			get
			{
				return _columns;
			}
		}
	}

	//
	// Put on each generated procedure: the (first) table it works on
	//
	[AttributeUsage(AttributeTargets.Method)]
	public class StoredProcedureTableNameAttribute : Attribute
	{
		private string _tableName;

		public StoredProcedureTableNameAttribute(string tableName)
		{
			_tableName = tableName;
		}

		public string TableName
		{
			get
			{
				return _tableName;
			}
		}
	}
}
