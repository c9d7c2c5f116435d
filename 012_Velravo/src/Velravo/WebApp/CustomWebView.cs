/*
 * WebView subclass whose only change is the keyboard settings it requests; everything else behaves
 * like the platform WebView.
 */
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views.InputMethods;
using Android.Webkit;

namespace Velravo.WebApp
{
    /// <summary>
    /// Constructors mirror WebView's so the view can be created in code or from layout attributes.
    /// </summary>
    public class CustomWebView : Android.Webkit.WebView
    {
        public CustomWebView(Context context) : base(context)
        {
        }

        public CustomWebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CustomWebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public CustomWebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        /// <summary>
        /// Used by the Xamarin runtime when wrapping an existing Java instance.
        /// </summary>
        protected CustomWebView(nint javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// The base call fills outAttrs first, and the flag is added afterwards.
        /// </summary>
        public override IInputConnection OnCreateInputConnection(EditorInfo outAttrs)
        {
            var inputConnection = base.OnCreateInputConnection(outAttrs);

            // Marks every field with the no-suggestions flag so the keyboard offers no suggestions.
            // This keeps the input type the base class set.
            outAttrs.InputType |= InputTypes.TextFlagNoSuggestions;

            return inputConnection;
        }

    }
}
