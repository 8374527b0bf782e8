/*
 * Exercises attacking another player's land: the full path from the map through AttackPage and
 * Battle to Result, the battle rules slot by slot, the attack form's validation and troop picker,
 * and Result's back key. SeedLand gives playerB a level 2 territory whose three slots hold troop
 * types 0, 1 and 2. Open navigates the host frame straight to a page URI, so a test can set the
 * query values itself instead of passing through earlier pages. Troops reads a player's stock
 * ordered by troop type, which is the order the expected arrays use.
 */
using System;
using System.Linq;
using LandOWar.LOWdb;
using Xunit;

public class AttackTests : AppTest
{
    /// <summary>
    /// q1, q2 and q3 are the defender counts for slots 1 to 3. The latitude lets several such lands
    /// sit in one test.
    /// </summary>
    private void SeedLand(double latitude, int q1, int q2, int q3)
    {
        Seed(new gridOwner { userID = "playerB", gridName = "Keep", latitude = latitude, longitude = 50.02, gridLevel = 2, troop1 = 0, troop2 = 1, troop3 = 2, quantity1 = q1, quantity2 = q2, quantity3 = q3 });
    }

    private string Open(string page)
    {
        // Navigate prints nothing by itself; the show command returns the output of the page the
        // frame now holds.
        Host.Frame.Navigate(new Uri(page, UriKind.Relative));
        return Do("show");
    }

    private int[] Troops(string userID)
    {
        return Db.userTroops.ToList().Where(t => t.userID == userID).OrderBy(t => t.troopID).Select(t => t.quantity).ToArray();
    }

    [Fact]
    public void Attack_FromMapThroughBattle_TakesTheLandAndRecordsTheBattle()
    {
        SeedPlayer("playerA");
        SeedPlayer("playerB");
        SeedLand(40.01, 20, 30, 10);
        LogIn("playerA");
        // The fix 40.0123, 50.0311 falls in playerB's cell at 40.01, 50.02, so the map offers an
        // attack.
        Assert.Contains("attack_BTN: <Attack!>", Do("gps 40.0123 50.0311"));
        Assert.StartsWith("== LandOWar.Views.AttackPage", Page(Do("tap attack_BTN")));

        // The pickers start on types 0, 1 and 2. Sending 25, 40 and 10 against 20, 30 and 10
        // leaves survivors 5, 10 and 0 to garrison the land, and playerA's stock drops from 50
        // each to 25, 10 and 40.
        string result = Do("type wave1count_TB 25", "type wave2count_TB 40", "type wave3count_TB 10", "tap attack_BTN");

        Assert.StartsWith("== LandOWar.Views.Result", Page(result));
        Assert.Contains("You have won the battle and have conquered this territory!", result);
        gridOwner land = Db.gridOwners.ToList().Single();
        Assert.Equal(new object[] { "playerA", "Keep", 2, 5, 10, 0 }, new object[] { land.userID, land.gridName, land.gridLevel, land.quantity1, land.quantity2, land.quantity3 });
        Assert.Equal(new[] { 25, 10, 40 }, Troops("playerA"));
        battle fought = Db.battles.ToList().Single();
        // The battle is recorded at the land's coordinates, not at the GPS fix.
        Assert.Equal(new object[] { "playerA", "playerB", "playerA", 40.01, 50.02 }, new object[] { fought.attackerID, fought.defenderID, fought.winner, fought.latitude, fought.longitude });
        Assert.True(DateTime.UtcNow - fought.time.ToUniversalTime() < TimeSpan.FromMinutes(1));
        Assert.StartsWith("== LandOWar.MainPage", Page(Do("tap button1")));
        Assert.Contains("Your forces ravaged playerB at 40.01,50.02", Do("pivot NewsPivot"));
    }

    [Fact]
    public void Battle_BiggerSideWinsEachSlot_EqualSidesBothFall()
    {
        Seed(Enumerable.Range(0, 3).Select(i => new userTroop { userID = "playerA", troopID = i, quantity = 100 }).ToArray());
        SeedLand(40.01, 20, 30, 10);
        SeedLand(40.02, 20, 30, 10);
        SeedLand(40.03, 20, 30, 10);
        Start();
        // Slot 1 fights with type 2, slot 2 with type 0 and slot 3 with type 1.
        string waves = "&gLong=50.02&userID=playerA&wave1ID=2&wave2ID=0&wave3ID=1";

        // Win with one slot even: the survivors hold the land with the attacker's troop types.
        Assert.Contains("You have won", Open("/Views/Battle.xaml?gLat=40.01&wave1=25&wave2=30&wave3=15" + waves));
        // The counts are 25 against 20, leaving 5; 30 against 30, leaving none; and 15 against 10,
        // leaving 5. playerA gives up 30, 15 and 25 of types 0, 1 and 2, leaving 70, 85 and 75.
        gridOwner won = Db.gridOwners.ToList().Single(g => g.latitude == 40.01);
        Assert.Equal(new[] { 2, 0, 1, 5, 0, 5 }, new[] { won.troop1, won.troop2, won.troop3, won.quantity1, won.quantity2, won.quantity3 });
        Assert.Equal(new[] { 70, 85, 75 }, Troops("playerA"));

        // Loss: the defenders left stay, the attacker's survivors come home.
        Assert.Contains("You have lost", Open("/Views/Battle.xaml?gLat=40.02&wave1=25&wave2=30&wave3=5" + waves));
        // Slot 1 leaves 5 attackers and slot 3 leaves 5 defenders, which is not a win. The 5
        // type-2 survivors return, so type 2 goes 75 - 25 + 5 = 55, while the others drop to 40
        // and 80.
        gridOwner held = Db.gridOwners.ToList().Single(g => g.latitude == 40.02);
        Assert.Equal(new object[] { "playerB", 0, 1, 2, 0, 0, 5 }, new object[] { held.userID, held.troop1, held.troop2, held.troop3, held.quantity1, held.quantity2, held.quantity3 });
        Assert.Equal(new[] { 40, 80, 55 }, Troops("playerA"));

        // All slots even: nobody stands, so the defender keeps the empty land.
        Assert.Contains("You have lost", Open("/Views/Battle.xaml?gLat=40.03&wave1=20&wave2=30&wave3=10" + waves));
        gridOwner empty = Db.gridOwners.ToList().Single(g => g.latitude == 40.03);
        Assert.Equal(new object[] { "playerB", 0, 0, 0 }, new object[] { empty.userID, empty.quantity1, empty.quantity2, empty.quantity3 });
        // Sending 20, 30 and 10 again takes the stock from 40, 80, 55 to 10, 70, 35, with nothing
        // returned.
        Assert.Equal(new[] { 10, 70, 35 }, Troops("playerA"));
        Assert.Equal(new[] { "playerA", "playerB", "playerB" }, Db.battles.ToList().OrderBy(b => b.latitude).Select(b => b.winner));

        // A battle that can't be saved is no win.
        BreakSet("battles");
        Assert.Contains("Error processing battle.", Open("/Views/Battle.xaml?gLat=40.02&wave1=100&wave2=100&wave3=100" + waves));
        Assert.Equal("playerB", Db.gridOwners.ToList().Single(g => g.latitude == 40.02).userID);
    }

    [Fact]
    public void AttackPage_ShowsOneMessageByPriority_AndHidesAttackWhileAnyErrorIsSet()
    {
        Start();
        Open("/Views/AttackPage.xaml?loggedInUserID=playerA&gridLat=40.01&gridLong=50.02&swd=150&cal=50&pike=50");
        void Shows(string message, string page)
        {
            Assert.Contains("errorInfo: " + message, page);
            Assert.DoesNotContain("attack_BTN", page);
        }

        // Same type twice outranks more than owned (wave 3) and over 100 (wave 1); those two outrank
        // a bad number (wave 2). Each shows as the ones above it are mended.
        string page = Page(Do("swipe loopingSelector2 prev", "type wave1count_TB 120", "type wave3count_TB 60"));
        // Wave 1 at 120 is over the 100 limit, and wave 3 at 60 is over the 50 the next steps show
        // are owned.
        Shows("You can deploy only one type of troop per slot!", page);
        page = Page(Do("swipe loopingSelector2 next", "type wave2count_TB 2.5"));
        Shows("You don't have that many troops!", page);
        page = Do("type wave3count_TB 50");
        Shows("You can't deploy more than 100 troops of one type.", page);
        page = Do("type wave1count_TB 100");
        Shows("Please enter a valid number!", page);
        // Zero is a valid count for one wave; an attack with every wave at zero is refused only
        // when tapped, as below.
        page = Do("type wave2count_TB 0");
        Assert.DoesNotContain("errorInfo", page);
        Assert.Contains("attack_BTN: <Attack>", page);
        // A mistake that is typed over leaves no message behind.
        Shows("Please enter a valid number!", Do("type wave3count_TB 60", "type wave3count_TB 6x"));

        page = Do("type wave1count_TB 0", "type wave3count_TB 0", "tap attack_BTN");
        Assert.Contains("MessageBox: You and what army? | You can't launch an attack with no troops.", page);
        Assert.StartsWith("== LandOWar.Views.AttackPage", Page(page));
    }

    [Fact]
    public void AttackPage_TroopPickerWrapsPastTheLastAndFirstTypes()
    {
        Start();
        Open("/Views/AttackPage.xaml?loggedInUserID=playerA&gridLat=40.01&gridLong=50.02&swd=150&cal=50&pike=50");

        // Slot 3 starts on the last type, 2, and slot 1 on the first, 0, so one swipe wraps each
        // one around.
        Assert.Contains("loopingSelector3: < ../Resources/0.jpg >", Do("swipe loopingSelector3 next"));
        Assert.Contains("loopingSelector1: < ../Resources/2.jpg >", Do("swipe loopingSelector1 prev"));
    }

    [Fact]
    public void Result_BackKeyIsCancelled()
    {
        Start();
        // The query gives Result a lost battle and the player, as Battle would pass them.
        Open("/Views/Result.xaml?id=lose&userID=playerA");

        string output = Do("back");
        Assert.Contains("MessageBox: Turn back time? | Sorry, but you can't change the battle outcome", output);
        Assert.StartsWith("== LandOWar.Views.Result", Page(output));
    }
}
