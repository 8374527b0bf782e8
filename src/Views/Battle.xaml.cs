/*
 * Runs one attack on a piece of land and saves its outcome. OnNavigatedTo reads the attacker, the
 * land's coordinates and three waves from the query string. It then starts a chain of asynchronous
 * loads, first the land's row and then the attacker's troop rows, and each callback starts the
 * next step once no page is left. fight settles the three slots, and recordBattle changes the
 * loaded rows and adds a battle row in the one shared context, which a single save writes. A load
 * or save error, or missing land, goes to the Result page with id "error"; otherwise the id is
 * "win" or "lose".
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using LandOWar.LOWdb;
using System.Data.Services.Client;

namespace LandOWar.Views
{
    public partial class Battle : PhoneApplicationPage
    {
        readonly Uri LOWdbUri = new Uri("https://odata.sqlazurelabs.com/OData.svc/v0.1/YOUR_SERVER_ID/LOWdb");
        /// <summary>
        /// One context serves both loads and the new battle row, so one BeginSaveChanges covers the
        /// land, the troop rows and the battle together.
        /// </summary>
        LOWdb.LOWdb context;
        private DataServiceCollection<gridOwner> gridInfo = null;
        private DataServiceCollection<userTroop> userTroops = null;
        string userID = "";
        /// <summary>
        /// Set in recordBattle from the land's owner before a win overwrites that owner.
        /// </summary>
        string defenderID = "";
        double gLat = 0;
        double gLong = 0;
        // Wave counts and their troop type IDs (0 swordsmen, 1 cavalry, 2 archers), slot by slot.
        int[] waves = new int[3];
        int[] waveIDs = new int[3];
        /// <summary>
        /// Attackers of wave i still standing after fight.
        /// </summary>
        int[] survivors = new int[3];
        /// <summary>
        /// Filled by fight from the land's three slot quantities and then reduced in place to the
        /// defenders left.
        /// </summary>
        int[] defenders = new int[3];
        bool won = false;

        public Battle()
        {
            InitializeComponent();
        }

        // Reads the attack from the query string, then loads the land under attack.
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The QueryString indexer throws if a key is absent, so the page needs userID, gLat,
            // gLong and the six wave keys.
            userID = NavigationContext.QueryString["userID"];
            // The parsed value must equal the stored latitude exactly, since getGridInfo compares
            // the doubles with ==.
            gLat = Convert.ToDouble(NavigationContext.QueryString["gLat"]);
            gLong = Convert.ToDouble(NavigationContext.QueryString["gLong"]);
            for (int i = 0; i < 3; i++)
            {
                // For i = 0 this reads "wave1" and "wave1ID"; for i = 2, "wave3" and "wave3ID".
                waves[i] = Convert.ToInt32(NavigationContext.QueryString["wave" + (i + 1)]);
                waveIDs[i] = Convert.ToInt32(NavigationContext.QueryString["wave" + (i + 1) + "ID"]);
            }
            getGridInfo();
        }

        private void getGridInfo()
        {
            // A fresh context each time, so nothing tracked on an earlier visit is saved with this
            // battle.
            context = new LandOWar.LOWdb.LOWdb(LOWdbUri);
            gridInfo = new DataServiceCollection<gridOwner>(context);
            var gridInfoQuery = from add in context.gridOwners where add.latitude == gLat && add.longitude == gLong select add;
            // The handler is attached before LoadAsync so that the completion cannot be missed.
            gridInfo.LoadCompleted += gridInfo_LoadCompleted;
            gridInfo.LoadAsync(gridInfoQuery);
        }

        private void gridInfo_LoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // A continuation means more pages; loading the next one raises LoadCompleted
                // again, so this handler reruns and decides only on the last page.
                if (gridInfo.Continuation != null)
                {
                    gridInfo.LoadNextPartialSetAsync();
                }
                else if (gridInfo.Count > 0)
                {
                    getUserTroops();
                }
                else
                {
                    // The land is gone.
                    showResult("error");
                }
            }
            else
            {
                showResult("error");
            }
        }

        private void getUserTroops()
        {
            userTroops = new DataServiceCollection<userTroop>(context);
            // All of the attacker's troop rows, one per troop type held.
            var userTroopsQuery = from add in context.userTroops where add.userID == userID select add;
            userTroops.LoadCompleted += userTroops_LoadCompleted;
            userTroops.LoadAsync(userTroopsQuery);
        }

        private void userTroops_LoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (userTroops.Continuation != null)
                {
                    userTroops.LoadNextPartialSetAsync();
                }
                else
                {
                    // fight must come first: recordBattle reads won, survivors and defenders,
                    // which fight sets.
                    fight();
                    recordBattle();
                }
            }
            else
            {
                showResult("error");
            }
        }

        // Wave i meets the defender's slot i. The bigger side wins the slot and keeps the difference;
        // equal sides both fall. The attacker takes the land when no defender is left and at least one
        // attacker stands.
        private void fight()
        {
            // gridInfo_LoadCompleted only gets here when at least one row was loaded, so index 0
            // exists.
            gridOwner land = gridInfo[0];
            defenders[0] = land.quantity1;
            defenders[1] = land.quantity2;
            defenders[2] = land.quantity3;
            battle_TBLK.Text = "";
            for (int i = 0; i < 3; i++)
            {
                // This reads defenders[i] before the next step changes it. Waves 30 against 20
                // give 10 survivors and 0 defenders; 20 against 20 leave neither side standing.
                survivors[i] = Math.Max(waves[i] - defenders[i], 0);
                battle_TBLK.Text += "Wave " + (i + 1) + ": " + waves[i] + " against " + defenders[i] + " defenders. ";
                defenders[i] = Math.Max(defenders[i] - waves[i], 0);
                battle_TBLK.Text += survivors[i] + " of yours and " + defenders[i] + " defenders stand.\n";
            }
            // Waves {30,20,10} against {20,20,5} leave survivors {10,0,5} and defenders {0,0,0},
            // so won is true; when both sides end at zero everywhere, won is false.
            won = defenders.Sum() == 0 && survivors.Sum() > 0;
            battle_TBLK.Text += won ? "The land is yours!" : "The defenders hold the land.";
        }

        // Saves the outcome at once: the troops sent leave the attacker's stock (survivors of a failed
        // attack come home), the land passes or keeps its defenders left, and a battle row is added.
        private void recordBattle()
        {
            gridOwner land = gridInfo[0];
            // Read before a win overwrites land.userID with the attacker.
            defenderID = land.userID;
            foreach (userTroop uT in userTroops)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Every wave whose type matches this row subtracts from it, so two waves of
                    // one type both come off the same row.
                    if (waveIDs[i] == uT.troopID)
                    {
                        // On a win the whole wave stays on the land; on a loss the survivors come
                        // home, so only the fallen are taken: wave 30 with 10 survivors takes 20.
                        uT.quantity = uT.quantity - (won ? waves[i] : waves[i] - survivors[i]);
                    }
                }
            }
            // A win makes the wave types the slot types with the survivors as garrison; a loss
            // keeps the slot types and leaves the defenders still standing.
            if (won)
            {
                land.userID = userID;
                land.troop1 = waveIDs[0];
                land.troop2 = waveIDs[1];
                land.troop3 = waveIDs[2];
                land.quantity1 = survivors[0];
                land.quantity2 = survivors[1];
                land.quantity3 = survivors[2];
            }
            else
            {
                land.quantity1 = defenders[0];
                land.quantity2 = defenders[1];
                land.quantity3 = defenders[2];
            }
            battle newBattle = new battle();
            newBattle.attackerID = userID;
            newBattle.defenderID = defenderID;
            newBattle.winner = won ? userID : defenderID;
            newBattle.time = DateTime.Now.ToUniversalTime();
            newBattle.latitude = gLat;
            newBattle.longitude = gLong;
            // Adding the new row to a collection bound to the context is how the context learns to
            // insert it on save.
            var newBattles = new DataServiceCollection<battle>(context);
            newBattles.Add(newBattle);
            context.BeginSaveChanges(SaveDoneCB, null);
        }

        void SaveDoneCB(IAsyncResult asynchronousResult)
        {
            // The save callback may not run on the UI thread; the dispatcher moves the end of the
            // save and the navigation there.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // EndSaveChanges rethrows a failed save; the return stops a second navigation
                    // to "win" or "lose".
                    context.EndSaveChanges(asynchronousResult);
                }
                catch (Exception)
                {
                    showResult("error");
                    return;
                }
                showResult(won ? "win" : "lose");
            });
        }

        private void showResult(string id)
        {
            // Every outcome, including every error, ends on the Result page, with id set to
            // "error", "win" or "lose".
            NavigationService.Navigate(new Uri("/Views/Result.xaml?id=" + id + "&userID=" + userID, UriKind.Relative));
        }
    }
}
