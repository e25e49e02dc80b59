using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RalmeLia.Mobile.Tests;

/// <summary>
/// Controladora mínima para os testes: ProtocolV2 em 127.0.0.1 (porta livre), login admin/1234,
/// listas fixas, um PRINTSCREEN_BIN a cada PRINTSCREEN_START/REQ, STATUS "TIPO ok" aos outros
/// comandos; guarda cada comando recebido.
/// </summary>
public sealed class FakeController : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentBag<TcpClient> _clients = new();
    public ConcurrentQueue<(string Type, JsonElement Data)> Received { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    // Cabeçalho JPEG com SOF0 de 320x180: o bastante para o BitmapFactory do stub.
    public static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0xB4, 0x01, 0x40, 0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9 };

    // Arquivo local do input "Foto" (Imagem), para a pré-visualização.
    public static readonly string FotoPath = Path.Combine(Path.GetTempPath(), "ralmelia-foto.jpg");

    public FakeController()
    {
        File.WriteAllBytes(FotoPath, Jpeg);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _clients.Add(client);
                _ = Task.Run(() => Serve(client.GetStream()));
            }
        });
    }

    public IEnumerable<JsonElement> Commands(string type) => Received.Where(r => r.Type == type).Select(r => r.Data);

    private async Task Serve(NetworkStream ns)
    {
        var len = new byte[4];
        try
        {
            while (true)
            {
                await ns.ReadExactlyAsync(len);
                var body = new byte[BinaryPrimitives.ReadInt32BigEndian(len)];
                await ns.ReadExactlyAsync(body);
                var root = JsonDocument.Parse(body).RootElement.Clone();
                var type = root.GetProperty("type").GetString()!;
                var data = root.GetProperty("data");
                Received.Enqueue((type, data));
                switch (type)
                {
                    case "AUTH_LOGIN":
                        bool ok = data.GetProperty("pass").GetString() == "1234";
                        await Send(ns, "STATUS", new { ok, msg = ok ? "login ok" : "senha errada" });
                        break;
                    case "LISTAINPUTS_REQ":
                        await Send(ns, "LISTAINPUTS", new object[]
                        {
                            new { nome = "Portal", tipo = "Web", extra = "http://portal", caminho = "" },
                            new { nome = "SCADA", tipo = "Aplicação", extra = "", caminho = "scada.exe" },
                            new { nome = "Foto", tipo = "Imagem", extra = FotoPath, caminho = "" },
                            new { nome = "Mapa", tipo = "Imagem", extra = "/nao/existe/mapa.jpg", caminho = "" },
                        });
                        break;
                    case "LISTADESKTOP_REQ":
                        await Send(ns, "LISTADESKTOP", new object[]
                        {
                            new { NomeArquivo = "Manhã", Caminho = "m.vwl", Ext = ".vwl" },
                            new { NomeArquivo = "Noite", Caminho = "n.vwl", Ext = ".vwl" },
                        });
                        break;
                    case "LISTAJANELAS_REQ":
                        await Send(ns, "LISTAJANELAS", new object[] { new { titulo = "SCADA", x = 0, y = 0, w = 1920, h = 1080, handle = 7 } });
                        break;
                    case "PRINTSCREEN_START" or "PRINTSCREEN_REQ":
                        await Send(ns, "PRINTSCREEN_BIN", new { w = 320, h = 180 }, Jpeg);
                        break;
                    default:
                        await Send(ns, "STATUS", new { ok = true, msg = type + " ok" });
                        break;
                }
            }
        }
        catch (Exception) { } // cliente fechou
    }

    // Um frame (JSON e, se houver, o binário) num único write; cada conexão é servida em sequência.
    private static async Task Send(NetworkStream ns, string type, object data, byte[]? bin = null)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new { type, data });
        var frame = new byte[4 + json.Length + (bin == null ? 0 : 4 + bin.Length)];
        BinaryPrimitives.WriteInt32BigEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        if (bin != null)
        {
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4 + json.Length), bin.Length);
            bin.CopyTo(frame, 8 + json.Length);
        }
        await ns.WriteAsync(frame);
    }

    /// <summary>Derruba as conexões abertas (RST), como uma rede que cai.</summary>
    public void Drop()
    {
        foreach (var c in _clients) { c.Client.LingerState = new LingerOption(true, 0); c.Close(); }
    }

    public void Dispose() => _listener.Stop();
}
