/*
 * Tests the UploadComplete batch action. A valid batch is stored raw, turned into task records and
 * paid out in beans, and a bad batch is refused with the failing row named. The Swagger document
 * must list every action.
 */
using Xunit;
using static Api;

public class UploadTests
{
    /// <summary>
    /// Timestamps are the current time at UTC+8.
    /// </summary>
    static object Row(string id, string ad_id) => new { open_id = id, brand_id = "3", ad_id, timestamp = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss") };

    [Fact]
    public void A_valid_batch_is_stored_and_becomes_task_records_with_their_beans()
    {
        string id = NewUser();
        Sql("REPLACE INTO MissionList (ad_id, title, beans1, beans2) VALUES (21, 'Task', 2, 1)");
        Assert.Equal("0000", Post("UploadComplete", new[] { Row(id, "21"), Row(id, "21") }).Code());
        // The raw batch lands in TransDataTmp with the caller's IP and row count. Two rows of
        // mission 21, worth 2 and 1 beans each, give 4/2.
        Assert.Equal("127.0.0.1/2", Sql("SELECT CONCAT(SendIP, '/', DataCount) FROM TransDataTmp WHERE datalist LIKE CONCAT('%', @id, '%')", ("@id", id)));
        Assert.Equal(2L, Sql("SELECT COUNT(*) FROM TransLog WHERE open_id = @id AND ad_id = 21 AND brand_id = '3'", ("@id", id)));
        Assert.Equal("4/2", Beans(id));
    }

    [Fact]
    public void A_batch_that_breaks_the_models_rules_or_the_limit_is_refused()
    {
        var bad = Post("UploadComplete", new[] { Row("x", "21"), Row("x", "22") });
        Assert.Equal("E003", bad.Code());
        // The first error reported is row 2, whose ad_id 22 breaks a rule. A batch of 1001 rows
        // gets E004 instead.
        Assert.StartsWith("rowid:2", (string)bad["msg"]);
        Assert.Contains("ad_id", (string)bad["msg"]);
        Assert.Equal("E004", Post("UploadComplete", Enumerable.Repeat(Row("x", "1"), 1001)).Code());
    }

    [Fact]
    public void The_API_description_lists_every_action()
    {
        // Only v1 is served: its title must be dalteVo and each action must appear as a POST path,
        // while v2 answers 404.
        var doc = System.Text.Json.Nodes.JsonNode.Parse(Get("swagger/docs/v1").Content.ReadAsStringAsync().Result);
        Assert.Equal("dalteVo", (string)doc["info"]["title"]);
        foreach (var path in new[] { "/Admin/getUserLog", "/Admin/UserLogin", "/Admin/getTrackingLog", "/Admin/getInviteLog", "/User/getBGO", "/User/APPUserLogin",
            "/User/WebUserLogin", "/User/getUserMission", "/User/getUserData", "/User/getUserTransLog", "/User/InviteCodeRecord", "/User/GameCheck",
            "/User/GameRecord", "/User/CampaignReceive", "/User/QRCode", "/UploadComplete/Post" })
            Assert.NotNull(doc["paths"][path]["post"]);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, Get("swagger/docs/v2").StatusCode);
    }
}
