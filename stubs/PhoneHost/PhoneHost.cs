// Stand-in for the phone: starts the app as the phone does (creates its App, reads the start
// page from WMAppManifest.xml, navigates the root frame there), then takes commands, one a
// line: show, tap NAME (an unnamed button by its text), type NAME TEXT, swipe NAME next|prev, pivot NAME, gps LAT LON, back.
// After each it runs the UI queue until empty and prints the message boxes shown, then the page.
using System;
using System.Device.Location;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Controls.Primitives;
using Microsoft.Phone.Shell;

public class PhoneHost
{
    private static PhoneHost active;
    private readonly StringBuilder output = new StringBuilder();

    static PhoneHost()
    {
        MessageBox.Shown += (caption, text) => active?.output.AppendLine("MessageBox: " + caption + " | " + text);
    }

    public PhoneApplicationFrame Frame { get; private set; }
    public bool Closed { get; private set; }
    public PhoneApplicationPage Page { get { return Frame.Content as PhoneApplicationPage; } }

    public static void Main()
    {
        PhoneHost host = new PhoneHost();
        try
        {
            Console.Write(host.Start());
            string line;
            while (!host.Closed && (line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                Console.Write(host.Do(line));
            }
        }
        catch (Exception e)
        {
            Console.Write(host.output);
            Console.WriteLine("The app stopped: " + e);
            Environment.Exit(1);
        }
    }

    // Starts the app; the device's GPS keeps its position from one start to the next.
    public string Start()
    {
        active = this;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        LandOWar.App app = new LandOWar.App();
        Frame = (PhoneApplicationFrame)app.RootVisual;
        using (Stream manifest = typeof(LandOWar.App).Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"))
        {
            string start = XDocument.Load(manifest).Descendants("DefaultTask").First().Attribute("NavigationPage").Value;
            Frame.Navigate(new Uri("/" + start, UriKind.Relative));
        }
        return Settle();
    }

    public string Do(string command)
    {
        active = this;
        string[] words = command.Trim().Split(new[] { ' ' }, 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "show":
            case "":
                break;
            case "tap":
                Tap(rest);
                break;
            case "type":
                string[] nameText = rest.Split(new[] { ' ' }, 2);
                string text = nameText.Length > 1 ? nameText[1] : "";
                object box = Page.FindName(nameText[0]);
                if (box is TextBox tb && tb.IsEnabled && tb.IsShown)
                    tb.Text = tb.MaxLength > 0 && text.Length > tb.MaxLength ? text.Substring(0, tb.MaxLength) : text;
                else if (box is PasswordBox pb && pb.IsEnabled && pb.IsShown)
                    pb.Password = text;
                else
                    output.AppendLine("cannot type into " + nameText[0]);
                break;
            case "swipe":
                string[] nameWay = rest.Split(' ');
                if (!(Page.FindName(nameWay[0]) is LoopingSelector ls && ls.Swipe(nameWay.Length < 2 || nameWay[1] != "prev")))
                    output.AppendLine("cannot swipe " + nameWay[0]);
                break;
            case "pivot":
                if (Page.FindName(rest) is PivotItem item && item.Parent is Pivot pivot)
                    pivot.SelectedItem = item;
                else
                    output.AppendLine("no pivot item " + rest);
                break;
            case "gps":
                string[] latLon = rest.Split(' ');
                GeoCoordinateWatcher.DevicePosition = new GeoCoordinate(
                    double.Parse(latLon[0], CultureInfo.InvariantCulture), double.Parse(latLon[1], CultureInfo.InvariantCulture));
                break;
            case "back":
                if (!Frame.PressBackKey())
                {
                    Closed = true;
                    output.AppendLine("The app is closed.");
                    return Flush();
                }
                break;
            default:
                output.AppendLine("commands: show, tap NAME, type NAME TEXT, swipe NAME next|prev, pivot NAME, gps LAT LON, back");
                break;
        }
        return Settle();
    }

    private void Tap(string name)
    {
        UIElement element = Page.FindName(name) as UIElement ?? Find(Page, b => name.Equals((b as ButtonBase)?.Content));
        if (element != null)
        {
            if (!element.DoTap()) output.AppendLine("cannot tap " + name);
            return;
        }
        ApplicationBar bar = Page.ApplicationBar;
        ApplicationBarMenuItem barItem = bar == null ? null
            : bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).FirstOrDefault(b => b.Text == name);
        if (barItem == null || !barItem.DoTap()) output.AppendLine("cannot tap " + name);
    }

    private string Settle()
    {
        Deployment.Current.Dispatcher.Run();
        output.AppendLine("== " + Page.GetType().FullName);
        Print(Page, "");
        ApplicationBar bar = Page.ApplicationBar;
        if (bar != null && bar.IsVisible)
        {
            output.Append("app bar:");
            foreach (ApplicationBarMenuItem b in bar.Buttons) output.Append(" [" + b.Text + "]");
            foreach (ApplicationBarMenuItem m in bar.MenuItems) output.Append(" (" + m.Text + ")");
            output.AppendLine();
        }
        return Flush();
    }

    private string Flush()
    {
        string text = output.ToString();
        output.Clear();
        return text;
    }

    // Each visible element that shows something, in the order they stand.
    private void Print(FrameworkElement element, string indent)
    {
        if (element.Visibility != Visibility.Visible) return;
        string name = element.Name == null ? "" : element.Name + ": ";
        string off = element is Control c && !c.IsEnabled ? " (disabled)" : "";
        switch (element)
        {
            case TextBlock t:
                if (t.Text != "") output.AppendLine(indent + name + t.Text);
                break;
            case TextBox t:
                output.AppendLine(indent + name + "[" + t.Text + "]" + off);
                break;
            case PasswordBox p:
                output.AppendLine(indent + name + "[" + new string('*', p.Password.Length) + "]" + off);
                break;
            case ToggleButton b:
                output.AppendLine(indent + name + (b.IsChecked == true ? "(x) " : "( ) ") + b.Content + off);
                break;
            case ButtonBase b:
                output.AppendLine(indent + name + "<" + b.Content + ">" + off);
                break;
            case Image i:
                if (i.Source != null) output.AppendLine(indent + name + "image " + i.Source);
                break;
            case ProgressBar p:
                output.AppendLine(indent + name + "working...");
                break;
            case LoopingSelector l:
                output.AppendLine(indent + name + "< " + l.DataSource?.SelectedItem + " >" + off);
                break;
            case ListBox l:
                output.AppendLine(indent + name + l.Items.Count + " items");
                foreach (object item in l.Items) output.AppendLine(indent + "  - " + Describe(item));
                break;
            case Pivot p:
                output.AppendLine(indent + name + string.Join(" | ", p.Items.Cast<PivotItem>()
                    .Select(i => (i == p.SelectedItem ? "*" : "") + i.Name + " " + ((i.Header as TextBlock)?.Text ?? i.Header))));
                break;
            case Map m:
                output.AppendLine(indent + name + "map at " + m.Center + ", zoom " + m.ZoomLevel);
                break;
            case MapLayer layer:
                output.AppendLine(indent + name + layer.Children.OfType<MapPolyline>().Count() + " grid lines");
                return;
            case Pushpin pin:
                if (pin.Location != null && !"".Equals(pin.Content))
                    output.AppendLine(indent + "pin " + (pin.Content is Image castle ? castle.Source : pin.Content) + " at " + pin.Location);
                return;
        }
        foreach (UIElement child in element.LogicalChildren)
            if (child is FrameworkElement fe && fe.IsShown) Print(fe, indent + "  ");
    }

    // The first shown element, in the order they stand, that the test picks.
    private static UIElement Find(FrameworkElement element, Func<UIElement, bool> test)
    {
        foreach (UIElement child in element.LogicalChildren)
        {
            if (!child.IsShown) continue;
            if (test(child)) return child;
            if (child is FrameworkElement fe && Find(fe, test) is UIElement found) return found;
        }
        return null;
    }

    // A list item by its public values, pictures left out.
    private static string Describe(object item)
    {
        if (item.GetType().GetMethod("ToString").DeclaringType != typeof(object)) return item.ToString();
        return string.Join(", ", item.GetType().GetProperties()
            .Where(p => !typeof(System.Windows.Media.ImageSource).IsAssignableFrom(p.PropertyType))
            .Select(p => p.Name + "=" + p.GetValue(item)));
    }
}
