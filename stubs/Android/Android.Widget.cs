// Stand-in for Mono.Android's Android.Widget and AndroidX.CardView: the widgets the app builds or
// inflates, keeping what is set on them; text changes reach their watchers as on a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;
using Stubs;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public enum LayoutRules
    {
        AlignParentRight = 11,
        AlignParentBottom = 12,
        CenterInParent = 13,
        CenterHorizontal = 14
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity)
        {
            Gravity = gravity;
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public List<LayoutRules> Rules { get; } = new List<LayoutRules>();

            public void AddRule(LayoutRules verb)
            {
                Rules.Add(verb);
            }
        }
    }

    public class GridLayout : ViewGroup
    {
        public GridLayout(Context context) : base(context)
        {
        }

        public int RowCount { get; set; }
        public int ColumnCount { get; set; }

        public static Spec InvokeSpec(int start)
        {
            return new Spec(start, 1, 0f);
        }

        public static Spec InvokeSpec(int start, int size, float weight)
        {
            return new Spec(start, size, weight);
        }

        public class Spec
        {
            public Spec(int start, int size, float weight)
            {
                Start = start;
                Size = size;
                Weight = weight;
            }

            public int Start { get; }
            public int Size { get; }
            public float Weight { get; }
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(Spec rowSpec, Spec columnSpec) : base(WrapContent, WrapContent)
            {
                RowSpec = rowSpec;
                ColumnSpec = columnSpec;
            }

            public Spec RowSpec { get; set; }
            public Spec ColumnSpec { get; set; }
        }
    }

    public class TextView : View
    {
        private readonly List<ITextWatcher> watchers = new List<ITextWatcher>();
        private string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public string Hint { get; set; }
        public Color TextColor { get; private set; }
        public int MaxLines { get; private set; }
        public float TextSize { get; private set; }
        public bool HorizontallyScrolling { get; private set; }

        public string Text
        {
            get { return text; }
            set
            {
                string old = text;
                string now = value ?? "";
                foreach (var w in watchers.ToList())
                    w.BeforeTextChanged(new Java.Lang.String(old), 0, old.Length, now.Length);
                text = now;
                foreach (var w in watchers.ToList())
                    w.OnTextChanged(new Java.Lang.String(now), 0, old.Length, now.Length);
                foreach (var w in watchers.ToList())
                    w.AfterTextChanged(new Editable(now));
            }
        }

        public void AddTextChangedListener(ITextWatcher watcher)
        {
            watchers.Add(watcher);
        }

        public void SetTextColor(Color color)
        {
            TextColor = color;
        }

        public void SetMaxLines(int maxLines)
        {
            MaxLines = maxLines;
        }

        public void SetHorizontallyScrolling(bool whether)
        {
            HorizontallyScrolling = whether;
        }

        /// <summary>
        /// The unit is ignored and the size is stored as given, whereas Android converts it to
        /// pixels by the unit, for example sp or dip.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size)
        {
            TextSize = size;
        }

        private sealed class Editable : Java.Lang.Object, IEditable
        {
            private readonly string value;

            public Editable(string value)
            {
                this.value = value;
            }

            public override string ToString()
            {
                return value;
            }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public bool SingleLine { get; private set; }

        public void SetSingleLine(bool singleLine)
        {
            SingleLine = singleLine;
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public int ImageResource { get; private set; }
        public Color? ColorFilter { get; private set; }

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
        }

        public void SetColorFilter(Color color)
        {
            ColorFilter = color;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class Spinner : View
    {
        public Spinner(Context context) : base(context)
        {
        }
    }

    public class Toast
    {
        public static readonly List<string> Shown = new List<string>();

        private string text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The context and duration are dropped; Show only adds the text to Shown, while
            // Android displays it for a short or long time.
            return new Toast { text = text };
        }

        public void Show()
        {
            lock (Shown)
                Shown.Add(text);
        }
    }

    /// <summary>
    /// A popup menu whose items come from the app's Resources/menu XML.
    /// </summary>
    public class PopupMenu : Java.Lang.Object
    {
        public static PopupMenu Showing { get; private set; }

        public PopupMenu(Context context, View anchor)
        {
            Anchor = anchor;
        }

        public View Anchor { get; }
        public List<IMenuItem> Items { get; } = new List<IMenuItem>();

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Inflate(int menuRes)
        {
            XNamespace a = "http://schemas.android.com/apk/res/android";
            string file = System.IO.Path.Combine(Host.AppDir, "Resources", Host.ResourceNames[menuRes] + ".xml");
            // Only item elements directly under the root are read, and only their id and title,
            // while Android also inflates items inside group and nested menu elements, with icons
            // and other attributes.
            foreach (var item in XDocument.Load(file).Root.Elements("item"))
            {
                string id = (string)item.Attribute(a + "id");
                string title = (string)item.Attribute(a + "title");
                if (title.StartsWith("@string/"))
                    title = Host.Strings[Host.ResourceId(title.Substring(1))];
                Items.Add(new MenuItem(Host.Ids[id.Substring(id.IndexOf('/') + 1)], title));
            }
        }

        public void Show()
        {
            // Records this menu as showing instead of drawing it on screen as Android does; a
            // later Pick clears it.
            Showing = this;
        }

        /// <summary>
        /// The user picks an item by its title.
        /// </summary>
        public void Pick(string title)
        {
            Showing = null;
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(Items.First(i => i.Title == title)));
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(IMenuItem item)
            {
                Item = item;
            }

            public IMenuItem Item { get; }
        }

        private sealed class MenuItem : IMenuItem
        {
            public MenuItem(int itemId, string title)
            {
                ItemId = itemId;
                Title = title;
            }

            public int ItemId { get; }
            public string Title { get; }
        }
    }
}

namespace AndroidX.CardView.Widget
{
    public class CardView : Android.Widget.FrameLayout
    {
        public CardView(Android.Content.Context context) : base(context)
        {
        }
    }
}
