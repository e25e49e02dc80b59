// Stand-in da API Android (Android.App, Android.Content, Android.OS, Android.Runtime, Android.Net, Java.IO):
// só os membros que o app chama, para compilar e rodar sem o workload Android.
namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

    public class Context
    {
        /// <summary>Sem sistema Android: a atividade pedida é só anunciada na saída.</summary>
        public virtual void StartActivity(Intent intent)
            => Console.WriteLine($"[android] StartActivity {intent.Action} {intent.Data} {intent.Flags}");
    }

    public class ContextWrapper : Context { }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public Intent(string action) => Action = action;
        public string Action { get; }
        public Android.Net.Uri? Data { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Intent SetData(Android.Net.Uri? data) { Data = data; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        private readonly string _text;
        private Uri(string text) => _text = text;
        public static Uri FromFile(Java.IO.File file) => new("file://" + file.AbsolutePath);
        public override string ToString() => _text;
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Runtime;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    public class Application : ContextWrapper
    {
        private static Context? _context;

        protected Application() { }
        protected Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        /// <summary>O contexto do processo: a Application criada pelo host.</summary>
        public static Context Context => _context ??= new Context();

        public virtual void OnCreate() => _context = this;
    }

    public class Activity : ContextWrapper
    {
        protected virtual void OnCreate(Bundle? savedInstanceState) { }

        /// <summary>Chamado pelo host (no Android, pelo sistema) ao iniciar a atividade.</summary>
        public void PerformCreate(Bundle? savedInstanceState) => OnCreate(savedInstanceState);
    }
}
