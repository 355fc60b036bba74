/*
 * Turns on Swagger API documentation for the service under a single version, v1, titled dalteVo.
 */
using System.Web.Http;
using Swashbuckle.Application;

namespace dalteVo
{
   public class SwaggerConfig
    {
        public static void Register()
        {
            GlobalConfiguration.Configuration.EnableSwagger(c =>
                {
                    c.SingleApiVersion("v1", "dalteVo");

                });
        }
    }
}
