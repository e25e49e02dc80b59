namespace RalmeLia.Mobile.Models;

/// <summary>Arquivo gerado na pasta de saída (item da lista do console).</summary>
public sealed record ResultadoArquivo(string NomeArquivo, string Ext, string CaminhoSaida);
