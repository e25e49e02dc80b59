// Stand-in for the videowall controller PC (the app's server), written for running and testing the app here.
// Uso: dotnet run --project stubs/Controller -- <tcpPort> <httpPort> [dataFolder]
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 2 || !int.TryParse(args[0], out var tcpPort) || !int.TryParse(args[1], out var httpPort))
{
    Console.Error.WriteLine("uso: Controller <tcpPort> <httpPort> [dataFolder]");
    return 2;
}
var dataDir = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "data"));
var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "controller.json")))!;
var jsonOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

// Um "extra" relativo que aponta para um arquivo da pasta de dados vai como caminho absoluto.
foreach (var inp in cfg["inputs"]!.AsArray())
{
    var extra = (string?)inp!["extra"] ?? "";
    if (extra.Length > 0 && !Path.IsPathRooted(extra) && File.Exists(Path.Combine(dataDir, extra)))
        inp["extra"] = Path.Combine(dataDir, extra);
}

// JsonElement é imutável: seguro para várias conexões ao mesmo tempo.
var inputs = JsonSerializer.SerializeToElement(cfg["inputs"]);
var layouts = JsonSerializer.SerializeToElement(cfg["layouts"]);
var windows = JsonSerializer.SerializeToElement(cfg["windows"]);
string user = (string?)cfg["user"] ?? "", password = (string?)cfg["password"] ?? "";
var tela = File.ReadAllBytes(Path.Combine(dataDir, "tela.jpg"));
var (telaW, telaH) = JpegSize(tela);

var tcp = new TcpListener(IPAddress.Loopback, tcpPort);
tcp.Start();
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
http.Start();
Say($"Dados: {dataDir}");
Say($"Controller: TCP 127.0.0.1:{tcpPort}, HTTP 127.0.0.1:{httpPort}");

_ = Task.Run(async () =>
{
    while (true)
    {
        var ctx = await http.GetContextAsync();
        _ = Task.Run(() => ServeHttp(ctx));
    }
});
while (true)
{
    var client = await tcp.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeTcp(client));
}

async Task ServeTcp(TcpClient client)
{
    var ep = client.Client.RemoteEndPoint?.ToString();
    Say($"CONN aberta {ep}");
    var ns = client.GetStream();
    var gate = new SemaphoreSlim(1, 1);
    var authed = false;
    var fps = 10;
    CancellationTokenSource? frames = null;

    // Cada frame (JSON e, se houver, o binário) sai num único write, sob o lock.
    async Task Send(string type, object? data, byte[]? bin = null, CancellationToken ct = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new { type, data }, jsonOpts);
        var buf = new byte[4 + json.Length + (bin is null ? 0 : 4 + bin.Length)];
        BinaryPrimitives.WriteInt32BigEndian(buf, json.Length);
        json.CopyTo(buf, 4);
        if (bin is not null)
        {
            BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(4 + json.Length), bin.Length);
            bin.CopyTo(buf, 8 + json.Length);
        }
        await gate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested(); // nenhum frame depois do PRINTSCREEN_STOP
            await ns.WriteAsync(buf);
        }
        finally { gate.Release(); }
    }

    Task Frame(CancellationToken ct = default) => Send("PRINTSCREEN_BIN", new { w = telaW, h = telaH }, tela, ct);

    async Task FrameLoop(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Frame(ct);
                await Task.Delay(1000 / fps, ct);
            }
        }
        catch (Exception) { } // parado ou conexão caiu
    }

    void StopFrames() { frames?.Cancel(); frames = null; }

    try
    {
        var len = new byte[4];
        while (true)
        {
            await ns.ReadExactlyAsync(len);
            var n = BinaryPrimitives.ReadInt32BigEndian(len);
            if (n <= 0 || n > 16_000_000) throw new InvalidDataException($"tamanho inválido {n}");
            var body = new byte[n];
            await ns.ReadExactlyAsync(body);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
            var data = root.TryGetProperty("data", out var d) ? d : default;
            var cmd = type.ToUpperInvariant();

            if (cmd == "AUTH_LOGIN")
            {
                authed = Str(data, "user") == user && Str(data, "pass") == password;
                Say($"AUTH_LOGIN {Str(data, "user")} -> {(authed ? "ok" : "recusado")}");
                await Send("STATUS", authed ? new { ok = true, msg = "login ok" } : new { ok = false, msg = "Usuário ou senha inválidos" });
                continue;
            }
            if (!authed)
            {
                await Send("STATUS", new { ok = false, msg = "não autenticado" });
                continue;
            }

            Say($"CMD {type} {(data.ValueKind == JsonValueKind.Undefined ? "null" : JsonSerializer.Serialize(data, jsonOpts))}");
            switch (cmd)
            {
                case "LISTAINPUTS_REQ": await Send("LISTAINPUTS", inputs); break;
                case "LISTADESKTOP_REQ": await Send("LISTADESKTOP", layouts); break;
                case "LISTAJANELAS_REQ": await Send("LISTAJANELAS", windows); break;
                case "PRINTSCREEN_START":
                    StopFrames();
                    fps = Fps(data, 10);
                    await Send("STATUS", new { ok = true, msg = $"{type} ok" });
                    frames = new CancellationTokenSource();
                    _ = FrameLoop(frames.Token);
                    break;
                case "PRINTSCREEN_STOP":
                    StopFrames();
                    await Send("STATUS", new { ok = true, msg = $"{type} ok" });
                    break;
                case "PRINTSCREEN_SET": // a região é só registrada: a imagem é sempre a mesma
                    fps = Fps(data, fps);
                    await Send("STATUS", new { ok = true, msg = $"{type} ok" });
                    break;
                case "PRINTSCREEN_REQ":
                    await Send("STATUS", new { ok = true, msg = $"{type} ok" });
                    await Frame();
                    break;
                default:
                    await Send("STATUS", new { ok = true, msg = $"{type} ok" });
                    break;
            }
        }
    }
    catch (Exception ex)
    {
        if (ex is not EndOfStreamException) Say($"CONN erro {ep}: {ex.Message}");
    }
    finally
    {
        StopFrames();
        client.Dispose();
        Say($"CONN fechada {ep}");
    }
}

void ServeHttp(HttpListenerContext ctx)
{
    var raw = ctx.Request.RawUrl ?? "/";
    var q = raw.IndexOf('?');
    var path = q < 0 ? raw : raw[..q];
    string? name = null;
    if (ctx.Request.HttpMethod == "GET" && path.TrimEnd('/').Equals("/QX2/api/ezman", StringComparison.OrdinalIgnoreCase) && q >= 0)
        foreach (var part in raw[(q + 1)..].Split('&'))
        {
            var p = Uri.UnescapeDataString(part);
            if (p.StartsWith("!get==")) name = p[6..].Trim();
        }

    var dir = name is { Length: > 0 } && name == Path.GetFileName(name) && name is not ("." or "..")
        ? Path.Combine(dataDir, "jobs", name) : null;
    var res = ctx.Response;
    try
    {
        if (dir is null || !Directory.Exists(dir))
        {
            res.StatusCode = 404;
        }
        else
        {
            var ms = new MemoryStream();
            ZipFile.CreateFromDirectory(dir, ms, CompressionLevel.Optimal, includeBaseDirectory: false);
            res.ContentType = "application/zip";
            res.AddHeader("Content-Disposition", $"attachment; filename=\"{name}.zip\"");
            res.ContentLength64 = ms.Length;
            res.OutputStream.Write(ms.GetBuffer(), 0, (int)ms.Length);
        }
        Say($"HTTP {ctx.Request.HttpMethod} {raw} -> {res.StatusCode}");
    }
    catch (Exception ex) { Say($"HTTP erro {raw}: {ex.Message}"); }
    finally { try { res.Close(); } catch { } }
}

static void Say(string line)
{
    Console.WriteLine(line);
    Console.Out.Flush();
}

static string? Str(JsonElement e, string key) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static int Fps(JsonElement e, int fallback) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty("fps", out var v) && v.TryGetInt32(out var f) && f > 0
        ? Math.Min(f, 30) : fallback;

// Largura/altura lidas do marcador SOF0/SOF1/SOF2 do JPEG.
static (int W, int H) JpegSize(byte[] b)
{
    for (var i = 2; i + 8 < b.Length && b[i] == 0xFF;)
    {
        var m = b[i + 1];
        if (m == 0xFF) { i++; continue; }
        if (m is 0xC0 or 0xC1 or 0xC2)
            return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        i += 2 + (b[i + 2] << 8 | b[i + 3]);
    }
    throw new InvalidDataException("tela.jpg: JPEG sem marcador SOF");
}
