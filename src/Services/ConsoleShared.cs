using System.Net;
using System.Net.Sockets;

namespace RalmeLia.Mobile.Services;

/// <summary>
/// Partes do console compartilhadas fora da página: o log da página aberta e o host que escuta
/// os clientes da controladora (uma linha de texto por mensagem).
/// </summary>
public static class ConsoleShared
{
    private static Action<string>? _log;
    private static Action? _clear;
    private static TcpListener? _listener;

    /// <summary>Cada linha recebida de um cliente do host (em thread de fundo).</summary>
    public static event Action<string?>? RawLineReceived;

    /// <summary>Porta do host (configuração "ConsoleHostPort").</summary>
    private static int HostPort => Preferences.Get("ConsoleHostPort", 4600);

    /// <summary>Liga o log da página aberta.</summary>
    public static void Attach(Action<string> log, Action clear) { _log = log; _clear = clear; }

    public static void OnInfo(string text) => _log?.Invoke(text);

    public static void Clear() => _clear?.Invoke();

    /// <summary>Inicia uma vez o listener TCP; cada cliente é lido linha a linha.</summary>
    public static Task StartHostAsync()
    {
        if (_listener != null) return Task.CompletedTask;
        var listener = _listener = new TcpListener(IPAddress.Any, HostPort);
        return Task.Run(async () =>
        {
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var reader = new StreamReader(client.GetStream());
                    string? line;
                    while ((line = await reader.ReadLineAsync()) != null)
                        RawLineReceived?.Invoke(line);
                    client.Dispose();
                });
            }
        });
    }
}
