using System;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views.InputMethods;
using Android.Webkit;

namespace Velravo.WebApp
{
    public class CustomWebView : WebView
    {
        protected CustomWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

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
        /// Every editor in this web view keeps the input type the base class set and adds the
        /// no-suggestions flag, so the keyboard offers no suggestions.
        /// </summary>
        public override IInputConnection OnCreateInputConnection(EditorInfo outAttrs)
        {
            var connection = base.OnCreateInputConnection(outAttrs);
            outAttrs.InputType |= InputTypes.TextFlagNoSuggestions;
            return connection;
        }
    }
}
