//
// STAND-IN: the real data bridge, Sage's over a Pervasive/Btrieve database, can't be had here.
// This one implements IDataBridge over a System.Data DataSet that its caller hands in: the
// tables are its DataTables and the fields their DataColumns.  Rows are filtered and sorted by
// System.Data itself, after the procedure's parameters are put in the where clause as literals.
// It joins no tables, and a lock needs nothing more in one process.
//
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;

namespace Sage.Data.Pervasive
{
	public class DataSetBridge : IDataBridge
	{
		// How the code generator hands in "SET a = b" where b is a field
		private const string FieldValuePrefix = "___ITSFieldInfo___";

		private DataSet _database;

		public DataSetBridge(DataSet database)
		{
			_database = database;
		}

		public bool ValidTableName(string tableName)
		{
			return _database.Tables.Contains(tableName);
		}

		public ITSFieldInfo GetFieldObject(string tableName, string fieldName)
		{
			if (!ValidTableName(tableName) || !_database.Tables[tableName].Columns.Contains(fieldName))
			{
				return null;
			}

			return new DataColumnFieldInfo(_database.Tables[tableName].Columns[fieldName]);
		}

		public DataSet Select(string tables, string whereClause, StringCollection selectFields, Hashtable parameterHash, string orderByClause, bool distinct, bool strictCount, LockAction lockAction)
		{
			DataTable table = GetTable(tables, parameterHash);
			DataView view = new DataView(table, Bind(whereClause, parameterHash), orderByClause, DataViewRowState.CurrentRows);

			string[] fields = new string[selectFields.Count];
			selectFields.CopyTo(fields, 0);

			DataSet result = new DataSet();
			result.Tables.Add(view.ToTable(table.TableName, distinct, fields));

			// UNLOCK releases the locks and returns no rows
			if (lockAction == LockAction.UNLOCK)
			{
				result.Tables[0].Rows.Clear();
			}

			return result;
		}

		public int Insert(string tableName, Hashtable insertValues, Hashtable parameterHash)
		{
			DataTable table = GetTable(tableName, parameterHash);
			DataRow row = table.NewRow();
			foreach (DictionaryEntry entry in insertValues)
			{
				row[(string)entry.Key] = entry.Value;
			}

			table.Rows.Add(row);
			return 1;
		}

		public int Update(string tableName, Hashtable updateValues, string whereClause, Hashtable parameterHash)
		{
			// The fields whose values are copied from another field, read once for all rows
			Hashtable sourceFields = new Hashtable();
			foreach (DictionaryEntry entry in updateValues)
			{
				string text = entry.Value as string;
				if (text != null && text.StartsWith(FieldValuePrefix))
				{
					XmlDocument field = new XmlDocument();
					field.LoadXml(text.Substring(FieldValuePrefix.Length));
					sourceFields[entry.Key] = field.DocumentElement.GetAttribute("name");
				}
			}

			DataRow[] rows = GetTable(tableName, parameterHash).Select(Bind(whereClause, parameterHash));
			foreach (DataRow row in rows)
			{
				foreach (DictionaryEntry entry in updateValues)
				{
					string sourceField = (string)sourceFields[entry.Key];
					row[(string)entry.Key] = sourceField == null ? entry.Value : row[sourceField];
				}
			}

			return rows.Length;
		}

		public int Delete(string tableName, string whereClause, Hashtable parameterHash)
		{
			DataTable table = GetTable(tableName, parameterHash);
			DataRow[] rows = table.Select(Bind(whereClause, parameterHash));
			foreach (DataRow row in rows)
			{
				table.Rows.Remove(row);
			}

			return rows.Length;
		}

		//
		// A new, empty file with the fields of the dictionary's table
		//
		public void CreateFile(string fileName, string dictionaryName)
		{
			DataTable file = _database.Tables[dictionaryName].Clone();
			file.TableName = fileName;
			_database.Tables.Add(file);
		}

		//
		// A table named "__paramX" is the one that parameter X names
		//
		private DataTable GetTable(string tables, Hashtable parameterHash)
		{
			if (tables.IndexOf(',') != -1)
			{
				throw new NotSupportedException("The stand-in data bridge does not join tables: " + tables);
			}

			if (parameterHash.ContainsKey(tables))
			{
				tables = (string)parameterHash[tables];
			}

			return _database.Tables[tables];
		}

		//
		// Puts each parameter's value, as a literal, in place of its "__paramX" name
		//
		private static string Bind(string whereClause, Hashtable parameterHash)
		{
			return Regex.Replace(whereClause, @"__param\w+", delegate(Match name)
			{
				object value = parameterHash[name.Value];
				if (value is string)
				{
					return "'" + ((string)value).Replace("'", "''") + "'";
				}

				if (value is DateTime)
				{
					return ((DateTime)value).ToString("#MM/dd/yyyy HH:mm:ss#", CultureInfo.InvariantCulture);
				}

				return Convert.ToString(value, CultureInfo.InvariantCulture);
			});
		}

		private class DataColumnFieldInfo : ITSFieldInfo
		{
			private DataColumn _column;

			public DataColumnFieldInfo(DataColumn column)
			{
				_column = column;
			}

			public Type DataType
			{
				get
				{
					return _column.DataType;
				}
			}

			public string GetXml()
			{
				return string.Format("<field name=\"{0}\" />", SecurityElement.Escape(_column.ColumnName));
			}
		}
	}
}
