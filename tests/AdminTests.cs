/*
 * Exercises the admin actions over HTTP. Each test seeds its own rows straight into the database
 * with Sql, calls an action through Post, and checks the answer code, the totals and page counts,
 * or the rows decoded from the datas JSON string. Random ids, days and unit names keep rows from
 * earlier runs out of the counts.
 */
using Xunit;
using static Api;

public class AdminTests
{
    [Fact]
    public void UserLogin_takes_only_a_fixed_account_with_its_password()
    {
        // Only this account with the matching password gives 0000, and the same account with
        // another password gives E001.
        Assert.Equal("0000", Post("Admin/UserLogin", new { UserID = "braronia", UserPW = "<PASSWORD_1>" }).Code());
        Assert.Equal("E001", Post("Admin/UserLogin", new { UserID = "braronia", UserPW = "<PASSWORD_2>" }).Code());
    }

    [Fact]
    public void getUserLog_counts_under_each_filter_and_pages_newest_first()
    {
        string id = NewUser();
        // 55 rows on 2001-01-01 (ad_id 7 for the first 5, card1 on 3 of them, card2 on one), one on 2001-01-02
        Sql(@"INSERT INTO TransLog (open_id, ad_id, finishtime, card1, card2, InDBDT)
              SELECT @id, IF(seq <= 5, 7, 8), NOW(), IF(seq <= 3, '1', '0'), IF(seq = 4, '1', '0'),
                     IF(seq = 56, '2001-01-02 12:00:00', '2001-01-01 00:00:00' + INTERVAL seq MINUTE) FROM seq_1_to_56", ("@id", id));
        (int, int) Count(object filter)
        {
            // With type 0 the action only counts. It answers totals and pages, where pages is
            // totals over 50 rounded up, so 56 gives 2 and 5 gives 1.
            var answer = Post("Admin/getUserLog", filter);
            Assert.Equal("0000", answer.Code());
            return ((int)answer["totals"], (int)answer["pages"]);
        }
        Assert.Equal((56, 2), Count(new { type = "0", open_id = id }));
        Assert.Equal((1, 1), Count(new { type = "0", open_id = id, startDate = "2001-01-02" }));
        // endDate takes in the whole day, so the 55 rows from 00:01 to 00:55 on 2001-01-01 all
        // count and only the 2001-01-02 row drops out.
        Assert.Equal((55, 2), Count(new { type = "0", open_id = id, endDate = "2001-01-01" }));
        Assert.Equal((5, 1), Count(new { type = "0", open_id = id, ad_id = "7" }));
        // card 0 counts rows with neither card flag: 56 minus the 3 with card1 and the one with
        // card2 leaves 52.
        Assert.Equal((52, 2), Count(new { type = "0", open_id = id, card = "0" }));
        Assert.Equal((3, 1), Count(new { type = "0", open_id = id, card = "1" }));
        Assert.Equal((1, 1), Count(new { type = "0", open_id = id, card = "2" }));

        // With type 1 the action pages 50 rows, newest first, and rowid numbers rows from oldest
        // (1) to newest (56). Page 1 therefore runs from 56, the 2001-01-02 row, down to 7, and
        // page 2 holds the last 6.
        var first = Datas(Post("Admin/getUserLog", new { type = "1", open_id = id, total = "56", page = "1" }));
        Assert.Equal(50, first.Count);
        Assert.Equal(56, (int)first[0]["rowid"]);
        Assert.Equal("2001-01-02T12:00:00", (string)first[0]["InDBDT"]);
        Assert.Equal(7, (int)first[49]["rowid"]);
        Assert.Equal(6, Datas(Post("Admin/getUserLog", new { type = "1", open_id = id, total = "56", page = "2" })).Count);
    }

    [Fact]
    public void getTrackingLog_sums_game_points_by_day_and_game()
    {
        // An eight-digit day starting with 19 that other runs are unlikely to reuse, so only this
        // test's rows pass the filter below.
        string day = "19" + Random.Shared.Next(100000, 999999);
        Sql("INSERT INTO GamePointList (open_id, ad_id, opddate, beans1, beans2) VALUES ('a', 23, @d, 2, 1), ('b', 23, @d, 3, 0), ('a', 24, @d, 0, 5)", ("@d", day));
        var rows = Datas(Post("Admin/getTrackingLog", new { })).Where(r => (string)r["opddate"] == day).ToList();
        Assert.Equal(2, rows.Count);
        var game1 = rows.Single(r => (int)r["ad_id"] == 23);
        // Rows group by day and ad_id: game 23 has 2 plays, with beans1 2+3=5 and beans2 1+0=1.
        Assert.Equal((2, 5, 1), ((int)game1["plays"], (int)game1["beans1"], (int)game1["beans2"]));
    }

    [Fact]
    public void getInviteLog_numbers_codes_by_unit_and_code_with_their_counts()
    {
        string unit = "U" + Guid.NewGuid().ToString("N")[..8];
        // The codes go in as b then a but come back as a then b with consecutive rowids, so the
        // numbering follows code order within the unit.
        Sql("INSERT INTO InviteCodeList (UnitName, invitecode, usecount) VALUES (@u, CONCAT(@u, 'b'), 2), (@u, CONCAT(@u, 'a'), 0)", ("@u", unit));
        var rows = Datas(Post("Admin/getInviteLog", new { })).Where(r => (string)r["UnitName"] == unit).ToList();
        Assert.Equal(new[] { unit + "a", unit + "b" }, rows.Select(r => (string)r["invitecode"]));
        Assert.Equal((int)rows[0]["rowid"] + 1, (int)rows[1]["rowid"]);
        Assert.Equal(2, (int)rows[1]["usecount"]);
    }
}
