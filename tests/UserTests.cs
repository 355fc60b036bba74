/*
 * Tests the User actions end to end. Users are created straight in the database, and key-checked
 * calls go through As with a valid open_Key. Each test checks answer codes and the beans or rows
 * left behind. Times are built at UTC+8, matching the clock the game windows are judged by.
 */
using Xunit;
using static Api;

public class UserTests
{
    static string Today(string time) => DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd ") + time;

    [Fact]
    public void getBGO_gives_the_staging_settings_off_production()
    {
        var answer = Post("User/getBGO", new { });
        Assert.Equal("0000", answer.Code());
        // Here datas is a JSON object rather than a JSON string, so it is read directly instead of
        // through Datas.
        Assert.Equal("YOUR_STG_CLIENT_TOKEN", (string)answer["datas"]["token"]);
        Assert.Equal("YOUR_STG_CLIENT_ID", (string)answer["datas"]["clientid"]);
    }

    [Fact]
    public void getUserData_answers_with_the_right_open_Key_only()
    {
        string id = NewUser(7, 3);
        var row = Datas(Post("User/getUserData", As(id)))[0];
        Assert.Equal(("tester", 7, 3), ((string)row["username"], (int)row["beans1"], (int)row["beans2"]));
        // An open_Key signed over text other than the open_id is refused with 9999.
        Assert.Equal("9999", Post("User/getUserData", new { open_id = id, open_Key = Key(id + "x") }).Code());
    }

    [Fact]
    public void APPUserLogin_hands_out_an_open_Key_that_passes_the_key_check()
    {
        string token = Guid.NewGuid().ToString();
        // The login hands back open_id and open_Key, and that pair passes getUserData's key check.
        // An empty access_token gets 9999.
        var user = Post("User/APPUserLogin", new { access_token = token, username = "Amy" })["datas"];
        var row = Datas(Post("User/getUserData", new { open_id = (string)user["open_id"], open_Key = (string)user["open_Key"] }))[0];
        Assert.Equal("Amy", (string)row["username"]);
        Assert.Equal("9999", Post("User/APPUserLogin", new { access_token = "", username = "Amy" }).Code());
    }

    [Fact]
    public void WebUserLogin_takes_the_user_from_the_id_token()
    {
        // Each new code gives a new user, and the username answered must match the one stored for
        // its open_id. A body with no code gets 9999.
        var user = Post("User/WebUserLogin", new { code = Guid.NewGuid().ToString() })["datas"];
        string id = (string)user["open_id"];
        Assert.False(string.IsNullOrEmpty(id));
        Assert.Equal((string)user["username"], (string)Sql("SELECT username FROM UserData WHERE open_id = @id", ("@id", id)));
        Assert.Equal("9999", Post("User/WebUserLogin", new { }).Code());
    }

    [Fact]
    public void getUserMission_counts_todays_tasks_by_ad_id_and_brand()
    {
        string id = NewUser();
        // With no task records today the answer is E001.
        Assert.Equal("E001", Post("User/getUserMission", As(id)).Code());
        Sql(@"INSERT INTO TransLog (open_id, brand_id, ad_id, finishtime) VALUES (@id, '1', 3, NOW()), (@id, '1', 3, NOW()), (@id, '2', 4, NOW()),
              (@id, '1', 5, NOW() - INTERVAL 1 DAY)", ("@id", id));
        // Yesterday's ad 5 record drops out. All brands together give 3:2 and 4:1, sorted here
        // because the order is not checked, and brand 2 alone gives 4:1.
        Assert.Equal(new[] { "3:2", "4:1" }, Datas(Post("User/getUserMission", As(id))).Select(r => $"{r["ad_id"]}:{r["cnt"]}").Order());
        Assert.Equal(new[] { "4:1" }, Datas(Post("User/getUserMission", As(id, ("brand_id", "2")))).Select(r => $"{r["ad_id"]}:{r["cnt"]}"));
    }

    [Fact]
    public void getUserTransLog_lists_the_users_records_with_their_mission()
    {
        string id = NewUser();
        Sql("REPLACE INTO MissionList (ad_id, title, beans1) VALUES (6, 'Mission six', 1)");
        Sql("INSERT INTO TransLog (open_id, brand_id, ad_id, finishtime) VALUES (@id, '1', 6, NOW())", ("@id", id));
        var rows = Datas(Post("User/getUserTransLog", As(id)));
        // The single record carries its mission's title from MissionList.
        Assert.Equal("Mission six", (string)Assert.Single(rows)["title"]);
    }

    [Fact]
    public void InviteCodeRecord_takes_one_listed_code_per_user()
    {
        string id = NewUser(), code = "I" + Guid.NewGuid().ToString("N")[..8];
        Sql("INSERT INTO InviteCodeList (UnitName, invitecode) VALUES ('unit', @c)", ("@c", code));
        // An unknown code gives E001, the first use gives 0000, and a second use by the same user
        // gives E002, so usecount rises only once.
        Assert.Equal("E001", Post("User/InviteCodeRecord", As(id, ("invitecode", code + "x"))).Code());
        Assert.Equal("0000", Post("User/InviteCodeRecord", As(id, ("invitecode", code))).Code());
        Assert.Equal("E002", Post("User/InviteCodeRecord", As(id, ("invitecode", code))).Code());
        Assert.Equal(1, Sql("SELECT usecount FROM InviteCodeList WHERE invitecode = @c", ("@c", code)));
    }

    [Fact]
    public void Game1_is_checked_signed_recorded_once_a_day()
    {
        string id = NewUser();
        // Game 3 gives E999.
        Assert.Equal("E999", Post("User/GameCheck", As(id, ("game", "3"))).Code());
        // GameCheck hands out a start time and its signature. GameRecord refuses a wrong signature
        // with E999 and pays the given beans on the right one. After that, both actions answer
        // E001 for the rest of the day.
        var check = Post("User/GameCheck", As(id, ("game", "1")));
        Assert.Equal("0000", check.Code());
        var game = As(id, ("game", "1"), ("startTime", (string)check["gametime"]), ("gametimeSHA", "x"), ("beans1", "2"), ("beans2", "5"));
        Assert.Equal("E999", Post("User/GameRecord", game).Code());
        game["gametimeSHA"] = (string)check["gametimeSHA"];
        Assert.Equal("0000", Post("User/GameRecord", game).Code());
        Assert.Equal("2/5", Beans(id));
        Assert.Equal("E001", Post("User/GameCheck", As(id, ("game", "1"))).Code());
        Assert.Equal("E001", Post("User/GameRecord", game).Code());
    }

    [Fact]
    public void Game2_plays_only_in_its_windows()
    {
        string id = NewUser();
        // GameCheck opens only from 12:00 to 12:30 and from 21:00 to 21:30 at UTC+8, ends
        // included, so the expected code depends on when the test runs.
        int now = int.Parse(DateTime.UtcNow.AddHours(8).ToString("HHmm"));
        bool open = (now >= 1200 && now <= 1230) || (now >= 2100 && now <= 2130);
        Assert.Equal(open ? "0000" : "E999", Post("User/GameCheck", As(id, ("game", "2"))).Code());
        string late = Today("13:00:00"), noon = Today("12:10:00");
        // GameRecord judges the window by the signed startTime, not the clock, so 13:00 gives E999
        // and 12:10 gives 0000 at any hour.
        Assert.Equal("E999", Post("User/GameRecord", As(id, ("game", "2"), ("startTime", late), ("gametimeSHA", Key(late)), ("beans1", "0"), ("beans2", "4"))).Code());
        Assert.Equal("0000", Post("User/GameRecord", As(id, ("game", "2"), ("startTime", noon), ("gametimeSHA", Key(noon)), ("beans1", "0"), ("beans2", "4"))).Code());
        Assert.Equal("0/4", Beans(id));
    }

    [Fact]
    public void QRCode_gives_a_live_missions_beans_once()
    {
        string id = NewUser(), campaign = "L" + Guid.NewGuid().ToString("N")[..8];
        Sql("REPLACE INTO MissionList (ad_id, title, beans1, beans2, campaignID) VALUES (31, 'Live', 10, 1, @c)", ("@c", campaign));
        // An empty campaignID gives E001 and an unknown one E002. The first scan pays the
        // mission's 10/1 beans, and a second scan gives E003.
        Assert.Equal("E001", Post("User/QRCode", As(id, ("campaignID", ""))).Code());
        Assert.Equal("E002", Post("User/QRCode", As(id, ("campaignID", campaign + "x"))).Code());
        Assert.Equal("0000", Post("User/QRCode", As(id, ("campaignID", campaign))).Code());
        Assert.Equal("10/1", Beans(id));
        Assert.Equal("E003", Post("User/QRCode", As(id, ("campaignID", campaign))).Code());
    }

    [Fact]
    public void CampaignReceive_pays_a_prize_with_beans_through_the_platform()
    {
        // Prize costs are stored as negative beans, and mission 906 has no token.
        Sql("REPLACE INTO MissionList (ad_id, title, beans1, beans2, campaignID, token) VALUES (905, 'Prize', -20, -40, 'C905', 'k905'), (906, 'Unset', -1, -1, 'C906', NULL)");
        string rich = NewUser(25, 30), poor = NewUser(25, 30);
        // An unknown ad_id or bean 3 gives E004, and the mission without a token gives E003. A
        // user short of the 40 beans2 that bean 2 costs gives E002.
        Assert.Equal("E004", Post("User/CampaignReceive", As(rich, ("ad_id", "900"), ("bean", "1"))).Code());
        Assert.Equal("E004", Post("User/CampaignReceive", As(rich, ("ad_id", "905"), ("bean", "3"))).Code());
        Assert.Equal("E003", Post("User/CampaignReceive", As(rich, ("ad_id", "906"), ("bean", "1"))).Code());
        Assert.Equal("E002", Post("User/CampaignReceive", As(poor, ("ad_id", "905"), ("bean", "2"))).Code());
        // Paying 20 beans1 from 25 leaves 5/30. The receiveGroupID the platform answered is kept
        // on the TransLog record and inside CampaignLog's stored response.
        Assert.Equal("0000", Post("User/CampaignReceive", As(rich, ("ad_id", "905"), ("bean", "1"))).Code());
        Assert.Equal("5/30", Beans(rich));
        string group = (string)Sql("SELECT receiveGroupID FROM TransLog WHERE open_id = @id AND ad_id = 905", ("@id", rich));
        Assert.Contains(group, (string)Sql("SELECT response FROM CampaignLog WHERE open_id = @id AND body LIKE '%C905%'", ("@id", rich)));
    }
}
