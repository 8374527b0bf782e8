/*
 * Signs a player in against an OData service and credits gold earned while they were away before
 * opening the main page. The work is a chain of asynchronous loads: the credential query, a reload
 * of the user row to count elapsed hours, a load of the player's gridOwner rows to work out hourly
 * income, and a last load that adds the gold, stamps lastLogin and saves. Each step is started
 * from the previous step's LoadCompleted handler, and results pass between steps through the
 * page's fields. Every failure path re-enables the login button and shows the registration link
 * again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using LandOWar.LOWdb;
using System.Data.Services.Client;

namespace LandOWar.Views
{
    public partial class LoginPage : PhoneApplicationPage
    {

        private readonly Uri LOWdbUri = new Uri("https://odata.sqlazurelabs.com/OData.svc/v0.1/SERVER_ID/LOWdb");
        /// <summary>
        /// Captured from the text box at login so later queries use the name that was checked, even
        /// if the box is edited meanwhile.
        /// </summary>
        private string currentUserID;
        /// <summary>
        /// Set in calculateUserIncome_LoadCompleted, capped in calculateUserIncome_LoadCompleted2,
        /// and read again in SaveDoneNull for the welcome message.
        /// </summary>
        private int numberOfHours;
        private int incomePerHour;
        /// <summary>
        /// Holds the gold amount across the asynchronous load in editUserGoldAndLastLogin, since
        /// LoadCompleted handlers receive no caller arguments.
        /// </summary>
        private int goldChangeTemp;
        /// <summary>
        /// Replaced in login and again in editUserGoldAndLastLogin; the save in SaveDoneNull must
        /// end on the same context it began on.
        /// </summary>
        private LOWdb.LOWdb context;
        DataServiceCollection<user> users;
        DataServiceCollection<gridOwner> gridOwnerCollection;

        // Constructor
        public LoginPage()
        {
            InitializeComponent();
        }
        private void login_BTN_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must be non-empty before any query is sent.
            if (userID_TB.Text != "" && password_TB.Password != "")
            {
                error_TBLK.Text = "Logging In...";
                login();
                // Moves focus off the text boxes, then the button is disabled and dimmed so a
                // second login cannot start while this one runs.
                reg_LINK.Focus();
                login_BTN.IsEnabled = false;
                login_BTN.Opacity = .5;
                reg_LINK.Visibility = Visibility.Collapsed;
            }
            else
            {
                error_TBLK.Text = "Username or Password cannot be blank.";
            }
        }
        private void login()
        {
            // Initialize the context and binded data source.
            context = new LOWdb.LOWdb(LOWdbUri);
            users = new DataServiceCollection<user>(context);
            currentUserID = userID_TB.Text;  

            // Matches on both userID and password, so any returned row means the credentials were
            // accepted.
            var userQuery = from userID in context.users
                       where userID.userID.Equals(userID_TB.Text) && userID.password.Equals(password_TB.Password)
                       select userID;
            

            users.LoadCompleted += userVerification_LoadCompleted;
            users.LoadAsync(userQuery);
        }
        private void userVerification_LoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // A non-null Continuation means the server returned only part of the results; the
                // next part is requested and this handler runs again when it arrives.
                if (users.Continuation != null)
                {
                    users.LoadNextPartialSetAsync();
                }
                else
                {
                    if (users.Count > 0)
                    {
                        loginSuccess();
                    }
                    else
                    {
                        login_BTN.IsEnabled = true;
                        login_BTN.Opacity = 1;
                        error_TBLK.Text = "Invalid username or password. Please try again.";
                        reg_LINK.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                login_BTN.IsEnabled = true;
                login_BTN.Opacity = 1;
                error_TBLK.Text = "Login failed. Please try again.";
                reg_LINK.Visibility = Visibility.Visible;
            }
        }
        private void loginSuccess()
        {
            // A fresh collection is made so the credential handler is not attached to this second
            // load.
            users = new DataServiceCollection<user>(context);
            
            var userQuery = from u in context.users
                       where u.userID.Equals(currentUserID)
                       select u;


            users.LoadCompleted += calculateUserIncome_LoadCompleted;
            users.LoadAsync(userQuery);
        }
        
        private void calculateUserIncome_LoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (users.Continuation != null)
                {
                    users.LoadNextPartialSetAsync();
                }
                else
                {

                    DateTime nowUTC = DateTime.Now.ToUniversalTime();
                    DateTime lastLogin = DateTime.Parse( users[0].lastLogin.ToString());
                    TimeSpan difference = nowUTC - lastLogin;

                    numberOfHours = 0;

                    

                    // Counts the clock hours started since lastLogin. Example: last login 10:15,
                    // now 13:05, difference 2h50m rounds up to 3, and 10:15 plus 3 hours is 13:15,
                    // whose hour matches 13, so 3. With last login 10:05 and now 12:50, 2h45m
                    // rounds up to 3, giving 13:05, whose hour is not 12, so 2.
                    if (lastLogin.AddHours( Math.Ceiling(difference.TotalHours)).Hour == nowUTC.Hour)
                    {
                        numberOfHours = Convert.ToInt32(Math.Ceiling(difference.TotalHours));
                    }
                    else
                    {
                        numberOfHours = Convert.ToInt32(Math.Ceiling(difference.TotalHours) - 1);
                    }

                   // With zero hours owed, no income is computed and the player goes straight to
                   // the main page.
                   if (numberOfHours > 0)
                   {
                        gridOwnerCollection = new DataServiceCollection<gridOwner>(context);
                        var gridOwnerQuery = from u in context.gridOwners
                                    where u.userID.Equals(currentUserID)
                                             select u;


                        gridOwnerCollection.LoadCompleted += calculateUserIncome_LoadCompleted2;
                        gridOwnerCollection.LoadAsync(gridOwnerQuery);
                   }
                    else
                   {
                        login_BTN.IsEnabled = true;
                        login_BTN.Opacity = 1;
                        error_TBLK.Text = "";
                        reg_LINK.Visibility = Visibility.Visible;
                        this.NavigationService.Navigate(new Uri("/MainPage.xaml?userID="+currentUserID, UriKind.Relative));
                    }

                
                    
                }
            }
            else
            {
                login_BTN.IsEnabled = true;
                login_BTN.Opacity = 1;
                error_TBLK.Text = "";
                reg_LINK.Visibility = Visibility.Visible;
                MessageBox.Show("Error connecting to Server...", "Error", MessageBoxButton.OK);
            }
        }
        private void calculateUserIncome_LoadCompleted2(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (gridOwnerCollection.Continuation != null)
                {
                    gridOwnerCollection.LoadNextPartialSetAsync();
                }
                else
                {
                    incomePerHour = 100;
                    // Each owned grid adds to a base of 100 per hour. Example: grids at levels 1
                    // and 3 add 20 and 80, giving 200 per hour.
                    foreach (gridOwner go in gridOwnerCollection)
                    {
                        int level = go.gridLevel;
                        //this will determine the income the user receives per hour of playing:
                        //total = 100 + 20n (for each level) + 10(n-1) (bonus for each additional level)
                        incomePerHour = incomePerHour + ((level * 20) + ((level - 1) * 10));
                    }

                     
                    if (numberOfHours > 48)//max hours of offline income is 48.
                    {
                        numberOfHours = 48;
                    }

                    // Example: 60 hours away at 200 per hour is capped to 48 hours, so 9600 gold
                    // is added.
                    editUserGoldAndLastLogin(currentUserID, (numberOfHours * incomePerHour));
                } 
            }
            else
            {
                login_BTN.IsEnabled = true;
                login_BTN.Opacity = 1;
                error_TBLK.Text = "";
                reg_LINK.Visibility = Visibility.Visible;
                MessageBox.Show("Error connecting to Server...", "Error", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Reloads the user on a new context so the gold change and the new lastLogin are tracked
        /// there and sent by BeginSaveChanges.
        /// </summary>
        public void editUserGoldAndLastLogin(string userID, int change)
        {
            goldChangeTemp = change;
            context = new LOWdb.LOWdb(LOWdbUri);
            users = new DataServiceCollection<user>(context);
            var userQuery = from u in context.users
                       where u.userID.Equals(userID)
                       select u;

            users.LoadCompleted += editUserGoldAndLastLogin_LoadCompleted;
            users.LoadAsync(userQuery);
        }
        private void editUserGoldAndLastLogin_LoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (users.Continuation != null)
                {
                    users.LoadNextPartialSetAsync();
                }
                else
                {
                    user oneUser = users[0];

                    // Adds to the stored total rather than overwriting it, then resets lastLogin
                    // to now, so the next login counts hours from this moment.
                    oneUser.gold = (oneUser.gold + goldChangeTemp);
                    oneUser.lastLogin = DateTime.Now.ToUniversalTime();
                }
                context.BeginSaveChanges(SaveDoneNull, null);
            }
            else
            {
                login_BTN.IsEnabled = true;
                login_BTN.Opacity = 1;
                error_TBLK.Text = "";
                reg_LINK.Visibility = Visibility.Visible;
                MessageBox.Show("Error connecting to Server...", "Error", MessageBoxButton.OK);
            }
            }
        /// <summary>
        /// Runs when the save started in editUserGoldAndLastLogin_LoadCompleted completes; the UI
        /// work is queued to the page's dispatcher so controls are touched on the UI thread.
        /// </summary>
        private void SaveDoneNull(IAsyncResult asynchronousResult)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                login_BTN.IsEnabled = true;
                login_BTN.Opacity = 1;
                error_TBLK.Text = "";
                reg_LINK.Visibility = Visibility.Visible;
                try
                {
                    // EndSaveChanges throws if the save failed; then only the error box is shown
                    // and navigation does not happen.
                    context.EndSaveChanges(asynchronousResult);
                }
                catch (Exception)
                {
                    MessageBox.Show("Error connecting to Server...", "Error", MessageBoxButton.OK);
                    return;
                }
                // Recomputes the amount from the shared fields, which hold the capped hours and
                // the income used for the save.
                MessageBox.Show("Your citizens are elated at your return. You collect "+(numberOfHours * incomePerHour)+"gold in taxes.", "Welcome Back!!", MessageBoxButton.OK);
                this.NavigationService.Navigate(new Uri("/MainPage.xaml?userID=" + currentUserID, UriKind.Relative));
            });
        }

        /// <summary>
        /// Registration goes through the location policy page first.
        /// </summary>
        private void reg_LINK_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/LocationPolicy.xaml", UriKind.Relative));
        }


    }
}
