using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;

namespace Sage.Data.Pervasive
{
	//
	// Locking asked of the data bridge by a SELECT (AND LOCK, UNLOCK).
	//
	public enum LockAction { NONE, LOCK, UNLOCK };

	/// <summary>
	/// The connection to the Pervasive database that the stored procedures are checked against
	/// and run through.  The caller hands it in.
	/// </summary>
	public interface IDataBridge
	{
		bool ValidTableName(string tableName);

		// null when the table has no such field
		ITSFieldInfo GetFieldObject(string tableName, string fieldName);

		//
		// The queries of the generated procedures.  A table named "__paramX" is the value of
		// parameter X in parameterHash, and each "__paramX" in a where clause stands for that value.
		//
		DataSet Select(string tables, string whereClause, StringCollection selectFields, Hashtable parameterHash, string orderByClause, bool distinct, bool strictCount, LockAction lockAction);

		int Insert(string tableName, Hashtable insertValues, Hashtable parameterHash);

		int Update(string tableName, Hashtable updateValues, string whereClause, Hashtable parameterHash);

		int Delete(string tableName, string whereClause, Hashtable parameterHash);

		void CreateFile(string fileName, string dictionaryName);
	}
}
