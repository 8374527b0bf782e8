/*
 * Shows the outcome of a battle. On arrival it reads the result and user ID from the query string,
 * then picks the text and images for "win" or "lose", or shows an error message for any other
 * value. The back key is blocked on this page. The only way on is the button, which moves forward
 * to the main page and passes along the user ID read on arrival.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using System.ComponentModel;

namespace LandOWar.Views
{
    public partial class Result : PhoneApplicationPage
    {
        string res = "";
        string userID = "";
        string track = "";

        public Result()
        {
            InitializeComponent();
            BackKeyPress += new EventHandler<CancelEventArgs>(OnBackKeyPressed);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Both keys must be in the query string, because the dictionary indexer throws when a
            // key is missing.
            res = this.NavigationContext.QueryString["id"];
            userID = this.NavigationContext.QueryString["userID"];

            // The comparison is case-sensitive, so "Win" falls through to the error branch.
            if (res.Equals("win"))
            {
                result_TBLK.Text = "You have won the battle and have conquered this territory!\n";
                result_TBLK.Text += ": )";
                // The shadow text is copied only after both lines are set, so it matches the full
                // two-line message.
                resultshadow_TBLK.Text = result_TBLK.Text;

                resulttitle_TBLK.Source = new BitmapImage(new Uri("/Resources/Victory_text.png", UriKind.Relative));
                ret_TBLK.Source = new BitmapImage(new Uri("/Resources/victory.jpg", UriKind.Relative));
            }
            else if (res.Equals("lose"))
            {
                result_TBLK.Text = "You have lost the battle and your troops have been vanquished.\n";
                result_TBLK.Text += ": /";
                resultshadow_TBLK.Text = result_TBLK.Text;

                resulttitle_TBLK.Source = new BitmapImage(new Uri("/Resources/Defeat_text.png", UriKind.Relative));
                ret_TBLK.Source = new BitmapImage(new Uri("/Resources/defeat.jpg", UriKind.Relative));
            }
            else
            {
                // This branch sets no shadow text and no images.
                result_TBLK.Text = "Error processing battle. Land O War apologises...";
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // This navigates forward instead of going back, so the result page stays in the back
            // stack, and the user ID is appended to the URI as it is.
            NavigationService.Navigate(new Uri("/MainPage.xaml?userID=" + userID, UriKind.Relative));
        }

        private void OnBackKeyPressed(object sender, CancelEventArgs e)
        {
            //No back btn on this one
            MessageBox.Show("Sorry, but you can't change the battle outcome", "Turn back time?", System.Windows.MessageBoxButton.OK);
            // Cancelling the event stops the back navigation once the message box is closed.
            e.Cancel = true;
        }
    }
}
