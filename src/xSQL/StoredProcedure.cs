using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Data;
using System.CodeDom;

namespace Sage.Data.Pervasive
{
    public class StoredProcedure
    {
        //
        // Type of statement
        //
        public enum QueryType { GARBAGE, SELECT, UPDATE, INSERT, DELETE, CREATE };

        public enum AggregateFunction { NONE, AVG, COUNT, MAX, MIN, SUM };

        //
        // In SELECT, do we do AND LOCK, UNLOCK, Unlock current row for update, Lock next row for update etc.
        //
        public enum LockAction { NONE, LOCK, UNLOCK };


        //
        // Name of the procedure
        //
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public ArrayList ErrorList
        {
            get
            {
                return _errors;
            }
        }

        // Returns a string of all errors
        public string Errors
        {
            get
            {
                string errors = "";
                foreach (string err in _errors)
                {
                    errors += err + "\r\n";
                }

                return errors;
            }
        }

        public AggregateFunction Aggregate
        {
            get
            {
                return _aggregateFunction;
            }

            set
            {
                _aggregateFunction = value;
            }
        }

        public bool Valid
        {
             get
             {
                  return _valid;
             }
             set
             {
                  _valid = value;
             }
        }

        public string RawText
        {
             get
             {
                  return _rawText;
             }

            set
            {
                _rawText = value;
                _valid = true;
            }
        }

        //
        // Returns a list of SQLParameter objects comprising all our params
        //
        public ArrayList Parameters
        {
             get
             {
                  return _parameters;
             }
        }

        public StringCollection SelectFields
        {
            get
            {
                return _selectFields;
            }

            set
            {
                _selectFields = value;
            }
        }

        public string SelectStatement
        {
            get
            {
                return _selectString;
            }

            set
            {
                _selectString = value;
            }
        }

        public ArrayList TableNames
        {
            get
            {
                return _tableNames;
            }

            set
            {
                _tableNames = value;
            }
        }

        public QueryType TypeOfQuery
        {
            get
            {
                return _queryType;
            }

            set
            {
                _queryType = value;
            }
        }

        //
        // Fields to be updated/inserted
        //
        public ArrayList FieldNames
        {
            get
            {
                return _fieldNames;
            }
        }

        public ArrayList FieldValues
        {
            get
            {
                return _fieldValues;
            }
        }

        //
        // Where clause for update/delete/select
        //
        public string WhereClause
        {
            get
            {
                return _whereClause;
            }

            set
            {
                _whereClause = value;
            }
        }

        public string OrderByClause
        {
            get
            {
                return _orderbyClause;
            }

            set
            {
                _orderbyClause = value;
            }
        }

        public CodeMemberMethod Code
        {
            get
            {
                return _code;
            }

            set
            {
                _code = value;
            }
        }

        public Assembly spAssembly
        {
            get
            {
                return _assembly;
            }
            set
            {
                _assembly = value;
            }
        }

        public object spClass
        {
            get
            {
                return _instance;
            }

            set
            {
                _instance = value;
            }
        }

        public bool Distinct
        {
            get
            {
                return _distinct;
            }

            set
            {
                _distinct = value;
            }
        }

        public LockAction Lock
        {
            get
            {
                return _lockAction;
            }

            set
            {
                _lockAction = value;
            }
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }

            set
            {
                _fileName = value;
            }
        }

        public string DictionaryName
        {
            get
            {
                return _dictionaryName;
            }

            set
            {
                _dictionaryName = value;
            }
        }

        //
        // Executes a Stored Procedure.  This methods does NOT handle inputting correct parameters 
        // into the function as specified in the procedure.
        //
        
        public object Execute(object[] parameters)
        {
            if (spClass == null)
            {
                return null;
            }

            return spClass.GetType().GetMethod(Name).Invoke(spClass, parameters);
        }

        /// <summary>
        /// Parse out whether it's for a table name, or a table name and a template via the syntax 'table<tabletemplate>'
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetTemplateFromTableParameter(string table)
        {
            string outtable = table;

            Regex r = new Regex(@"<(?'table'[a-zA-Z0-9_/', ]*)>");

            Match m = r.Match(table);
            if (m.Success)
            {
                outtable = m.Groups["table"].Value;
            }

            return outtable;
        }

        /// <summary>
        /// Pull a parameter from the format "@paramname<optionaltablename>"
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetParameterFromTableParameter(string table)
        {
            string outparameter = table;

            Regex r = new Regex(@"(.*)<.*");

            Match m = r.Match(table);
            if (m.Success)
            {
                outparameter = m.Groups[1].Value;
            }

            return outparameter;
        }



        ArrayList _parameters = new ArrayList();                    // List of parameters (SQLParameter objects)
        StringCollection _selectFields = new StringCollection();    // List of fields to be selected
        string _selectString = "";
        ArrayList _tableNames = new ArrayList();                    // List of table names
        QueryType _queryType = QueryType.GARBAGE;                   // type of query we are dealing with (i.e. Select, Update, Insert, Delete)

        ArrayList _fieldNames = new ArrayList();                    // This will be used for update or insert
        ArrayList _fieldValues = new ArrayList();                   // This will be used for update or insert

        // WhereClause
        string _whereClause = "";
        string _orderbyClause = "";

        string _rawText = "";                                       // raw text of the sp
        string _name = "";                                          // Name of the sp

        CodeMemberMethod _code = null;                              // Method in CSharp of sp
        Assembly _assembly = null;                                  // Compiled dll
        object _instance = null;                                    // instance of dll

        ArrayList _errors = new ArrayList();                        // list of all errors
        bool _valid = false;                                        // Whether the sp parsed correctly
        AggregateFunction _aggregateFunction = AggregateFunction.NONE;  // Aggregate function in the SELECT
        bool _distinct = false;                                         

        LockAction _lockAction = LockAction.NONE;

        string _fileName = "";
        string _dictionaryName = "";
    }
}
