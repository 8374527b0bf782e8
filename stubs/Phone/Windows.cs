// Stand-in for the phone platform: the core of Silverlight's System.Windows (elements, the
// application, message boxes), with System.Windows.Input, Media, Media.Imaging and Navigation.
// No layout and no drawing: an element is a plain object holding its properties.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public event EventHandler<GestureEventArgs> Tap;

        // The element and every one above it are visible (a pivot shows only its selected item).
        public bool IsShown
        {
            get
            {
                for (UIElement e = this; e != null; e = (e as FrameworkElement)?.Parent)
                    if (e.Visibility != Visibility.Visible
                        || ((e as FrameworkElement)?.Parent is Microsoft.Phone.Controls.Pivot p && p.SelectedItem != e)) return false;
                return true;
            }
        }

        // A finger on the element: returns false where it cannot be tapped.
        public virtual bool DoTap()
        {
            if (!IsShown || Tap == null) return false;
            Tap(this, new GestureEventArgs());
            return true;
        }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// A plain property: unlike Silverlight, an element does not take its parent's DataContext.
        /// </summary>
        public object DataContext { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public FrameworkElement Parent { get; internal set; }
        public event RoutedEventHandler Loaded;

        // The elements inside this one, in the order they stand.
        public virtual IEnumerable<UIElement> LogicalChildren { get { yield break; } }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent)
                if (e.NameScope != null)
                    return e.NameScope.TryGetValue(name, out object found) ? found : null;
            return null;
        }

        /// <summary>
        /// Raised only for a page, after its OnNavigatedTo; on the phone every element of the tree
        /// gets Loaded.
        /// </summary>
        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        internal static void Adopt(object child, FrameworkElement parent)
        {
            if (child is FrameworkElement fe) fe.Parent = parent;
        }
    }

    // Children of an element (a panel, a map, a list): each knows the element that holds it.
    public class ElementCollection<T> : Collection<T>
    {
        private readonly FrameworkElement owner;
        public ElementCollection(FrameworkElement owner) { this.owner = owner; }
        protected override void InsertItem(int index, T item)
        {
            FrameworkElement.Adopt(item, owner);
            base.InsertItem(index, item);
        }
        protected override void ClearItems()
        {
            foreach (T item in this) FrameworkElement.Adopt(item, null);
            base.ClearItems();
        }
    }

    public class UIElementCollection : ElementCollection<UIElement>
    {
        public UIElementCollection(FrameworkElement owner) : base(owner) { }
    }

    public class Application
    {
        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }

        // A new application is a new process: nothing is left on the UI queue.
        public Application()
        {
            Current = this;
            Deployment.Current.Dispatcher.Clear();
            System.Device.Location.GeoCoordinateWatcher.StopAll();
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }
    }

    // Message boxes are handed to the host, which shows them; the answer is always OK.
    public static class MessageBox
    {
        public static event Action<string, string> Shown;

        /// <summary>
        /// The button argument is ignored and the call returns at once. The phone waits for the
        /// user, who may pick Cancel with OKCancel.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Shown?.Invoke(caption, messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
        public override string ToString() { return "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color LightGray { get { return Color.FromArgb(255, 211, 211, 211); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Yellow { get { return Color.FromArgb(255, 255, 255, 0); } }
    }

    public class Brush { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        public override string ToString() { return Color.ToString(); }
    }

    public class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        public override string ToString() { return UriSource.OriginalString; }
    }
}

namespace System.Windows.Navigation
{
    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }

        public bool CanGoBack { get { return frame.CanGoBack; } }
        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
    }

    public sealed class NavigationContext
    {
        // The indexer throws for a missing key, as the phone's does.
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri) { Content = content; Uri = uri; }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
    }
}
