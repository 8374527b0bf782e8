/*
 * Covers claiming empty land, the claim form's validation and name filter, and managing the
 * garrison of an owned territory. Each test reaches these by setting a GPS fix on the map after
 * login. Claiming and managing both move troops from the player's stock into the territory's three
 * slots, so most tests check the gridOwners row and the userTroops rows together. Failure tests
 * break one entity set so that either the lookup before the save or the save itself fails, then
 * check that the territory row is not written or changed.
 */
using System;
using System.Linq;
using LandOWar.LOWdb;
using Xunit;

public class LandTests : AppTest
{
    // The position 40.0123, 50.0311 lies in the cell 40.01, 50.02.
    const string Here = "gps 40.0123 50.0311";

    [Fact]
    public void Claim_CreatesTerritoryWithChosenTroops_AndTakesThemFromTheStock()
    {
        SeedPlayer("player1");
        LogIn("player1");
        Assert.Contains("attack_BTN: <Claim It!>", Do(Here));
        Assert.StartsWith("== LandOWar.Views.ClaimPage", Page(Do("tap attack_BTN")));

        // Each picker moves one type on, so the slots hold types 1, 2 and 0. Sending 20, 30 and 10
        // leaves 50 - 10 = 40 of type 0, 30 of type 1 and 20 of type 2.
        string output = Do("swipe loopingSelector1 next", "swipe loopingSelector2 next", "swipe loopingSelector3 next",
            "type wave1count_TB 20", "type wave2count_TB 30", "type wave3count_TB 10", "type landName Fort 1", "tap attack_BTN");

        Assert.Contains("MessageBox: Territory Claimed! | Troops Deployed!", output);
        Assert.Contains("GridName_text: Fort 1 (player1)", Page(output));
        Assert.Contains("attack_BTN: <Manage>", Page(output));
        gridOwner land = Db.gridOwners.ToList().Single();
        Assert.Equal(new object[] { "player1", "Fort 1", 40.01, 50.02, 1, 2, 0, 20, 30, 10 },
            new object[] { land.userID, land.gridName, land.latitude, land.longitude, land.troop1, land.troop2, land.troop3, land.quantity1, land.quantity2, land.quantity3 });
        Assert.Equal(new[] { 40, 30, 20 }, Db.userTroops.ToList().OrderBy(t => t.troopID).Select(t => t.quantity));
    }

    [Fact]
    public void Claim_FiltersTheNameAndFallsBackToMyPlace()
    {
        SeedPlayer("player1");
        LogIn("player1");
        // '#', '!' and '?' are dropped, while letters, digits, '_', '.' and spaces stay, so
        // 'My_Land #2.!' becomes 'My_Land 2.'. '#!?' leaves nothing, so the default name is used.
        Do(Here, "tap attack_BTN", "type wave1count_TB 1", "type landName My_Land #2.!", "tap attack_BTN");
        Do("gps 40.0323 50.0311", "tap attack_BTN", "type wave1count_TB 1", "type landName #!?", "tap attack_BTN");

        Assert.Equal(new[] { "My_Land 2.", "My Place" }, Db.gridOwners.ToList().OrderBy(g => g.latitude).Select(g => g.gridName));
    }

    [Fact]
    public void Claim_ShowsTheFirstMistakeInOrder_AndHidesDeployWhileAnyIsSet()
    {
        // Owning 200 of type 0 lets the 150 in wave 1 pass the owned check, so it fails only the
        // 100 limit. Types 1 and 2 have 50 and 60.
        Seed(new user { userID = "player1", password = "secret1", email = "", gold = 0, lastLogin = DateTime.UtcNow });
        Seed(new userTroop { userID = "player1", troopID = 0, quantity = 200 }, new userTroop { userID = "player1", troopID = 1, quantity = 50 },
            new userTroop { userID = "player1", troopID = 2, quantity = 60 });
        LogIn("player1");
        Do(Here, "tap attack_BTN");

        // Each mistake is added on top of the last; the one shown is the first in the page's order.
        foreach (var (command, error) in new[] {
            ("type landName", "Please enter a valid name!"),
            ("type wave3count_TB abc", "Please enter a valid number!"),
            ("type wave1count_TB 150", "You can't deploy more than 100 troops of one type."),
            ("type wave2count_TB 60", "You don't have that many troops!"),
            ("swipe loopingSelector2 next", "You can deploy only one type of troop per slot!"),
            // slot 2 now holds the type it has 60 of: when the types differ again, its 60 is no mistake
            ("swipe loopingSelector3 next", "You can deploy only one type of troop per slot!"),
            ("swipe loopingSelector3 next", "You can't deploy more than 100 troops of one type."),
            ("type wave1count_TB abc", "Please enter a valid number!"),
            ("type wave1count_TB 100", "Please enter a valid name!") })
        {
            // Every step must both show the expected message and hide the deploy button.
            string page = Page(Do(command));
            Assert.Contains("errorInfo: " + error, page);
            Assert.DoesNotContain("attack_BTN", page);
        }
        Assert.Contains("attack_BTN: <Deploy Troops!>", Do("type landName Keep"));
    }

    [Fact]
    public void Claim_ReportsAFailedLookupOrSave_AndARetryClaimsOnce()
    {
        SeedPlayer("player1");
        LogIn("player1");
        Do(Here, "tap attack_BTN", "type wave1count_TB 20", "type landName Fort 1");

        // gridOwners breaks before the tap, so the lookup of the cell fails and no territory is
        // saved.
        Action mend = BreakSet("gridOwners");
        Assert.Contains("MessageBox: Error | Loading data failed. Please try again.", Do("tap attack_BTN"));
        mend();
        Assert.Empty(Db.gridOwners.ToList());

        // The lookups read intact sets and the userTroops save that follows fails, so again no
        // territory is left.
        mend = BreakSetAfterNextCommand("userTroops");
        string save = Do("tap attack_BTN");
        Assert.Contains("MessageBox: Error | Deploying troops failed. Please try again.", save);
        Assert.DoesNotContain("Troops Deployed!", save);
        Assert.StartsWith("== LandOWar.Views.ClaimPage", Page(save));
        Assert.Empty(Db.gridOwners.ToList());
        mend();

        // After mending, one tap saves the territory exactly once, with a single success message.
        string retry = Do("tap attack_BTN");
        Assert.Single(retry.Split('\n'), line => line.Contains("Troops Deployed!"));
        Assert.Equal("Fort 1", Db.gridOwners.ToList().Single().gridName);
        Assert.Equal(new[] { 30, 0, 0 }, Db.userTroops.ToList().OrderBy(t => t.troopID).Select(t => t.quantity));
    }

    [Fact]
    public void Manage_AddsTroopsToTheGarrisonAndRenames()
    {
        SeedPlayer("player1");
        Seed(new gridOwner { userID = "player1", gridName = "Fort 1", latitude = 40.01, longitude = 50.02, gridLevel = 1, troop1 = 1, troop2 = 2, troop3 = 0, quantity1 = 20, quantity2 = 30, quantity3 = 10 });
        LogIn("player1");
        Assert.Contains("attack_BTN: <Manage>", Do(Here));
        string page = Page(Do("tap attack_BTN"));
        Assert.StartsWith("== LandOWar.Views.ManagePage", page);
        // Line endings are normalised so the three consecutive garrison lines, 20, 30 and 10,
        // match as one string.
        Assert.Contains("currentwave1total: 20\n      currentwave2total: 30\n      currentwave3total: 10", page.Replace("\r", ""));

        // Adding 10, 20 and 5 to slots of types 1, 2 and 0 gives 30, 50 and 15. Stock by type
        // falls from 50 each to 45, 40 and 30.
        string output = Do("type wave1count_TB 10", "type wave2count_TB 20", "type wave3count_TB 5", "type landName New Fort", "tap attack_BTN");

        Assert.Contains("MessageBox: Area Reinforced | Troops Deployed!", output);
        Assert.Contains("GridName_text: New Fort (player1)", Page(output));
        gridOwner land = Db.gridOwners.ToList().Single();
        Assert.Equal(new object[] { "New Fort", 1, 2, 0, 30, 50, 15 },
            new object[] { land.gridName, land.troop1, land.troop2, land.troop3, land.quantity1, land.quantity2, land.quantity3 });
        Assert.Equal(new[] { 45, 40, 30 }, Db.userTroops.ToList().OrderBy(t => t.troopID).Select(t => t.quantity));
    }

    [Fact]
    public void Manage_ForAPlayerWithFewerThanThreeTroopTypes()
    {
        Seed(new user { userID = "player1", password = "secret1", email = "", gold = 0, lastLogin = DateTime.UtcNow });
        // The player owns only types 0 and 1, yet the land's third slot is type 2. Sending 0 there
        // still lets the reinforcement go through.
        Seed(new userTroop { userID = "player1", troopID = 0, quantity = 50 }, new userTroop { userID = "player1", troopID = 1, quantity = 40 });
        Seed(new gridOwner { userID = "player1", gridName = "Fort 1", latitude = 40.01, longitude = 50.02, gridLevel = 1, troop1 = 0, troop2 = 1, troop3 = 2, quantity1 = 10, quantity2 = 10, quantity3 = 10 });
        LogIn("player1");

        string output = Do(Here, "tap attack_BTN", "type wave1count_TB 5", "type wave2count_TB 5", "type wave3count_TB 0", "tap attack_BTN");

        Assert.Contains("MessageBox: Area Reinforced | Troops Deployed!", output);
        // Only two rows remain, 50 - 5 and 40 - 5; no row is made for type 2.
        Assert.Equal(new[] { 45, 35 }, Db.userTroops.ToList().OrderBy(t => t.troopID).Select(t => t.quantity));
    }

    [Fact]
    public void Manage_ReportsAFailedTroopLoadOrSave_AndKeepsTheGarrison()
    {
        SeedPlayer("player1");
        Seed(new gridOwner { userID = "player1", gridName = "Fort 1", latitude = 40.01, longitude = 50.02, gridLevel = 1, troop1 = 0, troop2 = 1, troop3 = 2, quantity1 = 20, quantity2 = 10, quantity3 = 10 });
        LogIn("player1");
        Do(Here, "tap attack_BTN", "type wave1count_TB 10");

        // With userTroops unreadable, the troop load fails and the garrison keeps its 20.
        Action mend = BreakSet("userTroops");
        Assert.Contains("MessageBox: Error | Re-setting troops failed. Please try again.", Do("tap attack_BTN"));
        Assert.Equal(20, Db.gridOwners.ToList().Single().quantity1);
        mend();

        // Here the loads succeed and only the save fails; the garrison still reads 20 afterwards.
        BreakSetAfterNextCommand("userTroops");
        string save = Do("tap attack_BTN");
        Assert.Contains("MessageBox: Error | Deploying troops failed. Please try again.", save);
        Assert.DoesNotContain("Troops Deployed!", save);
        Assert.StartsWith("== LandOWar.Views.ManagePage", Page(save));
        Assert.Equal(20, Db.gridOwners.ToList().Single().quantity1);
    }

    [Fact]
    public void Manage_RefusesASlotTotalOver100()
    {
        SeedPlayer("player1");
        Seed(new gridOwner { userID = "player1", gridName = "Fort 1", latitude = 40.01, longitude = 50.02, gridLevel = 1, troop1 = 0, troop2 = 1, troop3 = 2, quantity1 = 60, quantity2 = 10, quantity3 = 10 });
        LogIn("player1");
        Do(Here, "tap attack_BTN");

        // 60 already in slot 1 plus 41 is 101, over the limit; 40 brings the slot to exactly 100,
        // which is allowed.
        string over = Page(Do("type wave1count_TB 41"));
        Assert.Contains("errorInfo: You can't deploy more than 100 troops of one type.", over);
        Assert.DoesNotContain("attack_BTN", over);
        Assert.Contains("errorInfo: Please enter a valid number!", Do("type wave1count_TB abc"));
        Assert.Contains("MessageBox: Area Reinforced", Do("type wave1count_TB 40", "tap attack_BTN"));
        Assert.Equal(100, Db.gridOwners.ToList().Single().quantity1);
    }
}
