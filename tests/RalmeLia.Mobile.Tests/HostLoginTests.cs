namespace RalmeLia.Mobile.Tests;

/// <summary>Login pelo app de verdade, rodando no host (stand-in do telefone).</summary>
public class HostLoginTests
{
    [Fact]
    public void LoginErrosMostramAlertaECertoAbreOConsoleELembraOsCampos()
    {
        string data;
        int port;
        using (var app = new AppSession())
        {
            (data, port) = (app.Data, app.Controller.Port);
            Assert.Equal("Conectar", app.Host.CurrentPage?.Title);
            app.Login(pass: "errada");
            Assert.Contains("senha errada", app.Answer());
            app.Run("set portEntry 1", "click Conectar");
            Assert.StartsWith("[alert] Erro", app.Answer());
            Assert.Equal("Conectar", app.Host.CurrentPage?.Title);

            app.Login(host: ""); // host vazio: 127.0.0.1
            Assert.True(app.Host.WaitFor(() => app.Host.CurrentPage is Views.ConsolePage), string.Join("\n", app.Host.Lines));
            Assert.Contains("[page] Console (ConsolePage)", app.Host.Lines);
        }

        using var again = new AppSession(data);
        Assert.Equal(("127.0.0.1", port.ToString(), "admin"),
            (again.View<Entry>("hostEntry").Text, again.View<Entry>("portEntry").Text, again.View<Entry>("userEntry").Text));
    }
}
