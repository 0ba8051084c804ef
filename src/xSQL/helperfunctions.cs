//
// Helper code appended to the source of every procedure assembly that xSQLCompiler builds,
// after the generated namespace.  It is embedded in xSQL.dll, not compiled into it.
//
namespace Sage.LiveCode.CodeSpace
{
    using System;
    using System.Data;

    //
    // Aggregate functions of a SELECT: each leaves in the DataSet one row holding the aggregate
    // of the rows that the data bridge returned.
    //
    public class Aggregates
    {
        public static void COUNT(DataSet data)
        {
            SetResult(data, "COUNT", data.Tables[0].Rows.Count);
        }

        public static void AVG(DataSet data, string field)
        {
            SetResult(data, "AVG", Compute(data, "Avg", field));
        }

        public static void SUM(DataSet data, string field)
        {
            SetResult(data, "SUM", Compute(data, "Sum", field));
        }

        public static void MIN(DataSet data, string field)
        {
            SetResult(data, "MIN", Compute(data, "Min", field));
        }

        public static void MAX(DataSet data, string field)
        {
            SetResult(data, "MAX", Compute(data, "Max", field));
        }

        private static object Compute(DataSet data, string function, string field)
        {
            return data.Tables[0].Compute(string.Format("{0}([{1}])", function, field), "");
        }

        //
        // Replaces the rows with one row of one column, named after the function.  Over no rows
        // the aggregate of a field is DBNull, which is no column type.
        //
        private static void SetResult(DataSet data, string column, object value)
        {
            DataTable table = data.Tables[0];
            table.Rows.Clear();
            table.Columns.Clear();
            table.Columns.Add(column, value == DBNull.Value ? typeof(object) : value.GetType());
            table.Rows.Add(new object[] { value });
        }
    }
}
