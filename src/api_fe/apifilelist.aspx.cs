/*
 * Answers file-browsing requests for a folder whose virtual path is looked up by name in a
 * parameter table. Page_Load checks the session, resolves the folder through getPath, and
 * dispatches on the type query value. The actions are listing, an existence check, base64 image
 * data, image dimensions, and preview or download. Actions on a single file go through
 * resolveFilePath, which returns null when the combined path falls outside the folder, and callers
 * then answer "File not found." or "N". A listing builds fileItemModel entries, sorts them with
 * one of four comparers, optionally reverses and filters them by name, and then serializes them to
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using System.Drawing;

public partial class apifilelist : System.Web.UI.Page
{
    /// <summary>
    /// Single entry returned by retrieveFileInfo. Height and Width are pixels and Size is whole
    /// kilobytes. When the file cannot be decoded as an image, all three are zero and Extension
    /// stays null.
    /// </summary>
    public class fileInfoModel
    {
        public long Height { get; set; }
        public long Width { get; set; }
        public long Size { get; set; }
        public string Extension { get; set; }

    }

    /// <summary>
    /// One listing entry. Length is the byte count divided by 1024 with integer truncation, so 1500
    /// bytes gives 1. LastWrite drives sorting, while FormattedDateTime is display text.
    /// </summary>
    public class fileItemModel
    {
        public string Name { get; set; }
        public string Extension { get; set; }
        public long Length { get; set; }
        public DateTime LastWrite { get; set; }
        public string FormattedDateTime { get; set; }
        public string FullPath { get; set; }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.Clear();
        Response.AppendHeader("Access-Control-Allow-Origin", "*");
        Response.ContentType = "application/json; charset=utf-8";

        string tablename = Request.QueryString["name"];
        string sortby = Request.QueryString["sort"];
        string direction = Request.QueryString["direction"];
        string filter = Request.QueryString["filter"];
        string requestType = Request.QueryString["type"];
        string filename = Request.QueryString["filename"];


        // Without the UserConnected session value the reply is an empty JSON array, the same as
        // for an unknown location.
        if (Session["UserConnected"] == null)
        {
            Response.Write(unknowLocation());
            Response.End();
        }

        if (tablename == null)
            Response.Write(unknowLocation());

        else
        {
            // Any type value not matched below, including a missing one, produces the file
            // listing. getPath can return null when no parameter row matches, and each action has
            // to handle that path.
            switch (requestType)
            {
                case "preview":
                    retrieveFilePreview(getPath(tablename), filename);
                    break;
                case "filedata":
                    Response.Write(retrieveFileData(getPath(tablename), filename));
                    break;
                case "fileinfo":
                    Response.Write(retrieveFileInfo(getPath(tablename), filename));
                    break;
                case "fileExist":
                    Response.Write(fileExistInFolder(getPath(tablename), filename));
                    break;
                default:
                    Response.Write(retrieveFiles(getPath(tablename), sortby, direction, filter));
                    break;

            }
        }
        Response.End();
    }

    /// <summary>
    /// Plain "Y" or "N" text rather than JSON. A path rejected by resolveFilePath counts as "N".
    /// </summary>
    protected string fileExistInFolder(string path, string fileName)
    {
        string filePath = resolveFilePath(path, fileName);
        if (filePath != null && File.Exists(filePath))
        {
            return "Y";
        }
        else
        {
            return "N";
        }

    }

    private string resolveFilePath(string path, string fileName)
    {
        try
        {
            // With no folder path, the process's current directory plus a trailing separator
            // becomes the base. Otherwise the folder path is normalized as given.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." + Path.DirectorySeparatorChar : path);
            if (string.IsNullOrEmpty(path) && !basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            // A non-empty folder path is concatenated directly with fileName, so it must end with
            // a separator for the file to land inside it: "C:\docs\" + "a.txt" gives
            // "C:\docs\a.txt".
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? Path.Combine(basePath, fileName ?? "") : path + fileName);
            // GetFullPath collapses "..", so "C:\docs\" with "..\web.config" becomes
            // "C:\web.config", which does not start with the base and yields null.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return null;
            return fullPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    protected string formatDateTime(DateTime dateTime)
    {
        // Produces day/month/year with 24-hour hours and minutes, followed by the AM/PM
        // designator.
        return string.Format("{0:dd/MM/yyyy HH:mm tt}", dateTime);
    }

    protected string unknowLocation()
    {
        List<fileItemModel> result = new List<fileItemModel> { };
        return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// Runs the parameter_value_qry stored procedure for the given name and treats the first column
    /// of the first row as a virtual path, mapped to a physical one by Server.MapPath. Returns null
    /// when no row comes back.
    /// </summary>
    protected string getPath(string parameterName)
    {
        SqlConnection conn = new SqlConnection(ConfigurationManager.AppSettings["ConnectionString"]);
        SqlCommand cmd = new SqlCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "parameter_value_qry";

        cmd.Parameters.Add("@name", SqlDbType.VarChar);
        cmd.Parameters["@name"].Value = parameterName;
        cmd.Connection = conn;
        conn.Open();
        DataTable dt = new DataTable();
        SqlDataAdapter da = new SqlDataAdapter(cmd);
        dt.TableName = "data";
        da.Fill(dt);
        conn.Close();
        if (dt.Rows.Count > 0)
        {
            return Server.MapPath(dt.Rows[0].ItemArray[0].ToString());
        }
        else
            return null;
    }

    protected string retrieveFiles(string path, string sort, string direction, string filter)
    {
        List<fileItemModel> filesList = new List<fileItemModel> { };
        List<fileItemModel> result = new List<fileItemModel> { };

        // A null or non-existent folder yields an empty JSON array instead of an error.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            return JsonConvert.SerializeObject(filesList, Newtonsoft.Json.Formatting.Indented);
        }


        string[] files = Directory.GetFiles(path);

        FileInfo fi = null;
        foreach (String file in files)
        {
            try
            {
                fi = new FileInfo(file);
            }
            catch (System.IO.FileNotFoundException)
            {
                continue;
            }

            fileItemModel item = new fileItemModel();
            item.Name = fi.Name;
            item.Extension = fi.Extension.ToUpper();
            item.Length = fi.Length / 1024;
            item.LastWrite = fi.LastWriteTime;
            item.FormattedDateTime = formatDateTime(fi.LastWriteTime);
            item.FullPath = file;
            filesList.Add(item);
        }



        // Sort keys are n (name), e (extension), l (length) and w (last write). Any other value,
        // or none, sorts by name. Name and extension use culture-sensitive string comparison.
        switch (sort)
        {
            case "n":
                filesList.Sort(new filesSortByName());
                break;
            case "e":
                filesList.Sort(new filesSortByExtension());
                break;
            case "l":
                filesList.Sort(new filesSortByLength());
                break;
            case "w":
                filesList.Sort(new filesSortByLastWrite());
                break;
            default:
                filesList.Sort(new filesSortByName());
                break;

        }

        // Only "d" gives descending order by reversing the ascending sort. Any other direction
        // keeps ascending.
        if (direction == "d") filesList.Reverse();

        // The filter is a case-insensitive substring match on Name. It runs after sorting, so the
        // matches keep the sorted order.
        if (string.IsNullOrEmpty(filter))
            result = filesList;
        else
            result = filesList.FindAll(item => item.Name.ToLower().Contains(filter.ToLower()));

        return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
    
    }

    /// <summary>
    /// Each comparer orders ascending by one field through that field's CompareTo. List.Sort is not
    /// stable, so entries with equal keys may come back in any order.
    /// </summary>
    private class filesSortByName : IComparer<fileItemModel>
    {
        public int Compare(fileItemModel x, fileItemModel y)
        {
            return x.Name.CompareTo(y.Name);
        }
    }

    private class filesSortByExtension : IComparer<fileItemModel>
    {
        public int Compare(fileItemModel x, fileItemModel y)
        {
            return x.Extension.CompareTo(y.Extension);
        }
    }

    private class filesSortByLength : IComparer<fileItemModel>
    {
        public int Compare(fileItemModel x, fileItemModel y)
        {
            return x.Length.CompareTo(y.Length);
        }
    }

    private class filesSortByLastWrite : IComparer<fileItemModel>
    {
        public int Compare(fileItemModel x, fileItemModel y)
        {
            return x.LastWrite.CompareTo(y.LastWrite);
        }
    }

    protected void retrieveFilePreview(string path, string fileName)
    {
        string filePath = resolveFilePath(path, fileName);
        if (filePath == null || !File.Exists(filePath))
        {
            Response.Clear();
            Response.Write("File not found.");
            Response.End();
            return;
        }

        // The extension comes from fileName as passed in, not from the resolved path, and decides
        // between inline image data and download.
        string fileExtension = Path.GetExtension(fileName);

        // Files that are not jpg, png, gif or svg are streamed unchanged as an octet-stream
        // attachment. Image extensions get base64 text from fileDataB64 instead.
        if (fileExtension.ToLower() != ".jpg" && fileExtension.ToLower() != ".png"
                && fileExtension.ToLower() != ".gif" && fileExtension.ToLower() != ".svg")
        {
            Response.Clear();
            Response.AddHeader("Content-Disposition", "attachment; filename=" + fileName);
            Response.ContentType = "application/octet-stream";
            Response.WriteFile(filePath);
            Response.End();
            return;

        }

        Response.Clear();

        Response.Write(fileDataB64(filePath));
        Response.End();

    }

    protected string retrieveFileData(string path, string fileName)
    {
        string filePath = resolveFilePath(path, fileName);
        if (filePath == null || !File.Exists(filePath))
            return("File not found.");

        return fileDataB64(filePath);

        
    }

    protected string retrieveFileInfo(string path, string fileName)
    {
        string filePath = resolveFilePath(path, fileName);
        if (filePath == null || !File.Exists(filePath))
            return ("File not found.");


        List<fileInfoModel> result = new List<fileInfoModel> { };
        fileInfoModel r = new fileInfoModel();

        // The whole file is read into memory. The stream wraps that same array, so Write puts the
        // identical bytes back in place and Position is reset before decoding.
        byte[] pdata = File.ReadAllBytes(filePath); // Get data from a file
        System.IO.MemoryStream ms = new System.IO.MemoryStream(pdata, 0, pdata.Length);

        try
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(filePath);
            ms.Write(pdata, 0, pdata.Length); // Write a data to MemoryStream
            ms.Position = 0; // Decode from the start of the data
            // Image.FromStream with validation throws for content that is not a decodable image,
            // which sends control to the catch below.
            System.Drawing.Image img = System.Drawing.Image.FromStream(ms, true);

            r.Height = img.Height;
            r.Width = img.Width;
            r.Size = fi.Length / 1024;
            r.Extension = fi.Extension;

            result.Add(r);

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
        }

        catch (Exception)
        {
            // Undecodable files still return one entry with zero dimensions and size. Extension is
            // not assigned here, so it serializes as null.
            r.Height = 0;
            r.Width = 0;
            r.Size = 0;

            result.Add(r);

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
        }
        
    }
    
    /// <summary>
    /// Decodes the bytes only to confirm they form an image. On success it returns the original
    /// bytes as base64, not a re-encoded image. On failure it returns the text "No image file
    /// specified.".
    /// </summary>
    protected string fileDataB64(string pFile)
    {

        byte[] pdata = File.ReadAllBytes(pFile); // Get data from a file
        System.IO.MemoryStream ms = new System.IO.MemoryStream(pdata, 0, pdata.Length);

        try
        {
            ms.Write(pdata, 0, pdata.Length); // Write a data to MemoryStream
            ms.Position = 0; // Decode from the start of the data
            System.Drawing.Image img = System.Drawing.Image.FromStream(ms, true);
                
            return Convert.ToBase64String(pdata);
        }
        catch (Exception)
        {
            return "No image file specified.";
        }

    }

}
