using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RalmeLia.Host;
using Xunit;

namespace RalmeLia.Mobile.Tests;

/// <summary>Login pelo app de verdade, rodando no host (stand-in do telefone) contra um controlador mínimo.</summary>
public class HostLoginTests
{
    /// <summary>Controlador mínimo: lê um quadro (AUTH_LOGIN) e responde STATUS conforme a senha.</summary>
    private static async Task Serve(TcpListener listener, string password)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var ns = client.GetStream();
            var len = new byte[4];
            await ns.ReadExactlyAsync(len);
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(len)];
            await ns.ReadExactlyAsync(body);
            var data = JsonDocument.Parse(body).RootElement.GetProperty("data");
            bool ok = data.GetProperty("pass").GetString() == password;
            var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new { type = "STATUS", data = new { ok, msg = ok ? "login ok" : "senha errada" } }));
            BinaryPrimitives.WriteInt32BigEndian(len, reply.Length);
            await ns.WriteAsync(len);
            await ns.WriteAsync(reply);
            if (ok) await Task.Delay(Timeout.Infinite); // mantém a conexão do app aberta
        }
    }

    private static (PhoneHost Host, int Port, TcpListener Listener) Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Serve(listener, "1234");
        var host = new PhoneHost(TextWriter.Null);
        host.Start(Directory.CreateTempSubdirectory("ralmelia-host-").FullName);
        return (host, ((IPEndPoint)listener.LocalEndpoint).Port, listener);
    }

    private static void Login(PhoneHost host, int port, string pass)
    {
        foreach (var cmd in new[] { "set hostEntry 127.0.0.1", $"set portEntry {port}", "set userEntry admin", $"set passEntry {pass}" })
            Assert.DoesNotContain(host.Run(cmd), l => l.StartsWith("[erro]"));
        host.Run("click Conectar");
    }

    [Fact]
    public void SenhaErrada_MostraAlertaDoApp()
    {
        var (host, port, listener) = Start();
        using (host)
        {
            Assert.Equal("Conectar", host.CurrentPage?.Title);
            Login(host, port, "errada");
            Assert.True(host.WaitFor(() => host.Alert != null), "nenhum alerta");
            Assert.Contains("senha errada", host.Alert);
            host.Run("answer OK");
            Assert.Null(host.Alert);
            Assert.Equal("Conectar", host.CurrentPage?.Title);
        }
        listener.Stop();
    }

    [Fact]
    public void SenhaCerta_AbreOConsole()
    {
        var (host, port, listener) = Start();
        using (host)
        {
            Login(host, port, "1234");
            Assert.True(host.WaitFor(() => host.CurrentPage?.Title == "Console"), string.Join("\n", host.Lines));
            Assert.Equal("ConsolePage", host.CurrentPage!.GetType().Name);
            Assert.Contains("[page] Console (ConsolePage)", host.Lines);
        }
        listener.Stop();
    }
}
