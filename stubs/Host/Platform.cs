// Stand-in do telefone (aparelho Android + plataforma MAUI), para rodar e testar o app aqui:
// handlers da janela, das páginas e das imagens, serviços da janela (diálogos), tamanhos de fonte
// nomeados e as partes de plataforma do Essentials (Preferences, Clipboard, FileSystem, Launcher).
#pragma warning disable CS0612 // IFontNamedSizeService e NamedSize: obsoletos, mas o FontSize="Small" do XAML ainda os usa
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Android.Graphics;
using Android.Widget;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;
using IImage = Microsoft.Maui.IImage;

namespace RalmeLia.Host;

// Handler da janela: só leva o MauiContext (serviços da janela) ao MAUI.
public sealed class WindowHandler() : ElementHandler<IWindow, object>(
    new PropertyMapper<IWindow, WindowHandler>(), new CommandMapper<IWindow, WindowHandler>())
{
    protected override object CreatePlatformElement() => new();
}

// Handler de página; numa NavigationPage conclui cada navegação pedida, como a plataforma.
public sealed class PageHandler : ViewHandler<IView, object>
{
    private static readonly CommandMapper<IView, PageHandler> Commands = new()
    {
        [nameof(IStackNavigation.RequestNavigation)] = (h, v, arg) =>
        {
            var stack = ((NavigationRequest)arg!).NavigationStack;
            foreach (var page in stack) h.Host.Attach(page as Element);
            ((IStackNavigationView)v).NavigationFinished(stack);
        }
    };

    public PageHandler(PhoneHost host) : base(new PropertyMapper<IView, PageHandler>(), Commands) => Host = host;
    public PhoneHost Host { get; }
    protected override object CreatePlatformView() => new();
}

// Handler de Image cujo PlatformView é o ImageView do Android; carrega FileImageSource.
public sealed class ImageHandler : ViewHandler<IImage, ImageView>
{
    private static readonly PropertyMapper<IImage, ImageHandler> Map = new()
    {
        [nameof(IImage.Source)] = (h, img) => h.Load(img.Source as IFileImageSource)
    };

    private readonly PhoneHost _host;
    private long _lastPrint;
    private (int, int) _lastSize;

    public ImageHandler(PhoneHost host, string name) : base(Map) { _host = host; Name = name; }
    public string Name { get; }
    // Quantos bitmaps o app já pôs neste ImageView.
    public int Frames { get; private set; }

    protected override ImageView CreatePlatformView()
    {
        var iv = new ImageView(Android.App.Application.Context);
        iv.Layout(0, 0, _host.ViewW, _host.ViewH);
        iv.BitmapChanged += (_, _) =>
        {
            if (iv.Bitmap is not { } bmp) return;
            Frames++;
            // Um [image] por mudança de tamanho ou por segundo: o preview chega a 10 quadros/s.
            if ((bmp.Width, bmp.Height) == _lastSize && Environment.TickCount64 - _lastPrint < 1000) return;
            (_lastSize, _lastPrint) = ((bmp.Width, bmp.Height), Environment.TickCount64);
            _host.Emit($"[image] {Name} {bmp.Width}x{bmp.Height}");
        };
        return iv;
    }

    private void Load(IFileImageSource? src)
    {
        if (src == null || PlatformView == null) return;
        var bytes = File.Exists(src.File) ? File.ReadAllBytes(src.File) : [];
        var bmp = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
        if (bmp == null) _host.Emit($"[image] {Name} sem imagem: {src.File}");
        else PlatformView.SetImageBitmap(bmp);
    }
}

// Serviços da janela: os do app, mais os diálogos do host pelas chaves que o AlertManager procura.
public sealed class WindowServices(IServiceProvider app, PhoneHost host) : IKeyedServiceProvider
{
    public object? GetService(Type type) => app.GetService(type);

    public object? GetKeyedService(Type type, object? key) => key switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => host.AlertHandler,
        "Microsoft.Maui.Controls.DisplayActionSheet" => host.ActionSheetHandler,
        "Microsoft.Maui.Controls.DisplayPrompt" => host.PromptHandler,
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(type, key)
    };

    public object GetRequiredKeyedService(Type type, object? key)
        => GetKeyedService(type, key) ?? throw new InvalidOperationException($"sem serviço {type} '{key}'");
}

// Partes de plataforma do Essentials, entregues pelos setters internos (reflexão).
public static class Essentials
{
    public static void Install(PhoneHost host, string data)
    {
        Set(typeof(Preferences), "SetDefault", new JsonPreferences(System.IO.Path.Combine(data, "preferences.json")));
        Set(typeof(Clipboard), "SetDefault", new MemoryClipboard(host));
        Set(typeof(FileSystem), "SetCurrent", new DataFileSystem(data));
        Set(typeof(Launcher), "SetDefault", new PrintLauncher(host));
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new NamedSizes()); // FontSize="Small" no XAML
    }

    private static void Set(Type facade, string setter, object impl)
        => facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [impl]);

    // Preferences num arquivo JSON: { sharedName ("" = padrão): { chave: valor } }.
    private sealed class JsonPreferences(string file) : IPreferences
    {
        private readonly Dictionary<string, Dictionary<string, string>> _all = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))! : new();

        private T Use<T>(string? shared, Func<Dictionary<string, string>, T> use, bool save = true)
        {
            lock (_all)
            {
                var result = use(_all.TryGetValue(shared ?? "", out var d) ? d : _all[shared ?? ""] = new());
                if (save) File.WriteAllText(file, JsonSerializer.Serialize(_all, new JsonSerializerOptions { WriteIndented = true }));
                return result;
            }
        }

        public bool ContainsKey(string key, string? sharedName) => Use(sharedName, d => d.ContainsKey(key), false);
        public void Remove(string key, string? sharedName) => Use(sharedName, d => d.Remove(key));
        public void Clear(string? sharedName) => Use(sharedName, d => { d.Clear(); return 0; });
        public void Set<T>(string key, T value, string? sharedName)
            => Use(sharedName, d => value is null ? d.Remove(key) : (d[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!) != null);

        public T Get<T>(string key, T defaultValue, string? sharedName) => Use(sharedName, d =>
        {
            try { return d.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
        }, false);
    }

    // Tamanhos nomeados de fonte (sp) como os do Android.
    private sealed class NamedSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small or NamedSize.Caption => 12, NamedSize.Medium => 18,
            NamedSize.Large => 22, NamedSize.Body or NamedSize.Subtitle => 16, NamedSize.Title => 24, _ => 14
        };
    }

    private sealed class MemoryClipboard(PhoneHost host) : IClipboard
    {
        private string? _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task<string?> GetTextAsync() => Task.FromResult(_text);

        public Task SetTextAsync(string? text)
        {
            _text = text;
            host.Emit($"[clipboard] {text}");
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    private sealed class DataFileSystem : IFileSystem
    {
        public DataFileSystem(string data)
        {
            AppDataDirectory = Directory.CreateDirectory(System.IO.Path.Combine(data, "app")).FullName;
            CacheDirectory = Directory.CreateDirectory(System.IO.Path.Combine(data, "cache")).FullName;
        }

        public string AppDataDirectory { get; }
        public string CacheDirectory { get; }
        private static string Package(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, name);
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Package(filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Package(filename)));
    }

    private sealed class PrintLauncher(PhoneHost host) : ILauncher
    {
        private Task<bool> Open(object what) { host.Emit($"[launcher] {what}"); return Task.FromResult(true); }
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Open(uri);
        public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath ?? "");
        public Task<bool> TryOpenAsync(Uri uri) => Open(uri);
    }
}
