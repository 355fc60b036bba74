/*
 * Serves HTTP POST endpoints that return JSON envelopes holding "code", "msg" and, on success,
 * "datas". CommFunc.checkIsProd picks production values, or staging values built from the
 * "PlatformStgApi" app setting. Two login paths resolve a user identity. The app path checks an
 * access token with a GET request. The web path exchanges an authorization code in a POST and
 * reads the id_token payload. Both build open_id, username and open_Key, pass them to
 * UserService.UserLogin, and return them; the remaining endpoints carry ValidateData and forward
 * the body to the UserService method of the same name.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace dalteVo.Controllers
{
    public class UserController : ApiController
    {
        /// <summary>
        /// Ignores the request body and returns the token, accountid and clientid for the current
        /// environment, always with code "0000".
        /// </summary>
        [HttpPost]
        public JObject getBGO([FromBody] JObject data)
        {
            bool isProd = CommFunc.checkIsProd();
            JObject _data = new JObject();

            if (isProd)
            {
                _data["token"] = "YOUR_PROD_CLIENT_TOKEN";
                _data["accountid"] = "YOUR_PROD_ACCOUNT_ID";
                _data["clientid"] = "YOUR_PROD_CLIENT_ID";
            }
            else
            {
                _data["token"] = "YOUR_STG_CLIENT_TOKEN";
                _data["accountid"] = "YOUR_STG_ACCOUNT_ID";
                _data["clientid"] = "YOUR_STG_CLIENT_ID";
            }

            JObject result = new JObject();
            result["code"] = "0000";
            result["msg"] = "成功";
            result["datas"] = _data;

            return result;
        }

        [HttpPost]
        public JObject APPUserLogin([FromBody] JObject data)
        {
            bool isProd = CommFunc.checkIsProd();
            string _url = "";

            if (isProd)
            {
                _url = "https://api.beanfun.com/v1/openid/token/verification?token={0}";
            }
            else
            {
                _url = System.Configuration.ConfigurationManager.AppSettings["PlatformStgApi"] + "/v1/openid/token/verification?token={0}";
            }

            // The access_token from the request body fills the {0} placeholder in the verification
            // URL.
            _url = string.Format(_url, CommFunc.getObjData(data, "access_token"));

            // Sends a GET with empty third and fourth arguments; the response's "data" field is a
            // JSON string that the next line parses into its own object.
            JObject result = CommFunc.Connect2WebService(_url, "get", "", "");
            JObject _result = JsonConvert.DeserializeObject<JObject>(CommFunc.getObjData(result, "data"));
            JObject _data = new JObject();

            // Only a verification code of "0000" leads to a login; any other code takes the "9999"
            // branch, which carries no datas.
            if (CommFunc.getObjData(result, "code") == "0000") {
                JObject rtn = new JObject();
                rtn["open_id"] = CommFunc.getObjData(_result, "open_id");
                // The username comes from the request body, not from the verification response.
                rtn["username"] = CommFunc.getObjData(data, "username");
                // open_Key is an HMAC-SHA256 of open_id keyed with CommFunc.hmacKey, so the same
                // open_id always yields the same open_Key while the key stays unchanged.
                rtn["open_Key"] = CommFunc.HMACSHA256(rtn["open_id"].ToString(), CommFunc.hmacKey);

                UserService service = new UserService();
                service.UserLogin(rtn);

                _data["code"] = "0000";
                _data["msg"] = "成功";
                _data["datas"] = rtn;
            }
            else
            {
                _data["code"] = "9999";
                _data["msg"] = "失敗";
            }

            return _data;
        }

        [HttpPost]
        public JObject WebUserLogin([FromBody] JObject data)
        {
            bool isProd = CommFunc.checkIsProd();
            string _tokenUrl = "";
            string _redirectUrl = "";
            string _clientToken = "";

            if (isProd)
            {
                _tokenUrl = "https://api.beanfun.com/oauth2/v1/token";
                _redirectUrl = "https://app.example";
                _clientToken = "YOUR_PROD_CLIENT_TOKEN";
            }
            else
            {
                _tokenUrl = System.Configuration.ConfigurationManager.AppSettings["PlatformStgApi"] + "/oauth2/v1/token";
                _redirectUrl = "https://stg-app.example";
                _clientToken = "YOUR_STG_CLIENT_TOKEN";
            }

            // Builds the authorization-code grant, using the code from the request and this
            // environment's redirect_uri. It is sent as JSON along with the client token.
            JObject token = new JObject();
            token["grant_type"] = "authorization_code";
            token["code"] = data["code"];
            token["redirect_uri"] = _redirectUrl;

            JObject result = CommFunc.Connect2WebService(_tokenUrl, "post", _clientToken, JsonConvert.SerializeObject(token));
            JObject _result = JsonConvert.DeserializeObject<JObject>(CommFunc.getObjData(result, "data"));
            // id_token is read from the parsed "data" field of the token response.
            string jwtTokenString = CommFunc.getObjData(_result, "id_token"); // jwt token

            // A token "a.b.c" splits into three segments. A string with no dot gives one segment
            // and falls to the "9999" branch.
            string[] segments = jwtTokenString.Split('.'); //{header},{payload},{signature}
            JObject _data = new JObject();

            if (segments.Length > 1)
            {
                string payload = segments[1];
                // The payload segment is base64url, which uses '-' and '_' with no padding, so it
                // goes through Base64UrlEncoder instead of Convert.FromBase64String before being
                // parsed as JSON.
                string decodeString = Base64UrlEncoder.Decode(payload);

                JObject user_info = JsonConvert.DeserializeObject<JObject>(decodeString); // user information
                JObject rtn = new JObject();
                // Maps the payload's "id" claim to open_id and its "nickname" claim to username,
                // matching the shape the app login sends to UserLogin.
                rtn["open_id"] = CommFunc.getObjData(user_info, "id");
                rtn["username"] = CommFunc.getObjData(user_info, "nickname");
                rtn["open_Key"] = CommFunc.HMACSHA256(rtn["open_id"].ToString(), CommFunc.hmacKey);

                UserService service = new UserService();
                service.UserLogin(rtn);

                _data["code"] = "0000";
                _data["msg"] = "成功";
                _data["datas"] = rtn;
            }
            else
            {
                _data["code"] = "9999";
                _data["msg"] = "失敗";
            }

            return _data;
        }

        /// <summary>
        /// Each endpoint from here on creates a new UserService per request and returns its JObject
        /// unchanged.
        /// </summary>
        [HttpPost]
        [ValidateData]
        public JObject getUserMission([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.getUserMission(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject getUserData([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.getUserData(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject getUserTransLog([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.getUserTransLog(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject InviteCodeRecord([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.InviteCodeRecord(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject GameCheck([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.GameCheck(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject GameRecord([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.GameRecord(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject CampaignReceive([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.CampaignReceive(data);
        }

        [HttpPost]
        [ValidateData]
        public JObject QRCode([FromBody] JObject data)
        {
            UserService service = new UserService();

            return service.QRCode(data);
        }
    }
}
