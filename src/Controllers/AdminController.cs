/*
 * Exposes four POST actions that each create an AdminService and return its JObject reply
 * unchanged. All reading of the request body, checking and database work happen inside that
 * service, and the controller itself keeps no state between requests.
 */
using msDBAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Web.Http;

namespace dalteVo.Controllers
{
    public class AdminController : ApiController
    {
        /// <summary>
        /// 取得Log
        /// </summary>
        /// <returns></returns> 
        [HttpPost]
        public JObject getUserLog([FromBody] JObject data)
        {
            // A new service instance is made on each call, so the service's instance fields start
            // fresh for every request.
            AdminService api = new AdminService();
            return api.getUserLog(data);
        }

        /// <summary>
        /// 用戶登入
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JObject UserLogin([FromBody] JObject data)
        {
            AdminService api = new AdminService();
            return api.UserLogin(data);
        }

        /// <summary>
        /// 取得GamePortint
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JObject getTrackingLog([FromBody] JObject data)
        {
            AdminService api = new AdminService();
            return api.getTrackingLog(data);
        }

        /// <summary>
        /// 取得InviteLog
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JObject getInviteLog([FromBody] JObject data)
        {
            AdminService api = new AdminService();
            return api.getInviteLog(data);
        }

    }
}
