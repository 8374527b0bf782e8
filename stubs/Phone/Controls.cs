// Stand-in for the phone platform: Silverlight's System.Windows.Controls. A control holds its
// properties and raises its events; nothing is laid out or drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class ControlTemplate { }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public ControlTemplate Template { get; set; }
        /// <summary>
        /// This stub moves no focus and only reports whether the control is enabled and shown,
        /// unlike Silverlight, where Focus tries to give the control keyboard focus.
        /// </summary>
        public bool Focus() { return IsEnabled && IsShown; }
    }

    public class ContentControl : Control
    {
        private object content;
        public object Content
        {
            get { return content; }
            set { Adopt(value, this); content = value; }
        }
        public override IEnumerable<UIElement> LogicalChildren
        {
            get { if (content is UIElement e) yield return e; }
        }
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }

        // A disabled or hidden button cannot be tapped.
        public override bool DoTap()
        {
            if (!IsEnabled || !IsShown) return false;
            OnClick();
            return true;
        }
    }

    public class Button : ButtonBase { }
    public class HyperlinkButton : ButtonBase { }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                // Setting IsChecked to null raises no event in this stub, unlike Silverlight's
                // ToggleButton, which raises Indeterminate.
                if (value == true) OnChecked();
                else if (value == false) Unchecked?.Invoke(this, new RoutedEventArgs());
            }
        }

        protected virtual void OnChecked()
        {
            Checked?.Invoke(this, new RoutedEventArgs());
        }

        protected override void OnClick()
        {
            IsChecked = this is RadioButton ? true : IsChecked != true;
            base.OnClick();
        }
    }

    public class CheckBox : ToggleButton { }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        // Checking one button of a group unchecks the others of that group on the same page.
        protected override void OnChecked()
        {
            // This stub groups radio buttons by GroupName across the whole tree, including buttons
            // with no name, unlike Silverlight, which groups buttons without a GroupName by their
            // shared parent.
            FrameworkElement root = this;
            while (root.Parent != null) root = root.Parent;
            foreach (RadioButton other in Descendants(root).OfType<RadioButton>())
                if (other != this && other.GroupName == GroupName) other.IsChecked = false;
            base.OnChecked();
        }

        private static IEnumerable<UIElement> Descendants(FrameworkElement e)
        {
            foreach (UIElement child in e.LogicalChildren)
            {
                yield return child;
                if (child is FrameworkElement fe)
                    foreach (UIElement d in Descendants(fe)) yield return d;
            }
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
    }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string text = "";
        public event TextChangedEventHandler TextChanged;
        public int MaxLength { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                value = value ?? "";
                if (value == text) return;
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }
    }

    public class PasswordBox : Control
    {
        public string Password { get; set; } = "";
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }
        public override IEnumerable<UIElement> LogicalChildren { get { return Children; } }
    }

    public class Canvas : Panel { }
    public class Grid : Panel { }
    public class StackPanel : Panel { }

    public class ItemCollection : ElementCollection<object>
    {
        public ItemCollection(FrameworkElement owner) : base(owner) { }
    }

    public class ItemsControl : Control
    {
        public ItemsControl() { Items = new ItemCollection(this); }
        public ItemCollection Items { get; private set; }
        public override IEnumerable<UIElement> LogicalChildren { get { return Items.OfType<UIElement>(); } }
    }

    public class ListBox : ItemsControl { }
    public class ProgressBar : Control { }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }
}
