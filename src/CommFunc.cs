/*
 * Provides shared helpers for the service: lenient reading of request fields, an outbound JSON
 * HTTP client, HMAC-SHA256 signing and a production host check. ValidateData is a Web API action
 * filter that signs the request's open_id with hmacKey and compares the result with open_Key. On a
 * mismatch it answers 400 before the action runs. The helpers report results through JObjects with
 * a code field, as AdminService does.
 */
using msCommFunc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Net.Http.Formatting;
using System.Security.Cryptography;


namespace dalteVo
{
    public class CommFunc 
    {
        /// <summary>
        /// Signing key used by ValidateData; clients must compute open_Key with the same key.
        /// </summary>
        public static string hmacKey = "<HMAC_KEY>";

        /// <summary>
        /// Int32.TryParse sets the out value to 0 whenever parsing fails, so null, empty or text
        /// input such as "abc" returns 0.
        /// </summary>
        public static int parseInt( string num)
        {
            int retNum = -1;
            Int32.TryParse(num, out retNum);
            return retNum;
        }

        /// <summary>
        /// Returns "" for a null object or a missing key, so callers test with String.IsNullOrEmpty
        /// rather than null.
        /// </summary>
        public static string getObjData(JObject obj, string key)
        {
            if (obj != null && obj[key] != null) return obj[key].ToString();
            else return "";
        }

        public static JObject Connect2WebService(string url, string method, string Authorization, string body)
        {
            JObject retMsg = new JObject();
            if (string.IsNullOrEmpty(url))
            {
                retMsg["code"] = "E001";
                return retMsg;
            }

            //使用TLS1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The TLS setting above is process-wide and applies to later requests too;
            // Authorization is masked as *** in this log line.
            msLog.Debug(100, new string[] { $"[Connect2WebService] url={url},method={method},Authorization={(string.IsNullOrEmpty(Authorization) ? "" : "***")},body={body}" });
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = method;
            request.ContentType = "application/json";
            // Timeout is in milliseconds, so the call gives up after 10 seconds.
            request.Timeout = 10000;

            if (!string.IsNullOrEmpty(Authorization))
            {
                request.Headers.Set("Authorization", "Bearer " + Authorization);
            }

            if (!string.IsNullOrEmpty(body))
            {
                // The body is written before the try, so errors while connecting here reach the
                // caller instead of being logged.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(body);
                }
            }

            var responseText = "";
            try
            {

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                        retMsg["code"] = "0000";
                        retMsg["data"] = responseText;
                    }
                }
            }
            catch (WebException e)
            {
                // Non-success HTTP statuses arrive as ProtocolError; code then becomes the numeric
                // status, such as 404, as an integer rather than a string.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    if (response != null)
                    {
                        using (var data = response.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            responseText = reader.ReadToEnd();
                            msLog.Debug(100, new string[] { $"[Connect2WebService] HttpWebResponse({(int)response.StatusCode})={responseText}" });
                            retMsg["code"] = (int)response.StatusCode;
                            retMsg["data"] = responseText;
                        }
                    }
                    else
                    {
                        // Here, and in the other catch branches, retMsg is returned with no code
                        // at all.
                        msLog.Debug(100, new string[] { $"[Connect2WebService] Exception={e.ToString()}" });
                    }
                }
                else
                {
                    msLog.Debug(100, new string[] { $"[Connect2WebService] Exception={e.ToString()}" });
                }
            }
            catch (Exception ex)
            {
                msLog.Debug(100, new string[] { $"[Connect2WebService] Exception={ex.ToString()}" });
            }
            return retMsg;
        }

        /// <summary>
        /// Both strings are UTF-8 encoded; the 32-byte hash comes back as a 44-character Base64
        /// string.
        /// </summary>
        public static String HMACSHA256(String message, String key)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            Byte[] bytesKey = encoder.GetBytes(key);
            Byte[] bytesMessage = encoder.GetBytes(message);

            using (HMACSHA256 hmac = new HMACSHA256(bytesKey))
            {
                Byte[] hash = hmac.ComputeHash(bytesMessage);
                return Convert.ToBase64String(hash);
            }
        }

        public static bool checkIsProd()
        {
            // Needs HttpContext.Current, so it only works inside a request; the host is compared
            // case-insensitively.
            var host = HttpContext.Current.Request.Url.Host;
            if (host.Equals("melteren.seldedex.com", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            else return false;
        }
    }

    public class ValidateData : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            String postData;
            using (StreamReader reader = new StreamReader(actionContext.Request.Content.ReadAsStreamAsync().Result))
            {
                // Parameter binding runs before action filters and may have read the body, so the
                // stream is rewound before reading it again.
                reader.BaseStream.Position = 0;
                postData = reader.ReadToEnd();
            }
            JObject queryString = JsonConvert.DeserializeObject<JObject>(postData);
            string open_id = CommFunc.getObjData(queryString, "open_id");
            string open_Key = CommFunc.getObjData(queryString, "open_Key");
           
            // Setting Response here stops the action from running and sends 400 with code 9999.
            if (CommFunc.HMACSHA256(open_id, CommFunc.hmacKey) != open_Key )
            {
                JObject retMsg = new JObject();
                retMsg["code"] = "9999";
                retMsg["msg"] = "驗證失敗";
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, retMsg);
            }
        }
    }

}
