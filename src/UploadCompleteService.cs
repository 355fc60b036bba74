/*
 * Stores a whole validated upload batch as a single row. The array is serialized back to JSON and
 * inserted into a holding table together with the caller's IP and the row count, and the outcome
 * is reported as a code/msg JObject.
 */
using msDBAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace dalteVo
{
    public class UploadCompleteService
    {
        /// <summary>
        /// This one reply object is used by both the early return and the later branches. When the
        /// insert affects no rows and throws nothing, the reply comes back empty.
        /// </summary>
        JObject retMsg = new JObject();
        msDBModule dbm = new msDBModule();

        public JObject uploadData(JArray data)
        {

            if (data == null || data.Count() == 0)
            {
                retMsg["code"] = "E001";
                retMsg["msg"] = "無資料";
                return retMsg;
            }

            string sql = " insert into TransDataTmp (datalist, SendIP, DataCount) values (@datalist, @SendIP, @DataCount)";

            try
            {
                int iData = dbm.ExecuteNonQuery(sql, new SqlParameter[] {
                    new SqlParameter("datalist", JsonConvert.SerializeObject(data)),
                    new SqlParameter("@SendIP", GetIp()),
                    new SqlParameter("@DataCount", data.Count())
                });

                if (iData > 0)
                {
                    retMsg["code"] = "0000";
                    retMsg["msg"] = "成功";
                }

            }
            catch (Exception ex)
            {
                msCommFunc.msLog.Error("[uploadData] [失敗] ", ex.ToString());
                retMsg["code"] = "E001";
                retMsg["msg"] = "交易執行失敗";
            }

            return retMsg;
        }

        public static string GetIp()
        {
            // The forwarded-for header is used when a proxy sets it, and it is stored as received.
            // Without it, the direct peer address is used instead.
            string result = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (string.IsNullOrEmpty(result))
            {
                result = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            }
            return result;
        }

    }
}
