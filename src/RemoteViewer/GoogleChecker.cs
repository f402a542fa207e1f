using System.Json;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;

namespace RemoteViewer
{
    /// <summary>
    /// Full-screen activity with no title bar that does nothing beyond the base setup.
    /// </summary>
    [Activity(Icon="@drawable/icon", Theme="@android:style/Theme.NoTitleBar.Fullscreen")]
    public class GoogleChecker: Android.App.Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);


        }
    }
}
