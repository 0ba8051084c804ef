/*
 * Turns a parsed stored procedure into a static CodeDom method whose body is an embedded text
 * template, with the template's numbered placeholders filled from the procedure. GenerateCode
 * builds the signature and attributes, checks every table against the data bridge, then dispatches
 * on the query type to a builder that assembles snippet strings and passes them to AddMethodText.
 * The current procedure and connection live in fields that GenerateCode sets, so the private
 * builders only work inside that call. Lookup failures mark the procedure invalid and add a
 * message to its ErrorList instead of reaching the caller.
 */
using System;
using System.CodeDom;
using System.Data;

using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.IO;

namespace Sage.Data.Pervasive
{
	/// <summary>
	/// Generates CodeDom code simulating stored procedures from passed configuration module object.
	/// </summary>
	internal class xSQLCodeGenerator
	{
		/// <summary>
		/// Creates the namespace shell and the using directives that the generated method bodies
		/// rely on, such as DataSet and the collection types.
		/// </summary>
		public CodeNamespace GenerateNamespace(string nameSpace)
		{
			CodeNamespace ns = new CodeNamespace(nameSpace);

			ns.Imports.Add(new CodeNamespaceImport("System"));
			ns.Imports.Add(new CodeNamespaceImport("System.Collections"));
			ns.Imports.Add(new CodeNamespaceImport("System.Data"));
            ns.Imports.Add(new CodeNamespaceImport("Sage.Data.Pervasive"));
			ns.Imports.Add(new CodeNamespaceImport("Sage.LiveCode.CodeSpace"));
			ns.Imports.Add(new CodeNamespaceImport("System.Collections.Specialized"));

			return ns;
		}

		/// <summary>
		/// Adds a public class of the given name to the namespace and returns it, so procedure
		/// methods can be added to it as members.
		/// </summary>
		public CodeTypeDeclaration GenerateClass(CodeNamespace nameSpace, string className)
		{
			CodeTypeDeclaration clss = new CodeTypeDeclaration(className);
			clss.IsClass = true;
			clss.Attributes = MemberAttributes.Public;
			nameSpace.Types.Add(clss);
			return clss;
		}

		/// <summary>
		/// Only null arguments throw; other failures are reported through the procedure's Valid
		/// flag and ErrorList. The method is stored in sourceProcedure.Code unless an exception
		/// escapes the try block.
		/// </summary>
		public void GenerateCode(IDataBridge dbConnection, StoredProcedure sourceProcedure)
		{
            if (dbConnection == null)
            {
                throw new xSQLCodeGeneratorException( "Databridge connection missing." );
            }

			if (sourceProcedure == null)
			{
				throw new xSQLCodeGeneratorException("invalid source procedure.");
			}

			_dbConnection = dbConnection;
			_sourceProcedure = sourceProcedure;

			CodeMemberMethod method = new CodeMemberMethod();
			
			method.Attributes = MemberAttributes.Final | MemberAttributes.Static | MemberAttributes.Public;

			// Records the selected column names as a string-array attribute; for example, select
			// fields " Qty" and "Price " become the literals "Qty" and "Price".
			if( _sourceProcedure.SelectFields.Count > 0 )
			{
				CodeArrayCreateExpression fields = new CodeArrayCreateExpression(typeof(string), sourceProcedure.SelectFields.Count);

				foreach( string item in sourceProcedure.SelectFields )
				{
					fields.Initializers.Add( new CodeSnippetExpression( "\""+item.Trim()+"\"" ) );
				}

				method.CustomAttributes.Add( new CodeAttributeDeclaration( "StoredProcedureColumns", new CodeAttributeArgument( fields ) ) );
			}

			if ( _sourceProcedure.TableNames.Count > 0 )
				method.CustomAttributes.Add( new CodeAttributeDeclaration( "StoredProcedureTableName", new CodeAttributeArgument( new CodeSnippetExpression( "\""+sourceProcedure.TableNames[0].ToString()+"\"" ) ) ) );
			
            method.Name = _sourceProcedure.Name;

            if (_sourceProcedure.TypeOfQuery == StoredProcedure.QueryType.SELECT)
            {
                method.ReturnType = new CodeTypeReference(typeof(DataSet));
            }
            else
            {
                method.ReturnType = new CodeTypeReference(typeof(void));
            }

			// Parameters keep the procedure's declared order, and the connection and the out row
			// count are always appended after them.
			foreach( SQLParameter param in _sourceProcedure.Parameters )
			{
				CodeParameterDeclarationExpression parameter = new CodeParameterDeclarationExpression(param.DataType, param.Name);
				method.Parameters.Add(parameter);
			}

			//Add IDataBridge Connection
			CodeParameterDeclarationExpression dbconnection = new CodeParameterDeclarationExpression(typeof(IDataBridge), "dbconnection");
			method.Parameters.Add(dbconnection);

			CodeParameterDeclarationExpression recordsaffected = new CodeParameterDeclarationExpression(typeof(int), "recordsaffected");
			recordsaffected.Direction = FieldDirection.Out;
			method.Parameters.Add(recordsaffected);

			try
			{
				bool ValidTables = true;

				// Each table parameter is resolved to its template name before it is checked. The
				// first invalid table stops the loop, and then no body is generated, though the
				// method without a body is still stored in Code.
				foreach (string tableName in _sourceProcedure.TableNames)
				{
					ValidTables = _dbConnection.ValidTableName(_sourceProcedure.GetTemplateFromTableParameter(tableName));
					if (!ValidTables)
					{
						_sourceProcedure.ErrorList.Add( string.Format( "Bad Table: {0}", tableName) );
						_sourceProcedure.Valid = false;
						break; // out of loop
					}
				}

				if (ValidTables)
				{
					switch (_sourceProcedure.TypeOfQuery)
					{
						case StoredProcedure.QueryType.SELECT:
							AddSelectCode(method);
							break;
						case StoredProcedure.QueryType.INSERT:
							AddInsertCode(method);
							break;
						case StoredProcedure.QueryType.DELETE:
							AddDeleteCode(method);
							break;
						case StoredProcedure.QueryType.UPDATE:
							AddUpdateCode(method);
							break;
						case StoredProcedure.QueryType.CREATE:
							AddCreateCode(method);
							break;
						default:
							break;
					}
				}

				_sourceProcedure.Code = method;
			}
			catch (Exception e)
			{
				// GetVerifiedFieldInfo sets Valid to false before it throws, so this check avoids
				// adding a second, generic message after its specific one.
				if (_sourceProcedure.Valid)
				{
					_sourceProcedure.Valid = false;
					_sourceProcedure.ErrorList.Add( string.Format("Exception thrown: {0}", e.Message) );
				}
			}

		}

		/// <summary>
		/// Fills xSQL.selectprocedure.txt; the order of the replacement array must match the
		/// template's {0} to {8} placeholders.
		/// </summary>
		private void AddSelectCode(CodeMemberMethod method)
		{
			string selectFieldsCode = "";
			StringCollection coll = _sourceProcedure.SelectFields;
			// A first entry of "*", or an empty list, leaves the select-field code empty; fields
			// "A" and "B" give selectFields.Add("A"); and selectFields.Add("B"); on two lines.
			if ((coll.Count > 0) && (coll[0] != "*"))
			{
				foreach (string field in coll)
				{
					string selectField = field.Trim();
					selectFieldsCode += string.Format("selectFields.Add(\"{0}\");\r\n",selectField);
				}
			}

			bool strictCount = false;
			// Uses the first table's template; with no table names this index throws, and
			// GenerateCode's catch records the exception.
			string aggregationCode = GetAggregateFunction( _sourceProcedure.GetTemplateFromTableParameter(_sourceProcedure.TableNames[0].ToString()), coll, ref strictCount );

			// Any lock setting other than LOCK or UNLOCK becomes LockAction.NONE in the generated
			// code.
			string lockString = "LockAction.NONE";
			switch (_sourceProcedure.Lock)
			{
					case StoredProcedure.LockAction.LOCK:
						lockString = "LockAction.LOCK";
						break;
					case StoredProcedure.LockAction.UNLOCK:
						lockString = "LockAction.UNLOCK";
						break;
			}

			// Every table parameter is converted and joined with commas to fill placeholder {0}.
			ArrayList parameters = new ArrayList();
			foreach( string name in _sourceProcedure.TableNames )
			{
				parameters.Add( _sourceProcedure.GetParameterFromTableParameter( name ) );
			}
			string StringTableParameters = string.Join( ",", (string[])parameters.ToArray( typeof(string)) );

			AddMethodText(method, "xSQL.selectprocedure.txt",
                new object[] 
                { 
                    StringTableParameters, 
                    _sourceProcedure.WhereClause, 
                    selectFieldsCode, aggregationCode,
                    GetParameterHash(), 
                    "\"" + _sourceProcedure.OrderByClause + "\"", 
                    _sourceProcedure.Distinct ? "true" : "false", 
                    strictCount ? "true" : "false",
                    lockString
                });
		}

        private void AddCreateCode(CodeMemberMethod method)
        {
            AddMethodText(method, "xSQL.createprocedure.txt", new object[] {_sourceProcedure.FileName, _sourceProcedure.DictionaryName});
        }

	    /// <summary>
	    /// Builds one insertValues.Add line per field, casting the value to the field's type as
	    /// found in the first table. An unknown field aborts generation through
	    /// GetVerifiedFieldInfo.
	    /// </summary>
	    private void AddInsertCode(CodeMemberMethod method)
		{
			string valueCode = "";

			for(int i = 0; i < _sourceProcedure.FieldNames.Count; i++)
			{
				ITSFieldInfo fieldInfo = GetVerifiedFieldInfo(i);

				string fieldValue = _sourceProcedure.FieldValues[i].ToString();

				//It's a conversion for converting the string constants
				if( fieldValue.Length > 0 )
				{
					// SQL string constants become C# literals: in 'O''Brien' the outer single
					// quotes turn into double quotes and the doubled quote collapses, giving
					// "O'Brien".
					if( fieldValue[0] == '\'' )
					{
						fieldValue = fieldValue.Remove( 0, 1 );
						fieldValue = fieldValue.Insert(0, "\"");
					}

					if( fieldValue[ fieldValue.Length-1 ] == '\''  )
					{
						fieldValue = fieldValue.Remove( fieldValue.Length-1, 1 );
						fieldValue = fieldValue.Insert(fieldValue.Length, "\"");
					}

					fieldValue = fieldValue.Replace("''", "'");
				}

				// Types are compared by full name. DateTime values go through Convert.ToDateTime
				// and all others get a cast; for example, an Int32 field Qty with value 5 yields
				// insertValues.Add("Qty",(System.Int32)5);.
				if( fieldInfo.DataType.ToString() == "System.DateTime" )
					valueCode += string.Format("insertValues.Add(\"{0}\",System.Convert.ToDateTime({1}));\r\n", _sourceProcedure.FieldNames[i], fieldValue);
				else
					valueCode += string.Format("insertValues.Add(\"{0}\",({2}){1});\r\n",_sourceProcedure.FieldNames[i],fieldValue, fieldInfo.DataType.ToString() );
			}

			AddMethodText(method, "xSQL.insertprocedure.txt", new object[] {_sourceProcedure.GetParameterFromTableParameter(_sourceProcedure.TableNames[0].ToString()), valueCode, _sourceProcedure.WhereClause, GetParameterHash()});

		}

		/// <summary>
		/// Works like AddInsertCode, except that a value which names a field of the first table is
		/// passed as a marker string instead of a constant.
		/// </summary>
		private void AddUpdateCode(CodeMemberMethod method)
		{
			string valueCode = "";

			for(int i = 0; i < _sourceProcedure.FieldNames.Count; i++)
			{
				ITSFieldInfo fieldInfo = GetVerifiedFieldInfo(i);

				string fieldValue = _sourceProcedure.FieldValues[i].ToString();
				bool locatedField = false;

				//It's a conversion for converting the string constants
				if( fieldValue.Length > 0 )
				{
					if( fieldValue[0] == '\'' )
					{
						fieldValue = fieldValue.Remove( 0, 1 );
						fieldValue = fieldValue.Insert(0, "\"");
					}

					if( fieldValue[ fieldValue.Length-1 ] == '\''  )
					{
						fieldValue = fieldValue.Remove( fieldValue.Length-1, 1 );
						fieldValue = fieldValue.Insert(fieldValue.Length, "\"");
					}

					fieldValue = fieldValue.Replace("''", "'");

					// Looks up the original, unconverted value text as a field name in the first
					// table.
					ITSFieldInfo sourceFieldInfo = _dbConnection.GetFieldObject(_sourceProcedure.GetTemplateFromTableParameter(_sourceProcedure.TableNames[0].ToString()),_sourceProcedure.FieldValues[i].ToString());
					if (sourceFieldInfo != null)
					{
						string xmldefinition = sourceFieldInfo.GetXml();
						// Double quotes in the field's XML become single quotes, so the
						// ___ITSFieldInfo___ marker and the XML fit inside one C# string literal.
						fieldValue = string.Format("\"___ITSFieldInfo___{0}\"", xmldefinition.Replace( "\"", "'" ));
						locatedField = true;
					}
				}
				
				// The DateTime branch is checked first, so a located field on a DateTime column
				// still goes through Convert.ToDateTime; otherwise a located field is cast to
				// System.String.
				if( fieldInfo.DataType.ToString() == "System.DateTime" )
					valueCode += string.Format("updateValues.Add(\"{0}\",System.Convert.ToDateTime({1}));\r\n", _sourceProcedure.FieldNames[i], fieldValue);
				else
					if (locatedField)
						valueCode += string.Format("updateValues.Add(\"{0}\",({2}){1});\r\n",_sourceProcedure.FieldNames[i],fieldValue, typeof(string).ToString() );
					else
						valueCode += string.Format("updateValues.Add(\"{0}\",({2}){1});\r\n",_sourceProcedure.FieldNames[i],fieldValue, fieldInfo.DataType.ToString() );
			}

			AddMethodText(method, "xSQL.updateprocedure.txt", new object[] {_sourceProcedure.GetParameterFromTableParameter(_sourceProcedure.TableNames[0].ToString()), valueCode, _sourceProcedure.WhereClause, GetParameterHash()});
		}

		private void AddDeleteCode(CodeMemberMethod method)
		{
			AddMethodText(method, "xSQL.deleteprocedure.txt", new object[] {_sourceProcedure.GetParameterFromTableParameter(_sourceProcedure.TableNames[0].ToString()), _sourceProcedure.WhereClause, GetParameterHash()});

		}

		/// <summary>
		/// Returns the field's metadata from the first table. If the field is absent, it marks the
		/// procedure invalid with a named error and throws to abort the current builder.
		/// </summary>
		private ITSFieldInfo GetVerifiedFieldInfo( int fieldIndex )
		{
			ITSFieldInfo fieldInfo = _dbConnection.GetFieldObject(_sourceProcedure.GetTemplateFromTableParameter(_sourceProcedure.TableNames[0].ToString()), _sourceProcedure.FieldNames[fieldIndex].ToString());
			
			if (fieldInfo == null)
			{
				_sourceProcedure.Valid = false;
				_sourceProcedure.ErrorList.Add( string.Format("Unable to locate field {0} in database table {1}.", _sourceProcedure.FieldNames[fieldIndex].ToString(), _sourceProcedure.GetTemplateFromTableParameter(_sourceProcedure.TableNames[0].ToString()) ) );
				throw new xSQLCodeGeneratorException("Field not found.");
			}

			return fieldInfo;
		}

        /// <summary>
        /// Emits one line per procedure parameter, so the generated body can look each argument up
        /// by name; for example, parameter CustID yields parameterHash.Add("CustID", CustID);.
        /// </summary>
        private string GetParameterHash()
        {
            string parameters = "";

            foreach (SQLParameter parameter in _sourceProcedure.Parameters)
                parameters += string.Format("parameterHash.Add(\"{0}\", {0});\r\n", parameter.Name);

            return parameters;
        }

		/// <summary>
		/// Placeholders are replaced by plain text substitution of "{i}" rather than by
		/// string.Format, so other braces in the template code stay untouched. The whole result
		/// becomes a single snippet statement.
		/// </summary>
		private void AddMethodText(CodeMemberMethod method, string streamid, object[] replacements)
		{
			Stream xstream = this.GetType().Assembly.GetManifestResourceStream(streamid);
			TextReader reader = new StreamReader(xstream);

			string snippet = reader.ReadToEnd();
			if (replacements != null)
			{
				for( int i = 0; i < replacements.Length; i++ )
					snippet = snippet.Replace( "{"+i.ToString()+"}", replacements[i].ToString() );
			}

			CodeSnippetStatement snip = new CodeSnippetStatement(snippet);

			method.Statements.Add(snip);
		}

		/// <summary>
		/// Returns the generated aggregate call, or an empty string when there is no aggregate or
		/// validation fails; failures mark the procedure invalid without throwing.
		/// </summary>
		private string GetAggregateFunction(string tableName, StringCollection selectFields, ref bool strictCount)
		{
			strictCount = false;
			string aggregationCode = "";

			if (_sourceProcedure.Aggregate != StoredProcedure.AggregateFunction.NONE)
			{
				switch (_sourceProcedure.Aggregate)
				{
					case StoredProcedure.AggregateFunction.AVG:
					case StoredProcedure.AggregateFunction.SUM:
					case StoredProcedure.AggregateFunction.MAX:
					case StoredProcedure.AggregateFunction.MIN:
						// Each error break leaves aggregationCode empty, while the select template
						// is still produced.
						if (selectFields.Count == 0)
						{
							_sourceProcedure.Valid = false;
							_sourceProcedure.ErrorList.Add(string.Format( "{0} requires a field over which it may perform its function.", _sourceProcedure.Aggregate.ToString() ));
							break;
						}
						string fieldName = selectFields[0];

						ITSFieldInfo fieldInfo = _dbConnection.GetFieldObject(tableName, fieldName);

						if (fieldInfo == null)
						{
							_sourceProcedure.Valid = false;
							_sourceProcedure.ErrorList.Add(string.Format( "{0} requires a field over which it may perform its function. {1} is not a valid field.", _sourceProcedure.Aggregate.ToString(), fieldName ));
							break;
						}

						// SUM and AVG also require one of six numeric types; MAX and MIN accept
						// any field type.
						bool isNumeric = (_sourceProcedure.Aggregate == StoredProcedure.AggregateFunction.SUM) || (_sourceProcedure.Aggregate == StoredProcedure.AggregateFunction.AVG);

						if (isNumeric &&
							(fieldInfo.DataType != typeof(double)) &&
							(fieldInfo.DataType != typeof(int)) &&
							(fieldInfo.DataType != typeof(short)) &&
							(fieldInfo.DataType != typeof(ushort)) &&
							(fieldInfo.DataType != typeof(uint)) &&
							(fieldInfo.DataType != typeof(float)))
						{
							_sourceProcedure.Valid = false;
							_sourceProcedure.ErrorList.Add(string.Format( "{0} is not a valid type. {1} cannot be used with {2}.", fieldInfo.DataType, fieldName, _sourceProcedure.Aggregate.ToString()));
							break;
						}
						// The aggregate is applied to the first select field at run time; for
						// example, MAX gives Aggregates.MAX(returnvalue,
						// (string)selectFields[0]);.
						aggregationCode = string.Format("Aggregates.{0}(returnvalue, (string)selectFields[0]);", _sourceProcedure.Aggregate.ToString());
						break;
					case StoredProcedure.AggregateFunction.COUNT:
						aggregationCode = "Aggregates.COUNT(returnvalue);";
						// strictCount is true only for COUNT with an empty where clause.
						strictCount = (_sourceProcedure.WhereClause.Length == 0);
						break;
					default:
						break;
				}

			}
			return aggregationCode;
		}

		/// <summary>
		/// Set by each GenerateCode call and read by the private builders, so one generator can
		/// handle procedures one after another, but calls must not overlap.
		/// </summary>
		private StoredProcedure _sourceProcedure = null;
		private IDataBridge _dbConnection = null;
	}
}
