/*
 * Serves the admin back end: user transaction log queries with filtering and paging, password
 * login against app settings, and full listings of the tracking and invite-code tables. Each
 * method reads fields from the request JObject with CommFunc.getObjData, runs SQL through the
 * shared msDBModule, and fills the shared retMsg with code "0000" on success or "E001" on failure.
 * getUserLog answers two kinds of call: type "0" returns the row count and page count, and a call
 * with any other type needs that count as total to pick one 50-row page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using msCommFunc;
using msDBAPI;
using System.Data.SqlClient;
using System.Data;

namespace dalteVo
{
    public class AdminService
    {
        /// <summary>
        /// Shared by every method of an instance: each writes code, msg and sometimes datas into
        /// this one object and returns it, so keys set by an earlier call on the same instance
        /// remain.
        /// </summary>
        JObject retMsg = new JObject();
        /// <summary>
        /// ExecuteQuery stores each result in dbDataSet under the table name passed to it.
        /// </summary>
        msDBModule dbm = new msDBModule();
        public JObject getUserLog(JObject data) {
           
            string type = CommFunc.getObjData(data, "type");
            string startDate = CommFunc.getObjData(data, "startDate");
            string endDate = CommFunc.getObjData(data, "endDate");
            string open_id = CommFunc.getObjData(data, "open_id");
            string ad_id = CommFunc.getObjData(data, "ad_id");
            string card = CommFunc.getObjData(data, "card");
            // Missing or non-numeric values parse to 0 (see CommFunc.parseInt).
            int total = CommFunc.parseInt(CommFunc.getObjData(data, "total"));
            int page = CommFunc.parseInt(CommFunc.getObjData(data, "page"));

            // Pages count back from the newest row: with total=120, page 1 gives rows 71 to 120,
            // and page 3 gives -29 to 20, which the between filter reduces to rows 1 to 20.
            var rowstart = (total - 50 * page) + 1;
            var rowend = total - 50*(page-1);
            List<String> list = new List<string>();
            // Extends date-only input to the first and last second of its day, so rows from the
            // end date itself are included.
            if (!String.IsNullOrEmpty(startDate)) startDate += " 00:00:00";
            if (!String.IsNullOrEmpty(endDate)) endDate += " 23:59:59";
            
            if (!String.IsNullOrEmpty(startDate)) list.Add(" InDBDT >= @startDate");
            if (!String.IsNullOrEmpty(endDate)) list.Add(" InDBDT <= @endDate ");
            if (!String.IsNullOrEmpty(open_id)) list.Add(" open_id = @open_id ");
            if (!String.IsNullOrEmpty(ad_id)) list.Add(" ad_id = @ad_id ");
            // card is compared with fixed literals rather than a parameter; values other than 0, 1
            // and 2 add no filter.
            if (!String.IsNullOrEmpty(card)) {
                if (card == "0") list.Add(" card1 ='0' and card2 ='0'  ");
                else if (card == "1") list.Add(" card1 ='1' ");
                else if (card == "2") list.Add(" card2 ='1' ");
            }

            // Conditions are joined with and; with no filters the query covers every row.
            string whereExpr = ""; 
            if (list.Count > 0)
            {
                whereExpr = " Where " + string.Join(" and ", list);
            }
            
            string sqlCmd = "" ;
            try
            {
                if (type == "0")
                {
                    //計算總數
                    sqlCmd = String.Format( "Select count(1) from TransLog {0}", whereExpr);
                    SqlParameter[] sqlParameter =
                     {
                           new SqlParameter ("@startDate", startDate),  
                           new SqlParameter ("@endDate", endDate),
                           new SqlParameter ("@open_id", open_id),
                           new SqlParameter ("@ad_id", ad_id)
                    };

                    int totals = CommFunc.parseInt(dbm.objExecuteQuery(sqlCmd, sqlParameter).ToString());
                    retMsg["code"] = "0000";
                    retMsg["msg"] = "成功";
                    retMsg["totals"] = totals;
                    // Rounds up to whole 50-row pages: 120 totals gives 3, 100 gives 2.
                    retMsg["pages"] = totals % 50 == 0 ? totals / 50 : totals / 50 + 1;
                } else
                {                    
                    // Rows are numbered oldest first by InDBDT, then the selected window is
                    // returned newest first.
                    sqlCmd = String.Format( "Select * from(Select ROW_NUMBER() OVER (ORDER BY InDBDT ASC) as rowid, * from [vw_UserTransLog] {0}) a\r\n" +
                                        "                                    where rowid between @rowstart and @rowend\r\n" +
                                        "                                    ORDER BY rowid desc", whereExpr);
                    #region 執行Query
                    dbm.ExecuteQuery("TransLog", sqlCmd, 
                        new SqlParameter("@startDate", startDate),   
                        new SqlParameter("@endDate", endDate),  
                        new SqlParameter("@open_id", open_id),   
                        new SqlParameter("@ad_id", ad_id),
                        new SqlParameter("@rowstart", rowstart),   
                        new SqlParameter("@rowend", rowend)
                    );
                    #endregion
                    // This name must match the first argument given to ExecuteQuery.
                    DataTable dtTransLog = dbm.dbDataSet.Tables["TransLog"];
                    retMsg["code"] = "0000";
                    retMsg["msg"] = "成功";
                    // datas is a JSON string holding the rows, not a nested JSON array, so clients
                    // must parse it again.
                    retMsg["datas"] = JsonConvert.SerializeObject(dtTransLog);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported only as E001; the exception text stays in the
                // log.
                msLog.Error(new string[] { "[getUserLog] [失敗] ", ex.ToString() });
                retMsg["code"] = "E001";
                retMsg["msg"] = "失敗";
                return retMsg;
            }
            return retMsg;
        }
        public JObject UserLogin(JObject data)
        {
            string userID = CommFunc.getObjData(data, "UserID");
            string userPW = CommFunc.getObjData(data, "UserPW");
            // The password is looked up per user under the setting AdminPW:<UserID>; an unknown
            // UserID gives null and fails even with an empty password.
            string adminPW = System.Configuration.ConfigurationManager.AppSettings["AdminPW:" + userID];
            if (adminPW != null && userPW == adminPW)
            {
                retMsg["code"] = "0000";
                retMsg["msg"] = "成功";
            }
            else
            {
                retMsg["code"] = "E001";
                retMsg["msg"] = "登入失敗";
            }
            return retMsg; 
        }

        public JObject DownloadExcel_Log(JObject data)
        {
            retMsg["code"] = "0000";
            retMsg["msg"] = "成功";
            return retMsg;
        }

        public JObject getTrackingLog(JObject data)
        {
            try
            {
                string sqlCmd = "Select * from vm_TrackingLog";
                dbm.ExecuteQuery("TrackingLog", sqlCmd);
                DataTable dtTrackingLog = dbm.dbDataSet.Tables["TrackingLog"];
                retMsg["code"] = "0000";
                retMsg["msg"] = "成功";
                retMsg["datas"] = JsonConvert.SerializeObject(dtTrackingLog);
            }
            catch (Exception ex)
            {
                msLog.Error(new string[] { "[getTrackingLog] [失敗] ", ex.ToString() });
                retMsg["code"] = "E001";
                retMsg["msg"] = "失敗";
                return retMsg;
            }
            return retMsg;
        }

        public JObject getInviteLog(JObject data)
        {
            try
            {
                // rowid numbers the codes by UnitName then invitecode, giving clients a fixed
                // display order.
                string sqlCmd = "Select ROW_NUMBER() OVER (ORDER BY [UnitName], [invitecode] ASC) as rowid, * from InviteCodeList";
                dbm.ExecuteQuery("InviteCodeList", sqlCmd);
                DataTable dtInviteCodeList = dbm.dbDataSet.Tables["InviteCodeList"];
                retMsg["code"] = "0000";
                retMsg["msg"] = "成功";
                retMsg["datas"] = JsonConvert.SerializeObject(dtInviteCodeList);
            }
            catch (Exception ex)
            {
                msLog.Error(new string[] { "[getInviteLog] [失敗] ", ex.ToString() });
                retMsg["code"] = "E001";
                retMsg["msg"] = "失敗";
                return retMsg;
            }
            return retMsg;
        }
    }
}
