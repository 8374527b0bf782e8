/*
 * Runs the main game screen. It follows the device position and snaps each fix to a grid cell
 * 0.01° of latitude tall and 0.02° of longitude wide. It then asks an OData service who owns that
 * cell and the eight cells around it, and shows the answer as a coloured status panel, castle pins
 * and grid lines on the map. Navigating in with a userID query value starts a chain of
 * asynchronous loads: user, troops, owned territories, mini bar and battle history. These loads
 * fill the shop, territory and history pivots. Most loads follow continuation pages, bind on the
 * last page, and on error retry through a per-load counter before showing a message box. Shared
 * fields such as allItemsLoaded, currentTerritoryType and the two determineGridStatus flags
 * coordinate these independent callbacks, and troop purchases are written back with
 * BeginSaveChanges before everything is reloaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using System.Device.Location;
using Microsoft.Phone.Controls.Maps;
using LandOWar.LOWdb;
using System.Data.Services.Client;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using System.IO;
using System.Xml.Serialization;

namespace LandOWar
{
    public partial class MainPage : PhoneApplicationPage
    {
        private const double EarthRadius = 6378137;
        /// <summary>
        /// Web Mercator latitude limits. Beyond ±85.05112878° the projection's square world map
        /// ends, so LatLongToPixelXY clips latitudes to this range before projecting.
        /// </summary>
        private const double MinLatitude = -85.05112878;
        private const double MaxLatitude = 85.05112878;
        private const double MinLongitude = -180;
        private const double MaxLongitude = 180;


        /// <summary>
        /// Created once by StartLocationService in the constructor; the off and on radio handlers
        /// stop and restart this same instance rather than creating a new one.
        /// </summary>
        private GeoCoordinateWatcher watcher = null;
        private GeoCoordinate myLocation = null;
        /// <summary>
        /// Kind of cell the player stands in: 0 while its lookup is pending, 1 when the current
        /// user owns it, 2 when someone else owns it, 3 when it is unclaimed. attackRequest
        /// branches on this value.
        /// </summary>
        private int currentTerritoryType = 0;
        /// <summary>
        /// Handshake between the troop load and the grid-status load. Whichever finishes first only
        /// sets this flag, and the one that finds it already set reveals attack_BTN, so the button
        /// first appears only after both have completed. The flag is never cleared again.
        /// </summary>
        private Boolean allItemsLoaded = false;

        /// <summary>
        /// Set by StartLocationService and on_RBUT_Checked, cleared by off_RBUT_Checked;
        /// on_RBUT_Checked reads it so the watcher is never started twice.
        /// </summary>
        private Boolean trackingStarted = false;

        // The data context
        LOWdb.LOWdb context;

        // These are the temp collections for initializing the app
        DataServiceCollection<LOWdb.user> u;
        /// <summary>
        /// Each collection is kept in a field because its LoadCompleted handler reads it back to
        /// check Continuation and fetch further pages. Starting a new load replaces the field.
        /// </summary>
        DataServiceCollection<LOWdb.userTroop> ut;
        DataServiceCollection<LOWdb.gridOwner> gridO;
        /// <summary>
        /// gridO holds the single cell under the player (DetermineGridStatus); aGrid holds the
        /// owned cells around it that are drawn as castles (drawCastles).
        /// </summary>
        DataServiceCollection<LOWdb.gridOwner> aGrid;
        DataServiceCollection<LOWdb.user> users;
        /// <summary>
        /// Shared by InitializeUserTroops, attackRequest and editUserTroopsAndGold; each of them
        /// replaces it with a fresh collection.
        /// </summary>
        DataServiceCollection<LOWdb.userTroop> userTroops;
        /// <summary>
        /// User row loaded as the second step of a purchase so its gold can be changed in the same
        /// save as the troop rows.
        /// </summary>
        DataServiceCollection<LOWdb.user> TempUsers1;
        DataServiceCollection<LOWdb.gridOwner> gridOwnerCollection;
        DataServiceCollection<LOWdb.battle> battleCollection;

        /// <summary>
        /// Set by initializeUser_LoadCompleted. The troop queries and the purchase code read
        /// currentUser.userID, so they must run after the user load has completed.
        /// </summary>
        private user currentUser;
        private string currentUserID;

        /// <summary>
        /// Cached troop counts keyed by troopID 0, 1 and 2. They are filled by the troop loads and
        /// passed in the query string to the Manage, Claim and Attack pages.
        /// </summary>
        int userSwordsmen = 0;
        int userCalvery = 0;
        int userPikemen = 0;

        /// <summary>
        /// Purchase parameters kept across the two asynchronous loads started by
        /// editUserTroopsAndGold.
        /// </summary>
        string userIDTemp;
        int goldChangeTemp;

        /// <summary>
        /// Retry counters. Each load retries while its counter is below 2, so the first and second
        /// failures relaunch the load and the third shows a message box; the matching success paths
        /// set it back to 0. errorCount1 is used by the attack, purchase, territory list and battle
        /// history loads alike.
        /// </summary>
        int errorCount1 = 0;
        int errorCount2 = 0;
        int errorCount3 = 0;
        int errorCount4 = 0;
        int errorCount5 = 0;
        int errorCount6 = 0;
        int errorCount7 = 0;
        int errorCount8 = 0;


        /// <summary>
        /// Troop deltas indexed by troopID. The update in editUserTroopsAndGold_LoadCompleted2
        /// reads change[troopID], so troop rows must carry IDs 0, 1 or 2.
        /// </summary>
        int[] change = new int[3];


        /// <summary>
        /// coordX holds latitude and coordY holds longitude. The starting values give CenterView a
        /// position to show before the first location fix arrives.
        /// </summary>
        double coordX = 40.01;
        double coordY = 50.01;
        /// <summary>
        /// South-west corner of the player's current cell, kept so that retries and the deferred
        /// re-lookup in loadGridOwnerData query the latest cell.
        /// </summary>
        double gridLat = 0;
        double gridLong = 0;
        /// <summary>
        /// Cell height in degrees of latitude. GetGridLong, drawGrid and the castle offset use
        /// twice this value (0.02°) as the cell width in longitude.
        /// </summary>
        double gridSpacing = 0.010;

        /// <summary>
        /// pin1 marks the exact position. castlePin1 to castlePin9 form a fixed pool for the up to
        /// nine cells that drawCastles returns, filled in order by loadGridData.
        /// </summary>
        private Pushpin pin1 = new Pushpin();
        private Pushpin castlePin1 = new Pushpin();
        private Pushpin castlePin2 = new Pushpin();
        private Pushpin castlePin3 = new Pushpin();
        private Pushpin castlePin4 = new Pushpin();
        private Pushpin castlePin5 = new Pushpin();
        private Pushpin castlePin6 = new Pushpin();
        private Pushpin castlePin7 = new Pushpin();
        private Pushpin castlePin8 = new Pushpin();
        private Pushpin castlePin9 = new Pushpin();

        /// <summary>
        /// Zoom level that CenterView always applies. It is above the level 12 threshold at which
        /// map1_ViewChangeOnFrame draws the grid and shows castles.
        /// </summary>
        private int zoom = 14;
        /// <summary>
        /// determineGridStatusOK is true when no cell lookup is in flight; determineGridStatusAgain
        /// records that a lookup was requested while one was running.
        /// </summary>
        private bool determineGridStatusOK = true;
        private bool determineGridStatusAgain = false;

        private readonly Uri LOWdbUri = new Uri("https://odata.sqlazurelabs.com/OData.svc/v0.1/YOUR_SERVER_ID/LOWdb");

        public MainPage()
        {
            // Must run first, because CenterView and the pin setup below use map1, which is
            // created from the XAML.
            InitializeComponent();
            CenterView();

            // Create pushpis
            pin1.Content = "You Are Here";
            castlePin1.Template = null;
            castlePin2.Template = null;
            castlePin3.Template = null;
            castlePin4.Template = null;
            castlePin5.Template = null;
            castlePin6.Template = null;
            castlePin7.Template = null;
            castlePin8.Template = null;
            castlePin9.Template = null;
            // Center origin places the middle of each castle image on its location rather than its
            // corner.
            castlePin1.PositionOrigin = PositionOrigin.Center;
            castlePin2.PositionOrigin = PositionOrigin.Center;
            castlePin3.PositionOrigin = PositionOrigin.Center;
            castlePin4.PositionOrigin = PositionOrigin.Center;
            castlePin5.PositionOrigin = PositionOrigin.Center;
            castlePin6.PositionOrigin = PositionOrigin.Center;
            castlePin7.PositionOrigin = PositionOrigin.Center;
            castlePin8.PositionOrigin = PositionOrigin.Center;
            castlePin9.PositionOrigin = PositionOrigin.Center;
            // The castles are added before pin1, so the position marker is added last and is drawn
            // above them.
            map1.Children.Add(castlePin1);
            map1.Children.Add(castlePin2);
            map1.Children.Add(castlePin3);
            map1.Children.Add(castlePin4);
            map1.Children.Add(castlePin5);
            map1.Children.Add(castlePin6);
            map1.Children.Add(castlePin7);
            map1.Children.Add(castlePin8);
            map1.Children.Add(castlePin9);
            map1.Children.Add(pin1);

            // Stays hidden until both the troop load and the current cell lookup have completed
            // (see allItemsLoaded).
            attack_BTN.Visibility = Visibility.Collapsed;

            map1.Mode = new RoadMode();

            // Position events are queued to the UI thread with BeginInvoke, so MyPositionChanged
            // can only run after this constructor returns and context has been created below.
            StartLocationService(GeoPositionAccuracy.High);

            // Initialize data context
            context = new LOWdb.LOWdb(LOWdbUri);
            // Bindings in the page's XAML resolve against the shared view model.
            this.DataContext = App.ViewModel;

            this.Loaded += new RoutedEventHandler(MainPage_Loaded);

        }

        /// <summary>
        /// Persists the tracking choice ("on" or "off") as an XML-serialized string in isolated
        /// storage. retrieveLocationTrackingStatus reads it back when the page is navigated to.
        /// </summary>
        private void storeLocationTrackingStatus(String status)
        {
            IsolatedStorageFile fileStore = IsolatedStorageFile.GetUserStoreForApplication();
            if (!fileStore.DirectoryExists("isolatedStorage"))
            {
                fileStore.CreateDirectory("isolatedStorage");
            }
            if (fileStore.FileExists("data.xml"))
            {
                fileStore.DeleteFile("data.xml");
            }
            using (var isoStream = fileStore.CreateFile("isolatedStorage\\data.xml"))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(String));
                serializer.Serialize(isoStream, status);
            }
        }

        /// <summary>
        /// Returns the stored string, or "on" when the directory or file does not exist, so a first
        /// run defaults to tracking on. A file that does not hold a serialized string makes
        /// Deserialize throw, and setLocationTracking catches that.
        /// </summary>
        private String retrieveLocationTrackingStatus()
        {
            String retValue;
            IsolatedStorageFile fileStore = IsolatedStorageFile.GetUserStoreForApplication();
            if (fileStore.DirectoryExists("isolatedStorage") &&
                fileStore.FileExists("isolatedStorage\\data.xml"))
            {
                using (var isoStream = fileStore.OpenFile("isolatedStorage\\data.xml",
                                           System.IO.FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(String));
                    retValue = serializer.Deserialize(isoStream).ToString();
                }
            } else
            {
                return "on";
            }
            return retValue;
        }

        // Load data for the Main page
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!App.ViewModel.IsDataLoaded)
            {
                App.ViewModel.LoadData();
            }
        }


        /// <summary>
        /// Starts two independent loads for the mini bar: the user's gold and the troop rows. An
        /// error in either handler calls this method again, which restarts both loads.
        /// </summary>
        private void initiateMiniBar()
        {
            u = new DataServiceCollection<LOWdb.user>(context);

            u.LoadCompleted += loadUserData;
            u.LoadAsync((from userRow in context.users where userRow.userID == currentUserID select userRow));

            ut = new DataServiceCollection<LOWdb.userTroop>(context);

            ut.LoadCompleted += loadUserTroopData;
            ut.LoadAsync((from userTroopRows in context.userTroops where userTroopRows.userID == currentUserID select userTroopRows));

        }

        private void loadUserData(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (u.Continuation != null)
                {
                    u.LoadNextPartialSetAsync();

                }
                else
                {
                    //  Load successful, bind values if not null
                    if (u.Count > 0)
                    {
                        // Only the first row is shown; the query filters on one userID.
                        Gold_text.Text = u[0].gold.ToString();
                    }
                    errorCount4 = 0;
                }
            }
            else
            {
                if (errorCount4 < 2)
                {
                    errorCount4 = errorCount4 + 1;
                    initiateMiniBar();
                }
                else
                {

                    MessageBox.Show("Minibar failed to load. Please reload the page.", "Error", MessageBoxButton.OK);
                }
                
            }
        }

        private void loadUserTroopData(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (ut.Continuation != null)
                {
                    ut.LoadNextPartialSetAsync();

                }
                else
                {
                    //  Load successful, bind values if not null
                    if (ut.Count > 0)
                    {
                        for (int n = 0; n < ut.Count; n++)
                        {
                            // troopID selects the text box: 0, 1 and 2 go to Troop1_text,
                            // Troop2_text and Troop3_text, and any other ID is ignored.
                            int spot = ut[n].troopID;
                            switch (spot)
                            {
                                case 0:
                                    Troop1_text.Text = ut[n].quantity.ToString();
                                    break;

                                case 1:
                                    Troop2_text.Text = ut[n].quantity.ToString();
                                    break;

                                case 2:
                                    Troop3_text.Text = ut[n].quantity.ToString();
                                    break;
                            }
                        }
                        // Reset only when rows came back; an empty result leaves the counter
                        // unchanged.
                        errorCount5 = 0;
                    }
                }
            }
            else
            {
                if (errorCount5 < 2)
                {
                    errorCount5 = errorCount5 + 1;
                    initiateMiniBar();
                }
                else
                {
                    MessageBox.Show("Minibar failed to load. Please reload the page.", "Error", MessageBoxButton.OK);
                    
                }
            }
        }


        /// <summary>
        /// Completes a DetermineGridStatus lookup and paints the status panel. It shows red
        /// "Attack!" when another player owns the cell, green "Manage" for the player's own cell,
        /// and green "Claim It!" once the cell has come back empty three times. Every path except
        /// the early re-lookup ends by re-arming DetermineGridStatus and refreshing the castles.
        /// </summary>
        private void loadGridOwnerData(Object sender,
        LoadCompletedEventArgs e)
        {
            // The player moved while this lookup was out: look up the cell the player is in now
            if (determineGridStatusAgain)
            {
                // Clearing both flags before the call makes DetermineGridStatus start a fresh
                // query for the latest gridLat/gridLong instead of deferring again; the stale
                // result in gridO is discarded.
                determineGridStatusAgain = false;
                determineGridStatusOK = true;
                DetermineGridStatus(gridLat, gridLong);
                return;
            }
            try
            {
                // A failed lookup is retried below, never shown as unclaimed land
                if (e.Error != null)
                {
                    // Rethrowing sends the error into the catch block below, which retries on the
                    // errorCount8 budget.
                    throw e.Error;
                }
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (gridO.Continuation != null)
                {
                    gridO.LoadNextPartialSetAsync();

                }
                else
                {
                    //  Load successful, bind values if not null
                    if (gridO.Count > 0)
                    {

                        // Owner IDs are compared case-insensitively, so IDs that differ only in
                        // letter case count as the current player.
                        if (gridO[0].userID.ToLower() != currentUserID.ToLower())
                        {
                            // The second of the two loads to finish reveals the button; the first
                            // only sets the flag.
                            if (allItemsLoaded)
                            {
                                attack_BTN.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                allItemsLoaded = true;
                            }

                            attack_BTN.Content = "Attack!";
                            // Dark red background marks enemy land.
                            bgCanvas.Background = new SolidColorBrush(Color.FromArgb(255, 98, 19, 19));
                            GridName_text.Text = gridO[0].gridName.ToString() + " (" + gridO[0].userID.ToString() + ")";
                            // Defending strength is the sum of the three troop columns; for
                            // example, 10 + 5 + 20 shows "Defending Troops: 35".
                            GridDef_text.Text = "Defending Troops: " + (gridO[0].quantity1 + gridO[0].quantity2 + gridO[0].quantity3).ToString();
                            // Type 2 makes attackRequest refresh the troops and open AttackPage.
                            currentTerritoryType = 2;
                            errorCount6 = 0;
                            errorCount8 = 0;

                        }
                        else
                        {
                            if (allItemsLoaded)
                            {
                                attack_BTN.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                allItemsLoaded = true;
                            }

                            attack_BTN.Content = "Manage";
                            bgCanvas.Background = new SolidColorBrush(System.Windows.Media.Colors.Green);
                            GridName_text.Text = gridO[0].gridName.ToString() + " (" + gridO[0].userID.ToString() + ")";
                            GridDef_text.Text = "Defending Troops: " + (gridO[0].quantity1 + gridO[0].quantity2 + gridO[0].quantity3).ToString();
                            // Type 1 makes attackRequest open ManagePage.
                            currentTerritoryType = 1;
                            errorCount6 = 0;
                            errorCount8 = 0;
                        }
                    }
                    else
                    {
                        // An empty result is looked up again while errorCount6 is 0 or 1. At 2 the
                        // cell is shown as unclaimed and the counter is reset.
                        if (errorCount6 < 2)
                        {
                            errorCount6 = errorCount6 + 1;
                            // The in-flight flag must be re-armed by hand, or DetermineGridStatus
                            // would only record a deferred request.
                            determineGridStatusOK = true;
                            DetermineGridStatus(gridLat, gridLong);
                        }
                        else
                        {
                            if (allItemsLoaded)
                            {
                                attack_BTN.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                allItemsLoaded = true;
                            }

                            attack_BTN.Content = "Claim It!";
                            bgCanvas.Background = new SolidColorBrush(System.Windows.Media.Colors.Green);
                            GridName_text.Text = "Unclaimed Land";
                            GridDef_text.Text = "";
                            // Type 3 makes attackRequest open ClaimPage.
                            currentTerritoryType = 3;
                            errorCount6 = 0;
                            errorCount8 = 0;
                        }
                        
                    }

                }
            }
            catch
            {
                // Thrown errors get their own budget of two extra lookups, separate from the
                // empty-result retries.
                if (errorCount8 < 2)
                {
                    errorCount8 = errorCount8 + 1;
                    determineGridStatusOK = true;
                    DetermineGridStatus(gridLat, gridLong);
                }
                else
                {
                    MessageBox.Show("Failed to initialize current grid status. Please reload the page.", "Error", MessageBoxButton.OK);
                }
            }
            
            
            // Reached after every branch above. It lets the next position change start a lookup
            // and reloads the castles around coordX/coordY.
            determineGridStatusOK = true;
            drawCastles();
        }

        /// <summary>
        /// Completes drawCastles. It assigns each returned owner row to the next pin in castlePin1
        /// to castlePin9 order, picks a castle image by owner and strength, and places the image at
        /// the centre of the row's cell. Pins with no matching row lose their content.
        /// </summary>
        private void loadGridData(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (aGrid.Continuation != null)
                {
                    aGrid.LoadNextPartialSetAsync();

                }
                else
                {
                    //  Load successful, bind values if not null
                    if (aGrid.Count > 0)
                    {
                        for (int n = 0; n < aGrid.Count; n++)
                        {
                            Pushpin tempCastlePin = castlePin1;
                            switch (n)
                            {
                                case 0:
                                    tempCastlePin = castlePin1;
                                    break;
                                case 1:
                                    tempCastlePin = castlePin2;
                                    break;
                                case 2:
                                    tempCastlePin = castlePin3;
                                    break;
                                case 3:
                                    tempCastlePin = castlePin4;
                                    break;
                                case 4:
                                    tempCastlePin = castlePin5;
                                    break;
                                case 5:
                                    tempCastlePin = castlePin6;
                                    break;
                                case 6:
                                    tempCastlePin = castlePin7;
                                    break;
                                case 7:
                                    tempCastlePin = castlePin8;
                                    break;
                                case 8:
                                    tempCastlePin = castlePin9;
                                    break;
                            }

                            // Castle size follows the total of the three defending troop columns.
                            int strength = aGrid[n].quantity1 + aGrid[n].quantity2 + aGrid[n].quantity3;

                            string colorImg = "";
                            string picSource = "";

                            // Exact string comparison: cells owned by the current user get the
                            // green "g" images, and all others get the red "r" images.
                            if (aGrid[n].userID == currentUserID)
                            {
                                colorImg = "g";
                            }
                            else
                            {
                                colorImg = "r";
                            }

                            // Thresholds step every 75 troops: 70 gives castle_lvl1, 120 gives
                            // lvl2, 200 gives lvl3, and 225 or more gives lvl4.
                            if (strength < 75)
                            {
                                picSource = "../Resources/castle_lvl1" + colorImg + ".png";
                            }
                            else if (strength < 150)
                            {
                                picSource = "../Resources/castle_lvl2" + colorImg + ".png";
                            }
                            else if (strength < 225)
                            {
                                picSource = "../Resources/castle_lvl3" + colorImg + ".png";
                            }
                            else if (strength >= 225)
                            {
                                picSource = "../Resources/castle_lvl4" + colorImg + ".png";
                            }

                            // The relative URI is resolved against the application package.
                            ImageSource source = new BitmapImage(new Uri(picSource, UriKind.Relative));

                            // Adding half the cell height (0.005) and half the cell width (0.01)
                            // moves from the stored south-west corner to the cell centre; a corner
                            // at 47.62, -122.36 puts the castle at 47.625, -122.35.
                            tempCastlePin.Location = new GeoCoordinate(aGrid[n].latitude + gridSpacing / 2, aGrid[n].longitude + gridSpacing);
                            tempCastlePin.Content = new Image { Source = source, Opacity = 0.9, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                            // map1_ViewChangeOnFrame later overrides this visibility according to
                            // the zoom level.
                            tempCastlePin.Visibility = Visibility.Visible;
                      
                        }
                    }
                    errorCount7 = 0;

                    //  The code disables the castle pin sprites if there isn't a corresponding territory
                    if (aGrid.Count < 9)
                    {
                        castlePin9.Content = "";
                    }
                    if (aGrid.Count < 8)
                    {
                        castlePin8.Content = "";
                    }
                    if (aGrid.Count < 7)
                    {
                        castlePin7.Content = "";
                    }
                    if (aGrid.Count < 6)
                    {
                        castlePin6.Content = "";
                    }
                    if (aGrid.Count < 5)
                    {
                        castlePin5.Content = "";
                    }
                    if (aGrid.Count < 4)
                    {
                        castlePin4.Content = "";
                    }
                    if (aGrid.Count < 3)
                    {
                        castlePin3.Content = "";
                    }
                    if (aGrid.Count < 2)
                    {
                        castlePin2.Content = "";
                    }
                    if (aGrid.Count < 1)
                    {
                        castlePin1.Content = "";
                    }

                }
            }
            else
            {
                if (errorCount7 < 2)
                {
                    errorCount7 = errorCount7 + 1;
                    // A retry reissues the whole neighbourhood query.
                    drawCastles();
                }
                    else
                    {
                        MessageBox.Show("Failed to initialize castle models. Please reload the page.", "Error", MessageBoxButton.OK);
                    }
            }
        }
        
        /// <summary>
        /// Queries owner rows for the player's cell and its eight neighbours. It recomputes the
        /// cell from coordX/coordY instead of reading gridLat/gridLong, and loadGridData draws the
        /// result. For a corner at 47.62, -122.36 the bounds are latitude 47.605 to 47.635 and
        /// longitude -122.39 to -122.33.
        /// </summary>
        public void drawCastles()
        {
            double gridLat1 = GetGridLat(coordX);
            double gridLong1 = GetGridLong(coordY);

            aGrid = new DataServiceCollection<LOWdb.gridOwner>(context);

            aGrid.LoadCompleted += loadGridData;
            // The bounds reach half a cell past the neighbouring cells, so rounding never drops one
            aGrid.LoadAsync((from gridOwnerRow in context.gridOwners
                              where ((gridOwnerRow.latitude >= gridLat1 - gridSpacing * 1.5 &&
                              gridOwnerRow.latitude <= gridLat1 + gridSpacing * 1.5 &&
                              gridOwnerRow.longitude >= gridLong1 - gridSpacing * 3 &&
                              gridOwnerRow.longitude <= gridLong1 + gridSpacing * 3))
                              select gridOwnerRow));
        }



        /// <summary>
        /// Redraws the grid lines over the visible map. It projects the map centre to pixels and
        /// steps half the control size plus a 50-pixel margin towards each corner. It converts
        /// those corners back to latitude and longitude, snaps the south-west corner down to the
        /// grid, and draws a line every 0.02° of longitude and every 0.01° of latitude. It also
        /// sizes the castle pins for the zoom. map1_ViewChangeOnFrame calls it on every frame at
        /// zoom 12 or more.
        /// </summary>
        private void drawGrid()
        {
            // Clean up previous gridLayer
            gridLayer.Children.Clear();

            // World size in pixels at the current zoom; at zoom 14 this is 256 × 2^14 = 4,194,304.
            double mapWidth = 256 * Math.Pow(2, map1.ZoomLevel);
            double mapHeight = 256 * Math.Pow(2, map1.ZoomLevel);

            // The 50-pixel margin extends the lines past the visible edges; a 480-pixel-wide
            // control gives 290 pixels each way from the centre.
            int halfWidthM = (int)map1.Width / 2 + 50;
            int halfHeightM = (int)map1.Height / 2 + 50;

            int centerPxX;
            int centerPxY;
            // The world limits act as defaults for any corner that cannot be computed inside the
            // map.
            double minLat = MinLatitude;
            double minLong = MinLongitude;
            double maxLat = MaxLatitude;
            double maxLong = MaxLongitude;


            LatLongToPixelXY(map1.Center.Latitude, map1.Center.Longitude, (int)map1.ZoomLevel, out centerPxX, out centerPxY);
            // The top-left pixel yields maxLat (north) and minLong (west), because pixel Y grows
            // southward.
            if (centerPxX - halfWidthM >= 0 && centerPxY - halfHeightM >= 0)
            {
                PixelXYToLatLong(centerPxX - halfWidthM, centerPxY - halfHeightM, (int)map1.ZoomLevel, out maxLat, out minLong);
            }
            else
            {
                // At the left or top edge of the world, the pixel on that axis is pinned to 0.
                if (centerPxX - halfWidthM < 0)
                {
                    PixelXYToLatLong(0, centerPxY - halfHeightM, (int)map1.ZoomLevel, out maxLat, out minLong);
                }
                if (centerPxY - halfHeightM < 0)
                {
                    PixelXYToLatLong(centerPxX - halfWidthM, 0, (int)map1.ZoomLevel, out maxLat, out minLong);
                }
            }

            // The bottom-right pixel yields minLat (south) and maxLong (east).
            if (centerPxX + halfWidthM <= mapWidth && centerPxY + halfHeightM <= mapHeight)
            {
                PixelXYToLatLong(centerPxX + halfWidthM, centerPxY + halfHeightM, (int)map1.ZoomLevel, out minLat, out maxLong);
            }
            else
            {
                if (centerPxX + halfWidthM > mapWidth)
                {
                    PixelXYToLatLong((int)mapWidth, centerPxY + halfHeightM, (int)map1.ZoomLevel, out minLat, out maxLong);
                }
                if (centerPxY + halfHeightM > mapHeight)
                {
                    PixelXYToLatLong(centerPxX + halfWidthM, (int)mapHeight, (int)map1.ZoomLevel, out minLat, out maxLong);
                }
            }
            
            // Snapping puts the first lines on the same cell boundaries that GetGridLat and
            // GetGridLong produce. The loops below stop at the unsnapped maxLat/maxLong.
            minLat = Math.Floor(minLat / gridSpacing) * gridSpacing;
            minLong = Math.Floor(minLong / (gridSpacing * 2)) * (gridSpacing * 2);

            // Set Castle size based on zoom
            if (map1.ZoomLevel >= 13)
            {
                // From zoom 13 upward castles keep a fixed 128-pixel size.
                castlePin1.Width = 128;
                castlePin1.Height = 128;
                castlePin2.Width = 128;
                castlePin2.Height = 128;
                castlePin3.Width = 128;
                castlePin3.Height = 128;
                castlePin4.Width = 128;
                castlePin4.Height = 128;
                castlePin5.Width = 128;
                castlePin5.Height = 128;
                castlePin6.Width = 128;
                castlePin6.Height = 128;
                castlePin7.Width = 128;
                castlePin7.Height = 128;
                castlePin8.Width = 128;
                castlePin8.Height = 128;
                castlePin9.Width = 128;
                castlePin9.Height = 128;
            }
            else
            {
                // 0.015625 is 1/64, so the size is 2^(zoom − 6): zoom 12 gives 64 pixels and zoom
                // 12.5 about 90.5, meeting the fixed 128 at zoom 13.
                double castlePinSize = 0.015625 * Math.Pow(2, map1.ZoomLevel);
                castlePin1.Width = castlePinSize;
                castlePin1.Height = castlePinSize;
                castlePin2.Width = castlePinSize;
                castlePin2.Height = castlePinSize;
                castlePin3.Width = castlePinSize;
                castlePin3.Height = castlePinSize;
                castlePin4.Width = castlePinSize;
                castlePin4.Height = castlePinSize;
                castlePin5.Width = castlePinSize;
                castlePin5.Height = castlePinSize;
                castlePin6.Width = castlePinSize;
                castlePin6.Height = castlePinSize;
                castlePin7.Width = castlePinSize;
                castlePin7.Height = castlePinSize;
                castlePin8.Width = castlePinSize;
                castlePin8.Height = castlePinSize;
                castlePin9.Width = castlePinSize;
                castlePin9.Height = castlePinSize;
            }


            // Draw a matrix of polylines, one column and one row at a time, from the corner of view
            // Draw columns first
            for (double x = minLong; x < maxLong; x = x + gridSpacing * 2)
            {
                // Each pass draws one line of constant longitude from minLat to maxLat.
                MapPolyline borderHorizontal = new MapPolyline();
                borderHorizontal.Stroke = new SolidColorBrush(System.Windows.Media.Colors.Black);
                borderHorizontal.StrokeThickness = 4;
                borderHorizontal.Opacity = 1.0;
                LocationCollection horizontalCollection = new LocationCollection();
                horizontalCollection.Add(new GeoCoordinate(minLat, x));
                horizontalCollection.Add(new GeoCoordinate(maxLat, x));
                borderHorizontal.Locations = horizontalCollection;
                gridLayer.Children.Add(borderHorizontal);
            }

            // Draw rows
            for (double x = minLat; x < maxLat; x = x + gridSpacing)
            {
                // Each pass draws one line of constant latitude from minLong to maxLong.
                MapPolyline borderVertical = new MapPolyline();
                borderVertical.Stroke = new SolidColorBrush(System.Windows.Media.Colors.Black);
                borderVertical.StrokeThickness = 4;
                borderVertical.Opacity = 1.0;
                LocationCollection verticalCollection = new LocationCollection();
                verticalCollection.Add(new GeoCoordinate(x, minLong));
                verticalCollection.Add(new GeoCoordinate(x, maxLong));
                borderVertical.Locations = verticalCollection;
                gridLayer.Children.Add(borderVertical);
            }
        }

        //
        // Clips a number to the specified minimum and maximum values.
        //
        // n         The number to clip.
        // minValue  Minimun allowable value.
        // minValue  Maximum allowable value.
        //
        // Returns the clipped value.
        //
        private static double Clips(double n, double minValue, double maxValue)
        {
            // Applies Max and then Min, so with n = -90, minValue -85.05 and maxValue 85.05 the
            // result is -85.05.
            return Math.Min(Math.Max(n, minValue), maxValue);
        }

        // Determines the map width and height (in pixels) at a specified level of detail.
        // @param[in] levelOfDetail Level of detail, from 1 (lowest detail) to 23 (highest detail)
        public static uint MapSize(int levelOfDetail)
        {
            // Shifting keeps integer precision: level 1 gives 512 and level 14 gives 4,194,304. At
            // level 23 the result is 2,147,483,648, which still fits in a uint.
            return (uint)256 << levelOfDetail;
        }

        // Converts a point from latitude/longitude WGS-84 coordinates (in degrees)
        // into pixel XY coordinates at a specified level of detail.
        // @param latitude Latitude of the point, in degrees.
        // @param longitude Longitude of the point, in degrees.
        // @param levelOfDetail Level of detail, from 1 (lowest detail)
        // to 23 (highest detail).
        // @param[out] pixelX Output parameter receiving the X coordinate in pixels.
        // @param[out] pixelY Output parameter receiving the Y coordinate in pixels.
        public static void LatLongToPixelXY(double latitude, double longitude, int levelOfDetail, out int pixelX, out int pixelY)
        {
            latitude = Clips(latitude, MinLatitude, MaxLatitude);
            longitude = Clips(longitude, MinLongitude, MaxLongitude);

            // Normalised X runs from 0 at -180° to 1 at +180°.
            double x = (longitude + 180) / 360;
            double sinLatitude = Math.Sin(latitude * Math.PI / 180);
            // Mercator projection normalised to 0 at the northern limit, 0.5 at the equator and 1
            // at the southern limit.
            double y = 0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI);

            uint mapSize = MapSize(levelOfDetail);
            // Adding 0.5 before truncating rounds to the nearest pixel, and the clip keeps results
            // in [0, mapSize − 1]. For latitude 0 and longitude 0 at level 1: 0.5 × 512 + 0.5 =
            // 256.5, which becomes 256.
            pixelX = (int)Clips(x * mapSize + 0.5, 0, mapSize - 1);
            pixelY = (int)Clips(y * mapSize + 0.5, 0, mapSize - 1);
        }

        // Converts a pixel from pixel XY coordinates at a specified level of detail
        // into latitude/longitude WGS-84 coordinates (in degrees).
        // @param pixelX X coordinate of the point, in pixels.
        // @param pixelY Y coordinates of the point, in pixels.
        // @param levelOfDetail Level of detail, from 1 (lowest detail)
        // to 23 (highest detail).
        // @param[out] latitude Output parameter receiving the latitude in degrees.
        // @param[out] longitude Output parameter receiving the longitude in degrees.
        public static void PixelXYToLatLong(int pixelX, int pixelY, int levelOfDetail, out double latitude, out double longitude)
        {
            double mapSize = MapSize(levelOfDetail);
            // The inverse recentres X to [-0.5, 0.5) and flips Y so that north is positive.
            double x = (Clips(pixelX, 0, mapSize - 1) / mapSize) - 0.5;
            double y = 0.5 - (Clips(pixelY, 0, mapSize - 1) / mapSize);

            // Inverse Mercator: pixel 256 at level 1 gives y = 0, and 90 − 360 × atan(e^0) / π =
            // 90 − 90 = 0°.
            latitude = 90 - 360 * Math.Atan(Math.Exp(-y * 2 * Math.PI)) / Math.PI;
            longitude = 360 * x;
        }

        #region Get location and position change events

        private void StartLocationService(GeoPositionAccuracy accuracy)
        {
            // The watcher's MovementThreshold is in meters, so position events are raised only
            // after the device moves about 20 m.
            watcher = new GeoCoordinateWatcher(accuracy);

            watcher.MovementThreshold = 20;
            watcher.StatusChanged += watcher_StatusChanged;
            watcher.PositionChanged +=
                new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(watcher_PositionChanged);
            watcher.Start();

            trackingStarted = true;
        }

        private void watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            // Use the Dispatcher in case you want to do something in the GUI thread
            Deployment.Current.Dispatcher.BeginInvoke(() => MyStatusChanged(e));
        }

        private void MyStatusChanged(GeoPositionStatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                case GeoPositionStatus.Disabled:
                    break;

                case GeoPositionStatus.Initializing:
                    break;

                case GeoPositionStatus.NoData:
                    break;

                case GeoPositionStatus.Ready:
                    break;
            }
        }

        private void watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // MyPositionChanged updates controls, so it is run on the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(() => MyPositionChanged(e));
        }

        /// <summary>
        /// Handles each fix on the UI thread. It moves pin1 and resets the status panel to a grey
        /// "Loading..." state with territory type 0, so no stale Attack, Manage or Claim action can
        /// be tapped. It then snaps the fix to its cell and looks that cell up. The map view is not
        /// recentred here.
        /// </summary>
        private void MyPositionChanged(GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            coordX = e.Position.Location.Latitude;
            coordY = e.Position.Location.Longitude;
            myLocation = new GeoCoordinate(coordX, coordY);

            pin1.Location = myLocation;

            attack_BTN.Visibility = Visibility.Collapsed;

            attack_BTN.Content = "";
            bgCanvas.Background = new SolidColorBrush(System.Windows.Media.Colors.Gray);
            GridName_text.Text = "Loading...";
            GridDef_text.Text = "";

            currentTerritoryType = 0;


            // Kept in fields so that retries and deferred lookups use the newest cell.
            gridLat = GetGridLat(coordX);
            gridLong = GetGridLong(coordY);

            DetermineGridStatus(gridLat, gridLong);
        }

        /// <summary>
        /// Allows one cell lookup at a time. A call made while a lookup is in flight only sets
        /// determineGridStatusAgain. loadGridOwnerData then drops the stale result and looks up
        /// gridLat/gridLong, so the gLat/gLong values of the deferred call are not used.
        /// </summary>
        public void DetermineGridStatus(double gLat, double gLong)
        {

            if (determineGridStatusOK)
            {
                determineGridStatusOK = false;
                gridO = new DataServiceCollection<LOWdb.gridOwner>(context);

                gridO.LoadCompleted += loadGridOwnerData;
                // The query matches by exact equality, so stored cell coordinates must equal the
                // values GetGridLat and GetGridLong produce for points in that cell.
                gridO.LoadAsync((from gridOwnerRow in context.gridOwners
                                 where ((gridOwnerRow.latitude == gLat &&
                                 gridOwnerRow.longitude == gLong))
                                 select gridOwnerRow));

            }
            else
            {
                determineGridStatusAgain = true;
            }

        }


        /// <summary>
        /// Floors to a multiple of 0.01°: 47.6234 becomes 47.62, and -33.8671 becomes -33.87
        /// because Floor rounds negative values downward.
        /// </summary>
        public double GetGridLat(double coordx)
        {
            coordx = Math.Floor(coordx / gridSpacing) * gridSpacing;
            return coordx;
        }

        /// <summary>
        /// Floors to a multiple of 0.02°: -122.3456 / 0.02 = -6117.28, which floors to -6118 and
        /// gives -122.36; 10.031 becomes 10.02.
        /// </summary>
        public double GetGridLong(double coordy)
        {
            coordy = Math.Floor(coordy / (gridSpacing * 2)) * (gridSpacing * 2);
            return coordy;
        }
        #endregion

        /// <summary>
        /// Centres the map on the middle of the player's cell, not on the exact fix, and resets the
        /// zoom to 14; pin1 stays on the exact position. It is called from the constructor, after
        /// user initialization and by the centre button.
        /// </summary>
        private void CenterView()
        {
            myLocation = new GeoCoordinate(coordX, coordY);
            GeoCoordinate topLeft = new GeoCoordinate(GetGridLat(coordX) + gridSpacing / 2, GetGridLong(coordY) + gridSpacing);
            map1.SetView(topLeft, zoom);
            pin1.Location = myLocation;
        }

        /// <summary>
        /// At zoom 12 or more the grid is redrawn on every frame and all nine pins are shown;
        /// unused pins have empty content. Below zoom 12 the lines are cleared and the castles
        /// hidden.
        /// </summary>
        private void map1_ViewChangeOnFrame(object sender, MapEventArgs e)
        {
            if (map1.ZoomLevel >= 12) // zoom = 12
            {
                drawGrid();
                castlePin1.Visibility = Visibility.Visible;
                castlePin2.Visibility = Visibility.Visible;
                castlePin3.Visibility = Visibility.Visible;
                castlePin4.Visibility = Visibility.Visible;
                castlePin5.Visibility = Visibility.Visible;
                castlePin6.Visibility = Visibility.Visible;
                castlePin7.Visibility = Visibility.Visible;
                castlePin8.Visibility = Visibility.Visible;
                castlePin9.Visibility = Visibility.Visible;
            }
            else
            {
                gridLayer.Children.Clear();
                castlePin1.Visibility = Visibility.Collapsed;
                castlePin2.Visibility = Visibility.Collapsed;
                castlePin3.Visibility = Visibility.Collapsed;
                castlePin4.Visibility = Visibility.Collapsed;
                castlePin5.Visibility = Visibility.Collapsed;
                castlePin6.Visibility = Visibility.Collapsed;
                castlePin7.Visibility = Visibility.Collapsed;
                castlePin8.Visibility = Visibility.Collapsed;
                castlePin9.Visibility = Visibility.Collapsed;
            }

        }


        private void attack_BTN_Click(object sender, RoutedEventArgs e)
        {
            attackRequest();
        }

        /// <summary>
        /// The button is hidden first so a second tap cannot start another request. Type 0, meaning
        /// the cell is still loading, does nothing beyond hiding it.
        /// </summary>
        private void attackRequest()
        {
            attack_BTN.Visibility = Visibility.Collapsed;


            // The troop counts come from the last troop load.
            if (currentTerritoryType == 1)                          //  Manage territory, so to the ManagePage we pass in MyUserId, CurrentCoords, User Swordies
            {
                     
                 NavigationService.Navigate(new Uri("/Views/ManagePage.xaml?loggedInUserID=" +
                    currentUserID + "&gridLat=" + GetGridLat(coordX).ToString() + "&gridLong=" + GetGridLong(coordY).ToString() +
                    "&swd=" + userSwordsmen.ToString() + "&cal=" + userCalvery.ToString() + "&pike=" + userPikemen.ToString(), UriKind.Relative));
            }
            else if (currentTerritoryType == 2)                         //  Attack territory, so to the AttackPage we pass in MyUserId, CurrentCoords, User Swordies
            {


               // The attack path reloads the troop rows first so AttackPage gets current counts;
               // navigation happens in sendDataToAttackPage.
               userTroops = new DataServiceCollection<LOWdb.userTroop>(context);
                userTroops.LoadCompleted += sendDataToAttackPage;
                userTroops.LoadAsync((from uT in context.userTroops
                                      where (uT.userID.Equals(currentUser.userID))
                                       select uT));

            }
            else if (currentTerritoryType == 3)                     //  Claim territory, so to the ClaimPage we pass in MyUserId, CurrentCoords, User Swordies
            {

                 NavigationService.Navigate(new Uri("/Views/ClaimPage.xaml?loggedInUserID=" +
                    currentUserID + "&gridLat=" + GetGridLat(coordX).ToString() + "&gridLong=" + GetGridLong(coordY).ToString() +
                    "&swd=" + userSwordsmen.ToString() + "&cal=" + userCalvery.ToString() + "&pike=" + userPikemen.ToString(), UriKind.Relative));

            }


        }

        /// <summary>
        /// Refreshes the troop counts and then opens AttackPage. A troop type with no row keeps its
        /// previous cached count. On error it calls attackRequest again, on the errorCount1 budget.
        /// </summary>
        private void sendDataToAttackPage(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (userTroops.Continuation != null)
                {
                    userTroops.LoadNextPartialSetAsync();

                }
                else
                {
                    //  Load successful, bind values if not null
                    foreach (LOWdb.userTroop uT in userTroops)
                    {
                        if (uT.troopID == 0)
                        {
                            userSwordsmen = uT.quantity;
                        }
                        if (uT.troopID == 1)
                        {
                            userCalvery = uT.quantity;
                        }
                        if (uT.troopID == 2)
                        {
                            userPikemen = uT.quantity;
                        }
                    }

                    troop0no.Text = userSwordsmen.ToString();
                    troop1no.Text = userCalvery.ToString();
                    troop2no.Text = userPikemen.ToString();


                    errorCount1 = 0;

                   
                    
                    // The query string carries, for example,
                    // gridLat=47.62&gridLong=-122.36&swd=10&cal=0&pike=5 along with
                    // loggedInUserID.
                    NavigationService.Navigate(new Uri("/Views/AttackPage.xaml?loggedInUserID=" +
               currentUserID + "&gridLat=" + GetGridLat(coordX).ToString() + "&gridLong=" + GetGridLong(coordY).ToString() +
               "&swd=" + userSwordsmen.ToString() + "&cal=" + userCalvery.ToString() + "&pike=" + userPikemen.ToString(), UriKind.Relative));
                }

            }
            else
            {
                if (errorCount1 < 2)
                {
                    errorCount1 = errorCount1 + 1;
                    attackRequest();
                }
                else
                {
                    MessageBox.Show("The attack horn failed to sound. Please try again.", "Error", MessageBoxButton.OK);
                }
            }
        }

        private void buttonCenter_Click(object sender, RoutedEventArgs e)
        {
            CenterView();
        }


        private void appMenu_Help_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/HowToPlay.xaml", UriKind.Relative));
        }

        // Initialize Gold, Troop_1, Troop_2, Troop_3 boxes from UserTroops
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The QueryString indexer throws when the key is absent. The empty catch leaves count
            // at 0, so InitializeUser runs only when a userID was passed.
            int count = 0;
            try
            {
                // Get the loggedInUserID login data from the query string (if there is any)
                currentUserID = NavigationContext.QueryString["userID"];
                count = 1;
            }
            catch (Exception) { }

            if (count == 1)         //  If we passed in a UserID, let's initialize the app
            {
                InitializeUser();
            }

            count = 0;
            try
            {
                // Get the pivot item to show from the query string (if there is any)
                string pivotItem = NavigationContext.QueryString["parameter"];

                // Unknown or missing pivot names leave the current selection unchanged.
                switch (pivotItem)
                {
                    case "HomePivot":
                        PivotControl.SelectedItem = HomePivot;
                        break;
                    case "ShopPivot":
                        PivotControl.SelectedItem = ShopPivot;
                        break;
                    case "LARPivot":
                        PivotControl.SelectedItem = LARPivot;
                        break;
                    case "NewsPivot":
                        PivotControl.SelectedItem = NewsPivot;
                        break;

                }
            }
            catch (Exception) { }

            // Runs on every navigation to the page and restores the radio buttons from storage.
            setLocationTracking();

        }

        /// <summary>
        /// Creates a fresh context each time, so entities tracked by earlier loads or purchases are
        /// dropped and all rows are read again. This starts the startup chain that
        /// initializeUser_LoadCompleted continues.
        /// </summary>
        private void InitializeUser()
        {
            context = new LOWdb.LOWdb(LOWdbUri);

            users = new DataServiceCollection<LOWdb.user>(context);
            users.LoadCompleted += initializeUser_LoadCompleted;
            users.LoadAsync((from userID in context.users
                             where userID.userID == currentUserID
                             select userID));
        }

        private void initializeUser_LoadCompleted(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (users.Continuation != null)
                {
                    users.LoadNextPartialSetAsync();
                }
                else
                {
                    //  Load successful, bind staus count

                    foreach (LOWdb.user u in users)
                    {
                        // The last row wins; the query filters on one userID.
                        currentUser = u;
                    }


                    // Initialize current user info in shop
                    gold.Text = currentUser.gold.ToString();
                    // The shop reads gold.Text as the funds available in troopbuy_TextChanged and
                    // buy_BTN_Click.
                    gold1.Text = currentUser.gold.ToString();

                    errorCount3 = 0;

                    // These loads start only now because InitializeUserTroops queries by
                    // currentUser.userID. They run in parallel, and CenterView recentres on the
                    // latest coordinates.
                    InitializeUserTroops();
                    initiateGridOwnership();
                    initiateMiniBar();
                    initiateBattleHistory();
                    CenterView();
                }

            }
            else
            {
                if (errorCount3 < 2)
                {
                    errorCount3 = errorCount3 + 1;
                    InitializeUser();
                }
                else
                {
                    MessageBox.Show("Failed to initilize User. Please reload the page.", "Error", MessageBoxButton.OK);
                }
            }
        }

        private void InitializeUserTroops()
        {
            userTroops = new DataServiceCollection<LOWdb.userTroop>(context);
            userTroops.LoadCompleted += initializeUserTroops_LoadCompleted;
            userTroops.LoadAsync((from uT in context.userTroops
                                 where (uT.userID.Equals(currentUser.userID))
                                  select uT));
        }

        /// <summary>
        /// Stores the troop counts, labels them, and re-enables the shop, which ends the
        /// EnableItems(false) state left by a purchase. It is also the troop half of the
        /// allItemsLoaded handshake.
        /// </summary>
        private void initializeUserTroops_LoadCompleted(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (userTroops.Continuation != null)
                {
                    userTroops.LoadNextPartialSetAsync();

                }
                else
                {
                    //  Load successful, bind values if not null
                    foreach (LOWdb.userTroop u in userTroops)
                    {
                        if (u.troopID == 0)
                        {
                            userSwordsmen = u.quantity;
                        }
                        if (u.troopID == 1)
                        {
                            userCalvery = u.quantity;
                        }
                        if (u.troopID == 2)
                        {
                            userPikemen = u.quantity;
                        }
                    }

                    troop0no.Text = "Swordsmen: " + userSwordsmen.ToString();
                    troop1no.Text = "Cavalry: " + userCalvery.ToString();
                    troop2no.Text = "Archers: " + userPikemen.ToString();

                    EnableItems(true);

                    errorCount2 = 0;

                    // The button is shown only while tracking is on and the cell type is known;
                    // otherwise this load only sets the flag.
                    if (allItemsLoaded && trackingStarted && currentTerritoryType != 0)
                    {
                        attack_BTN.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        allItemsLoaded = true;
                    }
                }

            }
            else
            {
                if (errorCount2 < 2)
                {
                    errorCount2 = errorCount2 + 1;
                    InitializeUserTroops();
                }
                else
                {
                    MessageBox.Show("Failed to initialize troops. Please reload the page.", "Error", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Prices every troop at 10 gold: entries 3, 2 and 0 show 30, 20 and 0 with a total of 50,
        /// in red if that exceeds the gold on hand. An empty or non-numeric box makes
        /// Convert.ToInt32 throw, and the catch leaves the previous costs shown.
        /// </summary>
        private void troopbuy_TextChanged(object sender, TextChangedEventArgs e)
        {

            try
            {
                int Total;
                int currentGold = Convert.ToInt32(gold.Text);
                int Troop1 = Convert.ToInt32(troop0buy.Text) * 10;
                int Troop2 = Convert.ToInt32(troop1buy.Text) * 10;
                int Troop3 = Convert.ToInt32(troop2buy.Text) * 10;
                Total = Troop1 + Troop2 + Troop3;


                troop0cost.Text = Troop1.ToString();
                troop1cost.Text = Troop2.ToString();
                troop2cost.Text = Troop3.ToString();

                troopTotalcost.Text = "Total cost: " + Total.ToString();

                if (Total > currentGold)
                {
                    troopTotalcost.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                }
                else
                {
                    troopTotalcost.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                }
            }
            catch { }
        }

        private void EnableItems(bool enable)
        {
            troop0buy.IsEnabled = enable;
            troop1buy.IsEnabled = enable;
            troop2buy.IsEnabled = enable;
            buy_BTN.IsEnabled = enable;
            attack_BTN.IsEnabled = enable;

            if (!enable)
            {
                troop0buy.Opacity = 0.5;
                troop1buy.Opacity = 0.5;
                troop2buy.Opacity = 0.5;
                buy_BTN.Opacity = 0.5;
                attack_BTN.Opacity = 0.5;
                troopTotalcost.Visibility = Visibility.Collapsed;
                LoadingBar.Visibility = Visibility.Visible;
            }
            else
            {
                troop0buy.Opacity = 1.0;
                troop1buy.Opacity = 1.0;
                troop2buy.Opacity = 1.0;
                buy_BTN.Opacity = 1.0;
                attack_BTN.Opacity = 1.0;
                troopTotalcost.Visibility = Visibility.Visible;
                LoadingBar.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Validates that all three boxes hold non-negative integers; otherwise it resets them to
        /// "0" and shows a message. With 100 gold, ordering 5, 2 and 0 costs 50 + 20 + 0 = 70. That
        /// is affordable, so the shop is disabled and -70 gold is sent with the troop deltas. A
        /// zero total returns silently.
        /// </summary>
        private void buy_BTN_Click(object sender, RoutedEventArgs e)
        {

            //  1.  Calc total cost (If troop1.text or troop2.text aren't integers, initialize them to zero!)
            //  1.1  Check if current gold < total cost.  If it is, don't do anything and stop code execution here.
            //  2.  Deduct from current Gold, add to units
            //  3.  EnableItems(true), reset box troop1, troop2 to zero, make sure the cost boxes sync
            //  2.1  Async SaveChanges() Code.
            //  2.2  On SaveChanges() completion, EnableItems(false), initialize the user 
            //       (which will EnableItems(true) and update the values, and reset the shop to defaults)

            int Total;
            int currentGold = Convert.ToInt32(gold.Text);
            int val;

            // val is reused; only the success flags are kept, and the text is parsed again below.
            bool troop0OK = int.TryParse(troop0buy.Text, out val) && val >= 0;
            bool troop1OK = int.TryParse(troop1buy.Text, out val) && val >= 0;
            bool troop2OK = int.TryParse(troop2buy.Text, out val) && val >= 0;

            if (troop0OK)
            {
                if (troop1OK)
                {
                    if (troop2OK)
                    {
                        int Troop1 = Convert.ToInt32(troop0buy.Text) * 10;
                        int Troop2 = Convert.ToInt32(troop1buy.Text) * 10;
                        int Troop3 = Convert.ToInt32(troop2buy.Text) * 10;
                        Total = Troop1 + Troop2 + Troop3;

                        if (Total > currentGold)
                        {
                            MessageBox.Show("You don't seem to be able to pay for your request.", "Show me the money...", MessageBoxButton.OK);
                        }
                        else if (Total == 0)
                        {
                            return;
                        }
                        else
                        {
                            // The shop stays disabled until the troop reload after the save
                            // re-enables it.
                            EnableItems(false);
                            currentGold = currentGold - Total;
                            editUserTroopsAndGold(currentUser.userID,
                            Convert.ToInt32(troop0buy.Text), Convert.ToInt32(troop1buy.Text), Convert.ToInt32(troop2buy.Text), -Total);
                        }
                    }
                    else
                    {
                        // String is neither integer - input should only have integers
                        troop0buy.Text = "0";
                        troop1buy.Text = "0";
                        troop2buy.Text = "0";
                        MessageBox.Show("Sorrry, but we only accept gold pieces.", "Wait...What?", MessageBoxButton.OK);

                    }
                }
                else
                {
                    troop0buy.Text = "0";
                    troop1buy.Text = "0";
                    troop2buy.Text = "0";
                    MessageBox.Show("Sorrry, but we only accept gold pieces.", "Wait...What?", MessageBoxButton.OK);
                }
            }
            else
            {
                troop0buy.Text = "0";
                troop1buy.Text = "0";
                troop2buy.Text = "0";
                MessageBox.Show("Sorrry, but we only accept gold pieces.", "Wait...What?", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Stores the deltas and starts the first of two chained loads: troops here, then the user
        /// row in editUserTroopsAndGold_LoadCompleted1. editUserTroopsAndGold_LoadCompleted2
        /// applies the changes and saves.
        /// </summary>
        public void editUserTroopsAndGold(string userID, int change0, int change1, int change2, int addGold)
        {
            change[0] = change0;
            change[1] = change1;
            change[2] = change2;
            userIDTemp = userID;

            // A new context means BeginSaveChanges sends only the changes made during this
            // purchase, not edits to entities tracked by earlier loads.
            this.context = new LOWdb.LOWdb(LOWdbUri);
            userTroops = new DataServiceCollection<LOWdb.userTroop>(context);
            userTroops.LoadCompleted += editUserTroopsAndGold_LoadCompleted1;
            userTroops.LoadAsync((from uT in context.userTroops
                                  where (uT.userID.Equals(currentUser.userID))
                                  select uT));

            goldChangeTemp = addGold;
            userIDTemp = userID;

        }

        /// <summary>
        /// A troop load error is forwarded to editUserTroopsAndGold_LoadCompleted2, so its retry
        /// branch handles failures of both loads.
        /// </summary>
        private void editUserTroopsAndGold_LoadCompleted1(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                editUserTroopsAndGold_LoadCompleted2(sender, e);
                return;
            }
            TempUsers1 = new DataServiceCollection<LOWdb.user>(context);
            TempUsers1.LoadCompleted += editUserTroopsAndGold_LoadCompleted2;
            TempUsers1.LoadAsync((from u in context.users
                                  where u.userID.Equals(currentUser.userID)
                                  select u));

        }

        private void editUserTroopsAndGold_LoadCompleted2(Object sender,
        LoadCompletedEventArgs e)
        {


            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (userTroops.Continuation != null)
                {
                    userTroops.LoadNextPartialSetAsync();
                }
                else if (TempUsers1.Continuation != null)
                {
                    TempUsers1.LoadNextPartialSetAsync();
                }
                else
                {
                    //  Load successful, update userTroops count  
                    for (int n = 0; n < userTroops.Count; n++)
                    {
                        LOWdb.userTroop updateUserTroop = userTroops[n];
                        // Adds the delta for the row's troop type; 40 swordsmen plus an order of 5
                        // gives 45.
                        updateUserTroop.quantity = updateUserTroop.quantity + change[updateUserTroop.troopID];
                    }

                    LOWdb.user tempUser = TempUsers1[0];
                    // goldChangeTemp is negative for a purchase: 100 gold with -70 leaves 30.
                    tempUser.gold = tempUser.gold + goldChangeTemp;

                }

                errorCount1 = 0;
                // The boxes are cleared before the save; a failed save is reported by SaveDoneBuy.
                troop0buy.Text = "0";
                troop1buy.Text = "0";
                troop2buy.Text = "0";
                // Sends every change the context tracks; SaveDoneBuy receives the completion.
                context.BeginSaveChanges(SaveDoneBuy, null);
            }
            else
            {
                if (errorCount1 < 2)
                {
                    errorCount1 = errorCount1 + 1;
                    // A retry rebuilds the order from the boxes, which still hold it because they
                    // are cleared only on the success path.
                    int Troop1 = Convert.ToInt32(troop0buy.Text) * 10;
                    int Troop2 = Convert.ToInt32(troop1buy.Text) * 10;
                    int Troop3 = Convert.ToInt32(troop2buy.Text) * 10;
                    int Total = Troop1 + Troop2 + Troop3;
                    editUserTroopsAndGold(currentUser.userID,
                               Convert.ToInt32(troop0buy.Text), Convert.ToInt32(troop1buy.Text), Convert.ToInt32(troop2buy.Text), -Total);

                }
                else
                {
                    MessageBox.Show("The new recruits seem to have gotten lost. Please try again.", "Error", MessageBoxButton.OK);
                }
            }
        }



        /// <summary>
        /// The completion callback is moved to the UI thread. EndSaveChanges rethrows a failed
        /// save, and InitializeUser runs in both cases to reload gold, troops and lists and to
        /// re-enable the shop.
        /// </summary>
        private void SaveDoneBuy(IAsyncResult asynchronousResult)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    context.EndSaveChanges(asynchronousResult);
                }
                catch (Exception)
                {
                    MessageBox.Show("The new recruits seem to have gotten lost. Please try again.", "Error", MessageBoxButton.OK);
                }
                // After the save is done (or has failed), EnableItems(true)  AND initialize the user!
                InitializeUser();
            });
        }

        private void SaveDoneNull(IAsyncResult asynchronousResult)
        {
            this.Dispatcher.BeginInvoke(() =>
            {

            });
        }



        /// <summary>
        /// Loads every territory owned by the current user for the territory list and income
        /// summary.
        /// </summary>
        private void initiateGridOwnership()
        {
            gridOwnerCollection = new DataServiceCollection<LOWdb.gridOwner>(context);

            gridOwnerCollection.LoadCompleted += retrieveGridOwnership_LoadCompleted;
            gridOwnerCollection.LoadAsync((from grid in context.gridOwners
                                           where grid.userID.Equals(currentUserID)
                                           select grid));

        }

        private void retrieveGridOwnership_LoadCompleted(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (gridOwnerCollection.Continuation != null)
                {
                    gridOwnerCollection.LoadNextPartialSetAsync();

                }
                else
                {
                    // Clearing first keeps a reload from duplicating entries.
                    territoryListBox.Items.Clear();

                    // Income is a base of 100 plus, for each territory, level × 20 + (level − 1) ×
                    // 10. Territories at levels 1 and 3 add 20 and 80, which shows "+200/hr".
                    int totalIncome = 100;
                    int territoryCount = 0;

                    foreach (LOWdb.gridOwner grid in gridOwnerCollection)
                    {
                        gridOwnership item = new gridOwnership();
                        item.userID = grid.userID;
                        item.territoryName = grid.gridName;
                        item.longi = grid.longitude;
                        item.lati = grid.latitude;
                        item.q1 = grid.quantity1;
                        item.q2 = grid.quantity2;
                        item.q3 = grid.quantity3;
                        int gridStrength = item.q1 + item.q2 + item.q3;
                        item.totalQuantity = gridStrength;
                        totalIncome = totalIncome + grid.gridLevel * 20 + (grid.gridLevel - 1) * 10;
                        territoryCount = territoryCount + 1;
                        
                      try
                      {
                          // Owned territories always use the green images, with the same strength
                          // thresholds as the map castles.
                          string colorImg = "g";
                          string picSource = "../Resources/castle_lvl1" + colorImg + ".png";

                          if (gridStrength < 75)
                          {
                              picSource = "../Resources/castle_lvl1" + colorImg + ".png";
                          }
                          else if (gridStrength < 150)
                          {
                              picSource = "../Resources/castle_lvl2" + colorImg + ".png";
                          }
                          else if (gridStrength < 225)
                          {
                              picSource = "../Resources/castle_lvl3" + colorImg + ".png";
                          }
                          else if (gridStrength >= 225)
                          {
                              picSource = "../Resources/castle_lvl4" + colorImg + ".png";
                          }

                          ImageSource source = new BitmapImage(new Uri(picSource, UriKind.Relative));


                          item.pic = source;
                          

                      }
                      catch (Exception) { }

                        territoryListBox.Items.Add(item);

                    }

                    income.Text = "+" + totalIncome.ToString() + "/hr";
                    territoryNo.Text = territoryCount.ToString() + " territories";

                    errorCount1 = 0;



                }

            }
            else
            {
                if (errorCount1 < 2)
                {
                    errorCount1 = errorCount1 + 1;
                    initiateGridOwnership();
                }
                else
                {
                    MessageBox.Show("Territory Page failed to initiate properly. Please reload the page.", "Error", MessageBoxButton.OK);
                }

            }
        }





        private void initiateBattleHistory()
        {
            battleCollection = new DataServiceCollection<LOWdb.battle>(context);

            battleCollection.LoadCompleted += battleCollection_LoadCompleted;

            // Fetches the 20 most recent battles in which the user was attacker or defender,
            // newest first.
            battleCollection.LoadAsync((from battle in context.battles
                                        where battle.attackerID.Equals(currentUserID) || battle.defenderID.Equals(currentUserID)
                                        orderby battle.time descending
                                        select battle).Take(20));

        }

        private void battleCollection_LoadCompleted(Object sender,
        LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Check if more pages exist, and 
                // continue loading if thats the case
                if (battleCollection.Continuation != null)
                {
                    battleCollection.LoadNextPartialSetAsync();

                }
                else
                {
                    HistoryListBox.Items.Clear();


                    foreach (LOWdb.battle battle in battleCollection)
                    {
                        battleHistoryItem item = new battleHistoryItem();

                        // The stored time is converted to local time for display.
                        item.time = battle.time.ToLocalTime().ToString();

                        // The role and outcome are matched case-insensitively, giving four texts
                        // and icons: attack won, attack failed, defence won, defence failed.
                        if (battle.attackerID.ToLower().Equals(currentUserID.ToLower()))
                        {
                            if (battle.winner.ToLower().Equals(currentUserID.ToLower()))
                            {
                                item.information = "Your forces ravaged " + battle.defenderID + " at " + battle.latitude + "," + battle.longitude;
                                string picSource = "../Resources/HistoryA_win.png";
                                ImageSource source = new BitmapImage(new Uri(picSource, UriKind.Relative));
                                item.pic = source;
                            }
                            else
                            {
                                item.information = "Your forces attempted a conquest against " + battle.defenderID + " at " + battle.latitude + "," + battle.longitude + " but failed miserably";
                                string picSource = "../Resources/HistoryA_fail.png";
                                ImageSource source = new BitmapImage(new Uri(picSource, UriKind.Relative));
                                item.pic = source;
                            }
                        }
                        else if (battle.defenderID.ToLower().Equals(currentUserID.ToLower()))
                        {
                            if (battle.winner.ToLower().Equals(currentUserID.ToLower()))
                            {
                                item.information = "Your forces fended off the attackers of " + battle.attackerID + " at " + battle.latitude + "," + battle.longitude;
                                string picSource = "../Resources/HistoryD_win.png";
                                ImageSource source = new BitmapImage(new Uri(picSource, UriKind.Relative));
                                item.pic = source;
                            }
                            else
                            {
                                item.information = "Your were defeated by " + battle.attackerID + " at " + battle.latitude + "," + battle.longitude;
                                string picSource = "../Resources/HistoryD_fail.png";
                                ImageSource source = new BitmapImage(new Uri(picSource, UriKind.Relative));
                                item.pic = source;
                            }
                        }
                        // An item is added even when neither role matched, carrying only its time.
                        HistoryListBox.Items.Add(item);

                        errorCount1 = 0;
                    }
                }
            }
            else
            {
                if (errorCount1 < 2)
                {
                    errorCount1 = errorCount1 + 1;
                    initiateBattleHistory();
                }
                else
                {
                    MessageBox.Show("The Battle History scribe misplaced his scrolls. Please reload the page.", "Error", MessageBoxButton.OK);
                }

            }
        }


        /// <summary>
        /// Stops position updates and stores "off". The panel and attack button are hidden because
        /// the cell shown would no longer follow the player.
        /// </summary>
        private void off_RBUT_Checked(object sender, RoutedEventArgs e)
        {
            off_RBUT.Opacity = 0.5;
            on_RBUT.Opacity = 1.0;
            watcher.Stop();
            trackingStarted = false;
            storeLocationTrackingStatus("off");
            locationTrackMsg.Text = "Warning: You have disabled location tracking.\n Set it 'on' to continue your conquest!";
            GridName_text.Visibility = Visibility.Collapsed;
            GridDef_text.Visibility = Visibility.Collapsed;
            attack_BTN.Visibility = Visibility.Collapsed;

            locationSet_TBLK.Text = "Location Service is disabled. You will have limited gameplay.";
        }

        private void on_RBUT_Checked(object sender, RoutedEventArgs e)
        {
            // The guard makes repeated checks harmless, including the check setLocationTracking
            // makes while the watcher started by the constructor is already running.
            if (watcher != null && !trackingStarted)
            {
                off_RBUT.Opacity = 1.0;
                on_RBUT.Opacity = 0.5;
                watcher.Start();
                trackingStarted = true;
                storeLocationTrackingStatus("on");
                GridName_text.Visibility = Visibility.Visible;
                GridDef_text.Visibility = Visibility.Visible;
                // The button comes back only if a cell type is already known.
                attack_BTN.Visibility = currentTerritoryType != 0 ? Visibility.Visible : Visibility.Collapsed;

                locationTrackMsg.Text = "";
                locationSet_TBLK.Text = "Location Service is enabled. Location service is required by Land O'War to enable certain gameplay. Disable it if you do not wish to share your location information with Land O'War.\nFor more information, view the Privacy Policy.";
            }

        }

        /// <summary>
        /// Restores the radio buttons from storage. Setting IsChecked raises the radio buttons'
        /// Checked handlers, so "off" also runs off_RBUT_Checked, which stops the watcher started
        /// in the constructor. Any exception leaves the current state.
        /// </summary>
        private void setLocationTracking()
        {
            try
            {
                String x = retrieveLocationTrackingStatus();
                if (x == "off")
                {
                    locationTrackMsg.Text = "Warning: You have disabled location tracking.\n Set it 'on' to continue your conquest!";
                    GridName_text.Visibility = Visibility.Collapsed;
                    GridDef_text.Visibility = Visibility.Collapsed;
                    attack_BTN.Visibility = Visibility.Collapsed;
                    on_RBUT.IsChecked = false;
                    off_RBUT.IsChecked = true;
                    off_RBUT.Opacity = 0.5;
                    on_RBUT.Opacity = 1.0;

                    locationSet_TBLK.Text = "Location Service is disabled. You will have limited gameplay.";

                }
                else if (x == "on")
                {
                    on_RBUT.IsChecked = true;
                    off_RBUT.IsChecked = false;
                    off_RBUT.Opacity = 1.0;
                    on_RBUT.Opacity = 0.5;
                    locationSet_TBLK.Text = "Location Service is enabled. Location service is required by Land O'War to enable certain gameplay. Disable it if you do not wish to share your location information with Land O'War.\nFor more information, view the Privacy Policy.";
                }
                else
                {
                    // Any other stored value is treated as on, without updating the explanatory
                    // texts.
                    on_RBUT.IsChecked = true;
                    off_RBUT.Opacity = 1.0;
                    on_RBUT.Opacity = 0.5;
                }
            }
            catch (Exception) { }
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/PrivacyPolicy.xaml", UriKind.Relative));
        }



        /// <summary>
        /// One entry of territoryListBox: fields copied from a gridOwner row plus the summed troop
        /// count and the castle image chosen by strength.
        /// </summary>
        public class gridOwnership
        {
            public System.Windows.Media.ImageSource pic { get; set; }
            public string userID { get; set; }

            public string territoryName { get; set; }
            public Double lati { get; set; }
            public Double longi { get; set; }
            public int q1 { get; set; }
            public int q2 { get; set; }
            public int q3 { get; set; }
            public int totalQuantity { get; set; }
        }

        /// <summary>
        /// One entry of HistoryListBox: local time text, outcome description and outcome icon.
        /// </summary>
        public class battleHistoryItem
        {
            public System.Windows.Media.ImageSource pic { get; set; }
            public string time { get; set; }
            public string information { get; set; }
        }
    }
}
