using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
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

    public ConsolePage(ConnectionService conn)
    {
        InitializeComponent();
        _conn = conn;

        // Itens ; permanece padrão
        InputsView.ItemsSource = _inputGroups;
        DesktopView.ItemsSource = _desktop;
        WindowsView.ItemsSource = _windows;

        BuildTiles();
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

            // >>> AQUI É A REGIÃO DO LOG <<<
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
        // and drops it. The reader and the requests both stop when the page leaves.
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
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Handlers are unsubscribed so that a page that is no longer shown doesn't keep receiving
        // events and writing to the UI.
        _conn.InputsReceived  -= OnInputsReceived;
        _conn.DesktopReceived -= OnDesktopReceived;
        _conn.WindowsReceived -= OnWindowsReceived;
        _conn.StatusMsg       -= OnStatusMsg;

        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }

    // -------------------------- BOTÕES DE AÇÃO ---------------------------

    private async void OnRefresh(object sender, EventArgs e)
    {
        // If the page isn't active the token is null, and default gives a token that can never be
        // cancelled.
        var ct = _cts?.Token ?? default;
        try
        {
            await _conn.RequestInputsAsync(ct);
            await _conn.RequestDesktopAsync(ct);
            await _conn.RequestWindowsAsync(ct);
            Log("↻ listas solicitadas");
        }
        catch (Exception ex)
        {
            Log("[atualizar] " + ex.Message);
        }
    }

    private void OnClearLog(object sender, EventArgs e)
    {
        LogPanel.Children.Clear();
    }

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
        });
    }

    private void OnWindowsReceived(IReadOnlyList<ConnectionService.WindowItem> items)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _windows.Clear();
            foreach (var it in items) _windows.Add(it);
        });
    }

    private void OnInputSelected(object sender, SelectionChangedEventArgs e)
    {
        _selectedInput = e.CurrentSelection.FirstOrDefault() as InputRow;
        if (_selectedInput != null)
            Log($"[selecionado] {_selectedInput.Nome} ({_selectedInput.Tipo})");
    }

    private void OnDesktopSelected(object sender, SelectionChangedEventArgs e)
    {
        _selectedLayout = e.CurrentSelection.FirstOrDefault() as ConnectionService.DesktopItem;
    }

    private void OnWindowSelected(object sender, SelectionChangedEventArgs e)
    {
        _selectedWindow = e.CurrentSelection.FirstOrDefault() as ConnectionService.WindowItem;
    }

    // ----------------------- AÇÕES DE EXECUÇÃO/LAYOUT ------------------
    private async void OnRunClicked(object sender, EventArgs e)
    {
        if (_selectedInput == null)
        {
            await DisplayAlert("Execução", "Selecione um input primeiro.", "OK");
            return;
        }
        if (cvTiles.SelectedItems.Count == 0)
        {
            await DisplayAlert("Execução", "Selecione ao menos uma tela.", "OK");
            return;
        }

        try
        {
            foreach (TileVM t in cvTiles.SelectedItems)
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

    private void OnApplyGridClicked(object s, EventArgs e)
    {
        // Non-numeric values or values ≤ 0 are ignored, so the previous dimension stays in effect.
        if (int.TryParse(entH.Text, out var h) && h > 0) _tilesH = h;
        if (int.TryParse(entV.Text, out var v) && v > 0) _tilesV = v;

        // The selection is cleared before the rebuild, because the old TileVM instances are
        // removed and their indices would no longer match the new grid.
        cvTiles.SelectedItems.Clear();
        BuildTiles();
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
        int W = 3840; int H = 2160;
        return (x, y, W, H);
    }

    private void OnMode11(object s, EventArgs e) => _mode22 = false;
    private void OnMode22(object s, EventArgs e) => _mode22 = true;
}
