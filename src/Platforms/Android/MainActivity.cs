/*
 * Keeps the launcher activity in immersive fullscreen, with status and navigation bars hidden.
 * SetFullscreen runs on create, on resume and whenever the window regains focus, so the bars are
 * hidden again after the activity comes back or regains focus. On API 30 and later it uses the
 * window insets controller, where a swipe reveals the bars only for a moment. Older versions use
 * the deprecated system UI visibility flags.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace SyveRen;

/// <summary>
/// The listed configuration changes are handled by the activity itself, so rotation or density
/// changes do not recreate it or rerun OnCreate.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);


        // Ocultar barras de navegação (fullscreen imersivo)
        SetFullscreen();

        // NÃO usar SoftInputMode.AdjustResize
        Window?.SetSoftInputMode(SoftInput.StateAlwaysHidden);

    }

    protected override void OnResume()
    {
        base.OnResume();
        // Reaplicar fullscreen quando voltar ao app
        SetFullscreen();
    }

    private void SetFullscreen()
    {
        if (Window != null)
        {
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            if ((int)Build.VERSION.SdkInt >= 30) // Android 11+
            {
                // Lets content draw behind the system bar areas, so the hidden bars leave no empty
                // strip.
                Window.SetDecorFitsSystemWindows(false);
                var insetsController = Window.InsetsController;
                if (insetsController != null)
                {
                    insetsController.Hide(WindowInsets.Type.StatusBars() | WindowInsets.Type.NavigationBars());
                    insetsController.SystemBarsBehavior = (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe;
                }
            }
            else
            {
                var flags = SystemUiFlags.LayoutStable
                    | SystemUiFlags.LayoutHideNavigation
                    | SystemUiFlags.LayoutFullscreen
                    | SystemUiFlags.HideNavigation
                    | SystemUiFlags.Fullscreen
                    | SystemUiFlags.Immersive
                    | SystemUiFlags.ImmersiveSticky;

#pragma warning disable CS0618
                Window.DecorView.SystemUiVisibility = (StatusBarVisibility)flags;
#pragma warning restore CS0618
            }
        }
    }

    public override void OnWindowFocusChanged(bool hasFocus)
    {
        base.OnWindowFocusChanged(hasFocus);
        if (hasFocus)
        {
            SetFullscreen();
        }
    }
}
