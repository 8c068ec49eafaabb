/*
 * Sends a stored file from the newsroom_files table as an attachment download, but only when the
 * query has name=nr_table_download and a numeric ci. The session flag is checked first and then
 * the name value. The database is read only after ci parses as an integer. The newest row for that
 * content id supplies the bytes, MIME type and file name that replace the JSON response set up at
 * the start.
 */
using System;
using System.Web;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Configuration;

using Newtonsoft;
using Newtonsoft.Json;


public partial class api_feapiupfile : System.Web.UI.Page
{

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.Clear(); 
        Response.AppendHeader("Access-Control-Allow-Origin", "*");
        Response.ContentType = "application/json; charset=utf-8"; 

        // A missing fe_UserConnected session value ends the request with a plain-text message,
        // before any query value is read.
        if (Session["fe_UserConnected"] == null)
        {
            Response.Write("La sesión ha finalizado, por favor vuelva a loguearse.");
            Response.End();
        }
        string tablename = Request.QueryString["name"];
        string ci = Request.QueryString["ci"];

        if (tablename == null)
        {
            Response.Write("Locación no localizada.");  
            Response.End(); 
            return;
        } 

        int idc;
        // result is true only for a whole number: ci="42" passes, while a missing or non-numeric
        // ci ("4a") skips the download and leaves the response empty. The query still binds the
        // original string ci, not idc.
        bool result = Int32.TryParse(ci, out idc);

        if (tablename == "nr_table_download")
        {
            if (result == true)
            {
                byte[] fileDownload;
                string fileName;
                string fileType;
                string strConnString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];
                using (SqlConnection con = new SqlConnection(strConnString))
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        // When one content id has several files, "top 1 ... order by id desc"
                        // returns the one with the highest id, which is the most recently inserted
                        // row.
                        cmd.CommandText = "select top 1 id, newsroom_content_id, name, data, content_type from newsroom_files where newsroom_content_id = @newsroom_content_id order by id desc";
                        cmd.Parameters.AddWithValue("@newsroom_content_id", ci);
                        cmd.Connection = con;
                        con.Open();
                        using (SqlDataReader sdr = cmd.ExecuteReader())
                        {
                            sdr.Read();
                            fileDownload = (byte[])sdr["data"];
                            fileType = sdr["content_type"].ToString();
                            fileName = sdr["name"].ToString();
                        }
                        con.Close();
                    }
                }

                // The buffered output is cleared and ContentType is overwritten with the stored
                // type, so the client receives the raw bytes as an attachment named after the
                // stored name.
                Response.Clear();
                Response.Buffer = true;
                Response.Charset = "";
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.ContentType = fileType;
                Response.AppendHeader("Content-Disposition", "attachment; filename=" + fileName);
                Response.BinaryWrite(fileDownload);
                Response.Flush();
                Response.End();

            }
                
        }
    }





}
