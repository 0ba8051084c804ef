// Description
//
// Parses SQL that looks like SPs into StoredProcedure objects
//
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Data;
using System.CodeDom;

namespace Sage.Data.Pervasive
{
    /// <summary>
    /// Turns blank-line-separated SQL text into StoredProcedure objects. Problems are recorded in
    /// each one's ErrorList and Valid flag rather than thrown, except that an unknown parameter
    /// type throws from SQLParameter.
    /// </summary>
    internal class xSQLParser
    {
        /// <summary>
        /// This instance field is never cleared, so procedures accumulate across Parse calls on the
        /// same parser.
        /// </summary>
        private ArrayList _storedProcedures = new ArrayList();

        ///Parses out stored procedures
        public ArrayList Parse(string storedProcedures)
        {
            // Blank lines separate procedures. Comment lines are dropped and do not end a
            // procedure. Each line keeps its trailing '\r' until Trim removes it.
            string[] lines = storedProcedures.Split('\n');

            string rawproc = string.Empty;

            foreach (string line in lines)
            {
                string cleanline = line.Trim();

                //
                // We're filtering out comments below ... there may be a need to move
                // this to the calling app to decouple some of this logic.
                // 
                if (!cleanline.StartsWith("--"))
                {
                    if (cleanline.Length > 0)
                    {

                        rawproc += " " + cleanline;
                    }
                    else
                    {
                        CleanAndAddRawProcedure(rawproc);
                        rawproc = string.Empty;
                    }
                }
            }

            // Flushes the last procedure when the text does not end with a blank line.
            CleanAndAddRawProcedure(rawproc);
            return _storedProcedures;
        }

        private void CleanAndAddRawProcedure(string currentproc)
        {
            // Consecutive blank lines arrive here as an empty string, and skipping them avoids
            // empty procedures.
            if (currentproc.Length == 0)
            {
                return;
            }

            // replace returns and tabs with spaces
            currentproc = currentproc.Replace("\r", " ");
            currentproc = currentproc.Replace("\t", " ");

            StoredProcedure proc = new StoredProcedure();

            // Remove leading white space
            currentproc = currentproc.TrimStart();

            // The leading space added when joining lines has been trimmed. RawText is what every
            // regex below matches against.
            proc.RawText = currentproc;
            Parse(proc);
            _storedProcedures.Add(proc);
        }

        private void Parse(StoredProcedure p)
        {
            // By default this proc is considered valid
            p.Valid = true;

            // Get Procedure Name
            GetName(p);

            // Get Procedure Parameters
            GetParameters(p);

            // Get output values
            GetSelectValue(p);

            // Only the first matching kind is kept: SELECT (set in GetSelectValue), then UPDATE,
            // DELETE, INSERT and CREATE. Each later check runs only while the type is still
            // GARBAGE.
            if (p.TypeOfQuery == StoredProcedure.QueryType.GARBAGE)
                IsUpdateQuery(p);

            if (p.TypeOfQuery == StoredProcedure.QueryType.GARBAGE)
                IsDeleteQuery(p);

            if (p.TypeOfQuery == StoredProcedure.QueryType.GARBAGE)
                IsInsertQuery(p);

            if (p.TypeOfQuery == StoredProcedure.QueryType.GARBAGE)
                IsCreateQuery(p);

            // Get The query value
            GetWhereLogic(p);

            if (p.Name.Length == 0)
            {
                p.ErrorList.Add("StoredProcedure is missing name. Syntax is [CREATE PROCEDURE spName (@Param1 dataType[(size)], @Param2 dataType[(size)]) AS] SELECT|UPDATE|DELETE|INSERT");
                p.Valid = false;
            }

            if (p.TypeOfQuery == StoredProcedure.QueryType.GARBAGE)
            {
                p.ErrorList.Add(string.Format("Illformed query: {0}\r\n. SQL parser cannot parse the query. Syntax is [CREATE PROCEDURE spName (@Param1 dataType[(size)], @Param2 dataType[(size)]) AS] SELECT|UPDATE|DELETE|INSERT", p.RawText));
                p.Valid = false;
            }
        }

        private void GetName(StoredProcedure rawProc)
        {
            Regex r = new Regex(@"(?i)CREATE[ ]+PROCEDURE[ ]+(?'name'[a-zA-Z0-9_]*)[ ]*\(.*\)[ ]*AS");
            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            rawProc.Name = m.Groups["name"].Value;
        }

        private void GetParameters(StoredProcedure rawProc)
        {
            // Greedy, so the group runs from the first '(' to the last ')' before AS and keeps
            // size parentheses such as "(10)" inside the list. Without a parenthesised list, no
            // parameters are read.
            Regex r = new Regex(@"(?i)\((.*)\)[ ]*AS");
            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            string parameters = m.Groups[1].Value;
            string[] rawparameters = parameters.Split(',');
            foreach (string paramsep in rawparameters)
            {
                if (paramsep.Length > 0)
                {
                    // The seperated params is our raw parameter, send it to our sql parameter
                    // and let it take care of initializing itself.
                    SQLParameter param = new SQLParameter();
                    if (param.Initialize(paramsep) == false)
                    {
                        rawProc.Valid = false;
                        rawProc.ErrorList.Add(string.Format("Parameter format is invalid for param {0}.  Format is @ParamName datatype[(size)]", paramsep));
                    }

                    // A parameter that fails Initialize is still added, after the procedure has
                    // been marked invalid.
                    rawProc.Parameters.Add(param);
                }
            }

        }

        private ArrayList ParseOutTables(string[] tables, StoredProcedure rawProc)
        {
            ArrayList finaltables = new ArrayList();

            foreach (string table in tables)
            {
                // We have to start by pulling out all the junk ... stuff like @@table.

                string outtable = table.Trim();

                // "@@table" keeps one '@' and names a literal table, while a single '@' marks a
                // parameterized table.
                if (outtable.StartsWith("@@"))
                {
                    outtable = outtable.Remove(0, 1);
                }
                else if (outtable.StartsWith("@"))
                {
                    //
                    // Represents a parameterized table.  Must be of the form "@parameter<templatetable>"
                    // We strip the '@' and replace it with our placeholder '__param' to not conflict with our 'use' of the splat.
                    // as a wildcard.  Then it is the job of xSTORE to determine the actual table from the parameter by doing a lookup from the
                    // param name to the row we insert.
                    
                    outtable = outtable.Remove(0, 1);
                    // Example: "@cust<Customer>" becomes "__paramcust<Customer>".
                    outtable = "__param" + outtable;

                    // Check to make sure format is in the form ("@parameter<templatetable>")
                    //
                    string templatename = rawProc.GetTemplateFromTableParameter(outtable);
                    // A result equal to the input, or an empty one, is taken as a missing
                    // template.
                    if (templatename == outtable || templatename.Length == 0)
                    {
                        rawProc.ErrorList.Add(@"Parameterized table is not in the correct format.  Format is ""@parameter<templatetable>""");
                        rawProc.Valid = false;
                    }

                }

                finaltables.Add(outtable.Trim());
            }

            return finaltables;
        }

        private void GetWhereLogic(StoredProcedure rawProc)
        {
            // Alternatives are tried in order: both clauses, then WHERE alone, then ORDER BY
            // alone. A group that took no part yields an empty string. The greedy where group
            // stops at the last ORDER BY.
            Regex r = new Regex(@"(?i)WHERE[ ]+(?'whereclause'.*)[ ]+ORDER BY[ ]+(?'orderbyclause'.*)|(?i)WHERE[ ]+(?'whereclause'.*)|(?i)ORDER BY[ ]+(?'orderbyclause'.*)");

            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            rawProc.WhereClause = m.Groups["whereclause"].Value;
            rawProc.OrderByClause = m.Groups["orderbyclause"].Value;

            // Trip out our parameter "__param" place holders in the where clause, if any
            foreach (SQLParameter para in rawProc.Parameters)
            {
                string paramname = para.Name;
                paramname = paramname.Replace("__param", "@");

                // Example: "id = @id" becomes "id = __paramid". A longer name sharing a prefix,
                // such as "@idx", still ends up as "__paramidx", so the loop order does not
                // matter.
                rawProc.WhereClause = rawProc.WhereClause.Replace(paramname, para.Name);
            }

            // Escape the double qoutes
            rawProc.WhereClause = rawProc.WhereClause.Replace("\"", "\\\"");
        }

        private void GetSelectValue(StoredProcedure rawProc)
        {
            // The alternatives ending in WHERE and ORDER BY come first because the tables class
            // allows letters and spaces. Without them the tables group would run on into those
            // keywords. An UNLOCK match also sets the type to SELECT, with empty select fields.
            Regex r = new Regex(@"(?i)SELECT (?'lock'AND LOCK |)[ ]*(?'distinct'DISTINCT)[ ]+(?'selectfields'.*)[ ]+FROM[ ]+(?'tables'[@<>a-zA-Z0-9_/', ]*)[ ]+WHERE |(?i)SELECT (?'lock'AND LOCK |)[ ]*(?'selectfields'.*)[ ]+FROM[ ]+(?'tables'[@<>a-zA-Z0-9_/', ]*)[ ]+WHERE |(?i)SELECT (?'lock'AND LOCK |)[ ]*(?'selectfields'.*)[ ]+FROM[ ]+(?'tables'[@<>a-zA-Z0-9_/', ]*)[ ]+ORDER BY |(?i)SELECT (?'lock'AND LOCK |)[ ]*(?'selectfields'.*)[ ]+FROM[ ]+(?'tables'[@<>a-zA-Z0-9_/', ]*)|(?i)(?'lock'UNLOCK)[ ]+(?'tables'[@<>a-zA-Z0-9_/', ]*)");

            Match m = r.Match(rawProc.RawText);

            if (m.Success)
            {
                //
                // We're going to see if we have a locking query
                //
                rawProc.TypeOfQuery = StoredProcedure.QueryType.SELECT;
                rawProc.SelectStatement = m.Groups["selectfields"].Value.Trim();

                //
                // Distinct check
                //
                string select = m.Groups["distinct"].Value.ToUpper();
                if (select == "DISTINCT")
                    rawProc.Distinct = true;

                string locking = m.Groups["lock"].Value.ToUpper();

                // The lock group includes its trailing space, so the comparison needs it too.
                if (locking == "AND LOCK ")
                    rawProc.Lock = StoredProcedure.LockAction.LOCK;

                // I believe with UNLOCK the field is null, so we have to strip for AND LOCK first.
                else if (locking == "UNLOCK")
                    rawProc.Lock = StoredProcedure.LockAction.UNLOCK;


                //
                // Time to take apart our select fields
                //
                StringCollection selectfields = new StringCollection();
                string[] rawselectfields = rawProc.SelectStatement.Split(',');
                foreach (string selectfield in rawselectfields)
                {
                    if (selectfield.Trim().Length != 0)
                        selectfields.Add(selectfield.Trim());
                }

                rawProc.SelectFields = selectfields;

                //
                // Time to take apart our tables
                //
                string[] rawtables = m.Groups["tables"].Value.Split(',');
                rawProc.TableNames = this.ParseOutTables(rawtables, rawProc);
            }

            //
            // Aggregate function check, must be final flip since we parse multiple
            // fields in the select.
            //
            CheckForAggregateFunctions(rawProc);
        }


        private void CheckForAggregateFunctions(StoredProcedure rawProc)
        {
            Regex r = new Regex(@"(?i)(.*)\((.*)\)");

            Match m = r.Match(rawProc.SelectStatement);

            if (m.Success == false)
                return;

            //
            // If we succeed, we should only be dealing with 1 select field and a 
            // possible aggregrate function.  CHeck the select statement for more than 1 field
            // and return an error if we find one.
            //
            string[] tempfields = rawProc.SelectStatement.Split(',');
            if (tempfields.Length > 1)
            {
                rawProc.Valid = false;
                rawProc.ErrorList.Add(string.Format("Aggregate functions may only contain 1 parameter and cannot be combined with any other field in the SELECT clause:... {0} ...", rawProc.SelectStatement));
                return;
            }

            string aggregate = m.Groups[1].Value;
            string statement = m.Groups[2].Value;

            //
            // We have to re-fill our select fields just in case.
            //
            rawProc.SelectStatement = statement;
            rawProc.SelectFields.Clear();
            rawProc.SelectFields.Add(statement);

            aggregate = aggregate.ToUpper();

            //
            // Check to see if we have a field that corresponds to one of our aggregate functions.
            //
            FieldInfo field = rawProc.Aggregate.GetType().GetField(aggregate);
            if (field != null)
            {
                // Example: "COUNT(*)" gives aggregate "COUNT" and statement "*". The enum member
                // is looked up by its exact upper-case name, and a static field ignores the target
                // passed to GetValue.
                rawProc.Aggregate = (StoredProcedure.AggregateFunction)field.GetValue(field);
            }
            else
            {
                rawProc.Valid = false;
                rawProc.ErrorList.Add(string.Format("Invalid aggregate function: {0}", aggregate));
            }

            // If the name was not found, Aggregate keeps its earlier value for this check. Only
            // COUNT may take "*".
            if ((statement == "*" && rawProc.Aggregate != StoredProcedure.AggregateFunction.COUNT) || statement.IndexOf(",") != -1)
            {
                rawProc.Valid = false;
                rawProc.ErrorList.Add(string.Format("{0} can only take a single argument and * is not allowed.", aggregate));
            }
        }

        private void IsCreateQuery(StoredProcedure rawProc)
        {
            // Example: CREATE FILE "orders" WITH "dict" gives file name orders and dictionary
            // dict.
            Regex r = new Regex(@"(?i)CREATE FILE[ ]+\""(?'filename'.*)\""[ ]+WITH[ ]+\""(?'dictionary'.*)\""");

            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            rawProc.TypeOfQuery = StoredProcedure.QueryType.CREATE;

            rawProc.FileName = m.Groups["filename"].Value;
            rawProc.DictionaryName = m.Groups["dictionary"].Value;
        }

        private void IsUpdateQuery(StoredProcedure rawProc)
        {
            // The table group contains no spaces, so it is one token. The greedy SET group reaches
            // the last WHERE, and an UPDATE without WHERE does not match and stays GARBAGE.
            Regex r = new Regex(@"(?i)UPDATE[ ]+([@<>a-zA-Z0-9_/',]*)[ ]+SET[ ]+(.*)[ ]+WHERE");

            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            rawProc.TypeOfQuery = StoredProcedure.QueryType.UPDATE;


            // Tables names
            string[] TablesArray;

            string tables = m.Groups[1].Value;
            TablesArray = tables.Split(',');
            rawProc.TableNames = ParseOutTables(TablesArray, rawProc);

            //
            // Fields we want to update
            //
            string fieldvalues;

            string values = m.Groups[2].Value;

            // Break out the fields to be inserted
            //
            string[] FieldsArray = values.Split(',');

            foreach (string thisvalue in FieldsArray)
            {
                string[] FieldValues = thisvalue.Split('=');

                // A value containing '=' splits into more than two parts and is rejected. Skipping
                // the pair keeps FieldNames and FieldValues the same length.
                if (FieldValues.Length != 2)
                {
                    rawProc.ErrorList.Add("SET format is incorrect.  Syntax is UPDATE TableName SET [Field1=Param|Constant], [Field2=Param|Constant] [WHERE ...]");
                    rawProc.Valid = false;
                    continue;
                }

                rawProc.FieldNames.Add(FieldValues[0].Trim());

                fieldvalues = FieldValues[1].Trim();
                //
                // Trip out our parameter "__param" place holders in the SET statement, if any
                //

                foreach (SQLParameter para in rawProc.Parameters)
                {
                    string paramname = para.Name;
                    paramname = paramname.Replace("__param", "@");

                    fieldvalues = fieldvalues.Replace(paramname, para.Name);
                }
                rawProc.FieldValues.Add(fieldvalues);
            }

            //
            // Check to make sure only single table update
            //
            if (rawProc.TableNames.Count > 1)
            {
                rawProc.Valid = false;
                rawProc.ErrorList.Add("Only single table UPDATEs are allowed.");
            }
        }

        private void IsDeleteQuery(StoredProcedure rawProc)
        {
            // The table token ends at the first character outside the class, so "DELETE FROM t
            // WHERE id=1" yields "t". The where clause is picked up later by GetWhereLogic.
            Regex r = new Regex(@"(?i)DELETE[ ]+FROM[ ]+([@<>a-zA-Z0-9_/',]*)[ ]*");

            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            rawProc.TypeOfQuery = StoredProcedure.QueryType.DELETE;

            string tables = m.Groups[1].Value;
            string[] TablesArray = tables.Split(',');

            rawProc.TableNames = ParseOutTables(TablesArray, rawProc);

            //
            // Check to make sure only single table delete
            //
            if (rawProc.TableNames.Count > 1)
            {
                rawProc.Valid = false;
                rawProc.ErrorList.Add("Only single table DELETEs are allowed.");
            }
        }

        private void IsInsertQuery(StoredProcedure rawProc)
        {
            // No space is allowed between VALUES and '('. The greedy field group backtracks to the
            // ')' just before VALUES, so "(a,b) VALUES(@a,2)" gives fields "a,b" and values
            // "@a,2".
            Regex r = new Regex(@"(?i)INSERT[ ]+INTO[ ]+([@<>a-zA-Z0-9_/',]*)[ ]*\((.*)\)[ ]*VALUES\((.*)\)");

            Match m = r.Match(rawProc.RawText);

            if (m.Success == false)
                return;

            rawProc.TypeOfQuery = StoredProcedure.QueryType.INSERT;

            //
            // Table Names
            //
            string[] TablesArray;

            string tables = m.Groups[1].Value;
            TablesArray = tables.Split(',');
            rawProc.TableNames = ParseOutTables(TablesArray, rawProc);

            //
            // Fields
            //
            string[] FieldsArray;
            string fields = m.Groups[2].Value;
            FieldsArray = fields.Split(',');

            //
            // Values
            //
            string[] Values;
            string values = m.Groups[3].Value;
            Values = values.Split(',');

            //
            // Add our fieldnames and field values (both needs to be trimmed and cleaned.
            //
            foreach (string field in FieldsArray)
            {
                rawProc.FieldNames.Add(field.Trim());
            }

            foreach (string inputvalue in Values)
            {
                string trimmedvalue = inputvalue.Trim();

                //
                // Trip out our parameter "__param" place holders in the INSERT statement, if any
                //
                foreach (SQLParameter para in rawProc.Parameters)
                {
                    string paramname = para.Name;
                    paramname = paramname.Replace("__param", "@");

                    trimmedvalue = trimmedvalue.Replace(paramname, para.Name);
                }

                rawProc.FieldValues.Add(trimmedvalue);
            }

            //
            // Check to make sure only single table insert
            //
            if (rawProc.TableNames.Count > 1)
            {
                rawProc.Valid = false;
                rawProc.ErrorList.Add("Only single table INSERTs are allowed.");
            }
        }
    }
}
