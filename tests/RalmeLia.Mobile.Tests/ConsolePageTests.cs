using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RalmeLia.Mobile.Tests;

/// <summary>O console de verdade (ConsolePage e suas partes), usado pelo host contra a FakeController.</summary>
public class ConsolePageTests
{
    private static int Count(AppSession app, string type) => app.Controller.Commands(type).Count();

    /// <summary>Os comandos do tipo, esperando chegarem ao menos n: o app não espera a controladora recebê-los.</summary>
    private static List<JsonElement> Sent(AppSession app, string type, int n = 1)
    {
        Assert.True(app.Host.WaitFor(() => Count(app, type) >= n), $"menos de {n} {type}");
        return app.Controller.Commands(type).ToList();
    }

    [Fact]
    public void ListasAgrupadasLogAtualizarELimpar()
    {
        using var app = new AppSession();
        app.OpenConsole();
        Assert.True(app.Host.WaitFor(() => app.Show().Contains("STATUS: python ok")));
        var show = app.Show();
        Assert.Matches(@"# Aplicação\s+\[0\] SCADA \| Aplicação[^#]+# Web\s+\[1\] Portal[^#]+# Imagem\s+\[2\] Foto", show);
        Assert.Contains("[0] Manhã | .vwl", show);
        Assert.Contains("[0] [7] SCADA  (1920×1080 @ 0,0)", show);

        int antes = Count(app, "LISTADESKTOP_REQ");
        app.Run("click Limpar");
        Assert.DoesNotContain("STATUS:", app.Show());
        app.Run("click Atualizar");
        Assert.True(Count(app, "LISTADESKTOP_REQ") > antes);
    }

    [Fact]
    public void GridRecusaValoresInvalidosEExecutaInputNosBlocos()
    {
        using var app = new AppSession();
        app.OpenConsole();
        foreach (var (h, v, msg) in new[] { ("3", "", "Preencha os campos horizontal e vertical."), ("x", "2", "Campo 'h' deve ser inteiro > 0"),
                                            ("3", "0", "Campo 'v' deve ser inteiro > 0"), ("3", "65", "Máximo 64x64") })
        {
            app.Run($"set entH {h}", $"set entV {v}", "click Aplicar");
            Assert.Contains(msg, app.Answer());
        }

        app.Run("set entV 2", "enter entV");
        Assert.True(app.Host.WaitFor(() => app.View<CollectionView>("cvTiles").ItemsSource is System.Collections.IList { Count: 6 }));

        app.Run("click Executar input");
        Assert.Contains("Selecione um input primeiro.", app.Answer());
        app.Run("click 2×2", "select InputsView 0", "select cvTiles 4 0", "click Executar input");
        Assert.Contains("Executado.", app.Answer());
        var rects = Sent(app, "EXEC_INPUT", 2).Select(d => (d.GetProperty("nome").GetString()!, d.GetProperty("x").GetInt32(),
            d.GetProperty("y").GetInt32(), d.GetProperty("w").GetInt32(), d.GetProperty("h").GetInt32()));
        Assert.Equal(new[] { ("SCADA", 1920, 1080, 3840, 2160), ("SCADA", 0, 0, 3840, 2160) }, rects);

        app.Run("click 1×1", "select cvTiles 5", "click Executar input");
        app.Answer();
        var ultimo = Sent(app, "EXEC_INPUT", 3)[^1];
        Assert.Equal((3840, 1080, 1920), (ultimo.GetProperty("x").GetInt32(), ultimo.GetProperty("y").GetInt32(), ultimo.GetProperty("w").GetInt32()));
    }

    [Fact]
    public void EstadoDoConsoleSobreviveAoPollingEAUmNovoConsole()
    {
        using (var app = new AppSession())
        {
            app.OpenConsole();
            app.Run("click Executar layout");
            Assert.Contains("Selecione um layout.", app.Answer());
            app.Run("set entH 3", "set entV 1", "click Aplicar", "click 2×2", "select DesktopView 1");
            int antes = Count(app, "LISTADESKTOP_REQ");
            Assert.True(app.Host.WaitFor(() => Count(app, "LISTADESKTOP_REQ") > antes, 8000), "sem polling");
            app.Run("wait 300");
            Assert.Contains("*[1] Noite", app.Show());
        }

        using var novo = new AppSession();
        novo.OpenConsole();
        Assert.True(novo.Host.WaitFor(() => novo.Show().Contains("*[1] Noite")));
        Assert.Equal("3", novo.View<Entry>("entH").Text);
        novo.Run("click Executar layout");
        Assert.Contains("Layout executado.", novo.Answer());
        Assert.Equal("Noite", Sent(novo, "EXEC_ARQUIVO")[^1].GetProperty("nome").GetString());
        novo.Run("select InputsView 1", "select cvTiles 2", "click Executar input");
        novo.Answer();
        var exec = Sent(novo, "EXEC_INPUT")[^1];
        Assert.Equal((3840, 3840), (exec.GetProperty("x").GetInt32(), exec.GetProperty("w").GetInt32()));
    }

    [Fact]
    public void PreviewDoArquivoDoInput()
    {
        using var app = new AppSession();
        app.OpenConsole();
        app.Run("click Preview");
        Assert.Contains("Selecione um arquivo primeiro.", app.Answer());
        app.Run("select InputsView 1", "click Preview");
        Assert.Contains("não é um caminho local válido", app.Answer());
        app.Run("select InputsView 3", "click Preview");
        Assert.Contains("Arquivo não encontrado", app.Answer());

        var lines = app.Run("select InputsView 2", "click Preview");
        Assert.Contains(lines, l => l.StartsWith("[page] ralmelia-foto.jpg (PreviewPage)"));
        Assert.Contains(lines, l => l.StartsWith("[image]") && l.EndsWith("320x180"));
        app.Run("click Fechar");
        Assert.Equal("Console", app.Host.CurrentPage?.Title);
    }

    [Fact]
    public void WallPreviewMostraQuadrosTocaDigitaEVolta()
    {
        using var app = new AppSession();
        app.OpenConsole();
        app.Run("click Wall Preview");
        Assert.True(app.Host.WaitFor(() => app.Host.Lines.Any(l => l.StartsWith("[image]") && l.EndsWith("320x180"))), string.Join("\n", app.Host.Lines));

        // O último up cai na faixa fora da imagem e ainda solta o botão.
        app.Run("touch down 180 100 360 203", "touch move 240 150", "touch up 240 150", "touch down 180 203", "touch down 180 100", "touch up 180 203");
        var mouse = Sent(app, "MOUSE_CMD", 7).Select(d => (d.GetProperty("button").GetString()!, d.GetProperty("x").GetInt32(), d.GetProperty("y").GetInt32()));
        Assert.Equal(new[] { ("", 960, 532), ("downLeft", 960, 532), ("move", 1280, 799), ("upLeft", 1280, 799),
                             ("", 960, 532), ("downLeft", 960, 532), ("upLeft", 960, 532) }, mouse);

        app.Run("set txtKeys ab");
        Assert.Equal(new[] { "a", "b" }, Sent(app, "KEY_CMD", 2).Select(d => d.GetProperty("key").GetString()));
        int sets = Count(app, "PRINTSCREEN_SET");
        app.Run("pick pkArea 3");
        Assert.Equal(1920, Sent(app, "PRINTSCREEN_SET", sets + 1)[^1].GetProperty("x").GetInt32());

        // Outra página por cima e de volta: os quadros voltam a chegar.
        int Quadros() => ((RalmeLia.Host.ImageHandler)app.View<Image>("imgPreview").Handler!).Frames;
        int antes = Quadros();
        app.Host.Invoke(() => app.Host.Window!.Navigation.PushModalAsync(new ContentPage()));
        app.Run("back");
        Assert.True(app.Host.WaitFor(() => Quadros() > antes), "sem quadros depois de voltar");

        app.Run("back");
        Assert.True(app.Host.WaitFor(() => Count(app, "PRINTSCREEN_STOP") > 0 && app.Host.CurrentPage?.Title == "Console"));
        app.Run("select DesktopView 0", "click Executar layout");
        app.Answer();
        Assert.True(app.Host.WaitFor(() => app.Show().Contains("STATUS: EXEC_ARQUIVO ok")), "o console não recebe mais");

        // Conexão caída: Start, teclas, sair do console e abrir o preview dão alerta, sem derrubar o app.
        app.Run("click Wall Preview");
        app.Controller.Drop();
        Assert.True(app.Host.WaitFor(() => app.Show().Contains("reader stopped")));
        app.Run("click Start");
        Assert.StartsWith("[alert] Start", app.Answer());
        app.Run("set txtKeys c");
        Assert.StartsWith("[alert] Teclas", app.Answer());
        app.Run("back", "click Wall Preview");
        Assert.StartsWith("[alert] Área", app.Answer());
        Assert.DoesNotContain(app.Host.Lines, l => l.StartsWith("[erro]"));
    }

    [Fact]
    public void HostDoControladorMostraSoLinhasMarcadas()
    {
        using var app = new AppSession();
        app.OpenConsole();
        using var client = new TcpClient();
        Assert.True(app.Host.WaitFor(() => { try { client.Connect(IPAddress.Loopback, 4600); return true; } catch (SocketException) { return false; } }));
        using var w = new StreamWriter(client.GetStream()) { AutoFlush = true };
        w.Write("nada aqui\n[INFO] ola\nx cmd:4600 y\n");
        Assert.True(app.Host.WaitFor(() => app.Show().Contains("x cmd:4600 y")));
        var show = app.Show();
        Assert.Contains("[INFO] ola", show);
        Assert.DoesNotContain("nada aqui", show);
    }
}
