/*
 * An ASP.NET Core API controller serving patient records under api/Patient. Each action creates
 * its own dbhelper: reads turn a DataTable into a list of Patient, and writes either run a built
 * SQL string or load a row with Get_Tabeldata_for_Update, change it and save it with
 * Update_Tabeldata. GetKeys reads the ApiKey and SecKey request headers and looks up a table
 * prefix. get_sql then uses that prefix and the secret key to rewrite SQL, so the keys must be
 * loaded before get_sql is called. Put reads only SecKey, so no prefix is applied there.
 */
using DPMService.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DPMService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PatientController : ControllerBase
    {
        /// <summary>
        /// Set by GetKeys and read by get_sql, which puts this prefix in front of every occurrence
        /// of tablename.
        /// </summary>
        string tblpraefix = "";
        string tblname = "";
        string apikey = "";
        string secretkey = "";
        string tablename = "Patient";
        private void GetKeys()
        {
            // A missing header gives an empty string here, so get_sql then leaves the SQL
            // unchanged.
            apikey = get_headerinfo("ApiKey");
            secretkey = get_headerinfo("SecKey");
            dbhelper db = new dbhelper();
            tblpraefix = db.Get_TablePraefix(apikey);
        }
        /// <summary>
        /// returns the headerinfo
        /// </summary>
        /// <param name="headertype">ApiKey,SecKey</param>
        /// <returns>Key value</returns>
        private string get_headerinfo(string headertype)
        {
            // Returns the first value of the named header, or an empty string when the request
            // does not carry it.
            StringValues key_id = string.Empty;
            string htype = string.Empty;
            if (Request.Headers.TryGetValue(headertype, out key_id))
            {
                htype = key_id.FirstOrDefault();
                return htype;
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// With prefix "X_", "Insert [Patient]" becomes "Insert [X_Patient]". The match is
        /// case-sensitive, so "[patient]" would stay as it is.
        /// </summary>
        private string get_sql(string sql)
        {
            string sqlstate = sql;
            if (tblpraefix != "") sqlstate = sqlstate.Replace(tablename, tblpraefix + tablename);
            // Single quotes in the key are doubled because the key is placed inside the quoted
            // '&seckey&' literal.
            if (!string.IsNullOrEmpty(secretkey)) sqlstate = sqlstate.Replace("&seckey&", secretkey.Replace("'", "''"));
            return sqlstate;
        }

        [HttpGet]
        public List<Patient> Get()
        {
            dbhelper dbsql = new dbhelper();
            return dbsql.ConvertDataTable<Patient>(dbsql.Get_Tabledata("Select * from [Patient]", false, true));
        }
        [HttpGet("{id}")]
        public List<Patient> Get(int id)
        {
            dbhelper dbsql = new dbhelper();
            return dbsql.ConvertDataTable<Patient>(dbsql.Get_Tabledata("Select * from [Service_View_Pat] where id=" + id.ToString(), false, true));
        }

        [HttpGet]
        [Route("search/{searchstring}")]
        public List<Patient> Get(string searchstring)
        {
            dbhelper dbsql = new dbhelper();
            dbsql.Get_Tabeldata_for_Update("Select top 1 * from PatChargeLog where id=-1", false, true);
            var dr = dbsql.dsdaten.Tables[0].NewRow();
            dbsql.dsdaten.Tables[0].Rows.Add(dr);
            dbsql.Update_Tabeldata();
            dbsql.dsdaten.Tables.Clear();
            // Null searches as an empty string, which matches every patient; "O'Neil" becomes
            // "O''Neil" so it stays inside the quoted LIKE pattern.
            string safesearch = (searchstring ?? "").Replace("'", "''");
            return dbsql.ConvertDataTable<Patient>(dbsql.Get_Tabledata("Select * from [Service_View_Pat] where pat like '%" + safesearch + "%' order by pat", false, true));
        }
        // POST api/<controller>
        [HttpPost]
        public void Post([FromBody] Patient Patient)
        {
            // Must run before get_sql so that the prefix and the secret key are filled in.
            GetKeys();
            dbhelper dbsql = new dbhelper();
            // The patient name is encrypted by the database function dbo.encrypt with the header
            // secret key.
            string insertstate = "Insert [Patient] (id,pat) values(" + Patient.ID.ToString() + ",dbo.encrypt('&seckey&','" + Patient.Pat?.Replace("'", "''") + "'))";
            dbsql.Get_Tabledata(get_sql(insertstate), false, true);
        }

        [HttpPost("{id},{charge}")]
        public void Post(string id, string charge)
        {
            dbhelper dbsql = new dbhelper();
            // The id=-1 filter loads the table's columns with no rows, giving an empty table to
            // add the new log row to.
            dbsql.Get_Tabeldata_for_Update("Select top 1 * from [PatChargeLog] where id=-1", false, true);
            var dr = dbsql.dsdaten.Tables[0].NewRow();
            // Columns are set by position starting at index 1, so this depends on the column order
            // of PatChargeLog.
            dr[1] = id;
            dr[2] = charge.ToString();
            dr[3] = DateTime.Now;
            dr[4] = DateTime.Now;
            dr[5] = 1;
            dr[6] = true;
            dbsql.dsdaten.Tables[0].Rows.Add(dr);
            dbsql.Update_Tabeldata();
        }

        // PUT api/<controller>/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody] Patient Service_View_Pat)
        {
            dbhelper dbsql = new dbhelper();
            dbsql.Get_Tabeldata_for_Update("Select top 1 * from Patient where id=" + id.ToString(), false, true);
            if (dbsql.dsdaten.Tables[0].Rows.Count == 0)
            {
                Response.StatusCode = 404;
                return;
            }
            var dr = dbsql.dsdaten.Tables[0].Rows[0];
            secretkey = get_headerinfo("SecKey");
            // The plain name is passed as the value of @p0 and replaced by the encrypted value
            // that the database returns.
            Service_View_Pat.Pat = dbsql.Get_Tabledata(get_sql("Select dbo.encrypt('&seckey&',@p0)"), false, true, Service_View_Pat.Pat).Rows[0][0] as string;
            // Copies each Patient property into the row column with the same name; a property
            // without a matching column throws and is passed over by the catch.
            Service_View_Pat.GetType().GetProperties().ToList<System.Reflection.PropertyInfo>().ForEach(f => {
                try
                {
                    if (f.PropertyType == typeof(DateTime))
                    {
                        dr[f.Name] = (DateTime)f.GetValue(Service_View_Pat, null);
                    }
                    else
                    {
                        dr[f.Name] = f.GetValue(Service_View_Pat, null);
                    }
                }
                catch (Exception ex)
                {
                    string test = ex.Message;
                }
            });
            dbsql.Update_Tabeldata();
        }

        // DELETE api/<controller>/5

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            dbhelper dbsql = new dbhelper();
            dbsql.Get_Tabeldata_for_Update("Select top 1 * from [patient] where id=" + id.ToString(), false, true);
            if (dbsql.dsdaten.Tables[0].Rows.Count == 0)
            {
                Response.StatusCode = 404;
                return;
            }
            var dr = dbsql.dsdaten.Tables[0].Rows[0];
            dr["Aktiv"] = false;
            dr["mutiert_am"] = DateTime.Now;
            dbsql.Update_Tabeldata();
        }
    }
}
