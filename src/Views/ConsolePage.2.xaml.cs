using System;
using System.Diagnostics;
using System.Linq;              // LINQ utilizado para filtrar coleções (ex.: inputs de gestão)
using System.Threading.Tasks;   // Async/Task usado para chamadas ao serviço e atualização de estado
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;  // Controles MAUI usados na página
using Microsoft.Maui.Graphics;
using RalmeLia.Mobile.Models;    // Modelos da aplicação (DesktopSummary, IoInput etc.)
using RalmeLia.Mobile.Services;  // Serviços usados (ConsoleService)

namespace RalmeLia.Mobile.Views
{
    // Simple bool -> Color converter used by XAML bindings
    public class BoolToColorConverter : IValueConverter
    {
        public object? Convert(object? value, System.Type? targetType, object? parameter, System.Globalization.CultureInfo? culture)
        {
            // Anything that is not a boolean true, including null, maps to false.
            bool b = value is bool bb && bb;
            // A color is returned only when the target is exactly Color; any other target gets
            // null.
            if (targetType == typeof(Color))
                return b ? Colors.White : Colors.Black;
            return null;
        }

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, System.Globalization.CultureInfo? culture)
        {
            // One-way only: nothing is converted back from a color.
            return null;
        }
    }

    // Página que exibe inputs, telas e logs relativos à parede de vídeo.
    public partial class ConsolePage : ContentPage
    {
        private readonly ConsoleService _svc; // Serviço HTTP para interagir com o backend

        public ConsolePage()
        {
            InitializeComponent(); // Expande componentes XAML (controles referenciados)

            // Registra converter de recurso para uso nos bindings em XAML
            if (Resources == null) Resources = new ResourceDictionary();
            Resources["BoolToColor"] = new BoolToColorConverter();

            _svc = new ConsoleService(); // Inicializa serviço de console/API
            // Sent without awaiting, so the constructor does not wait for it and its failure is
            // not observed.
            _ = _svc.SendAsync("python", string.Empty); // Envia um heartbeat 'python' para avisar a console

            ConsoleShared.OnInfo("Console opened");
        }

        // Evento disparado ao comutar para o modo 1×1
        private async void OnMode11(object? sender, System.EventArgs e)
        {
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

        // Executa o input atualmente selecionado em Inputs
        private async void OnRunClicked(object? sender, System.EventArgs? e)
        {
            var sel = InputsView.SelectedItem as IoInput;
            if (sel == null) { ShowMessage("Executar", "Nenhum input selecionado.", "OK"); return; }
            if (string.IsNullOrWhiteSpace(sel.Id)) { ShowMessage("Executar", "Input inválido.", "OK"); return; }
            try
            {
                // The error text from the service is shown as is; a null error falls back to a
                // fixed message.
                var (ok, error) = await _svc.ExecInput(sel.Id);
                if (!ok) { ShowMessage("Executar", error ?? "Falha ao executar.", "OK"); return; }
                await RefreshAsync();
                await ReloadSelectedInputsAsync(true);
                ShowMessage("Executar", "Executado.", "OK");
            }
            catch (Exception ex)
            {
                ShowMessage("Executar", ex.Message, "OK");
            }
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
                cvTiles.IsTabStop = true;                    // Garante ser focusable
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

        // Handler chamado quando a seleção muda em DesktopView
        private async void OnDesktopSelected(object? sender, SelectionChangedEventArgs e)
        {
            // A cleared selection yields no ids and returns early, so the previously selected
            // desktops stay selected on the service side.
            var items = e.CurrentSelection?.OfType<DesktopSummary>() ?? Enumerable.Empty<DesktopSummary>();
            var ids = items.Select(w => w.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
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
            var items = e.CurrentSelection?.OfType<DesktopSummary>() ?? Enumerable.Empty<DesktopSummary>();
            var ids = items.Select(w => w.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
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

        // Handler para botão 'Executar Layout' — envia layout atual ao serviço
        private async void OnRunLayout(object? sender, System.EventArgs e)
        {
            try
            {
                var state = await _svc.GetState();
                string name;

                // In 1×1 mode the grid size is ignored; otherwise a missing state or grid falls
                // back to 1, giving the name "1×1".
                if (state?.SelectedMode == "1x1")
                    name = "1×1";
                else
                    name = $"{state?.Grid.H ?? 1}×{state?.Grid.V ?? 1}";

                await _svc.RunLayout(name);
                ShowMessage("Layout", "Layout executado.", "OK");
            }
            catch (Exception ex)
            {
                ShowMessage("Layout", ex.Message, "OK");
            }
        }

        // Handler para limpar o painel de logs exibido na página
        private void OnClearLog(object? sender, System.EventArgs e) => ConsoleShared.Clear();

        // Invocado quando a página aparece
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // These tasks are started without awaiting, so their failures are not observed here
            // and the page shows before loading completes.
            _ = InitialLoadAsync(); // Polling e sincronização de seleção
 
            // Ensure the controller host is running (clients should connect to it).
            _ = ConsoleShared.StartHostAsync();
            // Subscribe to raw line events so we can show incoming messages in the page
            ConsoleShared.RawLineReceived += OnRawLineReceived;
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

        // Invocado ao fechar a página; interrompe polling
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            // Polling is cancelled before unsubscribing so no further refresh starts after the
            // page has gone.
            _hostPollCts?.Cancel();

            ConsoleShared.RawLineReceived -= OnRawLineReceived;

            Shell.SetTabBarIsVisible(this, true); // Restaura visibilidade da TabBar ao sair
            // The same message is sent when the page opens and when it closes; this await runs
            // after the page is hidden and any failure is not caught here.
            await _svc.SendAsync("python", string.Empty);
        }

    }
}
