using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RalmeLia.Mobile.Services;

namespace RalmeLia.Mobile.Tests;

/// <summary>ConnectionService contra um socket aberto pelo teste em 127.0.0.1.</summary>
public class ConnectionServiceTests
{
    private static async Task<JsonElement> ReadFrame(NetworkStream ns)
    {
        var len = new byte[4];
        await ns.ReadExactlyAsync(len);
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(len)];
        await ns.ReadExactlyAsync(body);
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    private static async Task WriteFrame(NetworkStream ns, string json, byte[]? bin = null)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, body.Length);
        await ns.WriteAsync(len);
        await ns.WriteAsync(body);
        if (bin == null) return;
        BinaryPrimitives.WriteInt32BigEndian(len, bin.Length);
        await ns.WriteAsync(len);
        await ns.WriteAsync(bin);
    }

    private static async Task<(ConnectionService conn, NetworkStream server)> Login(string status)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var conn = new ConnectionService();
        var login = conn.ConnectAndLoginAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "admin", "1234", default);
        var server = (await listener.AcceptTcpClientAsync()).GetStream();
        listener.Stop();
        var auth = await ReadFrame(server);
        Assert.Equal("AUTH_LOGIN", auth.GetProperty("type").GetString());
        Assert.Equal("1234", auth.GetProperty("data").GetProperty("pass").GetString());
        // Um frame de outro tipo antes do STATUS é descartado.
        await WriteFrame(server, "{\"type\":\"PRINTSCREEN_BIN\",\"data\":{}}", new byte[] { 1, 2 });
        await WriteFrame(server, status);
        await login;
        return (conn, server);
    }

    [Fact]
    public async Task LoginThenListsArriveThroughTheReader()
    {
        var (conn, server) = await Login("{\"type\":\"STATUS\",\"data\":{\"ok\":true}}");
        var inputs = new TaskCompletionSource<IReadOnlyList<ConnectionService.InputItem>>();
        var frames = new TaskCompletionSource<(int, int, byte[])>();
        conn.InputsReceived += l => inputs.TrySetResult(l);
        conn.PrintscreenReceived += (w, h, b) => frames.TrySetResult((w, h, b));
        conn.StartReader(default);

        await conn.RequestInputsAsync();
        Assert.Equal("LISTAINPUTS_REQ", (await ReadFrame(server)).GetProperty("type").GetString());
        await WriteFrame(server, "{\"type\":\"LISTAINPUTS\",\"data\":[{\"nome\":\"Mapa\",\"tipo\":\"Web\",\"extra\":\"x\"},{\"Nome\":\"Cam\"},{}]}");
        await WriteFrame(server, "{\"type\":\"PRINTSCREEN_BIN\",\"data\":{\"w\":320,\"h\":180}}", new byte[] { 0xFF, 0xD8 });

        var list = await inputs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { "Mapa", "Cam", "(sem nome)" }, list.Select(i => i.Nome));
        Assert.Equal(("Web", "x", ""), (list[0].Tipo, list[0].Extra, list[0].Caminho));
        var (w, h, jpg) = await frames.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((320, 180, 2), (w, h, jpg.Length));
    }

    [Fact]
    public async Task WrongPasswordThrowsTheControllersMessage()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Login("{\"type\":\"STATUS\",\"data\":{\"ok\":false,\"msg\":\"senha errada\"}}"));
        Assert.Equal("senha errada", ex.Message);
    }

    [Fact]
    public async Task WindowCmdSendsWindowCmd()
    {
        var (conn, server) = await Login("{\"type\":\"STATUS\",\"data\":{\"ok\":true}}");
        await conn.WindowCmdAsync("move", 42, x: 10, y: 20);
        var f = await ReadFrame(server);
        Assert.Equal("WINDOW_CMD", f.GetProperty("type").GetString());
        var d = f.GetProperty("data");
        Assert.Equal(("move", 42L, 10, 20), (d.GetProperty("action").GetString(), d.GetProperty("handle").GetInt64(),
            d.GetProperty("x").GetInt32(), d.GetProperty("y").GetInt32()));
    }

    [Fact]
    public async Task BadHeaderStopsTheReaderWithAStatus()
    {
        var (conn, server) = await Login("{\"type\":\"STATUS\",\"data\":{\"ok\":true}}");
        var status = new TaskCompletionSource<string>();
        conn.StatusMsg += m => status.TrySetResult(m);
        conn.StartReader(default);
        await server.WriteAsync(new byte[] { 0, 0, 0, 0 });
        Assert.Equal("reader stopped: Header inválido.", await status.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
