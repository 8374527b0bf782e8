/*
 * Lets the player choose up to three troop types and counts, then claim the map cell given in the
 * navigation query by writing a new ownership row to an OData service. Navigation fills the three
 * looping selectors and the wave counts. Each edit or selection change sets one of eleven error
 * flags, and those flags drive the message line and hide the deploy button. A deploy runs as a
 * chain of async callbacks: load the user's troop rows and subtract the deployed counts, then look
 * for an owner row for the cell, then insert a new owner row and save. The error branches
 * re-enable the controls and reset canDeploy so the player can retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Primitives;
using LandOWar.LOWdb;
using System.Data.Services.Client;
using System.Text;
namespace LandOWar.Views
{
    public partial class ClaimPage : PhoneApplicationPage
    {
        /// <summary>
        /// Image paths used three ways: as the items of each looping selector, as case labels when
        /// looking up the matching count, and, through the digit in the file name, as the troop ID
        /// written to the service.
        /// </summary>
        const string troop1 = "../Resources/0.jpg";
        const string troop2 = "../Resources/1.jpg";
        const string troop3 = "../Resources/2.jpg";
        /// <summary>
        /// Available counts per troop type, read from the navigation query in OnNavigatedTo. A key
        /// that is missing or unparsable stops the reading there, so that count and any later ones
        /// keep their previous values, which start at 0.
        /// </summary>
        public int troop1count = 0;
        public int troop2count = 0;
        public int troop3count = 0;
        /// <summary>
        /// Upper bound for a single wave. The default count, the validation cap and the error text
        /// all use it.
        /// </summary>
        int maxWaveCount = 100;
        /// <summary>
        /// Troop IDs "0", "1" or "2" for each slot. They are set from the selected image path in
        /// attack_BTN_Click just before the deploy chain starts, and both load callbacks read them.
        /// </summary>
        string wave1ID = "";
        string wave2ID = "";
        string wave3ID = "";
        /// <summary>
        /// Re-entry guard for the deploy chain. It is cleared when a deploy starts and set again by
        /// each error branch; a successful save leaves it false while the page navigates away.
        /// </summary>
        bool canDeploy = true;
        /// <summary>
        /// One flag per error code passed to ValidationError: 1 is a duplicate troop type across
        /// slots; 2 to 4 mean more than available in waves 1 to 3; 5 to 7 mean over maxWaveCount in
        /// waves 1 to 3; 8 to 10 mean an invalid number in waves 1 to 3; 11 is an empty land name.
        /// Any set flag hides the deploy button.
        /// </summary>
        private bool error1 = false;
        private bool error2 = false;
        private bool error3 = false;
        private bool error4 = false;
        private bool error5 = false;
        private bool error6 = false;
        private bool error7 = false;
        private bool error8 = false;
        private bool error9 = false;
        private bool error10 = false;
        private bool error11 = false;

        /// <summary>
        /// Service root passed to the data context; every query and the save on this page go
        /// through it.
        /// </summary>
        readonly Uri LOWdbUri = new Uri("https://odata.sqlazurelabs.com/OData.svc/v0.1/YOUR_SERVER_ID/LOWdb");
        /// <summary>
        /// Data context shared by both loads and the save. BeginSaveChanges sends every change it
        /// tracks at that moment.
        /// </summary>
        LOWdb.LOWdb context;
        /// <summary>
        /// Troop rows of the deploying user. A new collection replaces it on every deploy attempt,
        /// which is why its LoadCompleted handler is added without a matching removal.
        /// </summary>
        private DataServiceCollection<userTroop> userTroops = null;
        /// <summary>
        /// Owner rows for the target cell. It is created once and reused by every attempt, so
        /// getSetGridInfo detaches its handler before attaching it.
        /// </summary>
        private DataServiceCollection<gridOwner> gridInfo = null;
        /// <summary>
        /// Deploying user and target cell coordinates, read from the query string when the deploy
        /// button is pressed.
        /// </summary>
        string userID = "";
        double gLat = 0;
        double gLong = 0;
        /// <summary>
        /// Builds the data context and the reusable grid collection before any load can run, and
        /// starts with all inputs enabled and the loading bar hidden.
        /// </summary>
        public ClaimPage()
        {
            this.InitializeComponent();
            context = new LandOWar.LOWdb.LOWdb(LOWdbUri);
            gridInfo = new DataServiceCollection<gridOwner>(context);
            attack_BTN.Content = "Deploy Troops!";
            EnableItems(true);
        }
        /// <summary>
        /// Starts the deploy chain by loading every troop row whose userID equals atkID; the
        /// overload below handles the result.
        /// </summary>
        private void removeAtkTroops(string atkID)
        {
            userTroops = new DataServiceCollection<userTroop>(context);
            var userTroopsQuery = from add in context.userTroops where add.userID == atkID select add;
            // LoadCompleted fires again for each continuation page, so the handler decides whether
            // to keep loading or move on.
            userTroops.LoadCompleted += removeAtkTroops;
            userTroops.LoadAsync(userTroopsQuery);
        }
        /// <summary>
        /// Completion handler for the troop load. A continuation means the service returned a
        /// partial page, so the next page is requested and this handler runs again with the new
        /// rows added. Only when no continuation remains does it subtract the wave counts and move
        /// on to getSetGridInfo. Zero rows or a load error ends the chain and unlocks the page.
        /// </summary>
        private void removeAtkTroops(object sender, LoadCompletedEventArgs e)
        {

            if (e.Error == null)
            {
                if (userTroops.Continuation != null)
                {
                    userTroops.LoadNextPartialSetAsync();
                }
                else
                {
                    if (userTroops.Count > 0)
                    {
                        // For each row of type 0, 1 or 2, the first wave whose ID matches the
                        // row's troopID has its count subtracted from the row's quantity. Example:
                        // a row with troopID 1 and quantity 40, with wave2ID "1" and 25 in
                        // wave2count_TB, ends at 15. A row whose type was not chosen for any wave
                        // is left unchanged.
                        for (int i = 0; i < userTroops.Count; i++)
                        {
                            if (userTroops[i].troopID == 0)
                            {
                                int quantityL = userTroops[i].quantity;
                                // The counts are parsed again from the text boxes. While the
                                // deploy button is visible, validation holds them between 0 and
                                // maxWaveCount, which fits Int16.
                                if (wave1ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave1count_TB.Text); }
                                else if (wave2ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave2count_TB.Text); }
                                else if (wave3ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave3count_TB.Text); }
                            }
                            else if (userTroops[i].troopID == 1)
                            {
                                int quantityL = userTroops[i].quantity;
                                if (wave1ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave1count_TB.Text); }
                                else if (wave2ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave2count_TB.Text); }
                                else if (wave3ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave3count_TB.Text); }
                            }
                            else if (userTroops[i].troopID == 2)
                            {
                                int quantityL = userTroops[i].quantity;
                                if (wave1ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave1count_TB.Text); }
                                else if (wave2ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave2count_TB.Text); }
                                else if (wave3ID.Equals(userTroops[i].troopID.ToString())) { userTroops[i].quantity = quantityL - Convert.ToInt16(wave3count_TB.Text); }
                            }
                        }
                        // At this point the new quantities exist only in the loaded entities. The
                        // chain continues to the ownership check, and the single save call in
                        // DeployTroops comes after it.
                        getSetGridInfo();
                    }
                    else
                    {
                        // The user has no troop rows to deploy from, so the chain stops and the
                        // page is unlocked for another try.
                        MessageBox.Show("Loading data failed. Please try again.", "Error", MessageBoxButton.OK);
                        attack_BTN.Content = "Deploy Troops!";
                        EnableItems(true);
                        canDeploy = true;
                    }
                }
            }
            else
            {
                // The load itself failed; the page is unlocked the same way as in the empty case.
                MessageBox.Show("Loading data failed. Please try again.", "Error", MessageBoxButton.OK);
                attack_BTN.Content = "Deploy Troops!";
                EnableItems(true);
                canDeploy = true;
            }
        }
        /// <summary>
        /// Looks up owner rows whose latitude and longitude exactly equal the target cell. gridInfo
        /// lives for the whole page, so without the removal a second deploy attempt would run
        /// DeployTroops twice per load.
        /// </summary>
        private void getSetGridInfo()
        {
            var gridInfoQuery = from add in context.gridOwners where add.latitude == gLat && add.longitude == gLong select add;
            gridInfo.LoadCompleted -= DeployTroops;
            gridInfo.LoadCompleted += DeployTroops;
            gridInfo.LoadAsync(gridInfoQuery);
        }
        /// <summary>
        /// Completion handler for the ownership lookup; it pages through continuations the same way
        /// as the troop load. No owner row means the cell is free, so a new owner row is built from
        /// the three waves, inserted and saved. An existing row stops the chain. Any exception
        /// thrown while building the row, such as a failed number conversion, lands in the catch
        /// and unlocks the page.
        /// </summary>
        private void DeployTroops(object sender, LoadCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    MessageBox.Show("Loading data failed. Please try again.", "Error", MessageBoxButton.OK);
                    attack_BTN.Content = "Deploy Troops!";
                    EnableItems(true);
                    canDeploy = true;
                }
                else if (gridInfo.Continuation != null)
                {
                    gridInfo.LoadNextPartialSetAsync();
                }
                else
                {
                    // Free cell: the claim starts at gridLevel 1 and records each slot's troop ID
                    // and count.
                    if (gridInfo.Count <= 0)
                    {
                        gridOwner newGrid = new gridOwner();
                        newGrid.userID = userID;
                        newGrid.troop1 = Convert.ToInt16(wave1ID);
                        newGrid.troop2 = Convert.ToInt16(wave2ID);
                        newGrid.troop3 = Convert.ToInt16(wave3ID);
                        newGrid.quantity1 = Convert.ToInt16(wave1count_TB.Text);
                        newGrid.quantity2 = Convert.ToInt16(wave2count_TB.Text);
                        newGrid.quantity3 = Convert.ToInt16(wave3count_TB.Text);
                        newGrid.latitude = gLat;
                        newGrid.longitude = gLong;
                        newGrid.gridLevel = 1;
                        // Keeps only ASCII letters, digits, spaces, dots and underscores from the
                        // typed name. Example: "Hill #7!" becomes "Hill 7". A name made only of
                        // dropped characters, such as "!!!", passes landName validation but is
                        // stored as "My Place".
                        StringBuilder filteredName = new StringBuilder();
                        foreach (char c in landName.Text)
                            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') ||
                                (c >= 'a' && c <= 'z') || c == Convert.ToChar(" ") || c == '.' || c == '_')
                                filteredName.Append(c);
                        if (string.IsNullOrWhiteSpace(filteredName.ToString()) || string.IsNullOrEmpty(filteredName.ToString()))
                        { newGrid.gridName = "My Place"; }
                        else
                        { newGrid.gridName = filteredName.ToString(); }
                        // Adding to a DataServiceCollection built on the context registers the new
                        // row with that context for insertion, so the save below sends it together
                        // with any other changes the context tracks.
                        var newClaim = new DataServiceCollection<gridOwner>(context);
                        newClaim.Add(newGrid);
                        // SaveDoneCB finishes the save, and the page stays locked until it runs.
                        context.BeginSaveChanges(SaveDoneCB, null);

                    }
                    else
                    {
                        // An owner row already exists for these coordinates, whoever owns it, so
                        // the claim is refused.
                        MessageBox.Show("Someone else has claimed this land!", "Error", MessageBoxButton.OK);
                        attack_BTN.Content = "Deploy Troops!";
                        EnableItems(true);
                        canDeploy = true;
                    }
                }
            }
            catch
            {
                MessageBox.Show("Deploying troops failed. Please try again.", "Error", MessageBoxButton.OK);
                attack_BTN.Content = "Deploy Troops!";
                EnableItems(true);
                canDeploy = true;
            }

        }
        /// <summary>
        /// Save callback. It may run off the UI thread, so all work is posted through the
        /// Dispatcher before any control or message box is touched. EndSaveChanges throws if the
        /// save failed, and that path unlocks the page. On success the page returns to MainPage
        /// with the user's ID in the query.
        /// </summary>
        void SaveDoneCB(IAsyncResult asynchronousResult)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    context.EndSaveChanges(asynchronousResult);
                }
                catch (Exception)
                {
                    MessageBox.Show("Deploying troops failed. Please try again.", "Error", MessageBoxButton.OK);
                    attack_BTN.Content = "Deploy Troops!";
                    EnableItems(true);
                    canDeploy = true;
                    return;
                }
                MessageBox.Show("Troops Deployed!", "Territory Claimed!", MessageBoxButton.OK);
                attack_BTN.Content = "Deploy Troops!";
                EnableItems(true);
                // canDeploy stays false here, so no second deploy can start while navigation is
                // under way.
                NavigationService.Navigate(new Uri("/MainPage.xaml?userID=" + userID, UriKind.Relative));
            });
        }
        /// <summary>
        /// Locks or unlocks the inputs around a deploy. Disabled controls and labels are dimmed to
        /// half opacity and the loading bar shows. Button visibility is not touched here, because
        /// ValidationError owns it.
        /// </summary>
        private void EnableItems(bool enable)
        {
            loopingSelector1.IsEnabled = enable;
            loopingSelector2.IsEnabled = enable;
            loopingSelector3.IsEnabled = enable;
            wave1count_TB.IsEnabled = enable;
            wave2count_TB.IsEnabled = enable;
            wave3count_TB.IsEnabled = enable;
            landName.IsEnabled = enable;
            attack_BTN.IsEnabled = enable;

            if (!enable)
            {
                loopingSelector1.Opacity = 0.5;
                loopingSelector2.Opacity = 0.5;
                loopingSelector3.Opacity = 0.5;
                wave1count_TB.Opacity = 0.5;
                wave2count_TB.Opacity = 0.5;
                wave3count_TB.Opacity = 0.5;
                landName.Opacity = 0.5;
                attack_BTN.Opacity = 0.5;
                textBlock1.Opacity = 0.5;
                textBlock2.Opacity = 0.5;
                textBlock3.Opacity = 0.5;
                textBlock4.Opacity = 0.5;
                TextBlock5.Opacity = 0.5;
                wave1total.Opacity = 0.5;
                wave2total.Opacity = 0.5;
                wave3total.Opacity = 0.5;
                LoadingBar.Visibility = Visibility.Visible;
            }
            else
            {
                loopingSelector1.Opacity = 1;
                loopingSelector2.Opacity = 1;
                loopingSelector3.Opacity = 1;
                wave1count_TB.Opacity = 1;
                wave2count_TB.Opacity = 1;
                wave3count_TB.Opacity = 1;
                landName.Opacity = 1;
                attack_BTN.Opacity = 1;
                textBlock1.Opacity = 1;
                textBlock2.Opacity = 1;
                textBlock3.Opacity = 1;
                textBlock4.Opacity = 1;
                TextBlock5.Opacity = 1;
                wave1total.Opacity = 1;
                wave2total.Opacity = 1;
                wave3total.Opacity = 1;
                LoadingBar.Visibility = Visibility.Collapsed;
            }

        }
        /// <summary>
        /// Reads the three available counts from the query keys "swd", "cal" and "pike", in that
        /// order. Any failure, such as a missing key or non-numeric text, is swallowed, so later
        /// counts keep their earlier values and the page still populates.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);

                troop1count = Convert.ToInt32(this.NavigationContext.QueryString["swd"]);
                troop2count = Convert.ToInt32(this.NavigationContext.QueryString["cal"]);
                troop3count = Convert.ToInt32(this.NavigationContext.QueryString["pike"]);
            }
            catch (Exception)
            {

            }

            populatePage();
        }
        /// <summary>
        /// Builds a fresh data source for each selector on every navigation. The three sources
        /// start on different types (first, second and third image), so the page opens with no
        /// duplicate. The wave counts are filled before the selection handlers are attached, and
        /// the handlers go onto the new sources.
        /// </summary>
        public void populatePage()
        {
            string[] collection1 = { troop1, troop2, troop3 };
            // SelectedItem is set in the initializer before any handler is attached, so setting it
            // does not reach the page's selection handlers.
            loopingSelector1.DataSource = new ListLoopingDataSource<string>
            {
                Items = collection1,
                SelectedItem = troop1
            };
            string[] collection2 = { troop1, troop2, troop3 };
            loopingSelector2.DataSource = new ListLoopingDataSource<string>
            {
                Items = collection2,
                SelectedItem = troop2
            };
            string[] collection3 = { troop1, troop2, troop3 };
            loopingSelector3.DataSource = new ListLoopingDataSource<string>
            {
                Items = collection3,
                SelectedItem = troop3
            };
            attack_BTN.Visibility = Visibility.Visible;

            // The message is cleared here; populateWaveCount then recomputes error 1 through
            // ValidationError, which rewrites the message.
            errorInfo.Text = "";

            populateWaveCount(1);
            populateWaveCount(2);
            populateWaveCount(3);

            loopingSelector1.DataSource.SelectionChanged += Selection1Changed;
            loopingSelector2.DataSource.SelectionChanged += Selection2Changed;
            loopingSelector3.DataSource.SelectionChanged += Selection3Changed;
        }
        /// <summary>
        /// Fills slot i (1 to 3) with a default count and the available total for its selected
        /// troop type, then reruns the duplicate check for all three slots. The default is the
        /// smaller of the available count and maxWaveCount: with 150 available it shows 100 and
        /// "(avail.: 150)"; with 30 available it shows 30. A value of i outside 1 to 3 only reruns
        /// the duplicate check.
        /// </summary>
        public void populateWaveCount(int i)
        {
            switch (i)
            {
                case 1:
                    switch ((loopingSelector1.DataSource.SelectedItem).ToString())
                    {
                        case troop1:
                            wave1count_TB.Text = (troop1count > maxWaveCount ? maxWaveCount : troop1count).ToString();
                            wave1total.Text = "(avail.: " + troop1count.ToString() + ")";
                            break;
                        case troop2:
                            wave1count_TB.Text = (troop2count > maxWaveCount ? maxWaveCount : troop2count).ToString();
                            wave1total.Text = "(avail.: " + troop2count.ToString() + ")";
                            break;
                        case troop3:
                            wave1count_TB.Text = (troop3count > maxWaveCount ? maxWaveCount : troop3count).ToString();
                            wave1total.Text = "(avail.: " + troop3count.ToString() + ")";
                            break;
                    }
                    break;
                case 2:
                    switch ((loopingSelector2.DataSource.SelectedItem).ToString())
                    {
                        case troop1:
                            wave2count_TB.Text = (troop1count > maxWaveCount ? maxWaveCount : troop1count).ToString();
                            wave2total.Text = "(avail.: " + troop1count.ToString() + ")";
                            break;
                        case troop2:
                            wave2count_TB.Text = (troop2count > maxWaveCount ? maxWaveCount : troop2count).ToString();
                            wave2total.Text = "(avail.: " + troop2count.ToString() + ")";
                            break;
                        case troop3:
                            wave2count_TB.Text = (troop3count > maxWaveCount ? maxWaveCount : troop3count).ToString();
                            wave2total.Text = "(avail.: " + troop3count.ToString() + ")";
                            break;
                    }
                    break;
                case 3:
                    switch ((loopingSelector3.DataSource.SelectedItem).ToString())
                    {
                        case troop1:
                            wave3count_TB.Text = (troop1count > maxWaveCount ? maxWaveCount : troop1count).ToString();
                            wave3total.Text = "(avail.: " + troop1count.ToString() + ")";
                            break;
                        case troop2:
                            wave3count_TB.Text = (troop2count > maxWaveCount ? maxWaveCount : troop2count).ToString();
                            wave3total.Text = "(avail.: " + troop2count.ToString() + ")";
                            break;
                        case troop3:
                            wave3count_TB.Text = (troop3count > maxWaveCount ? maxWaveCount : troop3count).ToString();
                            wave3total.Text = "(avail.: " + troop3count.ToString() + ")";
                            break;
                    }
                    break;
            }
            // SelectedItem is typed object, so == here is reference equality. It still matches
            // equal types because every item is one of the three constant strings, which the
            // language interns. A slot's canvas shows when its type repeats in another slot, and
            // any repeat sets error 1.
            bool e1 = false;
            bool e2 = false;
            bool e3 = false;
            if ((loopingSelector1.DataSource.SelectedItem == loopingSelector2.DataSource.SelectedItem) || (loopingSelector1.DataSource.SelectedItem == loopingSelector3.DataSource.SelectedItem))
            {
                canvas1.Visibility = Visibility.Visible;
                e1 = true;
            }
            else
            {
                canvas1.Visibility = Visibility.Collapsed;
                e1 = false;
            }
            if ((loopingSelector2.DataSource.SelectedItem == loopingSelector1.DataSource.SelectedItem) || (loopingSelector2.DataSource.SelectedItem == loopingSelector3.DataSource.SelectedItem))
            {
                canvas2.Visibility = Visibility.Visible;
                e2 = true;
            }
            else
            {
                canvas2.Visibility = Visibility.Collapsed;
                e2 = false;
            }
            if ((loopingSelector3.DataSource.SelectedItem == loopingSelector1.DataSource.SelectedItem) || (loopingSelector3.DataSource.SelectedItem == loopingSelector2.DataSource.SelectedItem))
            {
                canvas3.Visibility = Visibility.Visible;
                e3 = true;
            }
            else
            {
                canvas3.Visibility = Visibility.Collapsed;
                e3 = false;
            }
            // Error 1 is set or cleared on every call, so changing any one slot can clear a
            // duplicate reported for another.
            if (e1 || e2 || e3)
                ValidationError(1, true);
            else
                ValidationError(1, false);
        }
        /// <summary>
        /// Each selection handler refreshes its slot's default count, then re-validates that count
        /// against the new type's limits. It calls the text box handler directly with null
        /// arguments, which that handler does not read.
        /// </summary>
        private void Selection1Changed(object sender, EventArgs e)
        {
            populateWaveCount(1);
            wave1count_TB_TextChanged(sender, null);
        }
        private void Selection2Changed(object sender, EventArgs e)
        {
            populateWaveCount(2);
            wave2count_TB_TextChanged(sender, null);
        }
        private void Selection3Changed(object sender, EventArgs e)
        {
            populateWaveCount(3);
            wave3count_TB_TextChanged(sender, null);
        }
        /// <summary>
        /// Closes all three looping selectors at once.
        /// </summary>
        private void collaspAllSelectors(object sender, System.Windows.Input.GestureEventArgs e)
        {
            loopingSelector1.IsExpanded = false;
            loopingSelector2.IsExpanded = false;
            loopingSelector3.IsExpanded = false;
        }
        /// <summary>
        /// An empty or whitespace-only name sets error 11 and turns the box red; any other text
        /// clears it. Characters that the deploy step later filters out are not checked here.
        /// </summary>
        private void landName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(landName.Text) || string.IsNullOrEmpty(landName.Text))
                {
                    landName.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(11, true);
                }
                else
                {
                    ValidationError(11, false);
                    landName.Background = new SolidColorBrush(Colors.LightGray);
                }
            }
            catch
            {
                landName.Background = new SolidColorBrush(Colors.Red);
                ValidationError(11, true);
            }
        }
        /// <summary>
        /// Validates the wave 1 count. Errors 2 and 5 are cleared first, so a parse failure or a
        /// negative value reports only error 8, and non-numeric text is caught and sets error 8.
        /// Otherwise the count is checked against maxWaveCount (error 5) and against the available
        /// count of the selected type (error 2), and both can be set together. Example: with 150
        /// available, 120 sets only error 5. With 30 available, 120 sets both, and the message line
        /// shows the "don't have that many" text because error 2 outranks error 5.
        /// </summary>
        private void wave1count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(2, false);
            ValidationError(5, false);
            try
            {
                int wave1countvalue = Convert.ToInt32(wave1count_TB.Text);

                if (wave1countvalue < 0 || (wave1countvalue % 1) != 0)
                {
                    wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(8, true);
                }
                else
                {
                    ValidationError(8, false);
                    switch ((loopingSelector1.DataSource.SelectedItem).ToString())
                    {
                        case troop1:
                            if (wave1countvalue > maxWaveCount || wave1countvalue > troop1count)
                            {
                                wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave1countvalue > troop1count)
                                {
                                    ValidationError(2, true);
                                }
                                if (wave1countvalue > maxWaveCount)
                                {
                                    ValidationError(5, true);
                                }
                            }
                            else
                            {
                                wave1count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave1countvalue <= troop1count)
                                {
                                    ValidationError(2, false);
                                }
                                if (wave1countvalue <= maxWaveCount)
                                {
                                    ValidationError(5, false);
                                }
                            }
                            break;
                        case troop2:
                            if (wave1countvalue > maxWaveCount || wave1countvalue > troop2count)
                            {
                                wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave1countvalue > troop2count)
                                {
                                    ValidationError(2, true);
                                }
                                if (wave1countvalue > maxWaveCount)
                                {
                                    ValidationError(5, true);
                                }
                            }
                            else
                            {
                                wave1count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave1countvalue <= troop2count)
                                {
                                    ValidationError(2, false);
                                }
                                if (wave1countvalue <= maxWaveCount)
                                {
                                    ValidationError(5, false);
                                }
                            }
                            break;
                        case troop3:
                            if (wave1countvalue > maxWaveCount || wave1countvalue > troop3count)
                            {
                                wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave1countvalue > troop3count)
                                {
                                    ValidationError(2, true);
                                }
                                if (wave1countvalue > maxWaveCount)
                                {
                                    ValidationError(5, true);
                                }
                            }
                            else
                            {
                                wave1count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave1countvalue <= troop3count)
                                {
                                    ValidationError(2, false);
                                }
                                if (wave1countvalue <= maxWaveCount)
                                {
                                    ValidationError(5, false);
                                }
                            }
                            break;
                    }
                }
            }
            catch
            {
                wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                ValidationError(8, true);
            }
        }
        /// <summary>
        /// Same checks as wave 1 for the second slot, using error 3 for more than available, 6 for
        /// over maxWaveCount and 9 for an invalid number.
        /// </summary>
        private void wave2count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(3, false);
            ValidationError(6, false);
            try
            {
                int wave2countvalue = Convert.ToInt32(wave2count_TB.Text);
                if (wave2countvalue < 0 || (wave2countvalue % 1) != 0)
                {
                    wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(9, true);
                }
                else
                {
                    ValidationError(9, false);
                    switch ((loopingSelector2.DataSource.SelectedItem).ToString())
                    {
                        case troop1:
                            if (wave2countvalue > maxWaveCount || wave2countvalue > troop1count)
                            {
                                wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave2countvalue > troop1count)
                                {
                                    ValidationError(3, true);
                                }
                                if (wave2countvalue > maxWaveCount)
                                {
                                    ValidationError(6, true);
                                }
                            }
                            else
                            {
                                wave2count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave2countvalue <= troop1count)
                                {
                                    ValidationError(3, false);
                                }
                                if (wave2countvalue <= maxWaveCount)
                                {
                                    ValidationError(6, false);
                                }
                            }
                            break;
                        case troop2:
                            if (wave2countvalue > maxWaveCount || wave2countvalue > troop2count)
                            {
                                wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave2countvalue > troop2count)
                                {
                                    ValidationError(3, true);
                                }
                                if (wave2countvalue > maxWaveCount)
                                {
                                    ValidationError(6, true);
                                }
                            }
                            else
                            {
                                wave2count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave2countvalue <= troop2count)
                                {
                                    ValidationError(3, false);
                                }
                                if (wave2countvalue <= maxWaveCount)
                                {
                                    ValidationError(6, false);
                                }
                            }
                            break;
                        case troop3:
                            if (wave2countvalue > maxWaveCount || wave2countvalue > troop3count)
                            {
                                wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave2countvalue > troop3count)
                                {
                                    ValidationError(3, true);
                                }
                                if (wave2countvalue > maxWaveCount)
                                {
                                    ValidationError(6, true);
                                }
                            }
                            else
                            {
                                wave2count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave2countvalue <= troop3count)
                                {
                                    ValidationError(3, false);
                                }
                                if (wave2countvalue <= maxWaveCount)
                                {
                                    ValidationError(6, false);
                                }
                            }
                            break;
                    }
                }
            }
            catch
            {
                wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                ValidationError(9, true);
            }
        }
        /// <summary>
        /// Same checks as wave 1 for the third slot, using error 4 for more than available, 7 for
        /// over maxWaveCount and 10 for an invalid number.
        /// </summary>
        private void wave3count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(4, false);
            ValidationError(7, false);
            try
            {
                int wave3countvalue = Convert.ToInt32(wave3count_TB.Text);
                if (wave3countvalue < 0 || (wave3countvalue % 1) != 0)
                {
                    wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(10, true);
                }
                else
                {
                    ValidationError(10, false);
                    switch ((loopingSelector3.DataSource.SelectedItem).ToString())
                    {
                        case troop1:
                            if (wave3countvalue > maxWaveCount || wave3countvalue > troop1count)
                            {
                                wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave3countvalue > troop1count)
                                {
                                    ValidationError(4, true);
                                }
                                if (wave3countvalue > maxWaveCount)
                                {
                                    ValidationError(7, true);
                                }
                            }
                            else
                            {
                                wave3count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave3countvalue <= troop1count)
                                {
                                    ValidationError(4, false);
                                }
                                if (wave3countvalue <= maxWaveCount)
                                {
                                    ValidationError(7, false);
                                }
                            }
                            break;
                        case troop2:
                            if (wave3countvalue > maxWaveCount || wave3countvalue > troop2count)
                            {
                                wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave3countvalue > troop2count)
                                {
                                    ValidationError(4, true);
                                }
                                if (wave3countvalue > maxWaveCount)
                                {
                                    ValidationError(7, true);
                                }
                            }
                            else
                            {
                                wave3count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave3countvalue <= troop2count)
                                {
                                    ValidationError(4, false);
                                }
                                if (wave3countvalue <= maxWaveCount)
                                {
                                    ValidationError(7, false);
                                }
                            }
                            break;
                        case troop3:
                            if (wave3countvalue > maxWaveCount || wave3countvalue > troop3count)
                            {
                                wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                                if (wave3countvalue > troop3count)
                                {
                                    ValidationError(4, true);
                                }
                                if (wave3countvalue > maxWaveCount)
                                {
                                    ValidationError(7, true);
                                }
                            }
                            else
                            {
                                wave3count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                if (wave3countvalue <= troop3count)
                                {
                                    ValidationError(4, false);
                                }
                                if (wave3countvalue <= maxWaveCount)
                                {
                                    ValidationError(7, false);
                                }
                            }
                            break;
                    }
                }
            }
            catch
            {
                wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                ValidationError(10, true);
            }
        }
        /// <summary>
        /// Records one flag, then rebuilds the message and the button visibility from all eleven
        /// flags, so the result does not depend on the order in which handlers report. Only one
        /// message shows, chosen by priority: duplicate type, too many for the stock, over the
        /// per-wave cap, invalid number, invalid name. An unknown code changes no flag but still
        /// refreshes the display.
        /// </summary>
        private void ValidationError(int errorcase, bool haserror)
        {
            if (haserror)
            {
                switch (errorcase)
                {
                    case 1:
                        error1 = true;
                        break;
                    case 2:
                        error2 = true;
                        break;
                    case 3:
                        error3 = true;
                        break;
                    case 4:
                        error4 = true;
                        break;
                    case 5:
                        error5 = true;
                        break;
                    case 6:
                        error6 = true;
                        break;
                    case 7:
                        error7 = true;
                        break;
                    case 8:
                        error8 = true;
                        break;
                    case 9:
                        error9 = true;
                        break;
                    case 10:
                        error10 = true;
                        break;
                    case 11:
                        error11 = true;
                        break;
                }
            }
            else
            {
                switch (errorcase)
                {
                    case 1:
                        error1 = false;
                        break;
                    case 2:
                        error2 = false;
                        break;
                    case 3:
                        error3 = false;
                        break;
                    case 4:
                        error4 = false;
                        break;
                    case 5:
                        error5 = false;
                        break;
                    case 6:
                        error6 = false;
                        break;
                    case 7:
                        error7 = false;
                        break;
                    case 8:
                        error8 = false;
                        break;
                    case 9:
                        error9 = false;
                        break;
                    case 10:
                        error10 = false;
                        break;
                    case 11:
                        error11 = false;
                        break;
                }
            }

            if (error1)
            {
                errorInfo.Text = "You can deploy only one type of troop per slot!";
            }
            else if (error2 || error3 || error4)
            {
                errorInfo.Text = "You don't have that many troops!";
            }
            else if (error5 || error6 || error7)
            {
                errorInfo.Text = "You can't deploy more than " + maxWaveCount + " troops of one type.";
            }
            else if (error8 || error9 || error10)
            {
                errorInfo.Text = "Please enter a valid number!";
            }
            else if (error11)
            {
                errorInfo.Text = "Please enter a valid name!";
            }
            else
            {
                errorInfo.Text = "";
            }

            // The deploy button is hidden, not disabled, while any error stands; EnableItems
            // separately disables it during a deploy.
            if (error1 || error2 || error3 || error4 || error5 || error6 || error7 || error8 || error9 || error10||error11)
            {
                attack_BTN.Visibility = Visibility.Collapsed;
            }
            else
            {
                attack_BTN.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Base for the selector data sources. It stores the selection and raises SelectionChanged
        /// only when the new value differs by object.Equals, so setting the same item again fires
        /// nothing. The event carries one-element arrays holding the old and the new item.
        /// </summary>
        public abstract class LoopingDataSourceBase : ILoopingSelectorDataSource
        {
            private object selectedItem;

            public object SelectedItem
            {
                get { return selectedItem; }

                set
                {
                    if (!object.Equals(selectedItem, value))
                    {
                        var oldSelectedItem = selectedItem;
                        selectedItem = value;
                        OnSelectionChanged(oldSelectedItem, selectedItem);
                    }
                }
            }

            public abstract object GetNext(object relativeTo);

            public abstract object GetPrevious(object relativeTo);

            public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

            protected virtual void OnSelectionChanged(object oldSelectedItem, object newSelectedItem)
            {
                var handler = SelectionChanged;
                if (handler != null)
                {
                    handler(this, new SelectionChangedEventArgs(
                    new[] { oldSelectedItem }, new[] { newSelectedItem }));
                }
            }
        }
        /// <summary>
        /// Looping data source over a fixed list. The linked list keeps the given order for
        /// stepping and wraps at both ends. The sorted list of the same nodes lets GetNext and
        /// GetPrevious find the current item's node by binary search instead of walking the list.
        /// </summary>
        public class ListLoopingDataSource<T> : LoopingDataSourceBase
        {
            private LinkedList<T> linkedList;

            private List<LinkedListNode<T>> sortedList;

            private IComparer<T> comparer;
            private NodeComparer nodeComparer;

            public ListLoopingDataSource()
            {
            }

            public IEnumerable<T> Items
            {
                get { return this.linkedList; }
                set { this.SetItemCollection(value); }
            }

            /// <summary>
            /// Copies the items into a linked list and sorts the node list with the comparer. With
            /// no comparer set, T must implement IComparable&lt;T&gt; (string does), or this
            /// throws. The sort happens when Items is assigned, so a Comparer assigned later has no
            /// effect until Items is set again.
            /// </summary>
            private void SetItemCollection(IEnumerable<T> collection)
            {
                this.linkedList = new LinkedList<T>(collection);

                this.sortedList = new List<LinkedListNode<T>>(this.linkedList.Count);
                for (LinkedListNode<T> node = this.linkedList.First;
                node != null;
                node = node.Next)
                {
                    this.sortedList.Add(node);
                }

                var comparer = this.comparer;
                if (comparer == null)
                {
                    if (typeof(IComparable<T>).IsAssignableFrom(typeof(T)))
                    {
                        comparer = Comparer<T>.Default;
                    }
                    else
                    {
                        throw new InvalidOperationException(
                        "There is no default comparer for this type of " +
                        "item. You must set one.");
                    }
                }

                this.nodeComparer = new NodeComparer(comparer);
                this.sortedList.Sort(this.nodeComparer);
            }

            public IComparer<T> Comparer
            {
                get { return this.comparer; }
                set { this.comparer = value; }
            }

            /// <summary>
            /// Returns the item after relativeTo in the original order, wrapping to the first.
            /// Example with items 0.jpg, 1.jpg and 2.jpg: after 1.jpg comes 2.jpg, and after 2.jpg
            /// comes 0.jpg. An item not in the list yields default(T), which is null for strings.
            /// With duplicate values the search may land on any one of them.
            /// </summary>
            public override object GetNext(object relativeTo)
            {
                int index = this.sortedList.BinarySearch(
                new LinkedListNode<T>((T)relativeTo), this.nodeComparer);
                if (index < 0)
                    return default(T);
                var foundNode = this.sortedList[index];
                var nextNode = foundNode.Next;
                if (nextNode == null)
                {
                    nextNode = this.linkedList.First;
                }

                return nextNode.Value;
            }

            /// <summary>
            /// Mirror of GetNext: returns the item before relativeTo, wrapping from the first to
            /// the last, so before 0.jpg comes 2.jpg.
            /// </summary>
            public override object GetPrevious(object relativeTo)
            {
                int index = this.sortedList.BinarySearch(
                new LinkedListNode<T>((T)relativeTo), this.nodeComparer);
                if (index < 0)
                    return default(T);
                var foundNode = this.sortedList[index];
                var previousNode = foundNode.Previous;
                if (previousNode == null)
                {
                    previousNode = this.linkedList.Last;
                }

                return previousNode.Value;
            }

            /// <summary>
            /// Lets the node list be sorted and searched by node value using the item comparer.
            /// </summary>
            private class NodeComparer : IComparer<LinkedListNode<T>>
            {
                private IComparer<T> comparer;

                public NodeComparer(IComparer<T> comparer)
                {
                    this.comparer = comparer;
                }

                public int Compare(LinkedListNode<T> x, LinkedListNode<T> y)
                {
                    return this.comparer.Compare(x.Value, y.Value);
                }
            }
        }

        /// <summary>
        /// Starts a deploy only when no other is running, since the guard flag drops further clicks
        /// until the chain ends. It closes the selectors, moves focus to the first, locks the page,
        /// reads the user ID and cell coordinates from the query string, turns each slot's image
        /// path into a troop ID, and hands off to removeAtkTroops.
        /// </summary>
        private void attack_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (canDeploy)
            {
                canDeploy = false;
                attack_BTN.Content = "Deploying...";
                loopingSelector1.IsExpanded = false;
                loopingSelector2.IsExpanded = false;
                loopingSelector3.IsExpanded = false;
                loopingSelector1.Focus();
                EnableItems(false);
                // "loggedInUserID" must be present in the query string. The coordinates use
                // TryParse, so an unparsable value leaves that coordinate at 0.
                userID = this.NavigationContext.QueryString["loggedInUserID"];
                Double.TryParse(this.NavigationContext.QueryString["gridLat"], out gLat);
                Double.TryParse(this.NavigationContext.QueryString["gridLong"], out gLong);
                // The troop ID is the first of "0", "1" and "2" found in the image path, checked
                // in that order: "../Resources/1.jpg" gives "1". A path that matches none leaves
                // the slot's previous ID.
                if ((loopingSelector1.DataSource.SelectedItem).ToString().Contains("0"))
                    wave1ID = "0";
                else if ((loopingSelector1.DataSource.SelectedItem).ToString().Contains("1"))
                    wave1ID = "1";
                else if ((loopingSelector1.DataSource.SelectedItem).ToString().Contains("2"))
                    wave1ID = "2";
                if ((loopingSelector2.DataSource.SelectedItem).ToString().Contains("0"))
                    wave2ID = "0";
                else if ((loopingSelector2.DataSource.SelectedItem).ToString().Contains("1"))
                    wave2ID = "1";
                else if ((loopingSelector2.DataSource.SelectedItem).ToString().Contains("2"))
                    wave2ID = "2";
                if ((loopingSelector3.DataSource.SelectedItem).ToString().Contains("0"))
                    wave3ID = "0";
                else if ((loopingSelector3.DataSource.SelectedItem).ToString().Contains("1"))
                    wave3ID = "1";
                else if ((loopingSelector3.DataSource.SelectedItem).ToString().Contains("2"))
                    wave3ID = "2";
                // The load callbacks read the counts from the text boxes later; those boxes are
                // disabled by now, so the counts cannot change in between.
                removeAtkTroops(userID);
            }
        }
        /// <summary>
        /// Opens the how-to-play page.
        /// </summary>
        private void appBar_help_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/HowToPlay.xaml", UriKind.Relative));

        }
        /// <summary>
        /// Returns to MainPage with parameter=ShopPivot and the logged-in user's ID, so it needs
        /// "loggedInUserID" in this page's query string.
        /// </summary>
        private void appBar_shop_Click(object sender, EventArgs e)
        {
            String parameter = "ShopPivot";
            this.NavigationService.Navigate(new Uri(string.Format("/MainPage.xaml?parameter={0}&userID={1}", parameter, this.NavigationContext.QueryString["loggedInUserID"]),
                  UriKind.Relative));
        }
    }
}
