using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;   // Async/Task usado para chamadas ao serviço e atualização de estado
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using RalmeLia.Mobile.Services;
using IOPath = System.IO.Path;

namespace RalmeLia.Mobile.Views;

public partial class ConsolePage : ContentPage
{
    bool _mode22;
    const int TileW = 1920, TileH = 1080;
    private readonly ConnectionService _conn;
    private CancellationTokenSource _cts;

    // CONFIG (reg_key -> reg_value) carregado do servidor
    private Dictionary<string, string> _config = new();

    // Inputs divididos em grupos
    private readonly ObservableCollection<InputGroup> _inputGroups = new();
    private readonly ObservableCollection<ConnectionService.DesktopItem> _desktop = new();
    private readonly ObservableCollection<ConnectionService.WindowItem> _windows = new();
    private InputRow _selectedInput;
    private ConnectionService.DesktopItem _selectedLayout;
    private ConnectionService.WindowItem  _selectedWindow;

    private CancellationTokenSource? _hostPollCts;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private List<string> _lastSelectedDesktopIds = new();
    private List<string> _lastSelectedWindowIds = new();
    private List<string> _lastSelectedWindows = new();

    public ConsolePage(ConnectionService conn)
    {
        InitializeComponent(); // Expande componentes XAML (controles referenciados)
        _conn = conn;

        // Itens ; permanece padrão
        InputsView.ItemsSource = _inputGroups;
        DesktopView.ItemsSource = _desktop;
        WindowsView.ItemsSource = _windows;
        InputsView.GroupHeaderTemplate = new DataTemplate(CreateGroupHeader);
        WindowsView.ItemTemplate = CreateWindowItemTemplate();
        DesktopView.ItemTemplate = CriarTemplateArquivo();

        BuildTiles();

        // Registra converter de recurso para uso nos bindings em XAML
        if (Resources == null) Resources = new ResourceDictionary();
        Resources["BoolToColor"] = new BoolToColorConverter();

        // Sent without awaiting, so the constructor does not wait for it and its failure is
        // not observed.
        _ = _conn.SendAsync("python", string.Empty); // Envia um heartbeat 'python' para avisar a console

        ConsoleShared.Attach(Log, () => LogPanel.Children.Clear());
        ConsoleShared.OnInfo("Console opened");

        TxtHotfolder.Text = _svc.PastaSaida;
        LstArquivos.ItemsSource = _svc.ResultadoLista;
        LstArquivos.ItemTemplate = CriarTemplateArquivo();
        // Registra no NavigationGuard para avisar ao sair.
        NavigationGuard.Register(this);
    }

    private async void OnOpenPreview(object sender, EventArgs e)
    {
        try
        {
            if (_selectedInput == null || string.IsNullOrWhiteSpace(_selectedInput.Extra))
            {
                await DisplayAlert("Pré-visualização", "Selecione um arquivo primeiro.", "OK");
                return;
            }

            var path = ResolveLocalPath(_selectedInput.Extra);
            if (string.IsNullOrWhiteSpace(path))
            {
                await DisplayAlert("Pré-visualização", "O caminho do Extra não é um caminho local válido.", "OK");
                return;
            }

            var exists = File.Exists(path);
            Log($"… tentativa de abrir: {path} | existe? {exists}");

            // An absolute path that is missing falls back to a path relative to the app directory.
            // Combine returns Extra unchanged when Extra is already rooted.
            if (!exists)
            {
                // tenta relativo ao AppDir como último recurso
                var baseDir = AppContext.BaseDirectory;
                var candidate = IOPath.Combine(baseDir, _selectedInput.Extra);
                var exists2 = File.Exists(candidate);
                Log($"… tentativa alternativa: {candidate} | existe? {exists2}");

                if (exists2)
                    path = candidate;
                else
                {
                    await DisplayAlert("Pré-visualização", $"Arquivo não encontrado:\n{path}", "OK");
                    return;
                }
            }

            var nav = new NavigationPage(new PreviewPage(path));
            await Navigation.PushModalAsync(nav);
        }
        catch (Exception ex)
        {
            Log("ERRO OnOpenPreview: " + ex);
            await DisplayAlert("Pré-visualização", ex.Message, "OK");
        }
    }

    // --------------------------- CICLO DE VIDA ---------------------------

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        _conn.InputsReceived  += OnInputsReceived;
        _conn.DesktopReceived += OnDesktopReceived;
        _conn.WindowsReceived += OnWindowsReceived;
        _conn.StatusMsg       += OnStatusMsg;

        // A new token is made on every appearance, because OnDisappearing cancels the previous one
        // and drops it. The requests stop when the page leaves; the reader lives with the connection.
        _cts = new CancellationTokenSource();
        _conn.StartReader(_cts.Token);

        try
        {
            // The requests run in sequence, and the first one that fails skips the ones after it.
            // The lists themselves come back later through the Received events, not as return
            // values here.
            await _conn.RequestInputsAsync(_cts.Token);  // GetInputList
            await _conn.RequestDesktopAsync(_cts.Token); // GetDesktopList
            await _conn.RequestWindowsAsync(_cts.Token); // GetWindowsList
            Log("↻ listas solicitadas");
        }
        catch (Exception ex)
        {
            Log("[req inicial] " + ex.Message);
        }

        // These tasks are started without awaiting, so their failures are not observed here
        // and the page shows before loading completes.
        _ = InitialLoadAsync(); // Polling e sincronização de seleção

        // Ensure the controller host is running (clients should connect to it).
        _ = ConsoleShared.StartHostAsync();
        // Subscribe to raw line events so we can show incoming messages in the page
        ConsoleShared.RawLineReceived += OnRawLineReceived;

        LstArquivos.ItemsSource = _svc.ResultadoLista;

        // Se o singleton já está processando (usuário saiu e voltou),
        // reconecta ao timer existente e evita reiniciar o cronômetro.
        if (_svc.IsProcessing)
        {
            IniciarTimerUI();
            return;
        }

        await _svc.CarregarArquivosPastaAsync();
    }

    private void OnRawLineReceived(string? text)
    {
        // Basic filter: show only certain command alongside all info messages
        if (string.IsNullOrEmpty(text)) return;
        // Only lines containing "cmd:4600" or "[INFO]" are shown; all other raw lines are
        // dropped.
        if (text.Contains("cmd:4600") || text.Contains("[INFO]"))
        {
            // Raw lines can arrive off the UI thread, so the log update is marshalled onto the
            // main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ConsoleShared.OnInfo(text);
            });
        }
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Polling is cancelled before unsubscribing so no further refresh starts after the
        // page has gone.
        _hostPollCts?.Cancel();

        ConsoleShared.RawLineReceived -= OnRawLineReceived;

        // Handlers are unsubscribed so that a page that is no longer shown doesn't keep receiving
        // events and writing to the UI.
        _conn.InputsReceived  -= OnInputsReceived;
        _conn.DesktopReceived -= OnDesktopReceived;
        _conn.WindowsReceived -= OnWindowsReceived;
        _conn.StatusMsg       -= OnStatusMsg;

        try { _cts?.Cancel(); } catch { }
        _cts = null;

        // Só para o timer/cronômetro da UI (animação + tempo decorrido).
        // O serviço singleton continua o trabalho em background.
        _timer?.Stop();

        Shell.SetTabBarIsVisible(this, true); // Restaura visibilidade da TabBar ao sair
        // The same message is sent when the page opens and when it closes; this await runs
        // after the page is hidden, and a failure (connection down) is dropped.
        try { await _conn.SendAsync("python", string.Empty); } catch { }
    }

    // -------------------------- BOTÕES DE AÇÃO ---------------------------

    private async void OnRefresh(object sender, EventArgs e)
    {
        try
        {
            await RefreshAsync();
            Log("↻ listas solicitadas");
        }
        catch (Exception ex)
        {
            Log("[atualizar] " + ex.Message);
        }
    }

    // Pede de novo as três listas; elas voltam pelos eventos Received.
    private async Task RefreshAsync()
    {
        // If the page isn't active the token is null, and default gives a token that can never be
        // cancelled.
        var ct = _cts?.Token ?? default;
        await _conn.RequestInputsAsync(ct);
        await _conn.RequestDesktopAsync(ct);
        await _conn.RequestWindowsAsync(ct);
    }

    // Handler para limpar o painel de logs exibido na página
    private void OnClearLog(object? sender, System.EventArgs e) => ConsoleShared.Clear();

    // Polling e sincronização de seleção: pede as listas enquanto a página aparece e, a cada
    // resposta, repõe modo, grid e as seleções guardadas no ConsoleService.
    private async Task InitialLoadAsync()
    {
        _hostPollCts?.Cancel();
        var poll = _hostPollCts = new CancellationTokenSource();

        var s = await _svc.GetState();
        _lastSelectedDesktopIds = s.SelectedDesktops;
        _lastSelectedWindowIds = s.SelectedWindowObjs;
        await ReloadAndSelectMode(0, 0);
        await ReloadSelectedInputsAsync(true);

        while (!poll.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, poll.Token);
                await RefreshAsync();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log("[polling] " + ex.Message); }
        }
    }

    // Relê o modo guardado no ConsoleService; sem estado, (0,0) = 1×1 e (1,1) = 2×2.
    private async Task ReloadAndSelectMode(int dh, int dv)
    {
        var s = await _svc.GetState();
        _mode22 = (s?.SelectedMode ?? (dh > 0 || dv > 0 ? "2x2" : "1x1")) == "2x2";
    }

    // Põe de volta na página o que o usuário escolheu: o grid (comGrid) e os layouts/janelas.
    private async Task ReloadSelectedInputsAsync(bool comGrid = false)
    {
        var s = await _svc.GetState();
        if (comGrid && (s.Grid.H != _tilesH || s.Grid.V != _tilesV))
        {
            _tilesH = s.Grid.H;
            _tilesV = s.Grid.V;
            entH.Text = _tilesH.ToString();
            entV.Text = _tilesV.ToString();
            cvTiles.SelectedItems.Clear();
            BuildTiles();
        }

        var layout = _desktop.FirstOrDefault(d => _lastSelectedDesktopIds.Contains(d.NomeArquivo));
        if (layout != null && DesktopView.SelectedItem != layout)
            DesktopView.SelectedItem = layout;

        var janela = _windows.FirstOrDefault(w => _lastSelectedWindowIds.Contains(w.Handle.ToString()));
        if (janela != null && WindowsView.SelectedItem != janela)
            WindowsView.SelectedItem = janela;
    }

    private void ShowMessage(string title, string message, string cancel)
        => _ = DisplayAlert(title, message, cancel);

    // ---------------------- EVENTOS DO SERVIDOR/TCP ---------------------

    private void OnStatusMsg(string msg)
    {
        // Server events arrive off the UI thread, and the log panel may only be changed on the
        // main thread.
        MainThread.BeginInvokeOnMainThread(() => Log($"STATUS: {msg}"));
    }

    private void OnInputsReceived(IReadOnlyList<ConnectionService.InputItem> items)
    {
        // The UI-bound collections have to be changed on the main thread, or the CollectionView
        // will throw.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Types are normalised before grouping, so "Web", "web page" and similar values share
            // one group. The known groups sort first in a fixed order, and any other type sorts
            // after them with key 99.
            var groups =
                items.GroupBy(i => MapTipo(i.Tipo))
                     .OrderBy(g => OrderKey(g.Key))
                     .Select(g => new InputGroup(
                         g.Key,
                         g.Select(x => new InputRow {
                             Nome   = x.Nome,
                             Tipo   = x.Tipo,
                             Extra  = x.Extra,
                             Caminho= x.Caminho
                         })
                     ));

            // The groups are rebuilt instead of merged, because the server sends the full list
            // each time.
            _inputGroups.Clear();
            foreach (var gdata in groups) _inputGroups.Add(gdata);

            if (_selectedInput != null)
            {
                // The selection is matched by Nome only after the rows have been rebuilt, so two
                // inputs with the same name resolve to the first one in group order.
                var match = _inputGroups.SelectMany(gr => gr)
                    .FirstOrDefault(i => i.Nome == _selectedInput.Nome);
                if (match != null)
                    InputsView.SelectedItem = match;
            }
        });
    }

    private void OnDesktopReceived(IReadOnlyList<ConnectionService.DesktopItem> items)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _desktop.Clear();
            foreach (var it in items) _desktop.Add(it);
            _ = ReloadSelectedInputsAsync();
        });
    }

    private void OnWindowsReceived(IReadOnlyList<ConnectionService.WindowItem> items)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _windows.Clear();
            foreach (var it in items) _windows.Add(it);
            _ = ReloadSelectedInputsAsync();
        });
    }

    private void OnInputSelected(object sender, SelectionChangedEventArgs e)
    {
        _selectedInput = e.CurrentSelection.FirstOrDefault() as InputRow;
        if (_selectedInput != null)
            Log($"[selecionado] {_selectedInput.Nome} ({_selectedInput.Tipo})");
    }

    // Handler chamado quando a seleção muda em DesktopView
    private async void OnDesktopSelected(object? sender, SelectionChangedEventArgs e)
    {
        _selectedLayout = e.CurrentSelection.FirstOrDefault() as ConnectionService.DesktopItem;

        // A cleared selection yields no ids and returns early, so the previously selected
        // desktops stay selected on the service side.
        var items = e.CurrentSelection?.OfType<ConnectionService.DesktopItem>() ?? Enumerable.Empty<ConnectionService.DesktopItem>();
        var ids = items.Select(w => w.NomeArquivo).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        if (ids.Count == 0) return;
        try
        {
            // The ids are stored before the service call, so they are kept even if that call
            // throws and the exception is swallowed below.
            _lastSelectedDesktopIds = ids;
            await _svc.SetSelDesktops(ids);
            await ReloadSelectedInputsAsync();
        }
        catch { }
    }

    // Handler chamado ao selecionar uma window na lista WindowsView
    private async void OnWindowSelected(object? sender, SelectionChangedEventArgs e)
    {
        _selectedWindow = e.CurrentSelection.FirstOrDefault() as ConnectionService.WindowItem;

        var items = e.CurrentSelection?.OfType<ConnectionService.WindowItem>() ?? Enumerable.Empty<ConnectionService.WindowItem>();
        var ids = items.Select(w => w.Handle.ToString()).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        if (ids.Count == 0) return;
        try
        {
            _lastSelectedWindowIds = ids;
            await _svc.SetSelWindows(ids);

            var s = await _svc.GetState();
            // The stored window objects are replaced only when the state returns at least one,
            // so an empty or missing list keeps the previous ones.
            if (s?.SelectedWindowObjs is { Count: > 0 })
            {
                _lastSelectedWindows = s.SelectedWindowObjs;
            }

            await ReloadSelectedInputsAsync();
        }
        catch { }
    }

    // ----------------------- AÇÕES DE EXECUÇÃO/LAYOUT ------------------
    private async void OnRunClicked(object sender, EventArgs e)
    {
        if (_selectedInput == null)
        {
            await DisplayAlert("Execução", "Selecione um input primeiro.", "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(_selectedInput.Nome)) { ShowMessage("Executar", "Input inválido.", "OK"); return; }
        if (cvTiles.SelectedItems.Count == 0)
        {
            await DisplayAlert("Execução", "Selecione ao menos uma tela.", "OK");
            return;
        }

        try
        {
            // Uma cópia: a seleção pode mudar enquanto os envios são aguardados.
            foreach (TileVM t in cvTiles.SelectedItems.ToList())
            {
                // The mode is read for each tile at send time, so switching between 1×1 and 2×2
                // applies to the next run without a rebuild.
                var (x, y, w, h) = _mode22 ? RectForBlock2x2(t.Index)
                                           : RectForTile(t.Index);

                // Sends are awaited one after another, so an exception on one tile stops the tiles
                // after it, while the tiles before it have already been sent.
                await _conn.ExecInputAsync(_selectedInput.Nome, x, y, w, h, default);
                Log($"→ EXEC_INPUT '{_selectedInput.Nome}' @ {w}x{h} ({x},{y})");
            }
            await RefreshAsync();
            await ReloadSelectedInputsAsync(true);
            ShowMessage("Executar", "Executado.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Execução", ex.Message, "OK");
        }
    }

    private async void OnRunLayout(object s, EventArgs e)
    {
        if (_selectedLayout == null)
        {
            await DisplayAlert("Layout", "Selecione um layout.", "OK");
            return;
        }

        try
        {
            await _conn.ExecArquivoAsync(_selectedLayout.NomeArquivo, default);
            Log($"→ EXEC_ARQUIVO '{_selectedLayout.NomeArquivo}'");
            ShowMessage("Layout", "Layout executado.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Layout", ex.Message, "OK");
        }
    }

    // -------------------------- UTILITÁRIOS UI -------------------------

    private void Log(string text)
    {
        LogPanel.Add(new Label { Text = text, FontSize = 13 });
    }

    // file:// (ou caminho absoluto) vira caminho local; outra URI (http, content...) não é local.
    private static string? ResolveLocalPath(string extra)
    {
        if (Uri.TryCreate(extra.Trim(), UriKind.Absolute, out var uri))
            return uri.IsFile ? uri.LocalPath : null;
        return extra.Trim();
    }

    private static string MapTipo(string t)
    {
        if (string.IsNullOrWhiteSpace(t)) return "Outros";
        var key = t.Trim().ToLowerInvariant();
        if (key.StartsWith("aplica")) return "Aplicação";
        if (key.StartsWith("web"))     return "Web";
        if (key.StartsWith("imagem"))  return "Imagem";
        if (key.Contains("viewer"))    return "Viewer";
        // An unknown type keeps its original casing, trimmed, as its group name, so "Foo" and
        // "foo" become separate groups.
        return t.Trim();
    }

    private static int OrderKey(string t) => t switch
    {
        "Aplicação" => 0,
        "Web"       => 1,
        "Viewer"    => 2,
        "Imagem"    => 3,
        _           => 99
    };

    // ==================== TILES / GRID (H × V) ================

    private readonly ObservableCollection<TileVM> _tiles = new();
    private int _tilesH = 2;  // Colunas (Horizontal)
    private int _tilesV = 2;  // Linhas (Vertical)

    private void BuildTiles()
    {
        _tiles.Clear();
        int count = _tilesH * _tilesV; // Conta número de telas
        // Tiles are numbered from 0 for their position and labelled from 1 for display.
        for (int i = 0; i < count; i++)
            _tiles.Add(new TileVM(i, (i + 1).ToString()));

        // Configura a interface para mostrar _tilesH telas por linha (Horizontal)
        if (cvTiles.ItemsLayout is GridItemsLayout gl)
            gl.Span = _tilesH;

        cvTiles.ItemsSource = _tiles;
    }

    // Aplica combinação horizontal×vertical de tiles a partir dos campos de texto
    private async void OnApplyGridClicked(object? sender, System.EventArgs e)
    {
        try
        {
            int h = 1, v = 1;                                   // Valores padrão caso parse falhe

            // Prefer to read values from the visible Entry controls (named entH/entV in XAML).
            var hSource = entH?.Text?.Trim();
            var vSource = entV?.Text?.Trim();

            Debug.WriteLine($"[Console] OnApplyGridClicked: hSource='{hSource}' vSource='{vSource}'");

            if (string.IsNullOrWhiteSpace(hSource) || string.IsNullOrWhiteSpace(vSource))
            {
                ShowMessage("Grid inválido", "Preencha os campos horizontal e vertical.", "OK");
                return;
            }

            // TryParse sets h to 0 when it fails, so the default of 1 above is never used once
            // this line runs; every path that continues has a parsed value of at least 1.
            if (!int.TryParse(hSource, out h) || h <= 0) { ShowMessage("Grid inválido", "Campo 'h' deve ser inteiro > 0", "OK"); return; }
            if (!int.TryParse(vSource, out v) || v <= 0) { ShowMessage("Grid inválido", "Campo 'v' deve ser inteiro > 0", "OK"); return; }
            // Both sides are capped at 64, so the largest grid sent is 64×64 = 4096 tiles.
            if (h > 64 || v > 64) { ShowMessage("Grid inválido", "Máximo 64x64", "OK"); return; }

            _tilesH = h;
            _tilesV = v;

            // The selection is cleared before the rebuild, because the old TileVM instances are
            // removed and their indices would no longer match the new grid.
            cvTiles.SelectedItems.Clear();
            BuildTiles();

            var ok = await _svc.SetResolution(h, v);            // Envia apenas o Grid
            if (!ok) { ShowMessage("Ops", "Falha ao aplicar grid.", "OK"); return; }

            // Atualiza estado e recarrega Inputs com destaque do Grid selecionado
            await RefreshAsync();
            FocusCvTiles();
            await Task.Delay(120);
            FocusCvTiles();
            await ReloadSelectedInputsAsync(true);
        }
        catch (Exception ex)
        {
            ShowMessage("Erro", ex.Message, "OK");
        }
    }

    // Handler chamado quando o usuário pressiona Enter em campos de inteiro
    private async void OnIntEntryCompleted(object? sender, System.EventArgs e)
    {
        // Se o usuário pressionar Enter em H ou V: executa Aplicar somente se os dois campos estiverem válidos
        var h = entH?.Text?.Trim();
        var v = entV?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(h) || string.IsNullOrWhiteSpace(v)) return;
        // Zero or negative numbers still pass this check and reach the apply handler, which
        // rejects them with a message.
        if (!int.TryParse(h, out _) || !int.TryParse(v, out _)) return;
        // The apply handler is started without awaiting, so its validation messages and
        // service calls run on their own; this handler only checks that both fields parse and
        // leaves the range checks to it.
        OnApplyGridClicked(sender, EventArgs.Empty);
        await Task.Yield();
    }

    // Garante que o controle de Console da seção Inputs ganhe foco visível
    private void FocusCvTiles()
    {
        try
        {
            cvTiles.Focus();                             // Traz para frente

            // Only a non-empty IList is scrolled; a null, empty or non-list source leaves the
            // focus call as the only effect.
            if (cvTiles.ItemsSource is System.Collections.IList list && list.Count > 0)
            {
                var first = list[0]; // Primeiro input da seção Console
                cvTiles.ScrollTo(first, position: ScrollToPosition.MakeVisible, animate: false);
            }
        }
        catch { /* best-effort */ }
    }

    // Funções para adaptar plotagem no layout (Grid dinâmico)
    private (int x, int y, int w, int h) RectForTile(int index)
    {
        int col = index % _tilesH;   // 0..H-1
        int row = index / _tilesH;   // 0..V-1
        // Each tile is a fixed 1920×1080 cell, so on a 3-column grid index 4 is col 1, row 1,
        // which gives (1920,1080,1920,1080).
        return (col * TileW, row * TileH, TileW, TileH);
    }

    // Função para calcular os mosaicos (bloco 2x2 a partir da posição da tela)
    private (int x, int y, int w, int h) RectForBlock2x2(int index)
    {
        var (x, y, _, _) = RectForTile(index);
        // The block is two tiles wide and two tall starting at the chosen tile: tile 0 on a 2×2
        // grid gives (0,0,3840,2160). It is not clipped to the grid, so a tile in the last column
        // or row yields a block that reaches past the grid's edge.
        return (x, y, 2 * TileW, 2 * TileH);
    }

    // Evento disparado ao comutar para o modo 1×1
    private async void OnMode11(object? sender, System.EventArgs e)
    {
        _mode22 = false;
        btnMode11.IsEnabled = false;             // Desabilita botão para evitar múltiplos cliques
        try
        {
            // The mode is set on the service first, then state is refreshed, then the
            // selection is reloaded; reloading before the refresh would select against stale
            // state.
            await _svc.SetMode("1x1");          // Solicita ao serviço a mudança de modo para 1×1
            await RefreshAsync();                // Atualiza listas/estado
            await ReloadAndSelectMode(0, 0);     // Define grid 1×1 como selecionado
        }
        catch (Exception ex)
        {
            ShowMessage("Erro", ex.Message, "OK");
        }
        finally { btnMode11.IsEnabled = true; }
    }

    // Evento disparado ao comutar para o modo 2×2
    private async void OnMode22(object? sender, System.EventArgs e)
    {
        _mode22 = true;
        btnMode22.IsEnabled = false;             // Desabilita botão durante a operação
        try
        {
            await _svc.SetMode("2x2");          // Solicita ao serviço a mudança de modo para 2×2
            await RefreshAsync();                // Atualiza listas/estado
            await ReloadAndSelectMode(1, 1);     // Define grid 2×2 como selecionado
        }
        catch (Exception ex)
        {
            ShowMessage("Erro", ex.Message, "OK");
        }
        finally { btnMode22.IsEnabled = true; }
    }
}
