<%@ Page Language="C#" %>
<%-- Stand-in for the program's sign-in, which can't be had here: ?user=NAME signs NAME in to both pages. --%>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        string user = Request.QueryString["user"];
        if (string.IsNullOrEmpty(user))
        {
            Response.Write("No user given: not signed in.");
            return;
        }
        Session["UserConnected"] = user;
        Session["fe_UserConnected"] = user;
        Response.Write("Signed in as " + user + ".");
    }
</script>
