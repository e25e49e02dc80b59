/*
 * Declares the Android launcher activity that hosts the MAUI app and starts under a splash theme.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui;

namespace RalmeLia.Mobile
{
    /// <summary>
    /// The listed configuration changes are handled without recreating the activity, so rotation or
    /// theme switches keep the running page; SingleTop reuses an instance already on top.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
    }

}
