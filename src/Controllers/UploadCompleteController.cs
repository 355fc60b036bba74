/*
 * Receives a JSON array of upload rows and turns it into UploadData objects. It rejects a batch of
 * more than 1000 rows, or any row that fails its data-annotation rules, and only then passes the
 * original array to UploadCompleteService to be stored.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace dalteVo.Controllers
{
    public class UploadCompleteController : ApiController
    {
        [HttpPost] // 上傳檔案後，進行戳戳樂判斷的動作
        public JObject Post([FromBody]JArray data)
        {
            // api/UploadComplete

            JObject retData = new JObject();

            // A null body skips every step and returns an empty JObject. An empty array passes
            // validation and reaches the service, which answers E001.
            List<Models.UploadData> details = data?.ToObject<List<Models.UploadData>>();
            if (details != null)
            {
                //檢查資料上限1000
                if (details.Count > 1000)
                {
                    retData["code"] = "E004";
                    retData["msg"] = "傳入資料上限1000筆";
                    return retData;
                }

                var results = new List<ValidationResult>();
                int rowid = 1;
                foreach (Models.UploadData d in details)
                {
                    //資料驗證
                    var context = new ValidationContext(d, serviceProvider: null, items: null);
                    if (!Validator.TryValidateObject(d, context, results, true))
                    {
                        retData["code"] = "E003";
                        // rowid counts from 1, so a bad third row gives "rowid:3, [...]" with that
                        // row's member names and messages. Returning at the first bad row means
                        // the shared results list holds only that row's errors.
                        retData["msg"] = string.Format("rowid:{0}, {1}", rowid, JsonConvert.SerializeObject(results.Select(c => new { c.MemberNames, c.ErrorMessage }).ToList()));
                        return retData;
                    }
                    rowid++;
                }

                //DB Data
                UploadCompleteService api = new UploadCompleteService();
                retData = api.uploadData(data);

            }

            return retData;
        }


    }
}
