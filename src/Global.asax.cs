/*
 * Registers Swagger, then the Web API routes and formatters, when the application starts.
 */
using System.Web;
using System.Web.Http;

namespace dalteVo
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            SwaggerConfig.Register();
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
