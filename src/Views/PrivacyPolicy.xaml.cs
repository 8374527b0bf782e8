/*
 * Shows a page whose text block is filled with a fixed privacy statement when the page is built,
 * and returns to the previous page when OK is tapped.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace LandOWar.Views
{
    public partial class PrivacyPolicy : PhoneApplicationPage
    {
        public PrivacyPolicy()
        {
            InitializeComponent();
            // The first part is assigned and the rest appended, so the block always ends up
            // holding exactly these four paragraphs, separated by blank lines.
            policytext.Text = "Location service is required to play Land O'War." + '\n' + '\n';
            policytext.Text += "Location information is collected for the sole use of enhancing the playability of Land O'War. This includes claiming and managing territories, displaying your current location on Bing Maps, and creating other in-game events." + '\n' + '\n';
            policytext.Text += "This information is not shared with any outside parties." + '\n' + '\n';
            policytext.Text += "You may disable location services anytime during the execution of this app, by setting location tracking to 'Off' under the 'Location Tracking' page.";
        }

        private void OK_button_Click(object sender, RoutedEventArgs e)
        {
            // With no back entry, tapping OK does nothing.
            if (NavigationService.CanGoBack) NavigationService.GoBack();
        }
    }
}
