using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
namespace LandOWar.Views
{
    public partial class AttackPage : PhoneApplicationPage
    {
        private int maxWaveCount = 100;
        private const string troop1 = "../Resources/0.jpg";
        private const string troop2 = "../Resources/1.jpg";
        private const string troop3 = "../Resources/2.jpg";
        private string userID="";
        public int troop1count;
        public int troop2count;
        public int troop3count;
        private bool error1; // == Deploying multiple of the same (disallowed).
        private bool error2; // == Attempting to deploy more troops than you have 1.
        private bool error3; // == Attempting to deploy more troops than you have 2.
        private bool error4; // == Attempting to deploy more troops than you have 3.
        private bool error5; // == Attempting to deploy more than max troops 1.
        private bool error6; // == Attempting to deploy more than max troops 2.
        private bool error7; // == Attempting to deploy more than max troops 3.
        private bool error8; // == Entered apparently invalid character(s) (letters, decimals, negatives...) 1.
        private bool error9; // == Entered apparently invalid character(s) (letters, decimals, negatives...) 2.
        private bool error10; // == Entered apparently invalid character(s) (letters, decimals, negatives...) 3.
        private double gLat;
        private double gLong;
        // Navigation Handler. Grabs troop counts from query string.
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                // Reads "swd", "cal" and "pike" in that order. A failure here leaves all three
                // counts unchanged.
                troop1count = Convert.ToInt32(NavigationContext.QueryString["swd"]);
                troop2count = Convert.ToInt32(NavigationContext.QueryString["cal"]);
                troop3count = Convert.ToInt32(NavigationContext.QueryString["pike"]);
            }
            catch (Exception)
            {
            }
            // This call sits outside the try so the page is always populated, even with zero
            // counts.
            populatePage();
        }
        public AttackPage()
        {
            InitializeComponent();
        }
        // This does all the heavy lifting for this page.  We're setting up and populating our Loopers with their image sources,
        // And we're setting up their proper wave counts based on which image they've got selected.
        public void populatePage()
        {
            // Populate the loopers with their image sources.
            string[] loopingdata1 = { troop1, troop2, troop3 };
            // Each looper starts on a different troop so the default layout has no duplicates.
            // Items must be set before SelectedItem, because the Items setter builds and sorts the
            // node lists.
            loopingSelector1.DataSource = new ListLoopingDataSource<string> { Items = loopingdata1, SelectedItem = troop1 };
            string[] loopingdata2 = { troop1, troop2, troop3 };
            loopingSelector2.DataSource = new ListLoopingDataSource<string> { Items = loopingdata2, SelectedItem = troop2 };
            string[] loopingdata3 = { troop1, troop2, troop3 };
            loopingSelector3.DataSource = new ListLoopingDataSource<string> { Items = loopingdata3, SelectedItem = troop3 };
            // Clears any message left over before the wave boxes are refilled and revalidated.
            errorInfo.Text = "";
            // Populate the wave counts based on the selected troop type (image) from the looper.
            populateWaveCount(1);
            populateWaveCount(2);
            populateWaveCount(3);
            // Register the status change handlers.
            loopingSelector1.DataSource.SelectionChanged += Selection1Changed;
            loopingSelector2.DataSource.SelectionChanged += Selection2Changed;
            loopingSelector3.DataSource.SelectionChanged += Selection3Changed;
            // Shown here, and then hidden again by ValidationError whenever any error flag is set.
            attack_BTN.Visibility = Visibility.Visible;
        }
        // This function populates the proper wave count if a new image is selected from a looper, and also checks for validation.
        public void populateWaveCount(int i)
        {
            // First, fill in the wave count, capped at maxWaveCount.
            switch (i)
            {
                case 1:
                    switch (loopingSelector1.DataSource.SelectedItem.ToString())
                    {
                        case troop1:
                            // For example, owning 250 of this troop puts "100" in the box and
                            // "(avail.: 250)" below it. Owning 40 puts "40" and "(avail.: 40)".
                            wave1count_TB.Text = (troop1count <= maxWaveCount) ? troop1count.ToString() : maxWaveCount.ToString();
                            wave1total.Text = "(avail.: " + troop1count.ToString() + ")";
                            break;
                        case troop2:
                            wave1count_TB.Text = (troop2count <= maxWaveCount) ? troop2count.ToString() : maxWaveCount.ToString();
                            wave1total.Text = "(avail.: " + troop2count.ToString() + ")";
                            break;
                        case troop3:
                            wave1count_TB.Text = (troop3count <= maxWaveCount) ? troop3count.ToString() : maxWaveCount.ToString();
                            wave1total.Text = "(avail.: " + troop3count.ToString() + ")";
                            break;
                    }
                    break;
                case 2:
                    switch (loopingSelector2.DataSource.SelectedItem.ToString())
                    {
                        case troop1:
                            wave2count_TB.Text = (troop1count <= maxWaveCount) ? troop1count.ToString() : maxWaveCount.ToString();
                            wave2total.Text = "(avail.: " + troop1count.ToString() + ")";
                            break;
                        case troop2:
                            wave2count_TB.Text = (troop2count <= maxWaveCount) ? troop2count.ToString() : maxWaveCount.ToString();
                            wave2total.Text = "(avail.: " + troop2count.ToString() + ")";
                            break;
                        case troop3:
                            wave2count_TB.Text = (troop3count <= maxWaveCount) ? troop3count.ToString() : maxWaveCount.ToString();
                            wave2total.Text = "(avail.: " + troop3count.ToString() + ")";
                            break;
                    }
                    break;
                case 3:
                    switch (loopingSelector3.DataSource.SelectedItem.ToString())
                    {
                        case troop1:
                            wave3count_TB.Text = (troop1count <= maxWaveCount) ? troop1count.ToString() : maxWaveCount.ToString();
                            wave3total.Text = "(avail.: " + troop1count.ToString() + ")";
                            break;
                        case troop2:
                            wave3count_TB.Text = (troop2count <= maxWaveCount) ? troop2count.ToString() : maxWaveCount.ToString();
                            wave3total.Text = "(avail.: " + troop2count.ToString() + ")";
                            break;
                        case troop3:
                            wave3count_TB.Text = (troop3count <= maxWaveCount) ? troop3count.ToString() : maxWaveCount.ToString();
                            wave3total.Text = "(avail.: " + troop3count.ToString() + ")";
                            break;
                    }
                    break;
            }
            // Now for validation.
            // Check for duplicate units
            bool check1, check2, check3;
            // Unit Image 1 against 2 and 3
            if ((loopingSelector1.DataSource.SelectedItem == loopingSelector2.DataSource.SelectedItem)
                || (loopingSelector1.DataSource.SelectedItem == loopingSelector3.DataSource.SelectedItem))
            {
                // The red canvas behind a looper marks that its troop type is also picked in
                // another wave.
                canvas1.Visibility = Visibility.Visible;
                check1 = true;
            }
            else
            {
                canvas1.Visibility = Visibility.Collapsed;
                check1 = false;
            }
            // Unit Image 2 against 1 and 3
            if ((loopingSelector2.DataSource.SelectedItem == loopingSelector1.DataSource.SelectedItem)
                || (loopingSelector2.DataSource.SelectedItem == loopingSelector3.DataSource.SelectedItem))
            {
                canvas2.Visibility = Visibility.Visible;
                check2 = true;
            }
            else
            {
                canvas2.Visibility = Visibility.Collapsed;
                check2 = false;
            }
            // Unit Image 3 against 1 and 2
            if ((loopingSelector3.DataSource.SelectedItem == loopingSelector1.DataSource.SelectedItem)
                || (loopingSelector3.DataSource.SelectedItem == loopingSelector2.DataSource.SelectedItem))
            {
                canvas3.Visibility = Visibility.Visible;
                check3 = true;
            }
            else
            {
                canvas3.Visibility = Visibility.Collapsed;
                check3 = false;
            }
            // Run validation on whether we have duplicates.
            if ((check1) || (check2) || (check3))
            {
                ValidationError(1, true);
            }
            else
            {
                ValidationError(1, false);
            }
            
        }
        // These handlers refresh the wave count when a looper's selection changes.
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
        // Collapses all the loopers.
        private void collaspAllSelectors(
            object sender, System.Windows.Input.GestureEventArgs e)
        {
            loopingSelector1.IsExpanded = false;
            loopingSelector2.IsExpanded = false;
            loopingSelector3.IsExpanded = false;
        }
        // These handlers do validation when a new number is entered as an override on entering an attack count.
        private void wave1count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(2, false);
            ValidationError(5, false);
            try
            {
                int wave1countvalue = Convert.ToInt32(wave1count_TB.Text);
                // A negative count is treated the same as unparsable text: error 8, with no owned
                // or max check.
                if (wave1countvalue < 0 || (wave1countvalue % 1 != 0))
                {
                    wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    ValidationError(8, true);
                }
                else
                {
                    // Error 8 is cleared before the limit checks so a valid number replaces the
                    // invalid-input state.
                    ValidationError(8, false);
                    switch (loopingSelector1.DataSource.SelectedItem.ToString())
                    {
                        case troop1:
                            // The limits are checked against the troop type currently selected in
                            // looper 1, not the one the box was filled from.
                            if (wave1countvalue <= maxWaveCount && wave1countvalue <= troop1count)
                            {
                                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave1countvalue <= troop1count) { ValidationError(2, false); }
                                if (wave1countvalue <= maxWaveCount) { ValidationError(5, false); }
                            }
                            else
                            {
                                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave1countvalue > troop1count) { ValidationError(2, true); }
                                if (wave1countvalue > maxWaveCount) { ValidationError(5, true); }
                            }
                            break;
                        case troop2:
                            if (wave1countvalue <= maxWaveCount && wave1countvalue <= troop2count)
                            {
                                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave1countvalue <= troop2count) { ValidationError(2, false); }
                                if (wave1countvalue <= maxWaveCount) { ValidationError(5, false); }
                            }
                            else
                            {
                                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave1countvalue > troop2count) { ValidationError(2, true); }
                                if (wave1countvalue > maxWaveCount) { ValidationError(5, true); }
                            }
                            break;
                        case troop3:
                            if (wave1countvalue <= maxWaveCount && wave1countvalue <= troop3count)
                            {
                                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave1countvalue <= troop3count) { ValidationError(2, false); }
                                if (wave1countvalue <= maxWaveCount) { ValidationError(5, false); }
                            }
                            else
                            {
                                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave1countvalue > troop3count) { ValidationError(2, true); }
                                if (wave1countvalue > maxWaveCount) { ValidationError(5, true); }
                            }
                            break;
                    }
                }
            }
            catch
            {
                wave1count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                ValidationError(8, true);
            }
        }
        /// <summary>
        /// Same as wave 1, but for looper 2, using errors 3, 6 and 9.
        /// </summary>
        private void wave2count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(3, false);
            ValidationError(6, false);
            try
            {
                int wave2countvalue = Convert.ToInt32(wave2count_TB.Text);
                if (wave2countvalue < 0 || (wave2countvalue % 1 != 0))
                {
                    wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    ValidationError(9, true);
                }
                else
                {
                    ValidationError(9, false);
                    switch (loopingSelector2.DataSource.SelectedItem.ToString())
                    {
                        case troop1:
                            if (wave2countvalue <= maxWaveCount && wave2countvalue <= troop1count)
                            {
                                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave2countvalue <= troop1count) { ValidationError(3, false); }
                                if (wave2countvalue <= maxWaveCount) { ValidationError(6, false); }
                            }
                            else
                            {
                                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave2countvalue > troop1count) { ValidationError(3, true); }
                                if (wave2countvalue > maxWaveCount) { ValidationError(6, true); }
                            }
                            break;
                        case troop2:
                            if (wave2countvalue <= maxWaveCount && wave2countvalue <= troop2count)
                            {
                                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave2countvalue <= troop2count) { ValidationError(3, false); }
                                if (wave2countvalue <= maxWaveCount) { ValidationError(6, false); }
                            }
                            else
                            {
                                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave2countvalue > troop2count) { ValidationError(3, true); }
                                if (wave2countvalue > maxWaveCount) { ValidationError(6, true); }
                            }
                            break;
                        case troop3:
                            if (wave2countvalue <= maxWaveCount && wave2countvalue <= troop3count)
                            {
                                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave2countvalue <= troop3count) { ValidationError(3, false); }
                                if (wave2countvalue <= maxWaveCount) { ValidationError(6, false); }
                            }
                            else
                            {
                                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave2countvalue > troop3count) { ValidationError(3, true); }
                                if (wave2countvalue > maxWaveCount) { ValidationError(6, true); }
                            }
                            break;
                    }
                }
            }
            catch
            {
                wave2count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                ValidationError(9, true);
            }
        }
        /// <summary>
        /// Same as wave 1, but for looper 3, using errors 4, 7 and 10.
        /// </summary>
        private void wave3count_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidationError(4, false);
            ValidationError(7, false);
            try
            {
                int wave3countvalue = Convert.ToInt32(wave3count_TB.Text);
                if (wave3countvalue < 0 || (wave3countvalue % 1 != 0))
                {
                    wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    ValidationError(10, true);
                }
                else
                {
                    ValidationError(10, false);
                    switch (loopingSelector3.DataSource.SelectedItem.ToString())
                    {
                        case troop1:
                            if (wave3countvalue <= maxWaveCount && wave3countvalue <= troop1count)
                            {
                                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave3countvalue <= troop1count) { ValidationError(4, false); }
                                if (wave3countvalue <= maxWaveCount) { ValidationError(7, false); }
                            }
                            else
                            {
                                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave3countvalue > troop1count) { ValidationError(4, true); }
                                if (wave3countvalue > maxWaveCount) { ValidationError(7, true); }
                            }
                            break;
                        case troop2:
                            if (wave3countvalue <= maxWaveCount && wave3countvalue <= troop2count)
                            {
                                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave3countvalue <= troop2count) { ValidationError(4, false); }
                                if (wave3countvalue <= maxWaveCount) { ValidationError(7, false); }
                            }
                            else
                            {
                                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave3countvalue > troop2count) { ValidationError(4, true); }
                                if (wave3countvalue > maxWaveCount) { ValidationError(7, true); }
                            }
                            break;
                        case troop3:
                            if (wave3countvalue <= maxWaveCount && wave3countvalue <= troop3count)
                            {
                                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                if (wave3countvalue <= troop3count) { ValidationError(4, false); }
                                if (wave3countvalue <= maxWaveCount) { ValidationError(7, false); }
                            }
                            else
                            {
                                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                                if (wave3countvalue > troop3count) { ValidationError(4, true); }
                                if (wave3countvalue > maxWaveCount) { ValidationError(7, true); }
                            }
                            break;
                    }
                }
            }
            catch
            {
                wave3count_TB.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                ValidationError(10, true);
            }
        }
        // Function to let user know anything is wrong. Doesn't display all errors at once, So fix small stuff first.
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
                }
            }
            // Only one message is shown, in fixed priority order: duplicates, then not enough
            // troops, then over the cap, then invalid input. A lower-priority problem shows only
            // after the higher ones are cleared.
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
                // The message takes the cap from maxWaveCount, so the text follows any change to
                // that value.
                errorInfo.Text = "You can't deploy more than "+ maxWaveCount.ToString() +" troops of one type.";
            }
            else if (error8 || error9 || error10)
            {
                errorInfo.Text = "Please enter a valid number!";
            }
            else
            {
                errorInfo.Text = "";
            }
            // The Attack button is hidden while any single flag is set, even one whose message is
            // not currently shown.
            if (error1 || error2 || error3 || error4 || error5 || error6 || error7 || error8 || error9 || error10)
            {
                attack_BTN.Visibility = Visibility.Collapsed;
            }
            else
            {
                attack_BTN.Visibility = Visibility.Visible;
            }
        }
        // The Attack button click code.
        // Works out the troop type ID of each looper from the number in its image filename.
        // Then goes to the battle screen with the wave counts and troop type IDs.
        private void attack_BTN_Click(object sender, RoutedEventArgs e)
        {
            // The indexer throws if "loggedInUserID", "gridLat" or "gridLong" is missing from the
            // URI that opened this page.
            userID = NavigationContext.QueryString["loggedInUserID"];
            // On a parse failure, TryParse sets gLat to 0, so a bad coordinate is sent on as 0.
            Double.TryParse(NavigationContext.QueryString["gridLat"], out gLat);
            Double.TryParse(NavigationContext.QueryString["gridLong"], out gLong);
            // The troop type IDs of the three waves. An ID stays empty if no digit matches.
            string wave1ID = "";
            string wave2ID = "";
            string wave3ID = "";
            // Blocks only the case where all three waves are exactly 0. Any single nonzero wave is
            // enough to proceed.
            if (int.Parse(wave1count_TB.Text) == 0 && int.Parse(wave2count_TB.Text) == 0 && int.Parse(wave3count_TB.Text) == 0)
            {
                MessageBox.Show("You can't launch an attack with no troops.", "You and what army?", MessageBoxButton.OK);
            }
            else
            {
                // The ID is the digit in the image file name, for example "../Resources/1.jpg"
                // gives "1". This relies on the paths containing no other 0, 1 or 2. The checks
                // run in the order 0, 1, 2.
                if (loopingSelector1.DataSource.SelectedItem.ToString().Contains("0"))
                {
                    wave1ID = "0";
                }
                else if (loopingSelector1.DataSource.SelectedItem.ToString().Contains("1"))
                {
                    wave1ID = "1";
                }
                else if (loopingSelector1.DataSource.SelectedItem.ToString().Contains("2"))
                {
                    wave1ID = "2";
                }
                if (loopingSelector2.DataSource.SelectedItem.ToString().Contains("0"))
                {
                    wave2ID = "0";
                }
                else if (loopingSelector2.DataSource.SelectedItem.ToString().Contains("1"))
                {
                    wave2ID = "1";
                }
                else if (loopingSelector2.DataSource.SelectedItem.ToString().Contains("2"))
                {
                    wave2ID = "2";
                }
                if (loopingSelector3.DataSource.SelectedItem.ToString().Contains("0"))
                {
                    wave3ID = "0";
                }
                else if (loopingSelector3.DataSource.SelectedItem.ToString().Contains("1"))
                {
                    wave3ID = "1";
                }
                else if (loopingSelector3.DataSource.SelectedItem.ToString().Contains("2"))
                {
                    wave3ID = "2";
                }
                // Pass in the troop values.
                NavigationService.Navigate(new Uri("/Views/Battle.xaml"
                                                        + "?userID=" + userID
                                                        + "&gLat=" + gLat
                                                        + "&gLong=" + gLong
                                                        + "&wave1=" + wave1count_TB.Text
                                                        + "&wave2=" + wave2count_TB.Text
                                                        + "&wave3=" + wave3count_TB.Text
                                                        + "&wave1ID=" + wave1ID
                                                        + "&wave2ID=" + wave2ID
                                                        + "&wave3ID=" + wave3ID
                                                        , UriKind.Relative));
            }
        }

        private void appBar_help_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/HowToPlay.xaml", UriKind.Relative));
        }

        private void appBar_shop_Click(object sender, EventArgs e)
        {
            string parameter = "ShopPivot";
            // Opens MainPage with parameter=ShopPivot.
            NavigationService.Navigate(new Uri(string.Format("/MainPage.xaml?parameter={0}&userID={1}", parameter, NavigationContext.QueryString["loggedInUserID"]), UriKind.Relative));
        }

        /// <summary>
        /// Defines and acts as a base class for looping data sources.
        /// </summary>
        public abstract class LoopingDataSourceBase : Microsoft.Phone.Controls.Primitives.ILoopingSelectorDataSource
        {
            private object selectedItem;

            /// <summary>
            /// Gets/sets the selected item in the looping data source.
            /// </summary>
            public object SelectedItem
            {
                get
                {
                    return this.selectedItem;
                }

                set
                {
                    // object.Equals compares strings by value, so setting the same item again
                    // raises no event. This keeps the handlers from refilling the wave boxes
                    // needlessly.
                    if (!object.Equals(this.selectedItem, value))
                    {
                        var oldSelectedItem = this.selectedItem;
                        this.selectedItem = value;
                        this.OnSelectionChanged(oldSelectedItem, this.selectedItem);
                    }
                }
            }

            /// <summary>
            /// Occurs when the selected item has changed.
            /// </summary>
            public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

            /// <summary>
            /// Raises the SelectionChanged event.
            /// </summary>
            /// <param name="oldSelectedItem">The old selected item.</param>
            /// <param name="newSelectedItem">The new selected item.</param>
            protected virtual void OnSelectionChanged(object oldSelectedItem, object newSelectedItem)
            {
                if (this.SelectionChanged != null)
                {
                    // The event carries one-element arrays holding the old and new items. The old
                    // item is null on the first assignment.
                    this.SelectionChanged(this, new SelectionChangedEventArgs(new[] { oldSelectedItem }, new[] { newSelectedItem }));
                }
            }

            /// <summary>
            /// Gets the next value in the looping selector.
            /// </summary>
            /// <param name="relativeTo">The item to get the next value from.</param>
            /// <returns>The value that cycles forward from the supplied relative item.</returns>
            /// <remarks>
            /// This method is called by the shell whenever it needs a value to display.
            /// </remarks>
            public abstract object GetNext(object relativeTo);

            /// <summary>
            /// Gets the previous value in the looping selector.
            /// </summary>
            /// <param name="relativeTo">The item to get the previous value from.</param>
            /// <returns>The value that cycles backward from the supplied relative item.</returns>
            /// <remarks>
            /// This method is called by the shell whenever it needs a value to display.
            /// </remarks>
            public abstract object GetPrevious(object relativeTo);
        }

        /// <summary>
        /// Behaves as a looping data source by pulling data from a collection.
        /// </summary>
        /// <typeparam name="T">The type of items in the data source.</typeparam>
        /// <remarks>
        /// By default, the item sort order in the Items collection is used to sort and provide forward and backward navigation.
        /// You can inject your own IComparer to change this behavior.
        /// </remarks>
        public class ListLoopingDataSource<T> : LoopingDataSourceBase
        {
            private LinkedList<T> linkedList;
            private List<LinkedListNode<T>> sortedList;
            private IComparer<T> comparer;
            private NodeComparer nodeComparer;

            /// <summary>
            /// Gets/sets the list that provides values for the loop.
            /// </summary>
            public IEnumerable<T> Items
            {
                get
                {
                    return this.linkedList;
                }

                // Rebuilds and sorts right away using the comparer set at that moment. Comparer
                // must therefore be assigned before Items, or it has no effect until Items is set
                // again.
                set
                {
                    this.SetItemCollection(value);
                }
            }

            /// <summary>
            /// The linked list keeps the given order for Next and Previous. sortedList holds the
            /// same node objects, sorted by value, for BinarySearch.
            /// </summary>
            private void SetItemCollection(IEnumerable<T> collection)
            {
                this.linkedList = new LinkedList<T>(collection);
                this.sortedList = new List<LinkedListNode<T>>(this.linkedList.Count);
                for (var node = this.linkedList.First; node != null; node = node.Next)
                {
                    this.sortedList.Add(node);
                }

                // string implements IComparable<string>, so the troop paths used on this page
                // always take the default comparer.
                var cmp = this.comparer;
                if (cmp == null)
                {
                    // This check lets us tell whether the type T supports IComparable<T> at run-time.
                    // (This emulates a "where T : IComparable<T>" constraint for the entire class.)
                    if (typeof(IComparable<T>).IsAssignableFrom(typeof(T)))
                    {
                        // This comparer effectively invokes CompareTo on the items in our collection.
                        cmp = Comparer<T>.Default;
                    }
                    else
                    {
                        // Thrown from the Items setter when T has no natural order and no comparer
                        // was set.
                        throw new InvalidOperationException("There is no default comparer for this type of item. You must set one.");
                    }
                }

                this.nodeComparer = new NodeComparer(cmp);
                this.sortedList.Sort(this.nodeComparer);
            }

            /// <summary>
            /// Gets/sets the comparer that determines the sort order of items in the collection.
            /// </summary>
            /// <remarks>
            /// If you're using a collection of custom objects, you can implement your own
            /// comparer to allow you to control the order in which you would like to allow
            /// the user to cycle through the items.
            /// 
            /// For example, if you have a collection of objects that implement IComparable, you can leave
            /// this property set to null. The default comparer then sorts
            /// the items according to their IComparable implementation.
            /// </remarks>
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

            /// <summary>
            /// Gets the next value in the looping selector.
            /// </summary>
            /// <param name="relativeTo">The item to get the next value from.</param>
            /// <returns>The value that cycles forward from the supplied relative item.</returns>
            /// <remarks>
            /// This method is called by the shell whenever it needs a value to display.
            /// </remarks>
            public override object GetNext(object relativeTo)
            {
                // A temporary node wraps the value, because NodeComparer compares only node
                // values. The cast throws if relativeTo is not a T. If the same value appears
                // twice, BinarySearch may return either one.
                var index = this.sortedList.BinarySearch(new LinkedListNode<T>((T)relativeTo), this.nodeComparer);
                if (index < 0)
                {
                    // An item not in the list gives default(T), which is null for the string items
                    // used here.
                    return default(T);
                }

                // Wraps from the last item back to the first. For example, with items 0, 1 and 2,
                // the item after 2 is 0.
                var nextNode = this.sortedList[index].Next ?? this.linkedList.First;
                return nextNode.Value;
            }

            /// <summary>
            /// Gets the previous value in the looping selector.
            /// </summary>
            /// <param name="relativeTo">The item to get the previous value from.</param>
            /// <returns>The value that cycles backward from the supplied relative item.</returns>
            /// <remarks>
            /// This method is called by the shell whenever it needs a value to display.
            /// </remarks>
            public override object GetPrevious(object relativeTo)
            {
                var index = this.sortedList.BinarySearch(new LinkedListNode<T>((T)relativeTo), this.nodeComparer);
                if (index < 0)
                {
                    return default(T);
                }

                // Wraps from the first item to the last. For example, with items 0, 1 and 2, the
                // item before 0 is 2.
                var previousNode = this.sortedList[index].Previous ?? this.linkedList.Last;
                return previousNode.Value;
            }

            /// <summary>
            /// Delegates all comparisons to an IComparer. (This is used to sort linked list nodes, not just items.)
            /// </summary>
            private class NodeComparer : IComparer<LinkedListNode<T>>
            {
                private IComparer<T> comparer;

                /// <summary>
                /// Initializes a new instance of the NodeComparer class.
                /// </summary>
                /// <param name="comparer">The comparer to delegate to.</param>
                public NodeComparer(IComparer<T> comparer)
                {
                    this.comparer = comparer;
                }

                /// <summary>
                /// Compares two nodes.
                /// </summary>
                /// <param name="x">The first node.</param>
                /// <param name="y">The second node.</param>
                /// <returns>A value that governs the ordering of the nodes.</returns>
                public int Compare(LinkedListNode<T> x, LinkedListNode<T> y)
                {
                    return this.comparer.Compare(x.Value, y.Value);
                }
            }
        }
    }
}
