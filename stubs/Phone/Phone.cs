// Stand-in for the phone platform: the phone's pages and frame (Microsoft.Phone.Controls),
// the Bing Maps control, the toolkit's LoopingSelector and the application bar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Device.Location;
using System.Reflection;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public ApplicationBar ApplicationBar { get; set; }
        public event EventHandler<CancelEventArgs> BackKeyPress;
        internal Uri Source;

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }

        internal void NavigatedTo()
        {
            OnNavigatedTo(new NavigationEventArgs(this, Source));
            RaiseLoaded();
        }

        internal bool BackKeyCancelled()
        {
            CancelEventArgs e = new CancelEventArgs();
            BackKeyPress?.Invoke(this, e);
            return e.Cancel;
        }
    }

    // The frame finds a page by the path of its .xaml, creates the class its x:Class names and
    // keeps the pages it left on a back stack.
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public bool CanGoBack { get { return backStack.Count > 0; } }

        public bool Navigate(Uri source)
        {
            string[] parts = source.OriginalString.Split(new[] { '?' }, 2);
            Assembly app = Application.Current.GetType().Assembly;
            string xamlClass = XamlLoader.ClassOf(app, parts[0]);
            if (xamlClass == null)
                throw new InvalidOperationException("No XAML was found at the location '" + parts[0] + "'.");
            PhoneApplicationPage page;
            try
            {
                page = (PhoneApplicationPage)Activator.CreateInstance(app.GetType(xamlClass, true));
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            page.Source = source;
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext();
            if (parts.Length > 1)
                foreach (string pair in parts[1].Split('&'))
                {
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    page.NavigationContext.QueryString[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                }
            // Navigation finishes before Navigate returns, so the new page's OnNavigatedTo runs
            // inside the caller. On the phone, navigation completes later, asynchronously.
            if (Content is PhoneApplicationPage current) backStack.Push(current);
            Content = page;
            page.NavigatedTo();
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back when CanGoBack is false.");
            // Here a page is never told it is left; the phone calls OnNavigatedFrom on the page
            // navigated away from.
            PhoneApplicationPage page = backStack.Pop();
            Content = page;
            page.NavigatedTo();
        }

        // The hardware back key: the page may cancel it; with nothing to go back to, the app
        // closes (returns false).
        public bool PressBackKey()
        {
            if (Content is PhoneApplicationPage page && page.BackKeyCancelled()) return true;
            if (!CanGoBack) return false;
            GoBack();
            return true;
        }
    }

    public class Pivot : ItemsControl
    {
        private object selectedItem;
        public string Title { get; set; }

        // The first item until another is chosen.
        public object SelectedItem
        {
            get { return selectedItem ?? Items.FirstOrDefault(); }
            set { selectedItem = value; }
        }

    }

    public class PivotItem : ContentControl
    {
        private object header;
        public object Header
        {
            get { return header; }
            set { Adopt(value, this); header = value; }
        }
    }
}

namespace Microsoft.Phone.Controls.Maps
{
    public class MapEventArgs : EventArgs { }
    public class MapMode { }
    public class RoadMode : MapMode { }

    public class Map : Control
    {
        public Map() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public MapMode Mode { get; set; }
        public GeoCoordinate Center { get; set; } = new GeoCoordinate(0, 0);
        public double ZoomLevel { get; set; } = 1;
        public event EventHandler<MapEventArgs> ViewChangeOnFrame;
        public override IEnumerable<UIElement> LogicalChildren { get { return Children; } }

        public void SetView(GeoCoordinate center, double zoomLevel)
        {
            Center = center;
            ZoomLevel = zoomLevel;
            // Raised once, right away; the real map raises it on each frame of a view change.
            ViewChangeOnFrame?.Invoke(this, new MapEventArgs());
        }
    }

    public class MapLayer : Panel { }

    public struct PositionOrigin
    {
        public PositionOrigin(double x, double y) { X = x; Y = y; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public static PositionOrigin Center { get { return new PositionOrigin(0.5, 0.5); } }
    }

    public class Pushpin : ContentControl
    {
        public GeoCoordinate Location { get; set; }
        public PositionOrigin PositionOrigin { get; set; }
    }

    public class LocationCollection : List<GeoCoordinate> { }

    public class MapPolyline : FrameworkElement
    {
        public System.Windows.Media.Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public LocationCollection Locations { get; set; }
    }
}

namespace Microsoft.Phone.Controls.Primitives
{
    public interface ILoopingSelectorDataSource
    {
        object GetNext(object relativeTo);
        object GetPrevious(object relativeTo);
        object SelectedItem { get; set; }
        event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }

    public class LoopingSelector : Control
    {
        public ILoopingSelectorDataSource DataSource { get; set; }
        public bool IsExpanded { get; set; }

        // A swipe moves the selection one item on (or back), as the data source says.
        public bool Swipe(bool next)
        {
            if (!IsEnabled || !IsShown || DataSource == null) return false;
            object item = DataSource.SelectedItem;
            DataSource.SelectedItem = next ? DataSource.GetNext(item) : DataSource.GetPrevious(item);
            return true;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public static class SystemTray
    {
        public static bool IsVisible { get; set; }
    }

    public class ApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;

        public bool DoTap()
        {
            if (!IsEnabled || Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }
}
