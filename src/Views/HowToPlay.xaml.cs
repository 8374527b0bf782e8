/*
 * Shows the game's rules as fixed text and leaves the page when OK is tapped.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace LandOWar.Views
{
    public partial class HowToPlay : PhoneApplicationPage
    {
        public HowToPlay()
        {
            InitializeComponent();
            // Built once in the constructor, one paragraph per rule, as on the privacy policy page.
            rulestext.Text = "The world is a grid of land, each piece 0.01 degree of latitude by 0.02 degree of longitude. You act on the land you stand in." + '\n' + '\n';
            rulestext.Text += "Claim unclaimed land by sending three waves of troops, one type of troop each, at most 100 troops a wave." + '\n' + '\n';
            rulestext.Text += "Manage your own land to reinforce it, at most 100 troops a slot, and to rename it." + '\n' + '\n';
            rulestext.Text += "Attack another player's land: each of your waves fights the defenders in the same slot." + '\n' + '\n';
            rulestext.Text += "Buy swordsmen, cavalry and archers in the shop for 10 gold each." + '\n' + '\n';
            // By this formula a level 2 territory adds 20·2 + 10·1 = 50 gold, and a level 1
            // territory adds 20.
            rulestext.Text += "Your income is 100 gold an hour, plus 20n + 10(n-1) for each territory of level n. It is collected when you log in, for at most 48 hours away." + '\n' + '\n';
            rulestext.Text += "A new player starts with 500 gold and 50 troops of each type.";
        }

        private void OK_button_Click(object sender, RoutedEventArgs e)
        {
            // Goes back only when a page lies behind this one; otherwise the tap does nothing.
            if (NavigationService.CanGoBack) NavigationService.GoBack();
        }
    }
}
