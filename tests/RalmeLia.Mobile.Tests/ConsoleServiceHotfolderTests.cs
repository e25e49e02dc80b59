using System.IO.Compression;
using System.Text;
using RalmeLia.Mobile.Services;
using Xunit;

namespace RalmeLia.Mobile.Tests;

// Pastas passadas explicitamente: PastaOrigem/PastaSaida (Preferences/FileSystem) não existem no net10.0 puro.
public sealed class ConsoleServiceHotfolderTests : IDisposable
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10], Tiff = "II*\0xx"u8.ToArray();
    private readonly ConsoleService _svc = ConsoleService.Instance;
    private readonly string _raiz = Directory.CreateTempSubdirectory("hotfolder_").FullName;

    public void Dispose()
    {
        _svc.IsProcessing = false;
        try { Directory.Delete(_raiz, true); } catch { }
    }

    private string CriarZip(string nome, params (string Entrada, byte[] Dados)[] entradas)
    {
        string zip = Path.Combine(_raiz, nome);
        using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (entrada, dados) in entradas)
            using (var s = z.CreateEntry(entrada).Open()) s.Write(dados);
        return zip;
    }

    private string CriarPedido(string nome, params (string Arquivo, byte[] Dados)[] arquivos)
    {
        string pasta = Path.Combine(_raiz, "origem", nome);
        Directory.CreateDirectory(pasta);
        foreach (var (arq, dados) in arquivos) File.WriteAllBytes(Path.Combine(pasta, arq), dados);
        return pasta;
    }

    [Fact]
    public void Zip_RgipEExtracao()
    {
        string rgip = "Nome=PEDIDO001.pdf\r\npagall=4\nKaPrgAll= 12\nYPrgAll=3\nCPrgAll=5\nMPrgAll=7\nlixo\nKmPrgAll=x\nOutra=9\n";
        string zip = CriarZip("pedido.zip", ("job/rgip.TXT", Encoding.UTF8.GetBytes(rgip)), ("job/a/p1.JPG", Jpeg),
            ("p2.tiff", Tiff), ("p3.jpeg", Jpeg), ("leia.txt", [1]), ("x.png", [1]));

        var info = _svc.LerContadoresRgip(zip);
        Assert.Equal(new ConsoleService.ZipInfo("PEDIDO001.pdf", 4, 0, 12, 0, 3, 5, 7), info);

        string dest = Path.Combine(_raiz, "extraido");
        Assert.Equal(3, _svc.ExtrairZipParaHotfolder(zip, dest));
        Assert.Equal(["p1.JPG", "p2.tiff", "p3.jpeg"], Directory.GetFiles(dest).Select(Path.GetFileName).Order());

        Assert.Null(_svc.LerContadoresRgip(CriarZip("sem.zip", ("p1.jpg", Jpeg))));
        File.WriteAllText(Path.Combine(_raiz, "ruim.zip"), "não é zip");
        Assert.Null(_svc.LerContadoresRgip(Path.Combine(_raiz, "ruim.zip")));
    }

    [Fact]
    public async Task Processar_SeparaOkEDefeitos()
    {
        string origem = Path.Combine(_raiz, "origem"), saida = Path.Combine(_raiz, "saida");
        string pedido = CriarPedido("PED1", ("p1.jpg", Jpeg), ("p2.tif", Tiff), ("defeito.jpg", "texto"u8.ToArray()), ("nota.txt", Jpeg));
        _svc.ResetarEstadoParaProcessamento();
        _svc.ResultadoLista.Clear();
        _svc.ResultadoPorPasta.Clear();

        await _svc.ProcessarAsync(pedido, origem, saida, true, saida, origem, null, null);

        Assert.False(_svc.IsProcessing);
        Assert.Equal((2, 1), (_svc.PosFeitos, _svc.DefeitosDetectados));
        Assert.Equal(("PED1", "0"), (_svc.PedidoAtual, _svc.PedidosPendentes));
        Assert.Equal(["DEFEITO defeito.jpg", "OK p1.jpg", "OK p2.tif"], _svc.ResultadoLog);
        Assert.True(File.Exists(Path.Combine(saida, "PED1", "p1.jpg")) && File.Exists(Path.Combine(saida, "PED1", "p2.tif")));
        // NOK = origem: defeitos vão para origem/defeitos, fora do pedido.
        Assert.True(File.Exists(Path.Combine(origem, "defeitos", "defeito.jpg")));
        Assert.Equal(["p1.jpg", "p2.tif"], _svc.ResultadoLista.Select(r => r.NomeArquivo));
        Assert.Equal(2, _svc.ResultadoPorPasta[Path.Combine(saida, "PED1")].Count);

        // Sem subpastas e NOK separado; um único arquivo também é um pedido.
        string nok = Path.Combine(_raiz, "nok");
        await _svc.ProcessarAsync(Path.Combine(pedido, "defeito.jpg"), origem, saida, false, saida, nok, null, null);
        Assert.True(File.Exists(Path.Combine(nok, "defeito.jpg")));
        Assert.Equal(2, _svc.DefeitosDetectados);
    }

    [Fact]
    public async Task Processar_PausaEParada()
    {
        string saida = Path.Combine(_raiz, "saida");
        string pedido = CriarPedido("PED2", Enumerable.Range(1, 6).Select(i => ($"p{i}.jpg", Jpeg)).ToArray());
        _svc.ResetarEstadoParaProcessamento();

        var tarefa = _svc.ProcessarAsync(pedido, Path.Combine(_raiz, "origem"), saida, false, saida, Path.Combine(_raiz, "nok"), null, null);
        Assert.True(_svc.IsProcessing);
        for (int t = 0; t < 100 && _svc.PosFeitos == 0; t++) await Task.Delay(50);
        Assert.True(_svc.PosFeitos >= 1);

        _svc.Pausado = true;
        await Task.Delay(150);
        int feitos = _svc.PosFeitos;
        await Task.Delay(800);
        Assert.Equal(feitos, _svc.PosFeitos); // pausado: não avança
        Assert.True(_svc.IsProcessing);

        _svc.IsProcessing = false; // Parar (OnStop)
        await tarefa.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(feitos, _svc.PosFeitos);
        Assert.True(feitos < 6);
        Assert.Equal(feitos, Directory.GetFiles(saida).Length);
        Assert.False(_svc.Pausado);
    }
}
