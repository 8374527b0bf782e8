/*
 * Tests for the main page's home map, shop, territory list, battle history and location setting.
 * Each test seeds players, land or battles into the store, logs a player in, then drives the page
 * with scripted steps and checks the rendered text and the stored rows. The three gps constants
 * place the player on their own cell, on the enemy's cell or on free land.
 */
using System;
using System.Device.Location;
using System.Linq;
using LandOWar.LOWdb;
using Xunit;

// Jobs 4 to 8: the home map, shop, territories, history and location setting of MainPage.
public class MainPageTests : AppTest
{
    // player1's land at (40.01, 50.02) and player2's on the cell north-east of it; (40.03, 50.06) is free.
    private const string OwnCell = "gps 40.0123 50.0311", EnemyCell = "gps 40.0234 50.0511", FreeCell = "gps 40.0345 50.0711";

    /// <summary>
    /// Home1's defenders add to 10+20+30 = 60 and Fort2's to 40+40+40 = 120, the figures the cell
    /// tests expect. Each seeded player starts with 500 gold and 50 of every troop, as the shop
    /// tests confirm.
    /// </summary>
    private void SeedTwoPlayersWithLand()
    {
        SeedPlayer("player1");
        SeedPlayer("player2");
        Seed(new gridOwner { userID = "player1", gridName = "Home1", latitude = 40.01, longitude = 50.02, gridLevel = 1, troop2 = 1, troop3 = 2, quantity1 = 10, quantity2 = 20, quantity3 = 30 },
             new gridOwner { userID = "player2", gridName = "Fort2", latitude = 40.02, longitude = 50.04, gridLevel = 1, troop2 = 1, troop3 = 2, quantity1 = 40, quantity2 = 40, quantity3 = 40 });
    }

    private static readonly DateTime BattleDay = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every battle is placed at Home1's coordinates. Its time is a number of hours after a fixed
    /// UTC base, so tests can set the order and compare local-time text.
    /// </summary>
    private static battle Battle(string attacker, string defender, string winner, int hour)
    {
        return new battle { attackerID = attacker, defenderID = defender, winner = winner, time = BattleDay.AddHours(hour), latitude = 40.01, longitude = 50.02 };
    }

    [Fact]
    public void HomeMap_ShowsTheCellUnderThePlayer_NearbyCastles_AndTheMiniBar()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");

        string home = Page(Do(OwnCell));
        Assert.Contains("GridName_text: Home1 (player1)", home);
        Assert.Contains("attack_BTN: <Manage>", home);
        Assert.Contains("gridLayer: 8 grid lines", home);
        // The pin for land stored at (40.01, 50.02) is expected half a cell further in, at
        // (40.015, 50.03), and centring on the player returns the map to that same point.
        Assert.Contains("pin ../Resources/castle_lvl1g.png at 40.015, 50.03", home);
        Assert.Contains("pin ../Resources/castle_lvl2r.png at 40.025", home);
        Assert.Contains("Gold_text: 500", home);
        Assert.Contains("Troop1_text: 50", home);
        // The mini bar shows the seeded 500 gold and 50 of the first troop.
        Assert.Contains("map1: map at 40.015, 50.03, zoom 14", Do("tap buttonCenter"));
    }

    [Fact]
    public void HomeMap_TellsUnclaimedOwnAndEnemyLand()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");

        string free = Page(Do(FreeCell));
        Assert.Contains("GridName_text: Unclaimed Land", free);
        Assert.Contains("attack_BTN: <Claim It!>", free);
        // Free land gets no defender line, only a claim button.
        Assert.DoesNotContain("GridDef_text", free);
        string own = Page(Do(OwnCell));
        Assert.Contains("GridDef_text: Defending Troops: 60", own);
        Assert.Contains("attack_BTN: <Manage>", own);
        string enemy = Page(Do(EnemyCell));
        Assert.Contains("GridName_text: Fort2 (player2)", enemy);
        Assert.Contains("GridDef_text: Defending Troops: 120", enemy);
        Assert.Contains("attack_BTN: <Attack!>", enemy);
    }

    [Fact]
    public void HomeMap_MovingWhileACellIsLookedUp_ShowsTheNewCell()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");

        // The enemy cell's lookup is still out when the player reaches the free cell.
        GeoCoordinateWatcher.DevicePosition = new GeoCoordinate(40.0234, 50.0511);
        string free = Page(Do(FreeCell));
        Assert.Contains("GridName_text: Unclaimed Land", free);
        Assert.Contains("attack_BTN: <Claim It!>", free);
    }

    [Fact]
    public void HomeMap_AFailedCellLookupIsRetriedAndReported_NeverShownAsUnclaimed()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");

        // With the land table failing, the page reports an error and shows no cell name or button.
        // It must not fall back to treating the cell as unclaimed.
        BreakSet("gridOwners");
        string output = Do(EnemyCell);
        Assert.Contains("MessageBox: Error | Failed to initialize current grid status. Please reload the page.", output);
        Assert.DoesNotContain("Unclaimed Land", output);
        Assert.DoesNotContain("attack_BTN", Page(output));
    }

    [Fact]
    public void Shop_BuyTakesTheGoldAndAddsTheTroops()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");

        // Five of the first troop cost 50, so each costs 10. The whole order of 5, 3 and 2 costs
        // 100.
        string typed = Do("pivot ShopPivot", "type troop0buy 5", "type troop1buy 3", "type troop2buy 2");
        Assert.Contains("troop0cost: 50", typed);
        Assert.Contains("troopTotalcost: Total cost: 100", typed);
        // Buying debits the gold, 500 − 100 = 400, both on screen and in the user row. Each troop
        // row grows by its count: 55, 53 and 52.
        Assert.Contains("gold: 400", Do("tap buy_BTN"));
        Assert.Equal(400, Db.users.ToList().Single(u => u.userID == "player1").gold);
        Assert.Equal(new[] { 55, 53, 52 }, Db.userTroops.ToList().Where(t => t.userID == "player1").Select(t => t.quantity));
        // The home tab reads the reloaded player, so its mini bar shows the new totals.
        string home = Do("pivot HomePivot");
        Assert.Contains("Gold_text: 400", home);
        Assert.Contains("Troop1_text: 55", home);
    }

    [Fact]
    public void Shop_RefusesMoreThanTheGold_ANegativeCount_AndWhatIsNotANumber()
    {
        SeedPlayer("player1");
        LogIn("player1");

        // An order of 25 and 26 costs more than the 500 gold held, so it is refused.
        Assert.Contains("MessageBox: Show me the money... | You don't seem to be able to pay for your request.",
            Do("pivot ShopPivot", "type troop0buy 25", "type troop1buy 26", "tap buy_BTN"));
        // A fractional count is refused as not a whole number. The first field is then shown reset
        // to 0.
        string notANumber = Do("type troop2buy 2.5", "tap buy_BTN");
        Assert.Contains("MessageBox: Wait...What? | Sorrry, but we only accept gold pieces.", notANumber);
        Assert.Contains("troop0buy: [0]", notANumber);
        Assert.Contains("MessageBox: Wait...What? | Sorrry, but we only accept gold pieces.", Do("type troop1buy -5", "tap buy_BTN"));
        // None of the three refused orders changed the gold or any troop count.
        Assert.Equal(500, Db.users.ToList().Single().gold);
        Assert.All(Db.userTroops.ToList(), t => Assert.Equal(50, t.quantity));
    }

    [Fact]
    public void Shop_AFailedTroopLoadTakesNoGold()
    {
        SeedPlayer("player1");
        LogIn("player1");
        Do("pivot ShopPivot", "type troop0buy 5");

        // When the troop rows fail to load, the purchase is reported as failed and no gold is
        // taken.
        BreakSet("userTroops");
        Assert.Contains("MessageBox: Error | The new recruits seem to have gotten lost. Please try again.", Do("tap buy_BTN"));
        Assert.Equal(500, Db.users.ToList().Single().gold);
    }

    [Fact]
    public void Territories_ListThePlayersLand_WithCountAndIncome()
    {
        SeedTwoPlayersWithLand();
        // Far1 leaves quantity3 unset, so it lists as 0 and totals 50+50 = 100.
        Seed(new gridOwner { userID = "player1", gridName = "Far1", latitude = 41, longitude = 51, gridLevel = 2, quantity1 = 50, quantity2 = 50 });
        LogIn("player1");

        string page = Do("pivot LARPivot");
        // 100, and 20n + 10(n-1) for each territory of level n: 20 + 50.
        Assert.Contains("income: +170/hr", page);
        Assert.Contains("territoryNo: 2 territories", page);
        Assert.Contains("territoryName=Home1, lati=40.01, longi=50.02, q1=10, q2=20, q3=30, totalQuantity=60", page);
        Assert.Contains("territoryName=Far1, lati=41, longi=51, q1=50, q2=50, q3=0, totalQuantity=100", page);
        // Only player1's land is listed, so player2's Fort2 is left out.
        Assert.DoesNotContain("Fort2", page);
    }

    [Fact]
    public void History_ShowsTheLast20Battles_NewestFirst()
    {
        SeedTwoPlayersWithLand();
        // Twenty-one battles at hours 0 to 20 involve player1. One later battle at hour 30 is
        // between player2 and player3.
        Seed(Enumerable.Range(0, 21).Select(h => Battle("player1", "player2", "player1", h)).Append(Battle("player2", "player3", "player2", 30)).ToArray());
        LogIn("player1");

        string[] items = Do("pivot NewsPivot").Split('\n').Where(l => l.Contains("information=")).ToArray();
        // The hour-30 battle does not involve player1, so it is left out even though it is newest.
        // Of the rest, the 20 newest (hours 20 down to 1) are listed and hour 0 is dropped.
        Assert.Equal(20, items.Length);
        Assert.Contains("time=" + BattleDay.AddHours(20).ToLocalTime(), items[0]);
        Assert.Contains("time=" + BattleDay.AddHours(1).ToLocalTime(), items[19]);
        Assert.All(items, i => Assert.Contains("Your forces ravaged player2 at 40.01,50.02", i));
    }

    [Fact]
    public void History_WordsEachBattleBySideAndOutcome()
    {
        SeedTwoPlayersWithLand();
        // These four battles cover each pairing of player1's side with the winner: attacker and
        // won, attacker and lost, defender and won, defender and lost.
        Seed(Battle("player1", "player2", "player1", 4), Battle("player1", "player2", "player2", 3),
             Battle("player2", "player1", "player1", 2), Battle("player2", "player1", "player2", 1));
        LogIn("player1");

        string page = Do("pivot NewsPivot");
        Assert.Contains("information=Your forces ravaged player2 at 40.01,50.02", page);
        Assert.Contains("information=Your forces attempted a conquest against player2 at 40.01,50.02 but failed miserably", page);
        Assert.Contains("information=Your forces fended off the attackers of player2 at 40.01,50.02", page);
        Assert.Contains("information=Your were defeated by player2 at 40.01,50.02", page);
    }

    [Fact]
    public void LocationSetting_OffHidesTheCell_OnResumes_AndThePolicyGoesBack()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");
        Do(OwnCell, "pivot SettingsPivot");

        // Turning location off takes effect at once and is confirmed on the settings tab.
        Assert.Contains("locationSet_TBLK: Location Service is disabled.", Do("tap off_RBUT"));
        // Buying reloads the player; the cell stays hidden.
        string off = Do("pivot ShopPivot", "type troop0buy 1", "tap buy_BTN", "pivot HomePivot", EnemyCell);
        // After a purchase and a move to the enemy cell, only the warning shows, with no cell
        // details.
        Assert.Contains("locationTrackMsg: Warning: You have disabled location tracking.", Page(off));
        Assert.DoesNotContain("GridName_text", Page(off));
        Assert.DoesNotContain("attack_BTN", Page(off));
        // Turning location back on shows the cell the player last moved to, which is the enemy's
        // Fort2.
        string on = Do("pivot SettingsPivot", "tap on_RBUT", "pivot HomePivot");
        Assert.Contains("GridName_text: Fort2 (player2)", on);
        Assert.Contains("attack_BTN: <Attack!>", on);

        // The privacy policy opens as its own page, and its OK button returns to the main page.
        Assert.StartsWith("== LandOWar.Views.PrivacyPolicy", Page(Do("pivot SettingsPivot", "tap Privacy Policy")));
        Assert.StartsWith("== LandOWar.MainPage", Page(Do("tap OK_button")));
    }

    [Fact]
    public void LocationSetting_StaysOffWhenTheAppStartsAgain()
    {
        SeedTwoPlayersWithLand();
        LogIn("player1");
        Do(OwnCell, "pivot SettingsPivot", "tap off_RBUT");

        // Logging in again reloads the page, and location tracking must still be off.
        string home = LogIn("player1");
        Assert.DoesNotContain("GridName_text", Page(home));
        Assert.DoesNotContain("attack_BTN", Page(home));
        Assert.Contains("off_RBUT: (x) Off", Do("pivot SettingsPivot"));
        // Turning tracking on again shows the player's own cell from before, with the Manage
        // button.
        Assert.Contains("attack_BTN: <Manage>", Do("tap on_RBUT", "pivot HomePivot"));
    }
}
