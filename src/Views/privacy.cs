/*
 * Shows the location-use policy text and lets the user go on to the registration page only after
 * ticking the consent checkbox.
 */
using System;
using Microsoft.Phone.Controls;
using System.Windows;
using System.Device.Location;
using LandOWar.LOWdb;
using System.Data.Services.Client;


namespace LandOWar.Views
{
    public partial class privacy : PhoneApplicationPage
    {
        

        public privacy()
        {
            InitializeComponent();
            // The policy text and the checkbox label are set in code rather than in markup.
            textBlock1.Text = "Location service is required to play Land O'War.\n\n" +
                        "Location information is collected for the sole use of enhancing the playability of Land O'War. This includes claiming and managing territories, displaying your current location on Bing Maps, and creating other in-game events.\n\n" +
                        "This information is not shared with any outside parties.\n\n" +
                        "You may disable location tracking anytime during the execution of this app, by setting location tracking to 'off' under the 'Location Tracking' page.";
            Allow_CHECKBOX.Content = "I have read and understood LandO'war's Privacy Policy\n" +
                        "I allow the use of Location service by LandO'War";
        }
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // A ticked box navigates to registration; otherwise the page stays open and shows an
            // explanation in err_TBLK.
            if (Allow_CHECKBOX.IsChecked.Value)
                this.NavigationService.Navigate(new Uri("/Views/Registration.xaml", UriKind.Relative));
            else
                err_TBLK.Text = "You will need to allow the use of location service to proceed with registration.";
        }
    }
}
