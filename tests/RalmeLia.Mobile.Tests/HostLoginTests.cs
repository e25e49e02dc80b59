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
            app.Login(host: "");
            Assert.StartsWith("[alert] Erro", app.Answer());
            Assert.Equal("Conectar", app.Host.CurrentPage?.Title);

            app.OpenConsole();
            Assert.Contains("[page] Console (ConsolePage)", app.Host.Lines);
        }

        using var again = new AppSession(data);
        Assert.Equal(("127.0.0.1", port.ToString(), "admin"),
            (again.View<Entry>("hostEntry").Text, again.View<Entry>("portEntry").Text, again.View<Entry>("userEntry").Text));
    }
}
