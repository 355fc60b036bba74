// Stand-in for Swashbuckle.Core's Swashbuckle.Application (not served here): serves GET swagger/docs/{apiVersion}
// as a Swagger 2.0 document built from the configuration's ApiExplorer.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static void EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docs = new SwaggerDocsConfig();
            configure(docs);
            // Returns nothing in this stub, unlike Swashbuckle's EnableSwagger, which returns a
            // configuration object on which the Swagger UI can then be enabled.
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerDocsHandler(config, docs));
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version, Title;

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }
    }

    class SwaggerDocsHandler : HttpMessageHandler
    {
        readonly HttpConfiguration config;
        readonly SwaggerDocsConfig docs;

        public SwaggerDocsHandler(HttpConfiguration config, SwaggerDocsConfig docs)
        {
            this.config = config;
            this.docs = docs;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if ((string)request.GetRouteData().Values["apiVersion"] != docs.Version)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var paths = new JObject();
            foreach (ApiDescription api in config.Services.GetApiExplorer().ApiDescriptions)
            {
                string path = "/" + api.RelativePath.Split('?')[0];
                if (paths[path] == null) paths[path] = new JObject();
                // Each operation gets only tags, an operationId and a fixed 200 response in this
                // stub, while Swashbuckle also lists the action's parameters and response schemas.
                paths[path][api.HttpMethod.Method.ToLowerInvariant()] = new JObject
                {
                    ["tags"] = new JArray(api.ActionDescriptor.ControllerDescriptor.ControllerName),
                    ["operationId"] = api.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + api.ActionDescriptor.ActionName,
                    ["responses"] = new JObject { ["200"] = new JObject { ["description"] = "OK" } }
                };
            }
            var doc = new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["version"] = docs.Version, ["title"] = docs.Title },
                ["host"] = request.RequestUri.Authority,
                ["schemes"] = new JArray(request.RequestUri.Scheme),
                ["paths"] = paths
            };
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(doc.ToString(), Encoding.UTF8, "application/json")
            });
        }
    }
}
