// Stand-in for Mono.Android's Android.Views, Android.Graphics, Android.Animation and Android.Text:
// a view tree that keeps what is set on it, the window, and layouts inflated from the app's
// Resources/ XML. Nothing is drawn; animations end at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Stubs;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        CenterHorizontal = 1,
        CenterVertical = 16,
        Center = 17
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400,
        ShowWhenLocked = 0x80000,
        DismissKeyguard = 0x400000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000)
    }

    public enum WindowFeatures
    {
        NoTitle = 1
    }

    [Flags]
    public enum SoftInput
    {
        AdjustResize = 0x10
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; set; }
        public float RawX { get; set; }
        public float RawY { get; set; }
    }

    public interface IViewParent
    {
    }

    public interface IWindowManager
    {
    }

    public class WindowManager : Java.Lang.Object, IWindowManager
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        string Title { get; }
    }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public List<WindowFeatures> Features { get; } = new List<WindowFeatures>();
        public Color StatusBarColor { get; private set; }
        public Color NavigationBarColor { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }

        public void SetStatusBarColor(Color color)
        {
            StatusBarColor = color;
        }

        public void SetNavigationBarColor(Color color)
        {
            NavigationBarColor = color;
        }
    }

    public class View : Java.Lang.Object
    {
        public static readonly Android.Util.Property X = new Android.Util.Property("x");
        public static readonly Android.Util.Property Y = new Android.Util.Property("y");

        private IOnTouchListener touchListener;
        private float x;
        private float y;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public bool Clickable { get; set; }
        public Color? BackgroundColor { get; private set; }
        public Drawable Background { get; set; }
        public float Alpha { get; set; } = 1f;
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int MeasuredWidth { get; set; }
        public int MeasuredHeight { get; set; }
        public bool HorizontalFadingEdgeEnabled { get; set; }
        public int FadingEdgeLength { get; private set; }
        public bool WillNotDraw { get; private set; }
        public bool ZOrderMediaOverlay { get; private set; }
        public int[] Padding { get; private set; } = new int[4];

        public event EventHandler Click;
        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        /// <summary>
        /// The user taps the view.
        /// </summary>
        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>
        /// The user touches the view: its touch listener gets the event.
        /// </summary>
        public bool DispatchTouchEvent(MotionEvent e)
        {
            // Only the touch listener is consulted here; Android calls OnTouchEvent when there is
            // no listener or it returns false, and skips the listener for a disabled view.
            return touchListener != null && touchListener.OnTouch(this, e);
        }

        public void SetOnTouchListener(IOnTouchListener listener)
        {
            touchListener = listener;
        }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        public void SetBackgroundResource(int resId)
        {
            Background = new Drawable(resId);
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            Padding = new[] { left, top, right, bottom };
        }

        public void SetFadingEdgeLength(int length)
        {
            FadingEdgeLength = length;
        }

        public void SetWillNotDraw(bool willNotDraw)
        {
            WillNotDraw = willNotDraw;
        }

        public void SetZOrderMediaOverlay(bool isMediaOverlay)
        {
            ZOrderMediaOverlay = isMediaOverlay;
        }

        public float GetX()
        {
            return x;
        }

        public void SetX(float value)
        {
            x = value;
        }

        public float GetY()
        {
            return y;
        }

        public void SetY(float value)
        {
            y = value;
        }

        public ViewPropertyAnimator Animate()
        {
            return new ViewPropertyAnimator(this);
        }

        public void BringToFront()
        {
            (Parent as ViewGroup)?.BringChildToFront(this);
        }

        /// <summary>
        /// The host lays the view out at a size: size and layout changes are reported as on a
        /// device, and the view is drawn.
        /// </summary>
        public void Layout(int left, int top, int right, int bottom)
        {
            int oldW = Width, oldH = Height;
            Width = right - left;
            Height = bottom - top;
            MeasuredWidth = Width;
            MeasuredHeight = Height;
            if (oldW != Width || oldH != Height)
                OnSizeChanged(Width, Height, oldW, oldH);
            // The old left and top are always passed as 0 and the old right and bottom as the old
            // width and height, so they match the real old bounds only for a view that sat at the
            // origin; Android passes the view's actual previous edges, and draws in a later pass
            // rather than inside Layout as the next lines do.
            LayoutChange?.Invoke(this, new LayoutChangeEventArgs(left, top, right, bottom, 0, 0, oldW, oldH));
            LayoutChildren();
            Draw();
        }

        internal virtual void LayoutChildren()
        {
        }

        public void Draw()
        {
            OnDraw(new Canvas());
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        public virtual View FindViewById(int id)
        {
            return Id == id ? this : null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class LayoutChangeEventArgs : EventArgs
        {
            public LayoutChangeEventArgs(int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
                OldLeft = oldLeft;
                OldTop = oldTop;
                OldRight = oldRight;
                OldBottom = oldBottom;
            }

            public int Left { get; }
            public int Top { get; }
            public int Right { get; }
            public int Bottom { get; }
            public int OldLeft { get; }
            public int OldTop { get; }
            public int OldRight { get; }
            public int OldBottom { get; }
        }
    }

    public class ViewGroup : View, IViewParent
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        // Locked so that the host can look at the tree while the main thread changes it.
        private List<View> Children
        {
            get
            {
                lock (children)
                    return children.ToList();
            }
        }

        public int ChildCount
        {
            get { return Children.Count; }
        }

        public View GetChildAt(int index)
        {
            var list = Children;
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        public virtual void AddView(View child)
        {
            if (child.Parent != null)
                throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            lock (children)
                children.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View view)
        {
            bool removed;
            lock (children)
                removed = children.Remove(view);
            if (removed)
                view.Parent = null;
        }

        public void RemoveAllViews()
        {
            foreach (var child in Children)
                RemoveView(child);
        }

        public void BringChildToFront(View child)
        {
            lock (children)
            {
                if (children.Remove(child))
                    children.Add(child);
            }
        }

        public override View FindViewById(int id)
        {
            return base.FindViewById(id) ?? Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        }

        /// <summary>
        /// Each child gets its layout size: the parent's for MatchParent, its own measured size
        /// (at most the parent's) for WrapContent, else the size given.
        /// </summary>
        internal override void LayoutChildren()
        {
            foreach (var child in Children)
            {
                var lp = child.LayoutParameters;
                // This base layout places every child at the parent's top-left corner and applies
                // no margins or gravity; on Android the placement is left to each layout class.
                child.Layout(0, 0, Size(lp?.Width, Width, child.MeasuredWidth), Size(lp?.Height, Height, child.MeasuredHeight));
            }
        }

        private static int Size(int? spec, int parent, int measured)
        {
            if (spec == null || spec == LayoutParams.MatchParent)
                return parent;
            return spec == LayoutParams.WrapContent ? Math.Min(measured, parent) : spec.Value;
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public int MarginStart { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public class ViewPropertyAnimator
    {
        private readonly View view;

        public ViewPropertyAnimator(View view)
        {
            this.view = view;
        }

        public ViewPropertyAnimator Alpha(float value)
        {
            view.Alpha = value;
            return this;
        }

        public ViewPropertyAnimator SetListener(Android.Animation.Animator.IAnimatorListener listener)
        {
            // The listener is told of start and end as soon as it is set, even before any property
            // is changed, and gets null for the animator; Android calls it with the animator when
            // the animation runs.
            listener?.OnAnimationStart(null);
            listener?.OnAnimationEnd(null);
            return this;
        }
    }

    /// <summary>
    /// Builds views from the app's Resources/layout XML by tag name, each android:id given its
    /// generated Resource.Id value.
    /// </summary>
    public class LayoutInflater
    {
        private static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        private readonly Context context;

        public LayoutInflater(Context context)
        {
            this.context = context;
        }

        public View Inflate(int resource, ViewGroup root)
        {
            string file = System.IO.Path.Combine(Host.AppDir, "Resources", Host.ResourceNames[resource] + ".xml");
            var view = Build(XDocument.Load(file).Root);
            if (root == null)
                return view;
            root.AddView(view);
            return root;
        }

        private View Build(XElement element)
        {
            // A tag that matches no type here throws InvalidOperationException from First, where
            // Android throws InflateException.
            var type = typeof(View).Assembly.GetTypes().First(t => t.Name == element.Name.LocalName && t.Namespace.StartsWith("Android"));
            var view = (View)Activator.CreateInstance(type, context);
            // Only android:id, android:visibility and android:orientation are read; unlike
            // Android, layout_width and layout_height do not set LayoutParameters, so a child
            // inflated here lays out at its parent's size.
            string id = (string)element.Attribute(A + "id");
            if (id != null)
                view.Id = Host.Ids[id.Substring(id.IndexOf('/') + 1)];
            switch ((string)element.Attribute(A + "visibility"))
            {
                case "gone":
                    view.Visibility = ViewStates.Gone;
                    break;
                case "invisible":
                    view.Visibility = ViewStates.Invisible;
                    break;
            }
            if (view is Android.Widget.LinearLayout linear && (string)element.Attribute(A + "orientation") == "vertical")
                linear.Orientation = Android.Widget.Orientation.Vertical;
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Build(child));
            return view;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color White => new Color(255, 255, 255);
        public static Color Black => new Color(0, 0, 0);
        public static Color AliceBlue => new Color(240, 248, 255);
        public static Color Blue => new Color(0, 0, 255);
        public static Color Gray => new Color(128, 128, 128);
        public static Color Transparent => new Color(0, 0, 0, 0);

        public static Color Rgb(int red, int green, int blue)
        {
            return new Color(red, green, blue);
        }

        /// <summary>
        /// Accepts #RRGGBB and #AARRGGBB; anything else is refused as on a device.
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            // Color names such as "red" or "blue" are refused here although Android accepts them,
            // and a string with a non-hex digit throws FormatException from Convert rather than
            // the IllegalArgumentException Android throws.
            if (colorString == null || colorString.Length < 1 || colorString[0] != '#' || (colorString.Length != 7 && colorString.Length != 9))
                throw new ArgumentException("Unknown color");
            uint v = Convert.ToUInt32(colorString.Substring(1), 16);
            if (colorString.Length == 7)
                v |= 0xff000000;
            return new Color((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255, (int)(v >> 24));
        }

        public override string ToString()
        {
            return "#" + A.ToString("x2") + R.ToString("x2") + G.ToString("x2") + B.ToString("x2");
        }
    }

    public class Canvas : Java.Lang.Object
    {
    }

    public class Path : Java.Lang.Object
    {
        public List<(float X, float Y)> Points { get; } = new List<(float, float)>();

        public void MoveTo(float x, float y)
        {
            Points.Add((x, y));
        }

        public void LineTo(float x, float y)
        {
            Points.Add((x, y));
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Drawable(int resId)
        {
            ResId = resId;
        }

        public int ResId { get; }
    }
}

namespace Android.Animation
{
    public abstract class Animator : Java.Lang.Object
    {
        public interface IAnimatorListener
        {
            void OnAnimationEnd(Animator animation);
            void OnAnimationStart(Animator animation);
            void OnAnimationRepeat(Animator animation);
            void OnAnimationCancel(Animator animation);
        }
    }

    /// <summary>
    /// Moves its view along the path; the stand-in has no frames, so it ends at once.
    /// </summary>
    public class ObjectAnimator : Animator
    {
        private Android.Views.View target;
        private Android.Graphics.Path path;

        public long Duration { get; private set; }

        public static ObjectAnimator OfFloat(Java.Lang.Object target, Android.Util.Property xProperty, Android.Util.Property yProperty, Android.Graphics.Path path)
        {
            // Both properties are ignored and Start always sets X and Y; Android animates
            // whichever two properties are passed.
            return new ObjectAnimator { target = target as Android.Views.View, path = path };
        }

        public ObjectAnimator SetDuration(long duration)
        {
            Duration = duration;
            return this;
        }

        public void Start()
        {
            var end = path.Points.Last();
            target?.SetX(end.X);
            target?.SetY(end.Y);
        }
    }
}

namespace Android.Text
{
    public interface IEditable : Java.Lang.ICharSequence
    {
    }

    public interface ITextWatcher
    {
        void AfterTextChanged(IEditable s);
        void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after);
        void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count);
    }
}
