using Microsoft.Maui.Controls;
using RalmeLia.Host;

namespace RalmeLia.Mobile.Tests;

/// <summary>O app de verdade no host (stand-in do telefone), contra a FakeController.</summary>
public sealed class AppSession : IDisposable
{
    public FakeController Controller { get; }
    public PhoneHost Host { get; } = new(TextWriter.Null);
    public string Data { get; }

    public AppSession(string? data = null, FakeController? controller = null)
    {
        Controller = controller ?? new FakeController();
        Data = data ?? Directory.CreateTempSubdirectory("ralmelia-app-").FullName;
        Host.Start(Data);
    }

    public IReadOnlyList<string> Run(params string[] commands) => commands.SelectMany(Host.Run).ToList();

    public void Login(string pass = "1234", string host = "127.0.0.1") =>
        Run($"set hostEntry {host}", $"set portEntry {Controller.Port}", "set userEntry admin", $"set passEntry {pass}", "click Conectar");

    /// <summary>Loga e espera o console com as listas recebidas.</summary>
    public void OpenConsole()
    {
        Login();
        Assert.True(Host.WaitFor(() => Host.CurrentPage is Views.ConsolePage p && p.FindByName<CollectionView>("WindowsView").ItemsSource is System.Collections.IList { Count: > 0 }),
            string.Join("\n", Host.Lines));
    }

    public string Show() => string.Join("\n", Host.Run("show"));

    public T View<T>(string name) where T : Element => Host.Invoke(() => Host.CurrentPage!.FindByName<T>(name));

    /// <summary>Espera o alerta e o responde; devolve a sua linha.</summary>
    public string Answer(string button = "OK")
    {
        Assert.True(Host.WaitFor(() => Host.Alert != null), "nenhum alerta: " + string.Join("\n", Host.Lines));
        var alert = Host.Alert!;
        Host.Run("answer " + button);
        return alert;
    }

    public void Dispose()
    {
        Host.Dispose();
        Controller.Dispose();
    }
}
