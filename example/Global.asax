<%@ Application Language="C#" %>
<script runat="server">
	// stands in for Windows sign-in: each request comes from the user that web.config names
	void Application_AuthenticateRequest(object sender, EventArgs e)
	{
		Context.User = new System.Security.Principal.GenericPrincipal(
			new System.Security.Principal.GenericIdentity(System.Configuration.ConfigurationManager.AppSettings["SignedInUser"]), new string[0]);
	}
</script>
