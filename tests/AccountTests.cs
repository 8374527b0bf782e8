/*
 * Drives registration and login through the phone host and checks both the printed screens and the
 * rows left in the store. Each test either starts the app and types into named controls with Do,
 * or seeds rows first and logs in. The base class gives every test its own store, so rows never
 * carry from one test to the next. Login tests move a seeded lastLogin back to check the hourly
 * tax income, its 48-hour cap and its use of UTC. Failure tests corrupt an entity set so that a
 * load or save fails.
 */
using System;
using System.Linq;
using LandOWar.LOWdb;
using Xunit;

public class AccountTests : AppTest
{
    [Fact]
    public void Start_OpensTheLoginPage()
    {
        string page = Start();
        Assert.StartsWith("== LandOWar.Views.LoginPage", page);
        Assert.Contains("login_BTN: <Login>", page);
    }

    [Fact]
    public void Register_CreatesPlayerWithGoldAndTroops_AndOpensMainPage()
    {
        Start();
        // reg_LINK leads to the location policy page, where ticking Allow_CHECKBOX and tapping
        // button1 opens the registration form. agreementBox must also be ticked before
        // register_button succeeds.
        string output = Do("tap reg_LINK", "tap Allow_CHECKBOX", "tap button1",
            "type userID_register player1", "type password_register secret1", "type passwordcfm_register secret1",
            "tap agreementBox", "tap register_button");

        Assert.Contains("MessageBox: Registration Successful! | Welcome to Land O'War!", output);
        Assert.StartsWith("== LandOWar.MainPage", Page(output));
        // Registration gives a new player 500 gold and three troop rows, each holding 50.
        Assert.Equal(500, Db.users.ToList().Single(u => u.userID == "player1").gold);
        Assert.Equal(new[] { 50, 50, 50 }, Db.userTroops.ToList().Where(t => t.userID == "player1").Select(t => t.quantity));
    }

    [Fact]
    public void LogIn_AfterHoursAway_CollectsIncomeForEachHour()
    {
        SeedPlayer("player1");
        Seed(new gridOwner { userID = "player1", gridName = "Home", latitude = 40.01, longitude = 50.02, gridLevel = 2, troop2 = 1, troop3 = 2, quantity1 = 10 });
        LOWdb db = Db;
        user away = db.users.ToList().Single();
        away.lastLogin = DateTime.UtcNow.AddHours(-5);
        db.BeginSaveChanges(null, null);

        string output = LogIn("player1");

        // 100 an hour, and 20n + 10(n-1) = 50 for the level 2 territory: 5 hours x 150.
        Assert.Contains("MessageBox: Welcome Back!! | Your citizens are elated at your return. You collect 750gold in taxes.", output);
        Assert.StartsWith("== LandOWar.MainPage", Page(output));
        user back = Db.users.ToList().Single();
        // The seeded 500 plus the 750 collected gives 1250. lastLogin moves to the current UTC
        // time, so the same hours are not paid again.
        Assert.Equal(1250, back.gold);
        Assert.True(DateTime.UtcNow - back.lastLogin < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void LogIn_IncomeStopsAt48Hours()
    {
        SeedPlayer("player1");
        LOWdb db = Db;
        db.users.ToList().Single().lastLogin = DateTime.UtcNow.AddDays(-10);
        db.BeginSaveChanges(null, null);

        // Ten days away counts as only 48 hours. With no territory that is 48 x 100 = 4800, so
        // gold goes from 500 to 5300.
        Assert.Contains("You collect 4800gold in taxes.", LogIn("player1"));
        Assert.Equal(5300, Db.users.ToList().Single().gold);
    }

    [Fact]
    public void LogIn_CountsTheHoursAwayInUtc_OnAPhoneOutsideUtc()
    {
        // The old TZ is kept and restored in finally. ClearCachedData runs after each change so
        // TimeZoneInfo.Local is recomputed; otherwise the change would be ignored, or Tokyo time
        // would leak into later tests.
        string zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            SeedPlayer("player1");
            // The player logs in again five hours after the last login.
            for (int login = 0; login < 2; login++)
            {
                LOWdb db = Db;
                user player = db.users.ToList().Single();
                // The second pass moves back the lastLogin that the first login itself wrote, so
                // the test only holds if that write was in UTC. Each pass pays 5 x 100 = 500,
                // taking gold from 500 to 1000 to 1500.
                player.lastLogin = player.lastLogin.AddHours(-5);
                db.BeginSaveChanges(null, null);
                Assert.Contains("You collect 500gold in taxes.", LogIn("player1"));
            }
            Assert.Equal(1500, Db.users.ToList().Single().gold);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void LogIn_RefusesBlankFieldsAndWrongPassword()
    {
        SeedPlayer("player1");
        Start();
        // With only the username filled in, the blank check refuses the login.
        Assert.Contains("error_TBLK: Username or Password cannot be blank.", Do("type userID_TB player1", "tap login_BTN"));
        string wrong = Do("type password_TB wrong11", "tap login_BTN");
        Assert.Contains("error_TBLK: Invalid username or password. Please try again.", wrong);
        Assert.StartsWith("== LandOWar.Views.LoginPage", Page(wrong));
        // A refused login collects no taxes, so gold stays at the seeded 500.
        Assert.Equal(500, Db.users.ToList().Single().gold);
    }

    [Fact]
    public void Registration_RefusesBadNamesPasswordsAndTakenNames()
    {
        SeedPlayer("taken1");
        Start();
        Do("tap reg_LINK", "tap Allow_CHECKBOX", "tap button1");
        // 'short' has no space but is refused with the same message, so the name length rule
        // shares it. The password 'five5' below does the same for passwords.
        Assert.Contains("Username must not contain spaces", Do("type userID_register short", "tap register_button"));
        Assert.Contains("Username must not contain spaces", Do("type userID_register has space", "tap register_button"));
        Do("type userID_register player1");
        Assert.Contains("Password must not contain spaces", Do("type password_register five5", "tap register_button"));
        Assert.Contains("Password Confirmation Failed!", Do("type password_register secret1", "type passwordcfm_register secret2", "tap register_button"));
        Do("type password_register secret1", "type passwordcfm_register secret1");
        // agreementBox is still unticked, so even with a valid name and passwords the location
        // agreement stops registration.
        Assert.Contains("Allowing the usage of your location is required", Do("tap register_button"));
        string taken = Do("tap agreementBox", "type userID_register taken1", "tap register_button");
        Assert.Contains("Username is already in use!!", taken);
        Assert.StartsWith("== LandOWar.Views.Registration", Page(taken));
        Assert.Single(Db.users.ToList());
    }

    [Fact]
    public void Registration_ReportsAFailedNameCheckOrSave_AndStaysOnThePage()
    {
        Start();
        Do("tap reg_LINK", "tap Allow_CHECKBOX", "tap button1", "type userID_register player1",
            "type password_register secret1", "type passwordcfm_register secret1", "tap agreementBox");

        // With users unreadable, the taken-name lookup itself fails and is reported as a server
        // error.
        Action mend = BreakSet("users");
        string check = Do("tap register_button");
        Assert.Contains("MessageBox: Registration Failed... | Error connecting to Server...", check);
        Assert.StartsWith("== LandOWar.Views.Registration", Page(check));
        mend();

        // This time the lookup reads users intact and only the later step fails. No troop rows may
        // be left behind after the failed registration.
        BreakSetAfterNextCommand("users");
        string save = Do("tap register_button");
        Assert.Contains("MessageBox: Registration Failed... | Error connecting to Server...", save);
        Assert.DoesNotContain("Registration Successful!", save);
        Assert.StartsWith("== LandOWar.Views.Registration", Page(save));
        Assert.Empty(Db.userTroops.ToList());
    }

    [Fact]
    public void LocationPolicy_WillNotGoOnUnticked()
    {
        Start();
        // Tapping button1 without ticking Allow_CHECKBOX keeps the player on the privacy page with
        // an error.
        string output = Do("tap reg_LINK", "tap button1");
        Assert.Contains("err_TBLK: You will need to allow the use of location service to proceed with registration.", output);
        Assert.StartsWith("== LandOWar.Views.privacy", Page(output));
    }
}
