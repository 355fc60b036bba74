/*
 * Handles player requests: each method reads fields from the incoming JObject with
 * CommFunc.getObjData, runs SQL or a stored procedure through the instance's msDBModule, and
 * returns the instance's retMsg filled with a code, a msg and sometimes datas. Query rows are read
 * back from dbm.dbDataSet under the table name passed to ExecuteQuery. GameCheck and GameRecord
 * work as a pair: the first issues a start time with an HMAC signature, and the second accepts a
 * result only when that signature matches. CampaignReceive checks the bean balance, calls the
 * campaign API, books a success through a stored procedure and logs the exchange.
 */
using msCommFunc;
using msDBAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace dalteVo
{
    public class UserService
    {
        /// <summary>
        /// One reply object per instance, written by whichever method is called. Its keys are never
        /// cleared, so a reused instance can still carry "datas" or "gametime" from an earlier
        /// call.
        /// </summary>
        JObject retMsg = new JObject();
        /// <summary>
        /// Holds the data set that each ExecuteQuery fills under the given table name. The methods
        /// read their rows from it right after each call.
        /// </summary>
        msDBModule dbm = new msDBModule();

        /// <summary>
        /// 用戶登入
        /// </summary>
        /// <returns></returns>
        public JObject UserLogin(JObject data)
        {

            string open_id = CommFunc.getObjData(data, "open_id");
            string username = CommFunc.getObjData(data, "username");

            string sql = "EXEC sp_UserLogin @open_id = @open_id_in, @username = @username_in";

            try
            {
                // The affected-row count is thrown away, so any run of the procedure that throws
                // nothing is reported as success.
                dbm.ExecuteNonQuery(sql, new SqlParameter[]
                {
                    new SqlParameter("@open_id_in", open_id),
                    new SqlParameter("@username_in", username),
                });

                retMsg["code"] = "0000";
                retMsg["msg"] = "成功";

            }
            catch (Exception ex)
            {
                msLog.Error("[UserLogin] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 取得用戶資訊
        /// </summary>
        /// <returns></returns>
        public JObject getUserData(JObject data)
        {

            string open_id = CommFunc.getObjData(data, "open_id");
            
            
            string sql = "select username, beans1, beans2 from UserData where open_id=@open_id";

            try
            {
                // A positive return is taken to mean the user was found. The rows themselves are
                // then read from the "UserData" table of the data set.
                int iRet = dbm.ExecuteQuery("UserData", sql, new SqlParameter[]
                {
                    new SqlParameter("@open_id", open_id),
                });

                if (iRet > 0)
                {
                    DataTable dtTmp = dbm.dbDataSet.Tables["UserData"];
                    retMsg["code"] = "0000";
                    retMsg["msg"] = "成功";
                    // SerializeObject returns a string, so "datas" holds the table as JSON text
                    // (an array of row objects) that the client must parse a second time.
                    retMsg["datas"] = JsonConvert.SerializeObject(dtTmp);
                }
                else
                {
                    retMsg["code"] = "E001";
                    retMsg["msg"] = "查無用戶資料";
                }

            }
            catch (Exception ex)
            {
                msLog.Error("[getUserData] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 取得用戶任務資訊
        /// </summary>
        /// <returns></returns>
        public JObject getUserMission(JObject data)
        {
            string open_id = CommFunc.getObjData(data, "open_id");
            string brand_id = CommFunc.getObjData(data, "brand_id"); //如果需要加上品牌判斷放入品牌代號
            string startDate, endDate, brand_f, data_sql;

            // Today's date in UTC+8, from the server clock converted to UTC. At 17:30 UTC this
            // already reads as the following day, because 17:30 plus 8 hours is 01:30.
            DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();
            dt = dt.AddHours(8);
            startDate = dt.ToString("yyyy-MM-dd");

            // The clock is read again for the end bound, which is the next UTC+8 day. The window
            // therefore runs from the start of today to the start of tomorrow, and BETWEEN
            // includes both ends.
            dt = DateTime.Now;
            dt = dt.ToUniversalTime();
            dt = dt.AddHours(8);
            dt = dt.AddDays(1);
            endDate = dt.ToString("yyyy-MM-dd");

            brand_f = "";
            // The brand filter is added only when a brand_id is given, but the @brand_id parameter
            // is passed either way.
            if (!string.IsNullOrEmpty(brand_id))
            {
                brand_f = " and brand_id=@brand_id";
            }

            data_sql = @"select ad_id, count(1) cnt from TransLog where open_id=@open_id {0}
                                        and card1=0 and card2=0 --因認同卡被拆成不同紀錄，只篩選原任務完成
                                        and finishtime between @startDate and @endDate and InDBDT between @startDate and @endDate group by ad_id";

            // The placeholder receives either nothing or the fixed filter text, and the brand
            // value itself stays a bound parameter. The query returns one row per ad_id with its
            // count for today.
            data_sql = string.Format(data_sql, brand_f);

            try
            {
                int iRet = dbm.ExecuteQuery("TransLog", data_sql, new SqlParameter[]
                {
                    new SqlParameter("@open_id", open_id),
                    new SqlParameter("@brand_id", brand_id),
                    new SqlParameter("@startDate", startDate),
                    new SqlParameter("@endDate", endDate),
                });

                if (iRet > 0)
                {
                    DataTable dtTmp = dbm.dbDataSet.Tables["TransLog"];
                    retMsg["code"] = "0000";
                    retMsg["msg"] = "成功";
                    retMsg["datas"] = JsonConvert.SerializeObject(dtTmp);
                }
                else
                {
                    retMsg["code"] = "E001";
                    retMsg["msg"] = "查無用戶資料";
                }

            }
            catch (Exception ex)
            {
                msLog.Error("[getUserMission] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 取得用戶記錄內容
        /// </summary>
        /// <returns></returns>
        public JObject getUserTransLog(JObject data)
        {

            string open_id = CommFunc.getObjData(data, "open_id");


            // Rows come newest first by InDBDT, and all columns of the view are passed through
            // into "datas".
            string sql = "Select * from vw_UserTransLog Where open_id=@open_id order by InDBDT desc";

            try
            {
                int iRet = dbm.ExecuteQuery("UserTransLog", sql, new SqlParameter[]
                {
                    new SqlParameter("@open_id", open_id),
                });

                if (iRet > 0)
                {
                    DataTable dtTmp = dbm.dbDataSet.Tables["UserTransLog"];
                    retMsg["code"] = "0000";
                    retMsg["msg"] = "成功";
                    retMsg["datas"] = JsonConvert.SerializeObject(dtTmp);
                }
                else
                {
                    retMsg["code"] = "E001";
                    retMsg["msg"] = "查無用戶資料";
                }

            }
            catch (Exception ex)
            {
                msLog.Error("[getUserTransLog] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 輸入認同碼
        /// </summary>
        /// <returns></returns>
        public JObject InviteCodeRecord(JObject data)
        {

            string open_id = CommFunc.getObjData(data, "open_id");
            string invitecode = CommFunc.getObjData(data, "invitecode");

            string sql = "EXEC sp_InveiteCode @open_id = @open_id_in, @invitecode = @invitecode_in";

            try
            {
                // The return count is ignored; the procedure's first result row supplies the
                // reply, with column 0 as code and column 1 as msg. If no row comes back, Rows[0]
                // throws and the catch turns it into E999.
                dbm.ExecuteQuery("retTable", sql, new SqlParameter[]
                {
                    new SqlParameter("@open_id_in", open_id),
                    new SqlParameter("@invitecode_in", invitecode),
                });

                DataTable dtTmp = dbm.dbDataSet.Tables["retTable"];
                retMsg["code"] = dtTmp.Rows[0][0].ToString();
                retMsg["msg"] = dtTmp.Rows[0][1].ToString();
            }
            catch (Exception ex)
            {
                msLog.Error("[InviteCodeRecord] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 戳戳樂與抽抽樂遊戲接受前確認
        /// </summary>
        /// <returns></returns>
        public JObject GameCheck(JObject data)
        {

            try
            {

                string game = CommFunc.getObjData(data, "game"); // 1戳戳樂 2抽抽樂
                string open_id = CommFunc.getObjData(data, "open_id");
                string ad_id = "";
                string sql;
                int iCount;
                DateTime CreateDate;
                // The current time in UTC+8. It serves as the play-window check, as today's date
                // key and as the signed start time.
                CreateDate = DateTime.Now;
                CreateDate = CreateDate.ToUniversalTime();
                CreateDate = CreateDate.AddHours(8);


                // Only game "1" or "2" is accepted; any other value stops here.
                if (game != "1" && game != "2")
                {
                    retMsg["code"] = "E999";
                    retMsg["msg"] = "交易錯誤";
                    return retMsg;
                }

                sql = @"  Select count(1) from GamePointList Where open_id=@open_id and opddate=@opddate and ad_id=@ad_id";

                // The game decides which ad_id is counted in GamePointList: "23" for game 1 and
                // "24" for game 2.
                if (game == "1")
                {
                    ad_id = "23";
                }
                else
                {
                    //判斷抽抽樂時間只有在中午12:00~12:30與晚上21:00~21:30才符合資格
                    ad_id = "24";
                    // HHmm read as a number gives a four-digit clock value. 12:15 becomes 1215,
                    // which is inside 1200–1230, so play goes on. 12:31 becomes 1231 and 20:59
                    // becomes 2059, both outside the two windows, so the request is refused. Both
                    // ends are inclusive, so the whole minute of 12:30 still counts.
                    int iDate = CommFunc.parseInt(CreateDate.ToString("HHmm"));
                    if ((iDate < 1200 || iDate > 1230) && (iDate < 2100 || iDate > 2130))
                    {
                        retMsg["code"] = "E999";
                        retMsg["msg"] = "今⽇灑⾖時間還沒開啟喔！";
                        return retMsg;
                    }
                }

                // Counts today's GamePointList rows for this player and game, using the yyyyMMdd
                // date as the key. Any existing row ends the request with E001.
                iCount = CommFunc.parseInt(dbm.objExecuteQuery(sql, new SqlParameter[] {
                        new SqlParameter("@open_id",open_id),
                        new SqlParameter("@opddate",CreateDate.ToString("yyyyMMdd")),
                        new SqlParameter("@ad_id",ad_id),
                }).ToString());
                if (iCount > 0)
                {
                    retMsg["code"] = "E001";
                    retMsg["msg"] = "今⽇已結算！";
                    return retMsg;
                }

                retMsg["code"] = "0000";
                retMsg["msg"] = "成功";
                // The signature covers exactly the gametime string below. GameRecord recomputes it
                // over the startTime the client sends back, so the client must return gametime
                // unchanged.
                retMsg["gametimeSHA"] = CommFunc.HMACSHA256(CreateDate.ToString("yyyy-MM-dd HH:mm:ss"), CommFunc.hmacKey);
                retMsg["gametime"] = CreateDate.ToString("yyyy-MM-dd HH:mm:ss");

            }
            catch (Exception ex)
            {
                msLog.Error("[GameCheck] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 戳戳樂與抽抽樂遊戲結果記錄
        /// </summary>
        /// <returns></returns>
        public JObject GameRecord(JObject data)
        {

            try
            {

                string game = CommFunc.getObjData(data, "game"); // 1戳戳樂 2抽抽樂
                string open_id = CommFunc.getObjData(data, "open_id");
                string gametimeSHA = CommFunc.getObjData(data, "gametimeSHA");
                string startTime = CommFunc.getObjData(data, "startTime");
                string beans1 = CommFunc.getObjData(data, "beans1");
                string beans2 = CommFunc.getObjData(data, "beans2");

                // The signature is checked first. A startTime that differs from the signed one, or
                // was signed under another hmacKey, gets E999 before any game logic runs.
                if (CommFunc.HMACSHA256(startTime, CommFunc.hmacKey) != gametimeSHA)
                {
                    retMsg["code"] = "E999";
                    retMsg["msg"] = "交易錯誤";
                    return retMsg;
                }

                if (game != "1" && game != "2")
                {
                    retMsg["code"] = "E999";
                    retMsg["msg"] = "交易錯誤";
                    return retMsg;
                }

                string sql = "";
                // Game 1 has no time window here; its result goes straight to sp_Game1.
                if (game == "1")
                {
                    sql = "EXEC sp_Game1 @open_id=@open_id_in, @beans1=@beans1_in, @beans2=@beans2_in";
                }
                else
                {
                    // For game 2 the window is judged on the signed start time, not the current
                    // time. A round started at 12:29 and submitted at 12:35 therefore still
                    // passes.
                    DateTime dt = DateTime.Parse(startTime);
                    int iDate = CommFunc.parseInt(dt.ToString("HHmm"));
                    if ((iDate < 1200 || iDate > 1230) && (iDate < 2100 || iDate > 2130))
                    {
                        retMsg["code"] = "E999";
                        retMsg["msg"] = "今⽇灑⾖時間還沒開啟喔！";
                        return retMsg;
                    }

                    sql = "EXEC sp_Game2 @open_id=@open_id_in, @beans1=@beans1_in, @beans2=@beans2_in";
                }


                // Both bean amounts are passed as the strings received. When a row comes back, the
                // procedure's first row supplies code and msg.
                int iRet = dbm.ExecuteQuery("retTable", sql, new SqlParameter[] {
                        new SqlParameter("@open_id_in",open_id),
                        new SqlParameter("@beans1_in",beans1),
                        new SqlParameter("@beans2_in",beans2),
                });
                if (iRet > 0)
                {
                    DataTable dt = dbm.dbDataSet.Tables["retTable"];
                    retMsg["code"] = dt.Rows[0][0].ToString();
                    retMsg["msg"] = dt.Rows[0][1].ToString();
                }

            }
            catch (Exception ex)
            {
                msLog.Error("[getTrackingLog] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

        /// <summary>
        /// 活動任務領取
        /// </summary>
        /// <returns></returns>
        public JObject CampaignReceive(JObject data)
        {
            string open_id = CommFunc.getObjData(data, "open_id");
            string writebean = CommFunc.getObjData(data, "bean"); //1金豆 2銀豆
            int ad_id = CommFunc.parseInt(CommFunc.getObjData(data, "ad_id"));

            // Only ad_id 901 through 913 with bean "1" or "2" goes on. For example, "905" with
            // bean "2" passes, while "914" or bean "3" returns E004 before any database call.
            if (ad_id < 901 || ad_id > 913 || (writebean != "1" && writebean != "2"))
            {
                retMsg["code"] = "E004";
                retMsg["msg"] = "無兌換獎項";
                return retMsg;
            }

            string sql, reqData;
            string writeurl = "";

            //取得用戶目前可扣豆數量
            sql = "select beans1, beans2 from UserData Where open_id=@open_id";
            // This method has no try/catch, so any exception thrown in it reaches the caller
            // instead of becoming E999.
            int iRet = dbm.ExecuteQuery("UserData", sql, new SqlParameter[] {
                new SqlParameter("@open_id",open_id),
                });
            if (iRet == 0)
            {
                retMsg["code"] = "E001";
                retMsg["msg"] = "查無用戶資料";
                return retMsg;
            }

            //取出任務應扣除的豆數
            sql = "select * from MissionList Where ad_id=@ad_id";
            iRet = dbm.ExecuteQuery("MissionList", sql, new SqlParameter[] {
                new SqlParameter("@ad_id",ad_id),
                });

            if (iRet == 0)
            {
                retMsg["code"] = "E004";
                retMsg["msg"] = "無兌換獎項";
                return retMsg;
            }

            // Both tables are read here, each under its own name in the data set. That is why the
            // two queries above used different table names.
            int userBeans1 = CommFunc.parseInt(dbm.dbDataSet.Tables["UserData"].Rows[0]["beans1"].ToString());
            int userBeans2 = CommFunc.parseInt(dbm.dbDataSet.Tables["UserData"].Rows[0]["beans2"].ToString());
            int missionBeans1 = CommFunc.parseInt(dbm.dbDataSet.Tables["MissionList"].Rows[0]["beans1"].ToString());
            int missionBeans2 = CommFunc.parseInt(dbm.dbDataSet.Tables["MissionList"].Rows[0]["beans2"].ToString());

            // Mission bean values are added to the balance, so a cost is a negative number. A
            // player with 30 gold beans facing a mission beans1 of -50 gets 30 + (-50) = -20,
            // which is below 0, so E002. Only the bean type chosen by writebean is checked.
            if (writebean == "1" && userBeans1 + missionBeans1 < 0)
            {
                retMsg["code"] = "E002";
                retMsg["msg"] = "✽‿您的金豆不足！\n趕快手刀完成任務集豆去~";
                return retMsg;
            }

            if (writebean == "2" && userBeans2 + missionBeans2 < 0)
            {
                retMsg["code"] = "E002";
                retMsg["msg"] = "✽‿您的銀豆不足！\n趕快手刀完成任務集豆去~";
                return retMsg;
            }


            //取得url資訊
            if (CommFunc.checkIsProd())
            {
                writeurl = "https://api.beanfun.com/v2/campaign/receive";
            }
            else
            {
                writeurl = System.Configuration.ConfigurationManager.AppSettings["PlatformStgApi"] + "/v2/campaign/receive";
            }

            string bf_key = dbm.dbDataSet.Tables["MissionList"].Rows[0]["token"].ToString();
            string bf_campaignCode = dbm.dbDataSet.Tables["MissionList"].Rows[0]["campaignID"].ToString();

            JObject sendbody = new JObject();
            sendbody["campaignCode"] = bf_campaignCode;
            sendbody["receiver"] = open_id;

            // The request body is built before this check, but nothing is sent when the mission
            // row lacks its token or campaign code; that case returns E003.
            if (string.IsNullOrEmpty(bf_key) || string.IsNullOrEmpty(bf_campaignCode))
            {
                retMsg["code"] = "E003";
                retMsg["msg"] = "派獎設定錯誤";
                return retMsg;
            }
            // The HMAC of the serialized body is keyed by the mission's token. Serializing the
            // same JObject again for the call produces the same text, so the signature matches the
            // body that is sent.
            reqData = CommFunc.HMACSHA256(JsonConvert.SerializeObject(sendbody), bf_key);

            JObject receiveRes = CommFunc.Connect2WebService(writeurl, "Post", reqData, JsonConvert.SerializeObject(sendbody));
            // The web-service reply carries a status in "code" and a JSON string in "data", which
            // each branch below parses again.
            string status = CommFunc.getObjData(receiveRes, "code");
            string retBody = CommFunc.getObjData(receiveRes, "data");

            if (status == "0000")
            {
                JObject retFeed = JsonConvert.DeserializeObject<JObject>(retBody);
                string receiveGroupID = CommFunc.getObjData(retFeed, "receiveGroupID");

                // The platform's receiveGroupID and the chosen bean type go to sp_CampaignReceive,
                // whose first result row gives the final code and msg.
                sql = "EXEC sp_CampaignReceive @open_id=@open_id_in, @ad_id=@ad_id_in, @receiveGroupID=@receiveGroupID_in, @usebeans=@usebeans_in";
                iRet = dbm.ExecuteQuery("retTable", sql, new SqlParameter[] {
                        new SqlParameter("@open_id_in",open_id),
                        new SqlParameter("@ad_id_in",ad_id),
                        new SqlParameter("@receiveGroupID_in",receiveGroupID),
                        new SqlParameter("@usebeans_in",writebean),
                });
                DataTable dt = dbm.dbDataSet.Tables["retTable"];
                retMsg["code"] = dt.Rows[0][0].ToString();
                retMsg["msg"] = dt.Rows[0][1].ToString();
            }
            else
            {
                JObject response = JsonConvert.DeserializeObject<JObject>(retBody);
                // On failure, the body's "error" field is itself parsed as a JSON object, and its
                // code picks the message. Every failure here returns E005, with a general retry
                // message for codes other than 3720 and 3721.
                JObject row_err = JsonConvert.DeserializeObject<JObject>(CommFunc.getObjData(response, "error"));
                string ret_code = CommFunc.getObjData(row_err, "code");
                retMsg["code"] = "E005";
                if (ret_code == "3720")
                {
                    retMsg["msg"] = "✽‿感謝您踴躍參與\n本活動已發送完畢～";
                }
                else if (ret_code == "3721")
                {
                    retMsg["msg"] = "✽‿哇! 您已戳好戳滿上限次數囉!\n隔壁棚戳戳樂還有好貨趕快去看看!!";
                }
                else
                {
                    retMsg["msg"] = "✽‿很抱歉您的領獎未成功\n請於5分鐘後再嘗試一次";
                }
            }

            // The exchange is logged after either branch, with the sent body and the raw reply.
            // The early returns above (E001 to E004) write no log row.
            sql = "Insert into CampaignLog (open_id, ad_id, body, response) values (@open_id, @ad_id, @body, @response)";
            dbm.ExecuteNonQuery(sql, new SqlParameter[] {
                    new SqlParameter("@open_id",open_id),
                    new SqlParameter("@ad_id",ad_id),
                    new SqlParameter("@body",JsonConvert.SerializeObject(sendbody)),
                    new SqlParameter("@response",retBody),
                });


            return retMsg;

        }

        /// <summary>
        /// 檢查QRCode上的內容
        /// </summary>
        /// <returns></returns>
        public JObject QRCode(JObject data)
        {
            string campaignID = CommFunc.getObjData(data, "campaignID");
            string open_id = CommFunc.getObjData(data, "open_id");

            // A missing campaignID stops here, before any database call.
            if (string.IsNullOrEmpty(campaignID))
            {
                retMsg["code"] = "E001";
                retMsg["msg"] = "直播連結錯誤";
                return retMsg;
            }



            string sql = "EXEC sp_QRCode @open_id = @open_id_in, @campaignID = @campaignID_in";

            try
            {
                // Follows the same reply pattern as InviteCodeRecord: sp_QRCode's first row gives
                // code and msg, and an empty result ends in the catch as E999.
                dbm.ExecuteQuery("retTable", sql, new SqlParameter[]
                {
                    new SqlParameter("@open_id_in", open_id),
                    new SqlParameter("@campaignID_in", campaignID),
                });

                DataTable dtTmp = dbm.dbDataSet.Tables["retTable"];
                retMsg["code"] = dtTmp.Rows[0][0].ToString();
                retMsg["msg"] = dtTmp.Rows[0][1].ToString();
            }
            catch (Exception ex)
            {
                msLog.Error("[InviteCodeRecord] [失敗] ", ex.ToString());
                retMsg["code"] = "E999";
                retMsg["msg"] = "失敗";
            }

            return retMsg;

        }

    }
}
