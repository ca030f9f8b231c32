<%@ Application Language="C#" %>
<script runat="server">
    // The host's part: create the provider from its settings and put it first in the chain.
    void Application_Start(object sender, EventArgs e)
    {
        System.Web.Hosting.HostingEnvironment.RegisterVirtualPathProvider(new ValroVel.VPP.DropBox.VirtualPathProvider(
            "DropBox", System.Web.Configuration.WebConfigurationManager.AppSettings));
    }
</script>
