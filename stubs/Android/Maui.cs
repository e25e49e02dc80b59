// Stand-in da parte Android do MAUI (MauiApplication, MauiAppCompatActivity) e do designer de recursos:
// só o que o app chama. O host (stubs/Host) cria a Application e a atividade MainLauncher como o Android faz.
using Android.OS;
using Android.Runtime;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            base.OnCreate();
            Current = this;
            IPlatformApplication.Current = this;
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        /// <summary>A janela do app que esta atividade mostra.</summary>
        public IWindow? MauiWindow { get; private set; }

        /// <summary>Quando a atividade cria a janela do app; o host a mostra.</summary>
        public static event Action<MauiAppCompatActivity, IWindow>? WindowCreated;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var app = MauiApplication.Current;
            MauiWindow = app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
            WindowCreated?.Invoke(this, MauiWindow);
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}
