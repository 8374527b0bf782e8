/*
 * Lets a player reinforce one map grid cell by adding troops to its three slots, then writes the
 * result through an OData data context. Navigation supplies the player's available troop counts,
 * user id and cell coordinates. populatePage builds the three looping selectors and loads the cell
 * row, and the completion handler for that load fills in each slot's type and current total, then
 * unlocks the form. Text and selection handlers check each slot against available troops, the
 * per-slot cap and duplicate types, and report through ValidationError, which hides the deploy
 * button while any error flag is set. Deploying chains asynchronous loads: the player's troop rows
 * are decremented, the cell row is overwritten, one save sends the pending edits, and success
 * navigates back to the main page.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Phone.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Text;
using System.Linq;
using System.Data.Services.Client;
using LandOWar.LOWdb;

namespace LandOWar.Views
{
    public partial class ManagePage : PhoneApplicationPage
    {
        /// <summary>
        /// Cap on the combined count in one slot, meaning the typed number plus what the cell
        /// already holds. Example: 50 already on the cell and 60 typed gives 110, which exceeds 100
        /// and raises error 5, 6 or 7 for that slot.
        /// </summary>
        private int maxWaveCount = 100;
        // Total Wave Counts
        private int totalWave1Count = 100;
        /// <summary>
        /// Like totalWave1Count, these hold the last slot sum computed from the typed count plus
        /// the cell total. populateWaveCount and the TextChanged handlers overwrite them, so the
        /// initial 100 is never the value compared.
        /// </summary>
        private int totalWave2Count = 100;
        private int totalWave3Count = 100;

        /// <summary>
        /// The three selectable items shared by every slot. They are const because
        /// populateWaveCount and the TextChanged handlers use them as switch case labels.
        /// attack_BTN_Click maps them to troop ids by the digit each contains: troop1 gives "0",
        /// troop2 "1" and troop3 "2". GetGridTroopsInfo applies the same mapping in reverse.
        /// </summary>
        private const string troop1 = @"../Resources/0.jpg";
        private const string troop2 = @"../Resources/1.jpg";
        private const string troop3 = @"../Resources/2.jpg";

        /// <summary>
        /// Troop type id chosen for each slot, stored as the text "0", "1" or "2". They are
        /// assigned only in attack_BTN_Click. removeAtkTroops compares them with
        /// troopID.ToString(), and DeployTroops converts them to Int16 for the cell row.
        /// </summary>
        private string wave1ID = "";
        private string wave2ID = "";
        private string wave3ID = "";


        /// <summary>
        /// Troops of each type the player has, read from the swd, cal and pike query keys. They are
        /// the upper bound checked by the TextChanged handlers and are shown as "(avail.: n)". A
        /// missing or non-numeric key stops parsing at that key, so that count and the later ones
        /// stay 0.
        /// </summary>
        public int troop1count = 0;
        public int troop2count = 0;
        public int troop3count = 0;

        /// <summary>
        /// Stops attack_BTN_Click from starting a second deploy while one is in flight. Every
        /// failure path sets it back to true. The success path leaves it false and navigates away.
        /// </summary>
        private bool canDeploy = true;

        /// <summary>
        /// One flag per validation rule, set and cleared through ValidationError. Flag 1 is
        /// duplicate troop types across slots. Flags 2 to 4 mean more than available in slots 1 to
        /// 3, and 5 to 7 mean over maxWaveCount. Flags 8 to 10 mean unparsable or negative input,
        /// and 11 means an empty land name.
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
        /// Service root for the data context created in the constructor; every query and the save
        /// go through that single context.
        /// </summary>
        private readonly Uri LOWdbUri = new Uri("https://odata.sqlazurelabs.com/OData.svc/v0.1/YOUR_SERVER_ID/LOWdb");

        /// <summary>
        /// Set once the cell row has loaded and the form is enabled. Until then, conversion
        /// failures in the count handlers are ignored, because they come from lookups on an empty
        /// gridInfo2 or an unset selector data source rather than from user input.
        /// </summary>
        private bool dataStuffLoaded = false;
        String userID = "";

        /// <summary>
        /// Retry counters for the three asynchronous steps: errorCount1 for DeployTroops,
        /// errorCount2 for the troop load, errorCount3 for the cell load at setup. Each allows two
        /// retries, so a step is tried three times before its error message appears.
        /// </summary>
        private int errorCount1 = 0;
        private int errorCount2 = 0;
        private int errorCount3 = 0;

        LandOWar.LOWdb.LOWdb context;

        /// <summary>
        /// userTroops is rebuilt on every removeAtkTroops call. gridInfo receives the cell row that
        /// DeployTroops edits, and gridInfo2 receives the row that drives the display. Both query
        /// the same latitude and longitude on the shared context.
        /// </summary>
        DataServiceCollection<userTroop> userTroops;
        DataServiceCollection<gridOwner> gridInfo;
        DataServiceCollection<gridOwner> gridInfo2;

        /// <summary>
        /// Cell coordinates from the gridLat and gridLong query keys. TryParse leaves 0 when a
        /// value does not parse. Queries match them with exact equality, so they must equal the
        /// values stored in the cell row.
        /// </summary>
        double gLat = 0;
        double gLong = 0;

        /// <summary>
        /// Reads the navigation parameters and starts building the page. Any exception from a
        /// missing key or a bad count is swallowed, and that field and the later ones keep their
        /// current values.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                troop1count = Convert.ToInt32(NavigationContext.QueryString["swd"]);
                troop2count = Convert.ToInt32(NavigationContext.QueryString["cal"]);
                troop3count = Convert.ToInt32(NavigationContext.QueryString["pike"]);
                // This id drives the troop query in removeAtkTroops and the userID parameter on
                // every navigation back to the main page.
                userID = NavigationContext.QueryString["loggedInUserID"];

                // TryParse makes a bad coordinate yield 0 instead of jumping to the catch. A
                // missing key still throws, because the indexer runs before TryParse.
                Double.TryParse(NavigationContext.QueryString["gridLat"], out gLat);
                Double.TryParse(NavigationContext.QueryString["gridLong"], out gLong);
            }
            catch (Exception ex)
            {                
            }

            // Outside the try, so the selectors are built and the cell load starts even when
            // parameters are missing.
            populatePage();
        }

        /// <summary>
        /// First step of a deploy. It loads every userTroop row whose userID equals atkID into a
        /// new collection bound to the shared context, so the quantity edits made on completion are
        /// tracked there. The overload below handles the completion.
        /// </summary>
        private void removeAtkTroops(string atkID)
        {
            this.userTroops = new DataServiceCollection<userTroop>(this.context);

            var q = from add in context.userTroops
                    where add.userID == atkID
                    select add;

            // A new collection is made on each call, so this handler is attached once per
            // collection, including on retries.
            this.userTroops.LoadCompleted += removeAtkTroops;
            this.userTroops.LoadAsync(q);
        }

        /// <summary>
        /// Completion of the troop load: subtracts the deployed counts from the player's rows and
        /// moves on to getSetGridInfo. An empty result or a third failure reports an error and
        /// unlocks the form.
        /// </summary>
        private void removeAtkTroops(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // A continuation means the service returned a partial page.
                // LoadNextPartialSetAsync fetches the next page and raises LoadCompleted again, so
                // this handler proceeds only after the last page.
                if (this.userTroops.Continuation != null)
                {
                    this.userTroops.LoadNextPartialSetAsync();
                }
                else
                {
                    // Each row's quantity drops by the count typed in the first slot, checked 1 to
                    // 3, whose id matches the row's troopID. Example: a row with troopID 1 and
                    // quantity 40, with slot 2 set to "1" and 15 typed, ends at 25. Rows of an
                    // unchosen type keep their quantity.
                    if (this.userTroops.Count > 0)
                    {
                        for (int i = 0; i < this.userTroops.Count; i++)
                        {
                            // The cases for ids 0, 1 and 2 run identical steps; a troopID outside
                            // that range is skipped.
                            switch (this.userTroops[i].troopID)
                            {
                                case 0:
                                    int troopSwd = this.userTroops[i].quantity;

                                    if (wave1ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopSwd - Convert.ToInt16(wave1count_TB.Text);
                                    }
                                    else if (wave2ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopSwd - Convert.ToInt16(wave2count_TB.Text);
                                    }
                                    else if (wave3ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopSwd - Convert.ToInt16(wave3count_TB.Text);
                                    }
                                    break;
                                case 1:
                                    int troopCav = this.userTroops[i].quantity;

                                    if (wave1ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopCav - Convert.ToInt16(wave1count_TB.Text);
                                    }
                                    else if (wave2ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopCav - Convert.ToInt16(wave2count_TB.Text);
                                    }
                                    else if (wave3ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopCav - Convert.ToInt16(wave3count_TB.Text);
                                    }
                                    break;
                                case 2:
                                    int troopArc = this.userTroops[i].quantity;

                                    if (wave1ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopArc - Convert.ToInt16(wave1count_TB.Text);
                                    }
                                    else if (wave2ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopArc - Convert.ToInt16(wave2count_TB.Text);
                                    }
                                    else if (wave3ID.Equals(userTroops[i].troopID.ToString()))
                                    {
                                        this.userTroops[i].quantity = troopArc - Convert.ToInt16(wave3count_TB.Text);
                                    }
                                    break;
                            }
                        }
                         
                        // Reset so the next deploy starts with the full retry count. The quantity
                        // edits stay pending on the context until the save in DeployTroops sends
                        // them.
                        errorCount2 = 0;

                        getSetGridInfo();
                    }
                    else
                    {
                        // No troop rows came back for this user, so the button text, the form and
                        // canDeploy are restored for another try.
                        MessageBox.Show("Loading data failed. Please try again.", "Error", MessageBoxButton.OK);
                        attack_BTN.Content = @"Deploy Additional Troops!";
                        EnableItems(true);
                        canDeploy = true;
                    }
                }
            }

            else
            {
                // On a load error it retries twice, then reports. Example: the first failure
                // raises errorCount2 to 1 and retries, the second raises it to 2 and retries, and
                // the third shows the message and resets the count to 0.
                if (errorCount2 < 2)
                {
                    errorCount2++;
                    removeAtkTroops(this.userID);
                }
                else
                {
                    MessageBox.Show("Re-setting troops failed. Please try again.", "Error", MessageBoxButton.OK);
                    errorCount2 = 0;
                    attack_BTN.Content = @"Deploy Additional Troops!";
                    EnableItems(true);
                    canDeploy = true;
                }
            }
        }

        /// <summary>
        /// Second step of a deploy: loads the cell row at gLat and gLong into gridInfo and
        /// continues in DeployTroops. gridInfo is reused across retries, so the handler is removed
        /// before it is added to keep a single DeployTroops subscription. Exceptions while building
        /// or starting the query are swallowed.
        /// </summary>
        private void getSetGridInfo()
        {
            try
            {
                var q = from add in context.gridOwners
                        where (add.latitude == gLat) && (add.longitude == gLong)
                        select add;
                this.gridInfo.LoadCompleted -= DeployTroops;
                this.gridInfo.LoadCompleted += DeployTroops;
                this.gridInfo.LoadAsync(q);
            }
            catch (Exception e)
            {
            }
        }

        
        /// <summary>
        /// Creates the shared data context and both cell collections on it, sets the count boxes to
        /// "0" and locks the form until GetGridTroopsInfo has data. The collections must exist
        /// before OnNavigatedTo calls populatePage, which starts the cell load.
        /// </summary>
        public ManagePage()
        {
            InitializeComponent();

            this.context = new LandOWar.LOWdb.LOWdb(LOWdbUri);
            this.gridInfo = new System.Data.Services.Client.DataServiceCollection<LandOWar.LOWdb.gridOwner>(context);
            this.gridInfo2 = new System.Data.Services.Client.DataServiceCollection<LandOWar.LOWdb.gridOwner>(context);
            
            // Sets the Content of the attack Button
            attack_BTN.Content = @"Deploy Additional Troops!";

            // Sets the count of the TextBox
            // 100 is the maximum
            wave1count_TB.Text = "0";
            wave2count_TB.Text = "0";
            wave3count_TB.Text = "0";
            EnableItems(false);
        }

        /// <summary>
        /// Setup load of the cell row into gridInfo2. Like getSetGridInfo, it removes the handler
        /// before adding it, because populatePage calls this again on each retry.
        /// </summary>
        private void getGridInfo()
        {
            var q = (from add in context.gridOwners
                    where (add.latitude == gLat) && (add.longitude == gLong)
                    select add);
            this.gridInfo2.LoadCompleted -= GetGridTroopsInfo;
            this.gridInfo2.LoadCompleted += GetGridTroopsInfo;
            this.gridInfo2.LoadAsync(q);
           
        }

        /// <summary>
        /// Completion of the setup load. After the last page, the first row sets each slot's
        /// totals, the land name and each selector: stored id 0 selects troop1, 1 troop2 and 2
        /// troop3. An id outside 0 to 2 leaves that selector on its default.
        /// </summary>
        private void GetGridTroopsInfo(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Same paging pattern as the troop load: each partial page re-enters this handler
                // until Continuation is null.
                if (this.gridInfo2.Continuation != null)
                {
                    this.gridInfo2.LoadNextPartialSetAsync();
                }
                else
                {
                    if (this.gridInfo2.Count > 0)
                    {
                        // Fills the totals for the default selections first. Setting SelectedItem
                        // below raises SelectionChanged when the item actually changes, which
                        // recomputes that slot for the stored type.
                        populateWaveCount(1);
                        populateWaveCount(2);
                        populateWaveCount(3);

                        // Shows the stored name; later edits are checked by landName_TextChanged
                        // and filtered again in DeployTroops.
                        this.landName.Text = gridInfo2[0].gridName;

                        if (this.gridInfo2[0].troop1 == 0)
                        {
                            this.loopingSelector1.DataSource.SelectedItem = troop1;
                        }
                        else if (this.gridInfo2[0].troop1 == 1)
                        {
                            this.loopingSelector1.DataSource.SelectedItem = troop2;
                        }
                        else if (this.gridInfo2[0].troop1 == 2)
                        {
                            this.loopingSelector1.DataSource.SelectedItem = troop3;
                        }

                        if (this.gridInfo2[0].troop2 == 0)
                        {
                            this.loopingSelector2.DataSource.SelectedItem = troop1;
                        }
                        else if (this.gridInfo2[0].troop2 == 1)
                        {
                            this.loopingSelector2.DataSource.SelectedItem = troop2;
                        }
                        else if (this.gridInfo2[0].troop2 == 2)
                        {
                            this.loopingSelector2.DataSource.SelectedItem = troop3;
                        }

                        if (this.gridInfo2[0].troop3 == 0)
                        {
                            this.loopingSelector3.DataSource.SelectedItem = troop1;
                        }
                        else if (this.gridInfo2[0].troop3 == 1)
                        {
                            this.loopingSelector3.DataSource.SelectedItem = troop2;
                        }
                        else if (this.gridInfo2[0].troop3 == 2)
                        {
                            this.loopingSelector3.DataSource.SelectedItem = troop3;
                        }
                        // Set before enabling the form, so from now on parse failures in the count
                        // boxes are reported as errors 8 to 10.
                        dataStuffLoaded = true;
                        EnableItems(true);
                    }
                    else
                    {
                        // With no row, EnableItems(true) is never reached and the form stays
                        // locked.
                        MessageBox.Show("Loading troops data failed. Please try again.", "Error", MessageBoxButton.OK);
                    }
                }
                // Reached after any successful response, including an empty one, so the retry
                // count resets in both cases.
                errorCount3 = 0;
            }
            else
            {
                // A failed load retries up to twice by rerunning populatePage, which rebuilds the
                // three selector data sources and starts the load again.
                if (errorCount3 < 2)
                {
                    errorCount3++;
                    populatePage();
                }
                else
                {
                    MessageBox.Show("Loading troops data failed. Please try again.", "Error", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Final write step. After the last page, the first cell row gets the three slot troop ids,
        /// each slot's quantity and the filtered land name. One BeginSaveChanges then sends every
        /// pending edit on the shared context, including the troop row changes. Any exception in
        /// the try, such as a failed conversion or an empty row list, goes to the retry path below.
        /// </summary>
        private void DeployTroops(object sender, LoadCompletedEventArgs e)
        {
            try
            {
                if (this.gridInfo.Continuation != null)
                {
                    this.gridInfo.LoadNextPartialSetAsync();
                }
                else
                {
                    if (this.gridInfo.Count > 0)
                    {
                        // The ids come from the selections captured in attack_BTN_Click, so the
                        // cell's slot types follow the selectors.
                        this.gridInfo[0].troop1 = Convert.ToInt16(wave1ID);
                        this.gridInfo[0].troop2 = Convert.ToInt16(wave2ID);
                        this.gridInfo[0].troop3 = Convert.ToInt16(wave3ID);
                        // Each slot quantity is the typed count plus the cell total shown by
                        // populateWaveCount. Example: 30 typed with 50 shown gives quantity1 = 80.
                        // Validation had kept that sum within maxWaveCount.
                        this.gridInfo[0].quantity1 = Convert.ToInt16(wave1count_TB.Text) + Convert.ToInt16(currentwave1total.Text);
                        this.gridInfo[0].quantity2 = Convert.ToInt16(wave2count_TB.Text) + Convert.ToInt16(currentwave2total.Text);
                        this.gridInfo[0].quantity3 = Convert.ToInt16(wave3count_TB.Text) + Convert.ToInt16(currentwave3total.Text);

                        // Keeps only ASCII digits, ASCII letters, space, '.' and '_'. Example:
                        // "Fort #1!" becomes "Fort 1". "!!!" leaves nothing and "   " leaves only
                        // spaces, so both fall back to "My Place".
                        StringBuilder filteredName = new StringBuilder();
                        foreach (char c in this.landName.Text)
                        {
                            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == Convert.ToChar(" ") || c == '.' || c == '_')
                            {
                                filteredName.Append(c);
                            }
                        }
                        if(string.IsNullOrEmpty(filteredName.ToString()) || string.IsNullOrWhiteSpace(filteredName.ToString()))
                        {
                            this.gridInfo[0].gridName = "My Place";
                        }
                        else
                        {
                            this.gridInfo[0].gridName = filteredName.ToString();
                        }

                        // Wraps the edited row in a collection bound to the same context before
                        // saving.
                        DataServiceCollection<gridOwner> gridUpdateCollection = new DataServiceCollection<gridOwner>(this.context);

                        gridUpdateCollection.Add(this.gridInfo[0]);
                        errorCount1 = 0;
                        // No state object is passed because SaveDoneCB reads the context from the
                        // field.
                        this.context.BeginSaveChanges(this.SaveDoneCB, null);
                    }
                    else
                    {
                        MessageBox.Show("There was some error loading data. Please try again.", "Error", MessageBoxButton.OK);
                        attack_BTN.Content = @"Deploy Additional Troops!";
                        EnableItems(true);
                        canDeploy = true;
                    }
                }
            }
            catch
            {
                // Retries by reloading the cell row up to twice, then reports, resets the count
                // and unlocks the form.
                if (errorCount1 < 2)
                {
                    errorCount1++;
                    getSetGridInfo();
                }
                else
                {
                    MessageBox.Show("Re-setting troops failed. Please try again.", "Error", MessageBoxButton.OK);
                    errorCount1 = 0;
                    attack_BTN.Content = @"Deploy Additional Troops!";
                    EnableItems(true);
                    canDeploy = true;
                }
            }
        }

        /// <summary>
        /// Finishes the save. Dispatcher.BeginInvoke runs the work on the UI thread, which it needs
        /// for message boxes, control changes and navigation. EndSaveChanges throws when the save
        /// failed, which unlocks the form for another try. Otherwise the page confirms and returns
        /// to MainPage with the user id.
        /// </summary>
        private void SaveDoneCB(IAsyncResult asynchronousResult)
        {
            Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        this.context.EndSaveChanges(asynchronousResult);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Deploying troops failed. Please try again.", "Error", MessageBoxButton.OK);
                        attack_BTN.Content = @"Deploy Additional Troops!";
                        EnableItems(true);
                        canDeploy = true;
                        return;
                    }
                    MessageBox.Show("Troops Deployed!", "Area Reinforced", MessageBoxButton.OK);
                    attack_BTN.Content = @"Deploy Additional Troops!";
                    EnableItems(true);
                    // Success leaves canDeploy false; this navigation leaves the page behind.
                    NavigationService.Navigate(new Uri(@"/MainPage.xaml?userID=" + this.userID, UriKind.Relative));
                });
        }

        /// <summary>
        /// Locks or unlocks every input and the button together. While locked, inputs and labels
        /// dim to half opacity and the loading bar shows. It is called with false at construction
        /// and when a deploy starts, and with true when data arrives or a step ends in error.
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
                currentwave1total.Opacity = 0.5;
                currentwave2total.Opacity = 0.5;
                currentwave3total.Opacity = 0.5;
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
                currentwave1total.Opacity = 1;
                currentwave2total.Opacity = 1;
                currentwave3total.Opacity = 1;
                wave1total.Opacity = 1;
                wave2total.Opacity = 1;
                wave3total.Opacity = 1;
                LoadingBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds a new data source for each selector over the same three items, defaulting slot n
        /// to troop n so the defaults never clash. It then clears the error text, starts the cell
        /// load and subscribes the selection handlers. The load completes asynchronously, so these
        /// subscriptions are in place before GetGridTroopsInfo sets the stored selections. Each run
        /// creates new sources, so subscriptions from an earlier run stay on the sources being
        /// replaced.
        /// </summary>
        public void populatePage()
        {
            
                // Setting up the loopingSelector
                string[] slotOne = { troop1, troop2, troop3 };
                // Strings implement IComparable<string>, so assigning Items picks the default
                // comparer. Any item type without it would throw unless Comparer were set before
                // Items.
                loopingSelector1.DataSource = new ListLoopingDataSource<string>
                {
                    Items = slotOne,
                    SelectedItem = troop1
                };

                string[] slotTwo = { troop1, troop2, troop3 };
                loopingSelector2.DataSource = new ListLoopingDataSource<string>
                {
                    Items = slotTwo,
                    SelectedItem = troop2
                };

                string[] slotThree = { troop1, troop2, troop3 };
                loopingSelector3.DataSource = new ListLoopingDataSource<string>
                {
                    Items = slotThree,
                    SelectedItem = troop3
                };
            
            

            // Resets the button and message for the fresh form. The error flags themselves are not
            // cleared, so the next ValidationError call recomputes both from whatever flags
            // remain.
            this.attack_BTN.Visibility = Visibility.Visible;
            this.errorInfo.Text = "";

            getGridInfo();

            loopingSelector1.DataSource.SelectionChanged += Selection1Changed;
            loopingSelector2.DataSource.SelectionChanged += Selection2Changed;
            loopingSelector3.DataSource.SelectionChanged += Selection3Changed;
        }

        /// <summary>
        /// Current count of troop type 0 on the cell: the quantity of the first slot, checked 1 to
        /// 3, holding that type, or 0 if none does. Example: troop1 = 1 and troop2 = 0 returns
        /// quantity2. It throws when gridInfo2 is empty, and every caller wraps it in a try.
        /// </summary>
        private int getGridSwordmanTotal()
        {
            int result = 0;
            if (this.gridInfo2[0].troop1 == 0)
            {
                result = this.gridInfo2[0].quantity1;
            }
            else if (this.gridInfo2[0].troop2 == 0)
            {
                result = this.gridInfo2[0].quantity2;
            }
            else if (this.gridInfo2[0].troop3 == 0)
            {
                result = this.gridInfo2[0].quantity3;
            }

            return result;
        }
        /// <summary>
        /// Same lookup as getGridSwordmanTotal, for troop type 1.
        /// </summary>
        private int getGridCavTotal()
        {
            int result = 0;
            if (this.gridInfo2[0].troop1 == 1)
            {
                result = this.gridInfo2[0].quantity1;
            }
            else if (this.gridInfo2[0].troop2 == 1)
            {
                result = this.gridInfo2[0].quantity2;
            }
            else if (this.gridInfo2[0].troop3 == 1)
            {
                result = this.gridInfo2[0].quantity3;
            }

            return result;
        }
        /// <summary>
        /// Same lookup as getGridSwordmanTotal, for troop type 2.
        /// </summary>
        private int getGridArcherTotal()
        {
            int result = 0;
            if (this.gridInfo2[0].troop1 == 2)
            {
                result = this.gridInfo2[0].quantity1;
            }
            else if (this.gridInfo2[0].troop2 == 2)
            {
                result = this.gridInfo2[0].quantity2;
            }
            else if (this.gridInfo2[0].troop3 == 2)
            {
                result = this.gridInfo2[0].quantity3;
            }

            return result;
        }

        /// <summary>
        /// Refreshes slot i for its selected item. It resets the typed count to "0", shows the
        /// player's available count of that type and the cell's current total, and stores the slot
        /// sum. It then rechecks every pair of slots for duplicate types, showing the warning
        /// canvas next to each clashing slot and setting or clearing error 1. A failed lookup shows
        /// a message, but the duplicate check still runs.
        /// </summary>
        public void populateWaveCount(int i)
        {
            try
            {
                switch (i)
                {
                    case 1:
                        switch (this.loopingSelector1.DataSource.SelectedItem.ToString())
                        {
                                case troop1:
                                    // Sets the count of the TextBox
                                    wave1count_TB.Text = "0";
                                    wave1total.Text = "(avail.: " + troop1count.ToString() + ")";
                                    currentwave1total.Text = getGridSwordmanTotal().ToString();
                                    // With the box just reset to "0", the sum equals the cell's
                                    // current total for this type.
                                    totalWave1Count = Convert.ToInt32(wave1count_TB.Text) + getGridSwordmanTotal();
                                    break;
                                case troop2:
                                    // Sets the count of the TextBox
                                    wave1count_TB.Text = "0";
                                    wave1total.Text = "(avail.: " + troop2count.ToString() + ")";
                                    currentwave1total.Text = getGridCavTotal().ToString();
                                    totalWave1Count = Convert.ToInt32(wave1count_TB.Text) + getGridCavTotal();
                                    break;
                                case troop3:
                                    // Sets the count of the TextBox
                                    wave1count_TB.Text = "0";
                                    wave1total.Text = "(avail.: " + troop3count.ToString() + ")";
                                    currentwave1total.Text = getGridArcherTotal().ToString();
                                    totalWave1Count = Convert.ToInt32(wave1count_TB.Text) + getGridArcherTotal();
                                    break;
                            }
                        
                        break;
                    case 2:
                        switch (this.loopingSelector2.DataSource.SelectedItem.ToString())
                        {
                                case troop1:
                                    // Sets the count of the TextBox
                                    wave2count_TB.Text = "0";
                                    wave2total.Text = "(avail.: " + troop1count.ToString() + ")";
                                    currentwave2total.Text = getGridSwordmanTotal().ToString();
                                    totalWave2Count = Convert.ToInt32(wave2count_TB.Text) + getGridSwordmanTotal();
                                    break;
                                case troop2:
                                    // Sets the count of the TextBox
                                    wave2count_TB.Text = "0";
                                    wave2total.Text = "(avail.: " + troop2count.ToString() + ")";
                                    currentwave2total.Text = getGridCavTotal().ToString();
                                    totalWave2Count = Convert.ToInt32(wave2count_TB.Text) + getGridCavTotal();
                                    break;
                                case troop3:
                                    // Sets the count of the TextBox
                                    wave2count_TB.Text = "0";
                                    wave2total.Text = "(avail.: " + troop3count.ToString() + ")";
                                    currentwave2total.Text = getGridArcherTotal().ToString();
                                    totalWave2Count = Convert.ToInt32(wave2count_TB.Text) + getGridArcherTotal();
                                    break;
                            }

                        break;
                    case 3:
                        switch (this.loopingSelector3.DataSource.SelectedItem.ToString())
                        {
                                case troop1:
                                    // Sets the count of the TextBox
                                    wave3count_TB.Text = "0";
                                    wave3total.Text = "(avail.: " + troop1count.ToString() + ")";
                                    currentwave3total.Text = getGridSwordmanTotal().ToString();
                                    totalWave3Count = Convert.ToInt32(wave3count_TB.Text) + getGridSwordmanTotal();
                                    break;
                                case troop2:
                                    // Sets the count of the TextBox
                                    wave3count_TB.Text = "0";
                                    wave3total.Text = "(avail.: " + troop2count.ToString() + ")";
                                    currentwave3total.Text = getGridCavTotal().ToString();
                                    totalWave3Count = Convert.ToInt32(wave3count_TB.Text) + getGridCavTotal();
                                    break;
                                case troop3:
                                    // Sets the count of the TextBox
                                    wave3count_TB.Text = "0";
                                    wave3total.Text = "(avail.: " + troop3count.ToString() + ")";
                                    currentwave3total.Text = getGridArcherTotal().ToString();
                                    totalWave3Count = Convert.ToInt32(wave3count_TB.Text) + getGridArcherTotal();
                                    break;
                            }
                        break;
                }
            }
            catch
            {
                MessageBox.Show("Loading troops data failed. Please try again.", "Error", MessageBoxButton.OK);
            }

            bool error_1 = false, error_2 = false, error_3 = false;
            // == on object compares references, and every item is one of the three constant
            // strings, so equal selections share one reference. Example: slots 1 and 2 both on
            // troop2 show canvas1 and canvas2, canvas3 stays hidden, and error 1 is set.
            if ((loopingSelector1.DataSource.SelectedItem == loopingSelector2.DataSource.SelectedItem) || (loopingSelector1.DataSource.SelectedItem == loopingSelector3.DataSource.SelectedItem))
            {
                this.canvas1.Visibility = Visibility.Visible;
                error_1 = true;
            }
            else
            {
                this.canvas1.Visibility = Visibility.Collapsed;
                error_1 = false;
            }


            if ((loopingSelector2.DataSource.SelectedItem == loopingSelector1.DataSource.SelectedItem) || (loopingSelector2.DataSource.SelectedItem == loopingSelector3.DataSource.SelectedItem))
            {
                this.canvas2.Visibility = Visibility.Visible;
                error_2 = true;
            }
            else
            {
                this.canvas2.Visibility = Visibility.Collapsed;
                error_2 = false;
            }


            if ((loopingSelector3.DataSource.SelectedItem == loopingSelector1.DataSource.SelectedItem) || (loopingSelector3.DataSource.SelectedItem == loopingSelector2.DataSource.SelectedItem))
            {
                this.canvas3.Visibility = Visibility.Visible;
                error_3 = true;
            }
            else
            {
                this.canvas3.Visibility = Visibility.Collapsed;
                error_3 = false;
            }

           
            // Only this check raises or clears error 1, so it is recomputed from all three slots
            // on every call.
            if (error_1 || error_2 || error_3)
            {
                ValidationError(1, true);
            }
            else
            {
                ValidationError(1, false);
            }
        }

        /// <summary>
        /// Each selection handler refreshes only its own slot, though the duplicate check inside
        /// populateWaveCount covers all three.
        /// </summary>
        private void Selection1Changed(object sender, EventArgs e)
        {
            populateWaveCount(1);
        }

        private void Selection2Changed(object sender, EventArgs e)
        {
            populateWaveCount(2);
        }

        private void Selection3Changed(object sender, EventArgs e)
        {
            populateWaveCount(3);
        }

        /// <summary>
        /// Tap handler that closes every expanded selector.
        /// </summary>
        private void collaspAllSelectors(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.loopingSelector1.IsExpanded = false;
            this.loopingSelector2.IsExpanded = false;
            this.loopingSelector3.IsExpanded = false;
        }

        /// <summary>
        /// Turns the box red and sets error 11 when the name is empty or whitespace. DeployTroops
        /// filters characters separately, so a name that passes here can still be saved as "My
        /// Place".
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
        /// Validates slot 1's count on every text change. Errors 2 and 5 are cleared first so a
        /// stale flag cannot outlive text that now fails to parse. Empty, non-numeric or
        /// out-of-range text throws in Convert.ToInt32 and, once data is loaded, sets error 8, as
        /// does a negative number. Otherwise the count is checked against the available troops of
        /// the selected type (error 2), and its sum with the cell total against maxWaveCount (error
        /// 5).
        /// </summary>
        private void wave1count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(2, false);
            ValidationError(5, false);
            try
            {
                int wave1countvalue = Convert.ToInt32(this.wave1count_TB.Text);

                if (wave1countvalue < 0 || wave1countvalue % 1 != 0)
                {
                    this.wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(8, true);
                }
                else
                {
                    ValidationError(8, false);
                    switch (this.loopingSelector1.DataSource.SelectedItem.ToString())
                    {
                            case troop1:
                                this.totalWave1Count = Convert.ToInt32(this.wave1count_TB.Text) + getGridSwordmanTotal();

                                // Example with troop1 selected, 20 available and 90 already on the
                                // cell. Typing 15 gives 105, which raises error 5 but not error 2.
                                // Typing 25 raises both. Typing 5 clears both.
                                if (this.totalWave1Count > this.maxWaveCount || wave1countvalue > this.troop1count)
                                {
                                    this.wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave1countvalue > this.troop1count)
                                    {
                                        ValidationError(2, true);
                                    }
                                    if (this.totalWave1Count > this.maxWaveCount)
                                    {
                                        ValidationError(5, true);
                                    }
                                }
                                else
                                {
                                    this.wave1count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave1countvalue <= this.troop1count)
                                    {
                                        ValidationError(2, false);
                                    }
                                    if (this.totalWave1Count <= this.maxWaveCount)
                                    {
                                        ValidationError(5, false);
                                    }
                                }
                                break;
                            case troop2:
                                this.totalWave1Count = Convert.ToInt32(this.wave1count_TB.Text) + getGridCavTotal();

                                if (this.totalWave1Count > this.maxWaveCount || wave1countvalue > this.troop2count)
                                {
                                    this.wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave1countvalue > troop2count)
                                    {
                                        ValidationError(2, true);
                                    }
                                    if (this.totalWave1Count > this.maxWaveCount)
                                    {
                                        ValidationError(5, true);
                                    }
                                }
                                else
                                {
                                    this.wave1count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave1countvalue <= troop2count)
                                    {
                                        ValidationError(2, false);
                                    }
                                    if (this.totalWave1Count <= this.maxWaveCount)
                                    {
                                        ValidationError(5, false);
                                    }
                                }
                                break;
                            case troop3:
                                this.totalWave1Count = Convert.ToInt32(this.wave1count_TB.Text) + getGridArcherTotal();

                                if (this.totalWave1Count > this.maxWaveCount || wave1countvalue > this.troop3count)
                                {
                                    this.wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave1countvalue > this.troop3count)
                                    {
                                        ValidationError(2, true);
                                    }
                                    if (this.totalWave1Count > this.maxWaveCount)
                                    {
                                        ValidationError(5, true);
                                    }
                                }
                                else
                                {
                                    this.wave1count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave1countvalue <= this.troop3count)
                                    {
                                        ValidationError(2, false);
                                    }
                                    if (this.totalWave1Count <= this.maxWaveCount)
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
                // Before the row loads the form is locked, so failures come from lookups on the
                // empty gridInfo2 or an unset data source and are not flagged.
                if (dataStuffLoaded)
                {
                    this.wave1count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(8, true);
                }
            }
        }

        /// <summary>
        /// Same rules as slot 1, applied to slot 2's box and selector, using errors 3, 6 and 9.
        /// </summary>
        private void wave2count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(3, false);
            ValidationError(6, false);
            try
            {
                int wave2countvalue = Convert.ToInt32(this.wave2count_TB.Text);

                if (wave2countvalue < 0 || wave2countvalue % 1 != 0)
                {
                    this.wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(9, true);
                }
                else
                {
                    ValidationError(9, false);
                    switch (this.loopingSelector2.DataSource.SelectedItem.ToString())
                    {
                            case troop1:
                                this.totalWave2Count = Convert.ToInt32(this.wave2count_TB.Text) + getGridSwordmanTotal();

                                if (this.totalWave2Count > this.maxWaveCount || wave2countvalue > this.troop1count)
                                {
                                    this.wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave2countvalue > this.troop1count)
                                    {
                                        ValidationError(3, true);
                                    }
                                    if (this.totalWave2Count > this.maxWaveCount)
                                    {
                                        ValidationError(6, true);
                                    }
                                }
                                else
                                {
                                    this.wave2count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave2countvalue <= this.troop1count)
                                    {
                                        ValidationError(3, false);
                                    }
                                    if (this.totalWave2Count <= this.maxWaveCount)
                                    {
                                        ValidationError(6, false);
                                    }
                                }
                                break;
                            case troop2:
                                this.totalWave2Count = Convert.ToInt32(this.wave2count_TB.Text) + getGridCavTotal();

                                if (this.totalWave2Count > this.maxWaveCount || wave2countvalue > this.troop2count)
                                {
                                    this.wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave2countvalue > troop2count)
                                    {
                                        ValidationError(3, true);
                                    }
                                    if (this.totalWave2Count > this.maxWaveCount)
                                    {
                                        ValidationError(6, true);
                                    }
                                }
                                else
                                {
                                    this.wave2count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave2countvalue <= troop2count)
                                    {
                                        ValidationError(3, false);
                                    }
                                    if (this.totalWave2Count <= this.maxWaveCount)
                                    {
                                        ValidationError(6, false);
                                    }
                                }
                                break;
                            case troop3:
                                this.totalWave2Count = Convert.ToInt32(this.wave2count_TB.Text) + getGridArcherTotal();

                                if (this.totalWave2Count > this.maxWaveCount || wave2countvalue > this.troop3count)
                                {
                                    this.wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave2countvalue > this.troop3count)
                                    {
                                        ValidationError(3, true);
                                    }
                                    if (this.totalWave2Count > this.maxWaveCount)
                                    {
                                        ValidationError(6, true);
                                    }
                                }
                                else
                                {
                                    this.wave2count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave2countvalue <= this.troop3count)
                                    {
                                        ValidationError(3, false);
                                    }
                                    if (this.totalWave2Count <= this.maxWaveCount)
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
                if (dataStuffLoaded)
                {
                    this.wave2count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(9, true);
                }
            }
        }

        /// <summary>
        /// Same rules as slot 1, applied to slot 3's box and selector, using errors 4, 7 and 10.
        /// </summary>
        private void wave3count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(4, false);
            ValidationError(7, false);
            try
            {
                int wave3countvalue = Convert.ToInt32(this.wave3count_TB.Text);

                if (wave3countvalue < 0 || wave3countvalue % 1 != 0)
                {
                    this.wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(10, true);
                }
                else
                {
                    ValidationError(10, false);
                    switch (this.loopingSelector3.DataSource.SelectedItem.ToString())
                    {
                            case troop1:
                                this.totalWave3Count = Convert.ToInt32(this.wave3count_TB.Text) + getGridSwordmanTotal();

                                if (this.totalWave3Count > this.maxWaveCount || wave3countvalue > this.troop1count)
                                {
                                    this.wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave3countvalue > this.troop1count)
                                    {
                                        ValidationError(4, true);
                                    }
                                    if (this.totalWave3Count > this.maxWaveCount)
                                    {
                                        ValidationError(7, true);
                                    }
                                }
                                else
                                {
                                    this.wave3count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave3countvalue <= this.troop1count)
                                    {
                                        ValidationError(4, false);
                                    }
                                    if (this.totalWave3Count <= this.maxWaveCount)
                                    {
                                        ValidationError(7, false);
                                    }
                                }
                                break;
                            case troop2:
                                this.totalWave3Count = Convert.ToInt32(this.wave3count_TB.Text) + getGridCavTotal();

                                if (this.totalWave3Count > this.maxWaveCount || wave3countvalue > this.troop2count)
                                {
                                    this.wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave3countvalue > this.troop2count)
                                    {
                                        ValidationError(4, true);
                                    }
                                    if (this.totalWave3Count > this.maxWaveCount)
                                    {
                                        ValidationError(7, true);
                                    }
                                }
                                else
                                {
                                    this.wave3count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave3countvalue <= this.troop2count)
                                    {
                                        ValidationError(4, false);
                                    }
                                    if (this.totalWave3Count <= this.maxWaveCount)
                                    {
                                        ValidationError(7, false);
                                    }
                                }
                                break;
                            case troop3:
                                this.totalWave3Count = Convert.ToInt32(this.wave3count_TB.Text) + getGridArcherTotal();

                                if (this.totalWave3Count > this.maxWaveCount || wave3countvalue > this.troop3count)
                                {
                                    this.wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                                    if (wave3countvalue > this.troop3count)
                                    {
                                        ValidationError(4, true);
                                    }
                                    if (this.totalWave3Count > this.maxWaveCount)
                                    {
                                        ValidationError(7, true);
                                    }
                                }
                                else
                                {
                                    this.wave3count_TB.Background = new SolidColorBrush(Colors.LightGray);
                                    if (wave3countvalue <= this.troop3count)
                                    {
                                        ValidationError(4, false);
                                    }
                                    if (this.totalWave3Count <= this.maxWaveCount)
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
                if (dataStuffLoaded)
                {
                    this.wave3count_TB.Background = new SolidColorBrush(Colors.Red);
                    ValidationError(10, true);
                }
            }
        }

        /// <summary>
        /// Sets or clears one flag, then rebuilds the message and the button visibility from all
        /// eleven flags. An unknown code changes no flag but still refreshes both.
        /// </summary>
        private void ValidationError(int errorcase, bool haserror)
        {
            if (haserror)
            {
                switch (errorcase)
                {
                    case 1:
                        this.error1 = true;
                        break;
                    case 2:
                        this.error2 = true;
                        break;
                    case 3:
                        this.error3 = true;
                        break;
                    case 4:
                        this.error4 = true;
                        break;
                    case 5:
                        this.error5 = true;
                        break;
                    case 6:
                        this.error6 = true;
                        break;
                    case 7:
                        this.error7 = true;
                        break;
                    case 8:
                        this.error8 = true;
                        break;
                    case 9:
                        this.error9 = true;
                        break;
                    case 10:
                        this.error10 = true;
                        break;
                    case 11:
                        this.error11 = true;
                        break;
                }
            }
            else
            {
                switch (errorcase)
                {
                    case 1:
                        this.error1 = false;
                        break;
                    case 2:
                        this.error2 = false;
                        break;
                    case 3:
                        this.error3 = false;
                        break;
                    case 4:
                        this.error4 = false;
                        break;
                    case 5:
                        this.error5 = false;
                        break;
                    case 6:
                        this.error6 = false;
                        break;
                    case 7:
                        this.error7 = false;
                        break;
                    case 8:
                        this.error8 = false;
                        break;
                    case 9:
                        this.error9 = false;
                        break;
                    case 10:
                        this.error10 = false;
                        break;
                    case 11:
                        this.error11 = false;
                        break;
                }
            }

            // Only one message shows, in priority order: duplicate types, too many troops, over
            // the cap, invalid number, invalid name. Example: with errors 3 and 8 set, the player
            // sees the too-many-troops message until error 3 clears.
            if (this.error1)
            {
                this.errorInfo.Text = "You can deploy only one type of troop per slot!";
            }
            else if (this.error2 || this.error3 || this.error4)
            {
                this.errorInfo.Text = "You don't have that many troops!";
            }
            else if (this.error5 || this.error6 || this.error7)
            {
                this.errorInfo.Text = "You can't deploy more than " + this.maxWaveCount.ToString() + " troops of one type.";
            }
            else if (this.error8 || this.error9 || this.error10)
            {
                this.errorInfo.Text = "Please enter a valid number!";
            }
            else if (error11)
            {
                this.errorInfo.Text = "Please enter a valid name!";
            }
            else
            {
                this.errorInfo.Text = "";
            }

            // Hiding the button is what blocks a deploy with invalid input; EnableItems controls
            // IsEnabled separately.
            if (this.error1 || this.error2 || this.error3 || this.error4 || this.error5 || this.error6 || this.error7 || this.error8 || this.error9 || this.error10 || this.error11)
            {
                this.attack_BTN.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.attack_BTN.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts a deploy. It closes the selectors, locks the form, turns each selection into its
        /// troop id and calls removeAtkTroops, which chains to getSetGridInfo, DeployTroops and
        /// SaveDoneCB. The count boxes and land name are read during those later steps, so the lock
        /// keeps them unchanged until the save ends.
        /// </summary>
        private void attack_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (canDeploy == true)
            {
                canDeploy = false;
                this.loopingSelector1.IsExpanded = false;
                this.loopingSelector2.IsExpanded = false;
                this.loopingSelector3.IsExpanded = false;
                this.loopingSelector1.Focus();
                this.attack_BTN.Content = @"Deploying...";

                EnableItems(false);

                // Checks "0", then "1", then "2", and the first digit found picks the id. An item
                // containing none of them leaves that slot's previous id.
                if (this.loopingSelector1.DataSource.SelectedItem.ToString().Contains("0"))
                {
                    wave1ID = "0";
                }
                else if (this.loopingSelector1.DataSource.SelectedItem.ToString().Contains("1"))
                {
                    wave1ID = "1";
                }
                else if (this.loopingSelector1.DataSource.SelectedItem.ToString().Contains("2"))
                {
                    wave1ID = "2";
                }

                if (this.loopingSelector2.DataSource.SelectedItem.ToString().Contains("0"))
                {
                    wave2ID = "0";
                }
                else if (this.loopingSelector2.DataSource.SelectedItem.ToString().Contains("1"))
                {
                    wave2ID = "1";
                }
                else if (this.loopingSelector2.DataSource.SelectedItem.ToString().Contains("2"))
                {
                    wave2ID = "2";
                }

                if (this.loopingSelector3.DataSource.SelectedItem.ToString().Contains("0"))
                {
                    wave3ID = "0";
                }
                else if (this.loopingSelector3.DataSource.SelectedItem.ToString().Contains("1"))
                {
                    wave3ID = "1";
                }
                else if (this.loopingSelector3.DataSource.SelectedItem.ToString().Contains("2"))
                {
                    wave3ID = "2";
                }

                // The troops removed are those of the logged-in player whose id came in through
                // navigation.
                removeAtkTroops(this.userID);
            }
        }

        /// <summary>
        /// Opens the how-to-play page.
        /// </summary>
        private void appBar_help_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new System.Uri("/Views/HowToPlay.xaml",
            UriKind.Relative));
        }

        /// <summary>
        /// Returns to the main page with a parameter naming the shop pivot. Example: user id u1
        /// gives /MainPage.xaml?parameter=ShopPivot&amp;userID=u1.
        /// </summary>
        private void appBar_shop_Click(object sender, EventArgs e)
        {
            string destination = "ShopPivot";

            // Create destination Uri.
            Uri uri = new Uri(string.Format("/MainPage.xaml?parameter={0}&userID={1}", destination, this.userID), UriKind.Relative);
            this.NavigationService.Navigate(uri);
        }

        /// <summary>
        /// Holds the selection state and change event for a looping data source; subclasses supply
        /// GetNext and GetPrevious, the selector's neighbours of an item.
        /// </summary>
        public abstract class LoopingDataSourceBase : ILoopingSelectorDataSource
        {
            private object selectedItem;
            public abstract object GetNext(object relativeTo);
            public abstract object GetPrevious(object relativeTo);

            public object SelectedItem
            {
                get
                {
                    return this.selectedItem;
                }

                set
                {
                    // object.Equals handles null and compares strings by value, so reassigning the
                    // current item raises no SelectionChanged; only a real change refreshes a
                    // slot.
                    if (!object.Equals(this.selectedItem, value))
                    {
                        object oldvalue = this.selectedItem;
                        this.selectedItem = value;
                        this.OnSelectionChanged(oldvalue, this.selectedItem);
                    }
                }
            }

            public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

            protected virtual void OnSelectionChanged(object oldSelectedItem, object newSelectedItem)
            {
                // The delegate is copied to a local before the null check, so a handler removed
                // between the check and the call cannot cause a null invocation.
                EventHandler<SelectionChangedEventArgs> handler = this.SelectionChanged;

                if (handler != null)
                {
                    // Raise the event accordingly
                    handler(this, new SelectionChangedEventArgs(new object[] { oldSelectedItem }, new object[] { newSelectedItem }));
                }
            }
        }

        /// <summary>
        /// Circular source over a fixed list. The linked list keeps the given order for stepping.
        /// sortedList holds the same nodes sorted by value, so an item's node is found by binary
        /// search. Stepping past either end wraps around.
        /// </summary>
        public class ListLoopingDataSource<T> : LoopingDataSourceBase
        {
            private LinkedList<T> linkedList;
            private List<LinkedListNode<T>> sortedList;
            private IComparer<T> comparer;
            NodeComparer nodeComparer;

            /// <summary>
            /// Sets the Items
            /// </summary>
            public IEnumerable<T> Items
            {
                get
                {
                    return this.linkedList;
                }

                set
                {
                    this.SetItemCollection(value);
                }
            }

            /// <summary>
            /// Rebuilds both structures from the collection. Without a Comparer, T must implement
            /// IComparable&lt;T&gt; or assigning Items throws. Because nodeComparer is captured
            /// here, setting Comparer afterwards has no effect until Items is assigned again.
            /// </summary>
            private void SetItemCollection(IEnumerable<T> collection)
            {
                // Set the new item collection
                this.linkedList = new LinkedList<T>(collection);

                // Create a new sorted list
                this.sortedList = new List<LinkedListNode<T>>(this.linkedList.Count);

                // Copy list items into a new array sorted list nodes
                for (LinkedListNode<T> node = this.linkedList.First; node != null; node = node.Next)
                {
                    this.sortedList.Add(node);
                }

                // Insure the comparer
                IComparer<T> comparer = this.comparer;

                if (comparer == null)
                {
                    if (typeof(IComparable<T>).IsAssignableFrom(typeof(T)))
                    {
                        comparer = Comparer<T>.Default;
                    }
                    else
                    {
                        throw new InvalidOperationException("There is no default comparer for this type of item. You must set one.");
                    }
                }

                // BinarySearch in GetNext and GetPrevious must use this same comparer, or searches
                // on the sorted list would fail.
                this.nodeComparer = new NodeComparer(comparer);

                // Sort the sorted list
                this.sortedList.Sort(this.nodeComparer);
            }

            public IComparer<T> Comparer
            {
                get
                {
                    return this.comparer;
                }

                set
                {
                    this.comparer = value;
                }
            }

            public ListLoopingDataSource()
            {
            }

            /// <summary>
            /// Get Next
            /// </summary>
            /// <param name="relativeTo">relativeTo</param>
            public override object GetNext(object relativeTo)
            {
                // Searches with a fresh node holding the value. A value not in the list returns
                // default(T), which is null for strings. With duplicate values, any matching node
                // may be found. Example: GetNext(troop3) finds troop3's node, its Next is null, so
                // it wraps to First and returns troop1.
                int index = this.sortedList.BinarySearch(new LinkedListNode<T>((T)relativeTo), this.nodeComparer);
                if (index < 0)
                {
                    return default(T);
                }

                // Next follows the original list order, not the sorted order.
                LinkedListNode<T> next = this.sortedList[index].Next;
                if (next == null)
                {
                    next = this.linkedList.First;
                }

                return next.Value;
            }


            /// <summary>
            /// Mirror of GetNext, returning the node before the match and wrapping from first to
            /// last. Example: GetPrevious(troop1) returns troop3.
            /// </summary>
            public override object GetPrevious(object relativeTo)
            {
                int index = this.sortedList.BinarySearch(new LinkedListNode<T>((T)relativeTo), this.nodeComparer);
                if (index < 0)
                {
                    return default(T);
                }

                LinkedListNode<T> previous = this.sortedList[index].Previous;
                if (previous == null)
                {
                    previous = this.linkedList.Last;
                }

                return previous.Value;
            }

            /// <summary>
            /// Adapts the item comparer to linked list nodes by comparing their values, so
            /// sortedList can be sorted and searched by item.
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
    }
}
