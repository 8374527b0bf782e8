// Service reference for the LOWdb data service: the code "Add Service Reference" generates for it, in its plainest form.
namespace LandOWar.LOWdb
{
    public partial class LOWdb : global::System.Data.Services.Client.DataServiceContext
    {
        /// <summary>
        /// Builds a context on the service root; each entity set below is queried through its own
        /// property.
        /// </summary>
        public LOWdb(global::System.Uri serviceRoot) : base(serviceRoot)
        {
        }

        /// <summary>
        /// The query on the "users" set is created on the first get and kept in the field below, so
        /// each later get returns that same query object; the other three sets follow the same
        /// pattern.
        /// </summary>
        public global::System.Data.Services.Client.DataServiceQuery<user> users
        {
            get
            {
                if (this._users == null)
                {
                    this._users = base.CreateQuery<user>("users");
                }
                return this._users;
            }
        }
        /// <summary>
        /// Null until users is first read.
        /// </summary>
        private global::System.Data.Services.Client.DataServiceQuery<user> _users;

        public global::System.Data.Services.Client.DataServiceQuery<userTroop> userTroops
        {
            get
            {
                if (this._userTroops == null)
                {
                    this._userTroops = base.CreateQuery<userTroop>("userTroops");
                }
                return this._userTroops;
            }
        }
        private global::System.Data.Services.Client.DataServiceQuery<userTroop> _userTroops;

        public global::System.Data.Services.Client.DataServiceQuery<gridOwner> gridOwners
        {
            get
            {
                if (this._gridOwners == null)
                {
                    this._gridOwners = base.CreateQuery<gridOwner>("gridOwners");
                }
                return this._gridOwners;
            }
        }
        private global::System.Data.Services.Client.DataServiceQuery<gridOwner> _gridOwners;

        public global::System.Data.Services.Client.DataServiceQuery<battle> battles
        {
            get
            {
                if (this._battles == null)
                {
                    this._battles = base.CreateQuery<battle>("battles");
                }
                return this._battles;
            }
        }
        private global::System.Data.Services.Client.DataServiceQuery<battle> _battles;
    }

    [global::System.Data.Services.Common.EntitySetAttribute("users")]
    [global::System.Data.Services.Common.DataServiceKeyAttribute("userID")]
    public partial class user
    {
        /// <summary>
        /// userID is the whole key of a user row, so no two user rows share one.
        /// </summary>
        public string userID { get; set; }
        public string password { get; set; }
        public string email { get; set; }
        public int gold { get; set; }
        public global::System.DateTime lastLogin { get; set; }
    }

    [global::System.Data.Services.Common.EntitySetAttribute("userTroops")]
    [global::System.Data.Services.Common.DataServiceKeyAttribute("userID", "troopID")]
    public partial class userTroop
    {
        /// <summary>
        /// The key is userID and troopID together, so a player has at most one row per troop type,
        /// and quantity is how many of that type the player holds; Battle subtracts the troops it
        /// sends from these rows by matching troopID.
        /// </summary>
        public string userID { get; set; }
        public int troopID { get; set; }
        public int quantity { get; set; }
    }

    [global::System.Data.Services.Common.EntitySetAttribute("gridOwners")]
    [global::System.Data.Services.Common.DataServiceKeyAttribute("latitude", "longitude")]
    public partial class gridOwner
    {
        /// <summary>
        /// A piece of land is keyed by its coordinates, not by its owner; userID is the owner and
        /// is overwritten when Battle records a win, and Battle finds the row by exact equality on
        /// latitude and longitude.
        /// </summary>
        public string userID { get; set; }
        public string gridName { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
        /// <summary>
        /// Three slots: slot i holds troops of type troop i, quantity i of them; Battle's wave i
        /// fights slot i.
        /// </summary>
        public int troop1 { get; set; }
        public int troop2 { get; set; }
        public int troop3 { get; set; }
        public int quantity1 { get; set; }
        public int quantity2 { get; set; }
        public int quantity3 { get; set; }
        public int gridLevel { get; set; }
    }

    [global::System.Data.Services.Common.EntitySetAttribute("battles")]
    [global::System.Data.Services.Common.DataServiceKeyAttribute("attackerID", "time")]
    public partial class battle
    {
        /// <summary>
        /// attackerID and time form the key, so one attacker cannot record two battles at the same
        /// time value; Battle fills time in UTC.
        /// </summary>
        public string attackerID { get; set; }
        public string defenderID { get; set; }
        /// <summary>
        /// Battle sets winner to either the attacker's ID or the defender's ID.
        /// </summary>
        public string winner { get; set; }
        public global::System.DateTime time { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    }
}
