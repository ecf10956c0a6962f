// Stand-in for IIS Windows authentication (the domain's sign-in), which Mono does not do.
// It takes the user name that nginx passes from the Basic credentials and checks no password.
using System;
using System.Security.Principal;
using System.Web;

public class SignIn : IHttpModule
{
    public void Init(HttpApplication application)
    {
        application.AuthenticateRequest += delegate (object sender, EventArgs e)
        {
            HttpContext context = application.Context;
            string user = context.Request.ServerVariables["REMOTE_USER"];
            if (string.IsNullOrEmpty(user))
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"MSE\"");
                application.CompleteRequest();
                return;
            }
            // No roles are given, so IsInRole is always false here, unlike Windows sign-in, which
            // gives the user's groups.
            context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
        };
    }

    public void Dispose()
    {
    }
}
