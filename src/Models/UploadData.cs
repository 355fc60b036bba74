/*
 * Defines one upload row whose four string fields carry Required, MaxLength and Range rules, which
 * the upload controller checks with Validator. The Range rules compare the string as a whole
 * number, so a brand_id of "8" passes and "9" fails.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace dalteVo.Models
{
    public class UploadData
    {
        /// <summary>
        /// 玩家open_id
        /// </summary>
        [Required(ErrorMessage = "open_id 為必填欄位")]
        [MaxLength(100, ErrorMessage = "open_id最多輸入100個字")]
        public string open_id { get; set; }

        /// <summary>
        /// 玩家行為
        /// </summary>
        [Required(ErrorMessage = "brand_id 為必填欄位")]
        [Range(1, 8 , ErrorMessage = "品牌錯誤")]
        public string brand_id { get; set; }

        /// <summary>
        /// 行為代號
        /// </summary>
        [Required(ErrorMessage = "ad_id 為必填欄位")]
        [Range(1, 21 , ErrorMessage = "任務代號錯誤")]
        public string ad_id { get; set; }

        /// <summary>
        /// 達成時間
        /// </summary>
        [Required(ErrorMessage = "timestamp 為必填欄位")]
        public string timestamp { get; set; }

    }
}
