using Microsoft.Maui.Controls;
using RalmeLia.Mobile.Models;
using RalmeLia.Mobile.Services;

namespace RalmeLia.Mobile.Views
{
    public partial class ConsolePage : ContentPage
    {
        // O estado do QX2 View vai para o ConsoleService (singleton).
        // Cada página tem seu próprio Timer/Stopwatch — não compartilhado, para
        // que cada tela controle o ciclo de vida sem interferência cruzada.
        private readonly ConsoleService _svc = ConsoleService.Instance;
        private System.Timers.Timer? _timer;
        private DateTime _monitorStart;

        /// <summary>Template de item da lista: nome do arquivo e extensão.</summary>
        private static DataTemplate CriarTemplateArquivo()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Thickness(10, 6),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    }
                };

                var lblNome = new Label();
                lblNome.SetBinding(Label.TextProperty, "NomeArquivo");
                grid.Children.Add(lblNome);

                var lblExt = new Label { Opacity = 0.5 };
                Grid.SetColumn(lblExt, 1);
                lblExt.SetBinding(Label.TextProperty, "Ext");
                grid.Children.Add(lblExt);

                return grid;
            });
        }

        private void LstArquivos_SelectionChanged(object sender,
                                                  SelectionChangedEventArgs e)
        {
            // A null or empty selection, or an item of another type, does nothing.
            if (e.CurrentSelection?.FirstOrDefault() is ResultadoArquivo selecionado)
            {
                // Mostra o caminho gerado no campo de resultado.
                LblResultado.Text = selecionado.CaminhoSaida;
                // Copia para a área de transferência.
                _ = Clipboard.Default.SetTextAsync(selecionado.CaminhoSaida);
                // The count comes from ResultadoPorPasta, not from the list shown.
                TxtPosFeitos.Text = $"({_svc.ResultadoPorPasta.Count} resultados)";
            }
        }
        /// <summary>Conta quantos resultados existem na pasta de saída.</summary>
        private void AtualizarContagemResultados()
        {
            // A missing folder zeroes both counters. Otherwise only PosFeitos is recounted, and
            // DefeitosDetectados keeps its value.
            if (!Directory.Exists(_svc.PastaSaida))
            {
                _svc.PosFeitos = 0;
                _svc.DefeitosDetectados = 0;
                return;
            }

            int contagem = 0;

            foreach (string arq in Directory.GetFiles(_svc.PastaSaida))
            {
                string ext = Path.GetExtension(arq).ToLowerInvariant();

                // The extension is lower-cased first, so ".JPG" counts too. Timer1s uses the same
                // extension set, so keep the two in step.
                if (ext is ".jpg" or ".jpeg" or ".tif" or ".tiff")
                    contagem++;
            }
            _svc.PosFeitos = contagem;
            RefreshLists();
        }

        /// <summary>Abre explorador de arquivos na pasta de resultados.</summary>
        private async void OnAbrirResultados(object sender, EventArgs e)
        {
            string pasta = _svc.PastaSaida;

            if (!Directory.Exists(pasta))
            {
                await DisplayAlert("Aviso",
                    $"Pasta de resultados não encontrada:\n{pasta}", "OK");
                return;
            }

            // Abre o explorador de arquivos do sistema
            if (OperatingSystem.IsAndroid())
            {
                var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                intent.SetData(Android.Net.Uri.FromFile(new Java.IO.File(pasta)));
                // NewTask is required when starting an activity from the application context
                // instead of an activity.
                intent.AddFlags(Android.Content.ActivityFlags.NewTask | Android.Content.ActivityFlags.GrantReadUriPermission);
                // Android 7+ recusa um file:// entregue a outro app (FileUriExposedException).
                try { Android.App.Application.Context.StartActivity(intent); }
                catch (Exception ex) { await DisplayAlert("Erro", ex.Message, "OK"); }
            }
            else
            {
                await Launcher.OpenAsync(
                    new Uri($"file://{pasta}"));
            }
        }

        private async void OnColar(object sender, EventArgs e)
        {
            try
            {
                // Whitespace, then surrounding double quotes, then whitespace again are trimmed,
                // so ` "/sdcard/x" ` becomes /sdcard/x. Any clipboard failure leaves the field
                // unchanged.
                string? texto = await Clipboard.Default.GetTextAsync();
                if (!string.IsNullOrWhiteSpace(texto))
                    EntradaEzman.Text = texto.Trim().Trim('"').Trim();
            }
            catch { }
        }

        // ── Monitoramento ──

        /// <summary>Liga o timer de 1s da UI enquanto o serviço processa.</summary>
        private void IniciarTimerUI()
        {
            if (_monitorStart == DateTime.MinValue) _monitorStart = DateTime.Now;
            if (_timer == null)
            {
                _timer = new System.Timers.Timer(1000);
                _timer.Elapsed += Timer1s;
            }
            _timer.Start();
        }

        /// <summary>Recarrega a lista de resultados da pasta de saída.</summary>
        private void RefreshLists() => _ = _svc.CarregarArquivosPastaAsync();

        private void AtualizarStatusUI(string status) => TxtStatus.Text = status;

        private void OnPaginaFoneCarregada(object s, EventArgs e)
        {
            string pagina = _svc.PaginaAtualFone;
            if (!string.IsNullOrEmpty(pagina))
                _ = Dispatcher.DispatchAsync(() => AtualizarStatusUI($"Página: {pagina}"));
        }

        /// <summary>
        /// Timer 1s: atualiza Pedido Atual, Tempo e Posição lendo o ConsoleService
        /// (singleton) e Directory.GetFiles() na pasta de resultados.
        /// </summary>
        private void Timer1s(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // 1. Contagem de resultados na pasta — sempre executa
            if (Directory.Exists(_svc.PastaSaida))
            {
                int contagem = 0;
                foreach (string arq in Directory.GetFiles(_svc.PastaSaida))
                {
                    string ext = Path.GetExtension(arq).ToLowerInvariant();
                    if (ext is ".jpg" or ".jpeg" or ".tif" or ".tiff")
                        contagem++;
                }

                // Here the count only ever raises PosFeitos. A file that disappears mid-run does
                // not lower it, because only a direct assignment elsewhere can.
                if (contagem > _svc.PosFeitos)
                    _svc.PosFeitos = contagem; // propaga via Notify ao ConsoleService
            }

            // 2. Lê estado do ConsoleService (thread-safe via volatile/lock).
            //    Se fora de processamento, só parou o cronômetro e sai.
            if (!_svc.IsProcessing)
            {
                // The page timer stops itself once the service reports no processing.
                _timer?.Stop();
                _monitorStart = DateTime.MinValue;
                return;
            }

            // MinValue means no start time is recorded, so the display shows zero instead of a
            // span counted from year 1.
            TimeSpan tempo = _monitorStart == DateTime.MinValue
                ? TimeSpan.Zero
                : DateTime.Now - _monitorStart;

            string posLabel;
            // The percentage needs both order fields to parse as integers and a nonzero sum, which
            // also prevents division by zero. Example: PedidoAtual "3", PedidosPendentes "7" and
            // PosFeitos 10 give "10 de 7 (50.0%)", since 10 / (3 + 7 + 10) is 50%.
            if (int.TryParse(_svc.PedidoAtual, out int p1) &&
                int.TryParse(_svc.PedidosPendentes, out int p2) &&
                (p1 + p2 + _svc.PosFeitos) > 0)
            {
                posLabel = $"{_svc.PosFeitos} de {_svc.PedidosPendentes} " +
                           $"({_svc.PosFeitos * 100.0 / (p1 + p2 + _svc.PosFeitos):F1}%)";
            }
            else
            {
                posLabel = "—";
            }

            // Elapsed fires on a thread-pool thread, so labels must be set on the main thread.
            _ = MainThread.InvokeOnMainThreadAsync(() =>
            {
                LblDefeitos.Text = _svc.DefeitosDetectados.ToString();
                LblResultado.Text = "Último: " + (_svc.ResultadoLog.LastOrDefault() ?? "—");
                // Over 28 characters, the first 25 are kept and an ellipsis is added. For pending
                // orders the limits are 35 and 32.
                TxtPedidoAtual.Text = _svc.PedidoAtual.Length > 28
                    ? _svc.PedidoAtual[..25] + "…" : _svc.PedidoAtual;
                // Colons are escaped for the TimeSpan format. The hh specifier shows only the
                // hours component, so days are not shown.
                TxtTempoTotal.Text = $"{tempo:hh\\:mm\\:ss}";
                TxtPosFeitos.Text = posLabel;

                // Rodapé
                TxtPedidosPend.Text = _svc.PedidosPendentes.Length > 35
                    ? _svc.PedidosPendentes[..32] + "…" : _svc.PedidosPendentes;
            });
        }


        /// <summary>Carrega a lista de GPUs disponíveis no picker.</summary>
        private async void OnEscolherGpu(object sender, EventArgs e)
        {
            string? escolha = await DisplayActionSheet(
                "Escolha a GPU",
                "Cancelar",
                null,
                _svc.GpusDisponiveis.ToArray());

            // Cancelling returns the cancel text, and dismissing can return null. Neither one
            // changes the selection.
            if (escolha != null && escolha != "Cancelar")
            {
                _svc.GpuSelecionada = escolha;
                await DisplayAlert("GPU selecionada", $"Modelo: {escolha}", "OK");
            }
        }

        // ── Ações dos botões ──────────────────────────────────────────

        private async void OnPlay(object sender, EventArgs e)
        {
            try
            {
                // Reset via ConsoleService — estado global a persiste mesmo fora da página
                _svc.ResetarEstadoParaProcessamento();
                _monitorStart = DateTime.Now;

                // Lê campos do estado singleton (mesmos nomes das propriedades da página)
                string htOrigem = _svc.PastaOrigem;
                string htSaida = _svc.PastaSaida;
                // Subfolders are used when the hotfolder text contains the platform separator,
                // which is '/' on Android.
                bool usarSubpastas = TxtHotfolder.Text.Contains(Path.DirectorySeparatorChar);
                string htOK = _svc.PastaSaida;
                string htNOK = _svc.PastaOrigem;

                if (string.IsNullOrWhiteSpace(htOrigem))
                {
                    await DisplayAlert("Aviso", "Defina a Hotfolder Origem em Configuração.", "OK");
                    return;
                }
                if (EntradaEzman.Text.StartsWith("\"") || EntradaEzman.Text.StartsWith("'"))
                    EntradaEzman.Text = EntradaEzman.Text.Replace(EntradaEzman.Text[..1], "").Trim();

                string caminhoEzman = EntradaEzman.Text;

                // ── Fase URL + !get==: baixa o ZIP do QX2 ──────────────
                if (caminhoEzman.Contains("QX2/api/ezman/?") || caminhoEzman.Contains("!get=="))
                {
                    string urlCompleta = caminhoEzman.Contains("http")
                        ? caminhoEzman
                        : $"http://{Preferences.Get("Qx2Host", "192.168.0.1")}/QX2/api/ezman/?{caminhoEzman}";

                    // Each download gets its own GUID subfolder in the cache, so repeated
                    // downloads never share files.
                    string tempDir = Path.Combine(
                        FileSystem.CacheDirectory, "ezman_dl_" + Guid.NewGuid());
                    Directory.CreateDirectory(tempDir);

                    string? zipPath = await _svc.BaixarArquivoAsync(urlCompleta, tempDir);

                    if (zipPath == null)
                    {
                        await DisplayAlert("Erro",
                            "Falha ao baixar o arquivo ezMan. Verifique a URL e a conexão.", "OK");
                        // Cleanup is best effort, and a failure does not hide the download error
                        // already shown.
                        try { Directory.Delete(tempDir, true); } catch { }
                        return;
                    }

                    ConsoleService.ZipInfo? zipInfo = _svc.LerContadoresRgip(zipPath);
                    var destFinal = _svc.PastaOrigem;
                    if (zipInfo != null)
                    {
                        lblRgip.Text = $"▸ QX2 RGIP: {zipInfo.PagAll} paginas  " +
                                       $"KB {zipInfo.KbPrgAll}  KA {zipInfo.KaPrgAll}  " +
                                       $"KM {zipInfo.KmPrgAll}  Y {zipInfo.YPrgAll}  " +
                                       $"C {zipInfo.CPrgAll}  M {zipInfo.MPrgAll}";
                        // The folder prefix is the first nonzero counter in the order KB, KA, KM,
                        // Y, falling back to "70". For example, KB 0 and KA 12 give "KA12_"
                        // followed by a yyyyMMdd_HHmmss timestamp.
                        string ts = zipInfo.KbPrgAll > 0 ? $"KB{zipInfo.KbPrgAll}" :
                                    zipInfo.KaPrgAll > 0 ? $"KA{zipInfo.KaPrgAll}" :
                                    zipInfo.KmPrgAll > 0 ? $"KM{zipInfo.KmPrgAll}" :
                                    zipInfo.YPrgAll  > 0 ? $"Y{zipInfo.YPrgAll}"  : "70";
                        
                        destFinal = Path.Combine(destFinal, $"{ts}_{DateTime.Now:yyyyMMdd_HHmmss}");
                        Directory.CreateDirectory(destFinal);
                        
                        string nomeBase = Path.GetFileNameWithoutExtension(zipInfo.Nome ?? "").Trim();
                        // The marker file is written only when the package has a name and a
                        // positive page count. The name goes into the file name with its extension
                        // removed.
                        if (nomeBase.Length > 0 && zipInfo.PagAll > 0)
                        {
                            string assinatura = Path.Combine(destFinal, $"_NOME={nomeBase}_QTD={zipInfo.PagAll}.txt");
                            File.WriteAllText(assinatura, $"RalmeLia Mobile — Enfileirado em {DateTime.Now}");
                        }
                    }

                    int qtdExtraidos = _svc.ExtrairZipParaHotfolder(zipPath, destFinal);
                    try { Directory.Delete(tempDir, true); } catch { }
                    // From here on, processing uses the extracted folder instead of the typed
                    // text.
                    caminhoEzman = destFinal;

                    await _svc.CarregarArquivosPastaAsync();

                    // Returning here skips ProcessarAsync, but the created folder and marker file
                    // stay on disk.
                    if (qtdExtraidos <= 0)
                    {
                        await DisplayAlert("Aviso",
                            "Download OK, mas nenhum arquivo suportado foi extraído.", "OK");
                        return;
                    }
                }
                else if (!Path.IsPathRooted(caminhoEzman))
                {
                    await DisplayAlert("Erro",
                        "Caminho inválido. Informe um caminho Android completo " +
                        "ou importe o arquivo ezMan.", "OK");
                    return;
                }

                IniciarTimerUI();
                await _svc.ProcessarAsync(
                    caminhoEzman,
                    htOrigem,
                    htSaida,
                    usarSubpastas,
                    htOK,
                    htNOK,
                    null,
                    _svc.GpuSelecionada);

                // O timer para sem a última leitura: mostra aqui o estado final do pedido.
                LblDefeitos.Text = _svc.DefeitosDetectados.ToString();
                LblResultado.Text = "Último: " + (_svc.ResultadoLog.LastOrDefault() ?? "—");
                TxtPedidoAtual.Text = _svc.PedidoAtual.Length > 28 ? _svc.PedidoAtual[..25] + "…" : _svc.PedidoAtual;
                TxtPedidosPend.Text = _svc.PedidosPendentes;
                AtualizarStatusUI(_svc.PedidosPendentes == "0" ? "Concluído" : "Parado");
            }
            catch (Exception ex) { await DisplayAlert("Erro", ex.Message, "OK"); }
        }
        /// <summary>
        /// This toggles pause. When the service is neither paused nor processing, it does nothing.
        /// </summary>
        private void OnPausar(object? sender, EventArgs e)
        {
            // Pausa e retomada pelo estado do ConsoleService
            if (_svc.Pausado)
            {
                _svc.Pausado = false;
                TxtStatus.Text = "Retomando...";
            }
            else if (_svc.IsProcessing)
            {
                _svc.Pausado = true;
                TxtStatus.Text = "Pausado";
            }
        }
        /// <summary>
        /// Stop only clears the shared flags and this page's timer. It does not cancel
        /// ProcessarAsync directly.
        /// </summary>
        private void OnStop(object sender, EventArgs e)
        {
            // Parada pelo estado do ConsoleService
            _svc.IsProcessing = false;
            _svc.Pausado = false;
            _timer?.Stop();
        }
    }
}
