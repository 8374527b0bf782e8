using System;
using System.Data.Services.Client;
using System.Device.Location;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using LandOWar.LOWdb;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the app through the phone host, on a fresh local store, with no GPS fix
// and the location setting cleared.
public abstract class AppTest : IDisposable
{
    protected readonly string Store = Path.Combine(Path.GetTempPath(), "lowdb-test-" + Guid.NewGuid().ToString("N"));
    protected PhoneHost Host;

    protected AppTest()
    {
        Environment.SetEnvironmentVariable("LOWDB_STORE", Store);
        GeoCoordinateWatcher.DevicePosition = null;
        IsolatedStorageFile phone = IsolatedStorageFile.GetUserStoreForApplication();
        if (phone.FileExists("isolatedStorage\\data.xml")) phone.DeleteFile("isolatedStorage\\data.xml");
    }

    public void Dispose()
    {
        if (Directory.Exists(Store)) Directory.Delete(Store, true);
    }

    protected static LOWdb Db { get { return new LOWdb(new Uri("http://localhost/LOWdb")); } }

    protected string Start()
    {
        Host = new PhoneHost();
        return Host.Start();
    }

    // Runs the commands in order and returns all they printed.
    protected string Do(params string[] commands)
    {
        return string.Concat(commands.Select(c => Host.Do(c)));
    }

    protected void Seed<T>(params T[] rows)
    {
        LOWdb db = Db;
        DataServiceCollection<T> added = new DataServiceCollection<T>(db);
        foreach (T row in rows) added.Add(row);
        db.BeginSaveChanges(null, null);
    }

    // A player as registration leaves one: 500 gold and 50 of each troop type.
    protected void SeedPlayer(string userID, string password = "secret1")
    {
        Seed(new user { userID = userID, password = password, email = "", gold = 500, lastLogin = DateTime.UtcNow });
        Seed(Enumerable.Range(0, 3).Select(i => new userTroop { userID = userID, troopID = i, quantity = 50 }).ToArray());
    }

    // Makes an entity set unreadable, as a failing data service would: its loads and saves fail.
    // Returns what mends it.
    protected Action BreakSet(string entitySet)
    {
        string path = Path.Combine(Store, entitySet + ".json");
        string kept = File.Exists(path) ? File.ReadAllText(path) : "[]";
        Directory.CreateDirectory(Store);
        File.WriteAllText(path, "not json");
        return () => File.WriteAllText(path, kept);
    }

    // Breaks the set once the next command's own handler has run: the loads that it starts read the
    // set whole, and what comes after them fails.
    protected Action BreakSetAfterNextCommand(string entitySet)
    {
        Action mend = null;
        Deployment.Current.Dispatcher.BeginInvoke(() => mend = BreakSet(entitySet));
        return () => mend();
    }

    // Starts the app and logs in; returns what the login printed.
    protected string LogIn(string userID, string password = "secret1")
    {
        Start();
        return Do("type userID_TB " + userID, "type password_TB " + password, "tap login_BTN");
    }

    protected static string Page(string output)
    {
        return output.Substring(output.LastIndexOf("== ", StringComparison.Ordinal));
    }
}
