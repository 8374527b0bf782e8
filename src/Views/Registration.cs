/*
 * Registers a new player account against a remote OData data service, in three steps that chain
 * through asynchronous callbacks. createNewUser checks the entered fields locally, then queries
 * the service for a user row with the same userID. register1 runs when that query completes and,
 * if the name is free, stages a user row plus starting troop rows. SaveDoneCB then finishes the
 * save on the UI thread and moves to the main page. All three steps share the context, users and
 * currentUserID fields, and each failure path re-enables the register button and hides the
 * processing indicator.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using LandOWar.LOWdb;

namespace LandOWar.Views
{
    public partial class Registration : PhoneApplicationPage
    {
        /// <summary>
        /// Service root used to build a fresh data context on every registration attempt.
        /// </summary>
        private Uri LOWdbUri = new Uri("https://odata.sqlazurelabs.com/OData.svc/v0.1/YOUR_SERVER_ID/LOWdb");
        /// <summary>
        /// Set in createNewUser and reused by register1 and SaveDoneCB, so EndSaveChanges runs on
        /// the same context that began the save.
        /// </summary>
        private LOWdb.LOWdb context;
        /// <summary>
        /// Results of the userID lookup; register1 reads its Continuation and Count.
        /// </summary>
        private DataServiceCollection<user> users;
        /// <summary>
        /// Copied from the text box when the lookup starts; the new rows and the navigation use
        /// this copy rather than the live text box.
        /// </summary>
        private string currentUserID;
        public Registration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks run in order: userID, then password, then confirmation, then agreement, and the
        /// first failure stops the attempt. For example, "abc de" is six characters long but fails
        /// the userID check because it contains a space.
        /// </summary>
        public void createNewUser(object sender, RoutedEventArgs e)
        {
            
            agreementBox.Focus();
            register_button.IsEnabled = false;
            register_button.Opacity = 0.5;
            processingBlk.Visibility = Visibility.Visible;
            // Created before validation, so a rejected attempt simply discards this context.
            context = new LOWdb.LOWdb(LOWdbUri);
            //check userID && password
            if (!(userID_register.Text.Length < 6 || userID_register.Text.Contains(" ")))
            {
                if (!(password_register.Password.Length < 6 || password_register.Password.Contains(" ")))
                {
                    // Both password boxes are cleared when they differ, so the user must retype
                    // both.
                    if (!password_register.Password.Equals(passwordcfm_register.Password))
                    {
                        MessageBox.Show("Please re-enter your password.", "Password Confirmation Failed!", MessageBoxButton.OK);
                        passwordcfm_register.Password = "";
                        password_register.Password = "";
                        register_button.IsEnabled = true;
                        register_button.Opacity = 1;
                        processingBlk.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // IsChecked is a nullable bool; comparing with true treats null as unchecked.
                    if (agreementBox.IsChecked == true) {
                        
                    users = new DataServiceCollection<user>(context);
                    currentUserID = userID_register.Text;
                    // The where clause is sent to the service as a filter, so only rows with this
                    // exact userID come back.
                    var lowdbQuery = from u2 in context.users
                                     where u2.userID.Equals(currentUserID)
                                     select u2;
                    // The handler is attached before LoadAsync so the completion is not missed; it
                    // also fires again for each later page.
                    users.LoadCompleted += register1;
                    users.LoadAsync(lowdbQuery);
                    }
                    else
                    {
                        MessageBox.Show("Allowing the usage of your location is required to play Land O'War.", "Registration Failed...", MessageBoxButton.OK);
                        register_button.IsEnabled = true;
                        register_button.Opacity = 1;
                        processingBlk.Visibility = Visibility.Collapsed;
                        
                    }

                }
                else
                {
                    MessageBox.Show("Password must not contain spaces and has to be at least 6 characters long.", "Registration Failed...", MessageBoxButton.OK);
                    register_button.IsEnabled = true;
                    register_button.Opacity = 1;
                    processingBlk.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                MessageBox.Show("Username must not contain spaces and has to be at least 6 characters long.", "Registration Failed...", MessageBoxButton.OK);
                register_button.IsEnabled = true;
                register_button.Opacity = 1;
                processingBlk.Visibility = Visibility.Collapsed;
            }
            
        }
        /// <summary>
        /// Decides whether the name is taken once every page of the lookup has loaded, and if it is
        /// free, queues the inserts and starts the save.
        /// </summary>
        private void register1(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error != null)
            {//The name could not be checked
                MessageBox.Show("Error connecting to Server...", "Registration Failed...", MessageBoxButton.OK);
                register_button.IsEnabled = true;
                register_button.Opacity = 1;
                processingBlk.Visibility = Visibility.Collapsed;
            }
            else if (users.Continuation != null)
            {
                // Loads the next page into the same collection; LoadCompleted fires again and
                // re-enters this method until Continuation is null.
                users.LoadNextPartialSetAsync();
            }
            else
            {
                LayoutRoot.DataContext = users;

                // No matching row means the userID is free.
                if (users.Count == 0)
                {//Successfully register request -> add row to database -> grant bonus gold -> navigate to main panel page
                    DataServiceCollection<user> newUser = new DataServiceCollection<user>(context);
                    // New accounts start with 500 gold, and lastLogin is stored in UTC.
                    user newguy = new user { userID = currentUserID, password = password_register.Password, email = email_register.Text, gold = 500, lastLogin = DateTime.Now.ToUniversalTime() };
                    newUser.Add(newguy);

                    //add initial troop data
                    DataServiceCollection<userTroop> initTroop = new DataServiceCollection<userTroop>(context);
                    int i;
                    // Adds three troop rows with troopID 0, 1 and 2, each holding a quantity of
                    // 50.
                    for (i = 0; i < 3; i++)
                    {
                        userTroop t = new userTroop { userID = currentUserID, troopID = i, quantity = 50 };
                        initTroop.Add(t);
                    }                    
                    // A single save sends the user row and the three troop rows that the context
                    // is tracking; SaveDoneCB is the completion callback.
                    context.BeginSaveChanges(SaveDoneCB, null);
                }
                else
                {//Try other user name
                    MessageBox.Show("Username is already in use!!", "Registration Failed...", MessageBoxButton.OK);
                    register_button.IsEnabled = true;
                    register_button.Opacity = 1;
                    processingBlk.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        private void SaveDoneCB(IAsyncResult asynchronousResult)
        {
            // The save callback may not run on the UI thread, so all control updates are
            // marshalled through the Dispatcher.
            Dispatcher.BeginInvoke(() =>
                {
                    register_button.IsEnabled = true;
                    register_button.Opacity = 1;
                    processingBlk.Visibility = Visibility.Collapsed;
                    try
                    {
                        // EndSaveChanges rethrows any save failure; on failure the fields are left
                        // filled so the user can try again.
                        context.EndSaveChanges(asynchronousResult);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Error connecting to Server...", "Registration Failed...", MessageBoxButton.OK);
                        return;
                    }
                    passwordcfm_register.Password = "";
                    password_register.Password = "";
                    userID_register.Text = "";
                    email_register.Text = "";
                    agreementBox.IsChecked = false;
                    MessageBox.Show("Welcome to Land O'War!", "Registration Successful!", MessageBoxButton.OK);
                    // Passes the new userID to the main page in the query string.
                    this.NavigationService.Navigate(new Uri("/MainPage.xaml?userID=" + currentUserID, UriKind.Relative));
                }
            );
        }


    }
}
