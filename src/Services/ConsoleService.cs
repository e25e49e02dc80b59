using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using RalmeLia.Mobile.Models;

namespace RalmeLia.Mobile.Services;

/// <summary>
/// Estado do console que sobrevive à página (singleton): modo, grid e seleções do videowall,
/// e o processamento da hotfolder (ezMan).
/// </summary>
public sealed class ConsoleService
{
    public static ConsoleService Instance { get; } = new();

    private ConsoleService() { }

    // ── Estado do videowall (guardado em memória) ──

    public sealed record GridSize(int H, int V);

    public sealed class ConsoleState
    {
        public string SelectedMode { get; init; } = "1x1";
        public GridSize Grid { get; init; } = new(2, 2);
        public List<string> SelectedDesktops { get; init; } = new();
        public List<string> SelectedWindowObjs { get; init; } = new();
    }

    private readonly object _stateLock = new();
    private ConsoleState _state = new();

    public Task SetMode(string mode)
    {
        lock (_stateLock) _state = With(mode: mode);
        return Task.CompletedTask;
    }

    public Task<bool> SetResolution(int h, int v)
    {
        if (h <= 0 || v <= 0) return Task.FromResult(false);
        lock (_stateLock) _state = With(grid: new GridSize(h, v));
        return Task.FromResult(true);
    }

    public Task SetSelDesktops(IEnumerable<string> ids)
    {
        lock (_stateLock) _state = With(desktops: ids.ToList());
        return Task.CompletedTask;
    }

    public Task SetSelWindows(IEnumerable<string> ids)
    {
        lock (_stateLock) _state = With(windows: ids.ToList());
        return Task.CompletedTask;
    }

    public Task<ConsoleState> GetState()
    {
        lock (_stateLock) return Task.FromResult(With());
    }

    // Cópia do estado com o que mudou; as listas são copiadas para o chamador não alterar o estado.
    private ConsoleState With(string? mode = null, GridSize? grid = null, List<string>? desktops = null, List<string>? windows = null)
        => new()
        {
            SelectedMode = mode ?? _state.SelectedMode,
            Grid = grid ?? _state.Grid,
            SelectedDesktops = new(desktops ?? _state.SelectedDesktops),
            SelectedWindowObjs = new(windows ?? _state.SelectedWindowObjs)
        };

    // ── Hotfolder (ezMan) ──

    public sealed record ZipInfo(string? Nome, int PagAll, int KbPrgAll, int KaPrgAll, int KmPrgAll,
                                 int YPrgAll, int CPrgAll, int MPrgAll);

    /// <summary>Pausa entre arquivos, para Pausar/Parar serem perceptíveis.</summary>
    private const int AtrasoPorArquivoMs = 300;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public string PastaOrigem => Preferences.Get("PastaOrigem", Path.Combine(FileSystem.AppDataDirectory, "hotfolder", "origem"));
    public string PastaSaida => Preferences.Get("PastaSaida", Path.Combine(FileSystem.AppDataDirectory, "hotfolder", "saida"));

    // Coleções: alteradas só na thread principal (ver NaUi).
    public ObservableCollection<ResultadoArquivo> ResultadoLista { get; } = new();
    public Dictionary<string, List<ResultadoArquivo>> ResultadoPorPasta { get; } = new();
    public List<string> ResultadoLog { get; } = new();

    public int PosFeitos { get; set; }
    public int DefeitosDetectados { get; set; }
    private volatile bool _processando, _pausado;
    public bool IsProcessing { get => _processando; set => _processando = value; }
    public bool Pausado { get => _pausado; set => _pausado = value; }
    public string PedidoAtual { get; set; } = "";
    public string PedidosPendentes { get; set; } = "";
    public string PaginaAtualFone { get; set; } = "";

    // Não há API de GPU aqui: o processamento (cópia + verificação) roda na CPU.
    public IReadOnlyList<string> GpusDisponiveis { get; } = ["CPU"];
    public string? GpuSelecionada { get; set; }

    public void ResetarEstadoParaProcessamento()
    {
        PosFeitos = 0;
        DefeitosDetectados = 0;
        ResultadoLog.Clear();
        PedidoAtual = PedidosPendentes = "";
        Pausado = false;
    }

    /// <summary>Recarrega a lista com as imagens da pasta de saída (inclui subpastas por pedido).</summary>
    public async Task CarregarArquivosPastaAsync()
    {
        string pasta = PastaSaida;
        var arquivos = await Task.Run(() => Directory.Exists(pasta)
            ? Directory.GetFiles(pasta, "*", SearchOption.AllDirectories).Where(Suportado).Order(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>());
        await NaUi(() =>
        {
            ResultadoLista.Clear();
            ResultadoPorPasta.Clear();
            foreach (var a in arquivos) Adicionar(a);
        });
    }

    /// <summary>Baixa o ZIP do QX2 para destDir; null em qualquer falha.</summary>
    public async Task<string?> BaixarArquivoAsync(string url, string destDir)
    {
        try
        {
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            string zip = Path.Combine(destDir, "ezman.zip");
            await using (var f = File.Create(zip)) await resp.Content.CopyToAsync(f);
            return zip;
        }
        catch { return null; }
    }

    /// <summary>Lê os contadores "Chave=Valor" do RGIP.txt do ZIP; null sem RGIP.txt ou ZIP ilegível.</summary>
    public ZipInfo? LerContadoresRgip(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var entrada = zip.Entries.FirstOrDefault(e => e.Name.Equals("RGIP.txt", StringComparison.OrdinalIgnoreCase));
            if (entrada == null) return null;
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var r = new StreamReader(entrada.Open(), Encoding.UTF8))
                for (string? l; (l = r.ReadLine()) != null;)
                    if (l.IndexOf('=') is int i and > 0) v[l[..i].Trim()] = l[(i + 1)..].Trim();
            int N(string k) => v.TryGetValue(k, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
            return new ZipInfo(v.GetValueOrDefault("Nome"), N("PagAll"), N("KbPrgAll"), N("KaPrgAll"), N("KmPrgAll"),
                               N("YPrgAll"), N("CPrgAll"), N("MPrgAll"));
        }
        catch { return null; }
    }

    /// <summary>Extrai só .jpg/.jpeg/.tif/.tiff, sem as pastas do ZIP; devolve quantos.</summary>
    public int ExtrairZipParaHotfolder(string zipPath, string destDir)
    {
        Directory.CreateDirectory(destDir);
        using var zip = ZipFile.OpenRead(zipPath);
        int qtd = 0;
        foreach (var e in zip.Entries.Where(e => Suportado(e.Name)))
        {
            e.ExtractToFile(Path.Combine(destDir, e.Name), overwrite: true);
            qtd++;
        }
        return qtd;
    }

    /// <summary>
    /// Processa, em ordem de nome, as imagens do pedido (pasta, ou um arquivo): legíveis vão para htOK
    /// (em subpasta do pedido se usarSubpastas), as demais para htNOK ("defeitos" dentro dela se for a
    /// origem, para não realimentar o pedido). Para quando IsProcessing é desligado.
    /// </summary>
    public async Task ProcessarAsync(string caminhoEzman, string htOrigem, string htSaida, bool usarSubpastas,
                                     string htOK, string htNOK, Action<string>? onLog, string? gpu)
    {
        IsProcessing = true;
        try
        {
            bool ehPasta = Directory.Exists(caminhoEzman);
            if (!ehPasta && !(File.Exists(caminhoEzman) && Suportado(caminhoEzman)))
                throw new FileNotFoundException($"Pedido ezMan não encontrado: {caminhoEzman}");
            string pedido = ehPasta ? Path.GetFileName(Path.TrimEndingDirectorySeparator(caminhoEzman))
                                    : Path.GetFileNameWithoutExtension(caminhoEzman);
            var arquivos = ehPasta
                ? Directory.GetFiles(caminhoEzman).Where(Suportado).Order(StringComparer.OrdinalIgnoreCase).ToList()
                : [caminhoEzman];
            string destOk = usarSubpastas ? Path.Combine(htOK, pedido) : htOK;
            string destNok = MesmaPasta(htNOK, htOrigem) ? Path.Combine(htNOK, "defeitos") : htNOK;
            PedidoAtual = pedido;
            PedidosPendentes = arquivos.Count.ToString();
            int ok = 0;
            for (int i = 0; i < arquivos.Count; i++)
            {
                await Task.Delay(AtrasoPorArquivoMs).ConfigureAwait(false);
                while (Pausado && IsProcessing) await Task.Delay(100).ConfigureAwait(false);
                if (!IsProcessing) break;

                string nome = Path.GetFileName(arquivos[i]);
                bool bom = ImagemLegivel(arquivos[i]);
                string dest = Path.Combine(bom ? destOk : destNok, nome);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(arquivos[i], dest, overwrite: true);
                if (bom) PosFeitos = ++ok; else DefeitosDetectados++;
                PedidosPendentes = (arquivos.Count - i - 1).ToString();
                string linha = (bom ? "OK " : "DEFEITO ") + nome;
                await NaUi(() => { if (bom) Adicionar(dest); ResultadoLog.Add(linha); }).ConfigureAwait(false);
                onLog?.Invoke(linha);
            }
        }
        finally
        {
            IsProcessing = Pausado = false;
        }
    }

    private static bool Suportado(string nome) =>
        Path.GetExtension(nome).ToLowerInvariant() is ".jpg" or ".jpeg" or ".tif" or ".tiff";

    private static bool MesmaPasta(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.Ordinal);

    /// <summary>Sem biblioteca de imagem: legível = assinatura JPEG (FF D8 FF) ou TIFF (II*\0 / MM\0*).</summary>
    private static bool ImagemLegivel(string arq)
    {
        Span<byte> b = stackalloc byte[4];
        using (var f = File.OpenRead(arq))
            if (f.ReadAtLeast(b, 4, throwOnEndOfStream: false) < 4) return false;
        return b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF || b.SequenceEqual("II*\0"u8) || b.SequenceEqual("MM\0*"u8);
    }

    private void Adicionar(string caminho)
    {
        if (ResultadoLista.Any(r => r.CaminhoSaida == caminho)) return;
        var item = new ResultadoArquivo(Path.GetFileName(caminho), Path.GetExtension(caminho).ToLowerInvariant(), caminho);
        ResultadoLista.Add(item);
        string pasta = Path.GetDirectoryName(caminho)!;
        if (!ResultadoPorPasta.TryGetValue(pasta, out var lista)) ResultadoPorPasta[pasta] = lista = new();
        lista.Add(item);
    }

    // A lista está ligada a um CollectionView: muda na thread principal; sem app/dispatcher (testes), direto.
    private static Task NaUi(Action acao)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || !d.IsDispatchRequired) { acao(); return Task.CompletedTask; }
        return d.DispatchAsync(acao);
    }
}
