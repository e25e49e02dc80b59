using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using RalmeLia.Mobile.Services;

namespace RalmeLia.Mobile.Tests;

/// <summary>A parte hotfolder (ezMan) do console, usada pelo host como o usuário.</summary>
public class HotfolderPageTests
{
    private static string Text(AppSession app, string label) => app.Host.Invoke(() => app.Host.CurrentPage!.FindByName<Label>(label).Text);

    private static byte[] ZipDoPedido()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            foreach (var (nome, bytes) in new[] { ("a.jpg", FakeController.Jpeg), ("b.jpg", FakeController.Jpeg), ("defeito.jpg", "texto"u8.ToArray()),
                                                  ("RGIP.txt", "Nome=P1.pdf\nPagAll=4\nKaPrgAll=12\nYPrgAll=3\nCPrgAll=5\nMPrgAll=7\n"u8.ToArray()) })
                using (var s = zip.CreateEntry(nome).Open()) s.Write(bytes);
        }
        return ms.ToArray();
    }

    [Fact]
    public void PlayDeUrlBaixaExtraiProcessaEAcompanhaOsResultados()
    {
        using var app = new AppSession();
        app.OpenConsole();
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var zip = ctx.Request.RawUrl == "/QX2/api/ezman/?!get==P1" ? ZipDoPedido() : null;
            ctx.Response.StatusCode = zip == null ? 404 : 200;
            if (zip != null) await ctx.Response.OutputStream.WriteAsync(zip);
            ctx.Response.Close();
        });

        app.Run("set EntradaEzman relativo/pedido", "click Play");
        Assert.Contains("Caminho inválido", app.Answer());
        app.Run($"set EntradaEzman http://127.0.0.1:{port}/QX2/api/ezman/?!get==P1", "click Play");
        Assert.True(app.Host.WaitFor(() => Text(app, "TxtStatus") == "Concluído", 10000), string.Join("\n", app.Host.Lines));

        Assert.Equal("▸ QX2 RGIP: 4 paginas  KB 0  KA 12  KM 0  Y 3  C 5  M 7", Text(app, "lblRgip"));
        Assert.Equal(("1", "Último: DEFEITO defeito.jpg"), (Text(app, "LblDefeitos"), Text(app, "LblResultado")));
        Assert.StartsWith("KA12_", Text(app, "TxtPedidoAtual"));
        var origem = Path.Combine(app.Data, "app", "hotfolder", "origem");
        var job = Assert.Single(Directory.GetDirectories(origem, "KA12_*"));
        Assert.Equal(new[] { "_NOME=P1_QTD=4.txt", "a.jpg", "b.jpg", "defeito.jpg" }, Directory.GetFiles(job).Select(Path.GetFileName).Order());
        Assert.True(app.Host.WaitFor(() => app.Show().Contains("[1] b.jpg | .jpg")));

        var saida = Path.Combine(app.Data, "app", "hotfolder", "saida");
        var lines = app.Run("select LstArquivos 0", "click Resultados");
        Assert.Contains($"[clipboard] {Path.Combine(saida, Path.GetFileName(job), "a.jpg")}", lines);
        Assert.Contains($"[launcher] file://{saida}", lines);
    }

    [Fact]
    public void PastaDoPedidoComPausarStopGpuEColar()
    {
        using var app = new AppSession();
        app.OpenConsole();
        var pedido = Directory.CreateTempSubdirectory("ralmelia-pedido-").FullName;
        for (int i = 0; i < 8; i++) File.WriteAllBytes(Path.Combine(pedido, $"p{i}.jpg"), FakeController.Jpeg);
        app.Host.Invoke(() => Clipboard.Default.SetTextAsync($" \"{pedido}\" "));
        app.Run("click Colar");
        Assert.Equal(pedido, app.View<Entry>("EntradaEzman").Text);

        app.Run("click Play", "click Pausar");
        Assert.Equal("Pausado", Text(app, "TxtStatus"));
        int feitos = ConsoleService.Instance.PosFeitos;
        app.Run("wait 700");
        Assert.Equal(feitos, ConsoleService.Instance.PosFeitos);
        app.Run("click Stop");
        Assert.True(app.Host.WaitFor(() => Text(app, "TxtStatus") == "Parado"));
        Assert.True(ConsoleService.Instance.PosFeitos < 8);

        app.Run("click GPU", "answer CPU");
        Assert.Contains("Modelo: CPU", app.Answer());
        Assert.Equal("CPU", ConsoleService.Instance.GpuSelecionada);
    }
}
