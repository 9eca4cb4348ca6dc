/*
 * Runs MySQL queries for the service and maps the resulting rows onto objects. Get_Tabledata reads
 * into a new DataTable. The Get_Tabeldata_for_Update and Update_Tabeldata pair keeps one adapter
 * and DataSet so that changes can be written back, which means Get_Tabeldata_for_Update must run
 * first. Every query goes through get_adapter, which builds the SQL text and a new connection from
 * the shared static connection string.
 */
using MySqlConnector;
using System.Data;
using System.Text.RegularExpressions;

namespace DPMService.Models
{
    public class dbhelper
    {
        public static string connectionstring = "";
        public DataSet dsdaten = new DataSet();
        MySqlDataAdapter dadaten;

        /// <summary>
        /// With issql false the argument is a table name, so "Patient" becomes "Select * from
        /// Patient". A leading top is then rewritten, so "select top 5 ID from Patient" turns into
        /// "Select ID from Patient limit 5".
        /// </summary>
        private MySqlDataAdapter get_adapter(string sql, bool storedproc, bool issql)
        {
            if (!issql) sql = "Select * from " + sql;
            // MariaDB, which stands in for SQL Server, knows no "top n": it takes "limit n" instead
            sql = Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "Select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            MySqlCommand cmd = new MySqlCommand(sql, new MySqlConnection(connectionstring));
            if (storedproc) cmd.CommandType = CommandType.StoredProcedure;
            return new MySqlDataAdapter(cmd);
        }

        public string Get_TablePraefix(string apikey)
        {
            DataTable dt = Get_Tabledata("Select Praefix from Mandant where ApiKey=@p0", false, true, apikey);
            return dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : "";
        }

        public DataTable Get_Tabledata(string sql, bool storedproc, bool issql, params object[] values)
        {
            DataTable dt = new DataTable();
            MySqlDataAdapter da = get_adapter(sql, storedproc, issql);
            // Values bind by position, so the SQL must name them @p0, @p1 and so on.
            for (int i = 0; i < values.Length; i++) da.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
            da.Fill(dt);
            return dt;
        }

        public void Get_Tabeldata_for_Update(string sql, bool storedproc, bool issql)
        {
            dadaten = get_adapter(sql, storedproc, issql);
            // The builder attaches itself to the adapter and gives it the insert, update and
            // delete commands that Update_Tabeldata needs.
            new MySqlCommandBuilder(dadaten);
            dadaten.Fill(dsdaten);
        }

        public void Update_Tabeldata()
        {
            // Only the first table of the DataSet is written back.
            dadaten.Update(dsdaten.Tables[0]);
        }

        /// <summary>
        /// Sets each public property whose name matches a column, ignoring case. Columns without a
        /// property, and null cells, leave the property at its default.
        /// </summary>
        public List<T> ConvertDataTable<T>(DataTable dt) where T : new()
        {
            List<T> data = new List<T>();
            foreach (DataRow dr in dt.Rows)
            {
                T item = new T();
                foreach (DataColumn column in dt.Columns)
                {
                    var prop = typeof(T).GetProperty(column.ColumnName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (prop != null && dr[column] != DBNull.Value) prop.SetValue(item, dr[column]);
                }
                data.Add(item);
            }
            return data;
        }
    }
}
