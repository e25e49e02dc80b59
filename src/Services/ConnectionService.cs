using System.Net.Sockets;
using System.Text.Json;

namespace RalmeLia.Mobile.Services;

public sealed class ConnectionService : IAsyncDisposable, IDisposable
{
    private TcpClient? _tcp;
    private NetworkStream? _ns;
    private ProtocolV2? _proto;
    private CancellationTokenSource? _readerCts;

    public bool IsConnected => (_tcp?.Connected ?? false) && _ns != null && _proto != null;

    // eventos que o app consome
    public event Action<IReadOnlyList<InputItem>>? InputsReceived;
    public event Action<IReadOnlyList<DesktopItem>>? DesktopReceived;
    public event Action<IReadOnlyList<WindowItem>>? WindowsReceived;
    public event Action<string>? StatusMsg;
    public event Action<int, int, byte[]>? PrintscreenReceived;

    public async Task ConnectAndLoginAsync(string host, int port, string user, string pass, CancellationToken ct)
    {
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(host, port);
        _ns = _tcp.GetStream();
        _tcp.NoDelay = true;
        _proto = new ProtocolV2(_ns);

        await _proto.SendAsync("AUTH_LOGIN", new { user, pass }, ct);

        var r = await _proto.ReadUntilAsync("STATUS", ct);
        if (!(r.Data.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        {
            var msg = r.Data.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : "falha de login";
            throw new InvalidOperationException(msg ?? "falha de login");
        }

        StatusMsg?.Invoke("login ok");
    }

    public void StartReader(CancellationToken externalCt)
    {
        if (_readerCts != null) return;
        // O leitor vive com a conexão, não com a página: cancelado no meio de um frame ele
        // dessincronizaria o stream, e a página seguinte o acharia ainda rodando.
        var cts = _readerCts = new CancellationTokenSource();
        var ct = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                if (_proto == null) return;
                await foreach (var env in _proto.ReadLoop(ct))
                {
                    try
                    {
                        switch (env.Type)
                        {
                            case "STATUS":
                                if (env.Data.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String)
                                    StatusMsg?.Invoke(m.GetString() ?? "");
                                break;

                            case "LISTAINPUTS":
                            {
                                var list = new List<InputItem>();
                                foreach (var j in env.Data.EnumerateArray())
                                    list.Add(new InputItem(
                                        Get(j, "nome") is { Length: > 0 } n ? n :
                                                  (Get(j, "Nome") is { Length: > 0 } n2 ? n2 : "(sem nome)"),
                                        Get(j, "tipo"),
                                        Get(j, "extra"),
                                        Get(j, "caminho")
                                    ));
                                InputsReceived?.Invoke(list);
                                break;
                            }

                            case "LISTADESKTOP":
                            {
                                var list = new List<DesktopItem>();
                                foreach (var j in env.Data.EnumerateArray())
                                    list.Add(new DesktopItem(
                                        Get(j, "NomeArquivo"),
                                        Get(j, "Caminho"),
                                        Get(j, "Ext")
                                    ));
                                DesktopReceived?.Invoke(list);
                                break;
                            }

                            case "LISTAJANELAS":
                            {
                                var list = new List<WindowItem>();
                                foreach (var j in env.Data.EnumerateArray())
                                    list.Add(new WindowItem(
                                        Get(j, "titulo"),
                                        GetI(j, "x"), GetI(j, "y"), GetI(j, "w"), GetI(j, "h"),
                                        GetL(j, "handle")
                                    ));
                                WindowsReceived?.Invoke(list);
                                break;
                            }

                            case "PRINTSCREEN_BIN":
                            {
                                int w = env.Data.TryGetProperty("w", out var pw) && pw.ValueKind == JsonValueKind.Number ? pw.GetInt32() : 0;
                                int h = env.Data.TryGetProperty("h", out var ph) && ph.ValueKind == JsonValueKind.Number ? ph.GetInt32() : 0;
                                byte[] jpg = env.Bin;
                                if (jpg is { Length: > 0 })
                                    PrintscreenReceived?.Invoke(w, h, jpg);
                                break;
                            }
                            default: break;
                        }
                    }
                    catch (Exception ex)
                    {
                        StatusMsg?.Invoke($"parse error: {ex.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                StatusMsg?.Invoke($"reader stopped: {ex.Message}");
            }
            finally
            {
                // Só se ainda é o desta tarefa: um StartReader depois de StopReader já tem outro.
                if (_readerCts == cts) StopReader();
            }
        }, ct);
    }

    public void StopReader()
    {
        try { _readerCts?.Cancel(); } catch { }
        _readerCts?.Dispose();
        _readerCts = null;
    }

    // ---------- comandos ----------
    public Task RequestInputsAsync(CancellationToken ct = default)       => SendAsync("LISTAINPUTS_REQ", new { }, ct);
    public Task RequestDesktopAsync(CancellationToken ct = default)      => SendAsync("LISTADESKTOP_REQ", new { }, ct);
    public Task RequestWindowsAsync(CancellationToken ct = default)      => SendAsync("LISTAJANELAS_REQ", new { }, ct);

    public Task ExecInputAsync(string name, int x, int y, int w, int h, CancellationToken ct = default)
        => SendAsync("EXEC_INPUT", new { nome = name, w, h, x, y }, ct);

    public Task ExecArquivoAsync(string nome, CancellationToken ct = default)
        => SendAsync("EXEC_ARQUIVO", new { nome }, ct);

    public Task WindowCmdAsync(string action, long handle, int? x = null, int? y = null, int? w = null, int? h = null, CancellationToken ct = default)
        => SendAsync("WINDOW_CMD", new { action, handle, x, y, w, h }, ct);

    public Task StartPreviewAsync(int x, int y, int w, int h, int fps = 8, int quality = 80, CancellationToken ct = default)
        => SendAsync("PRINTSCREEN_START", new { x, y, w, h, fps, quality }, ct);

    public Task StopPreviewAsync(CancellationToken ct = default)
        => SendAsync("PRINTSCREEN_STOP", new { }, ct);

    public Task SetRegionAsync(int x, int y, int w, int h, int? fps = null, int? quality = null, CancellationToken ct = default)
        => SendAsync("PRINTSCREEN_SET", new { x, y, w, h, fps = fps ?? 10, quality = quality ?? 50 }, ct);

    public Task SendKeyAsync(string key, CancellationToken ct = default)
        => SendAsync("KEY_CMD", new { key }, ct);

    public Task SendAsync(string type, object? data = null, CancellationToken ct = default)
        => (_proto ?? throw new InvalidOperationException("não conectado")).SendAsync(type, data, ct);

    // ---------- util ----------
    private static string Get(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    private static int GetI(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    private static long GetL(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    // ---------- records ----------
    public sealed record InputItem(string Nome, string Tipo, string Extra, string Caminho);
    public sealed record DesktopItem(string NomeArquivo, string Caminho, string Ext);
    public sealed record WindowItem(string Titulo, int X, int Y, int W, int H, long Handle);

    public void Dispose()
    {
        StopReader();
        try { _ns?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        _ns = null; _tcp = null; _proto = null;
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
