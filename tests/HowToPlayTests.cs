/*
 * Checks that the help and shop shortcuts open the rules and the shop, that back from the rules
 * returns to the claim form that opened them, and that the shop shows the seeded 500 gold.
 */
using Xunit;

public class HowToPlayTests : AppTest
{
    [Fact]
    public void HelpAndShopShortcuts_OpenTheRulesAndTheShop()
    {
        SeedPlayer("player1");
        LogIn("player1");
        string rules = Do("tap how to play");
        Assert.StartsWith("== LandOWar.Views.HowToPlay", Page(rules));
        Assert.Contains("for 10 gold each", rules);
        Assert.StartsWith("== LandOWar.MainPage", Page(Do("tap OK_button")));

        Do("gps 40.0123 50.0311", "tap attack_BTN");
        Assert.StartsWith("== LandOWar.Views.HowToPlay", Page(Do("tap help")));
        Assert.StartsWith("== LandOWar.Views.ClaimPage", Page(Do("back")));
        string shop = Do("tap shop");
        Assert.Contains("*ShopPivot shop", shop);
        Assert.Contains("gold: 500", shop);
    }
}
