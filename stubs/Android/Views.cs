// Stands in for Android.Views, Android.Views.InputMethods, Android.Widget, Android.Text and
// Android.Graphics of Mono.Android: a view tree made from the head's Resources/layout files, with
// nothing drawn; the window has a status bar of fixed height.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Util;
using AndroidX.Core.View;

namespace Android.Views
{
    public interface IViewParent { }

    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum SoftInput
    {
        StateHidden = 2,
        AdjustResize = 0x10,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
    }

    public class View : Java.Lang.Object
    {
        private IOnApplyWindowInsetsListener insetsListener;

        public View(Context context) { Context = context; }
        /// <summary>
        /// The attribute set is ignored; LayoutInflater sets the id and visibility itself, whereas
        /// Android reads the layout's attributes in this constructor.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context) { }
        protected View(IntPtr javaReference, JniHandleOwnership transfer) { }

        public Context Context { get; }
        public int Id { get; set; }
        /// <summary>The name of the id the layout gave, as the Resource classes spell it.</summary>
        internal string IdName { get; set; }
        public ViewStates Visibility { get; set; }
        public IViewParent Parent { get; internal set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public event EventHandler<ViewDetachedFromWindowEventArgs> ViewDetachedFromWindow;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        /// <summary>
        /// Besides the id, this also matches a view whose layout id name equals the resource name
        /// of the id, which Android does not do.
        /// </summary>
        public View FindViewById(int id)
        {
            var name = ResourceTable.NameOf("id", id);
            foreach (var view in Descendants())
                if (view.Id == id || (name != null && view.IdName == name))
                    return view;
            return null;
        }

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        internal virtual IEnumerable<View> Descendants() { yield return this; }

        internal void SetOnApplyWindowInsetsListener(IOnApplyWindowInsetsListener listener) { insetsListener = listener; }

        internal virtual WindowInsetsCompat DispatchApplyWindowInsets(WindowInsetsCompat insets) =>
            insetsListener != null ? insetsListener.OnApplyWindowInsets(this, insets) : insets;

        internal virtual void DispatchDetachedFromWindow() =>
            ViewDetachedFromWindow?.Invoke(this, new ViewDetachedFromWindowEventArgs(this));

        public class ViewDetachedFromWindowEventArgs : EventArgs
        {
            public ViewDetachedFromWindowEventArgs(View detachedView) { DetachedView = detachedView; }
            public View DetachedView { get; }
        }
    }

    public class ViewGroup : View, IViewParent
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }


        /// <summary>
        /// There is no check that the child already has a parent, unlike Android, which throws
        /// IllegalStateException for such a child.
        /// </summary>
        public virtual void AddView(View child)
        {
            children.Add(child);
            child.Parent = this;
        }

        public virtual void RemoveView(View view)
        {
            if (children.Remove(view))
            {
                view.Parent = null;
                view.DispatchDetachedFromWindow();
            }
        }

        internal override IEnumerable<View> Descendants() => base.Descendants().Concat(children.ToArray().SelectMany(c => c.Descendants()));

        internal override WindowInsetsCompat DispatchApplyWindowInsets(WindowInsetsCompat insets)
        {
            var result = base.DispatchApplyWindowInsets(insets);
            foreach (var child in children.ToArray())
                child.DispatchApplyWindowInsets(result);
            return result;
        }

        internal override void DispatchDetachedFromWindow()
        {
            foreach (var child in children.ToArray())
                child.DispatchDetachedFromWindow();
            base.DispatchDetachedFromWindow();
        }
    }

    public sealed class Window : Java.Lang.Object
    {
        internal Window(Activity activity) { }

        /// <summary>The status bar's height in pixels; the runner's screen has no navigation bar.</summary>
        internal int StatusBarHeight => 24;
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
        public void ClearFlags(WindowManagerFlags flags) { Flags &= ~flags; }
    }

    /// <summary>Makes views from the head's Resources/layout/&lt;name&gt;.xml, with the ids it names.</summary>
    public sealed class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private readonly Context context;

        private LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root)
        {
            var name = ResourceTable.NameOf("layout", resource) ?? throw new Resources.NotFoundException($"Layout resource ID #0x{resource:x}");
            var file = Path.Combine(ActivityThread.PackageDir, "Resources", "layout", name + ".xml");
            if (!File.Exists(file))
                throw new Resources.NotFoundException($"Layout resource ID #0x{resource:x} ({file})");
            var view = Create(XDocument.Load(file).Root);
            // Returns the inflated view even when root is given, whereas Android returns root in
            // that case.
            root?.AddView(view);
            return view;
        }

        private View Create(XElement element)
        {
            // An element name that matches no view class becomes a plain View or ViewGroup here,
            // where Android throws InflateException.
            var type = ViewType(element.Name.LocalName) ?? (element.HasElements ? typeof(ViewGroup) : typeof(View));
            var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            var view = (View)(withAttrs != null
                ? withAttrs.Invoke(new object[] { context, null })
                : type.GetConstructor(new[] { typeof(Context) }).Invoke(new object[] { context }));
            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.IdName = id.Substring(id.IndexOf('/') + 1);
                view.Id = ResourceTable.IdOf("id", view.IdName);
            }
            var visibility = (string)element.Attribute(AndroidNs + "visibility");
            // Only android:id and android:visibility are read; every other attribute of the
            // element is dropped.
            view.Visibility = visibility == "gone" ? ViewStates.Gone : visibility == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            if (view is ViewGroup group)
                foreach (var child in element.Elements())
                    group.AddView(Create(child));
            return view;
        }

        /// <summary>
        /// A dotted name is a class of the head or this stand-in (layouts spell namespaces in lower case);
        /// a plain name is one of the platform's widgets.
        /// </summary>
        private static Type ViewType(string name)
        {
            var assemblies = new[] { ActivityThread.AppAssembly, typeof(View).Assembly }.Where(a => a != null);
            var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(View).IsAssignableFrom(t));
            if (name.Contains('.'))
                return types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
            return types.FirstOrDefault(t => t.Assembly == typeof(View).Assembly && t.Name == name
                && (t.Namespace == "Android.Widget" || t.Namespace == "Android.Views" || t.Namespace == "Android.Webkit"));
        }
    }
}

namespace Android.Views.InputMethods
{
    public interface IInputConnection { }

    public class EditorInfo : Java.Lang.Object
    {
        public Android.Text.InputTypes InputType { get; set; }
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class LinearLayout : Android.Views.ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RelativeLayout : Android.Views.ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class AbsoluteLayout : Android.Views.ViewGroup
    {
        public AbsoluteLayout(Context context) : base(context) { }
        public AbsoluteLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public AbsoluteLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public AbsoluteLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
        protected AbsoluteLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        TextVariationPassword = 0x80,
        TextFlagNoSuggestions = 0x80000,
    }
}

namespace Android.Text.Method
{
    /// <summary>Imported by the heads, not called.</summary>
    public class PasswordTransformationMethod : Java.Lang.Object { }
}

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object { }

    /// <summary>Decodes only what the heads ask for: the MIME type, from the file's first bytes.</summary>
    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public string OutMimeType { get; set; }
            public int OutWidth { get; set; } = -1;
            public int OutHeight { get; set; } = -1;
        }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            var head = new byte[4];
            using (var file = File.OpenRead(pathName))
                file.Read(head, 0, head.Length);
            opts.OutMimeType = head[0] == 0xFF && head[1] == 0xD8 ? "image/jpeg"
                : head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G' ? "image/png"
                : null;
            // Always returns null and leaves OutWidth and OutHeight at -1, even when
            // InJustDecodeBounds is false, and the MIME type is null for anything but JPEG or PNG;
            // Android decodes the image, and with InJustDecodeBounds fills in the width and
            // height.
            return null;
        }
    }
}
