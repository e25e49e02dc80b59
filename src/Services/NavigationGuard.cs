using Microsoft.Maui.Controls;

namespace RalmeLia.Mobile.Services;

/// <summary>Avisa ao sair de uma página enquanto a hotfolder ainda processa.</summary>
public static class NavigationGuard
{
    public static void Register(Page page) => page.Disappearing += async (_, _) =>
    {
        if (!ConsoleService.Instance.IsProcessing) return;
        try
        {
            // A página que sai pode já não estar visível: o aviso vai para a página da janela.
            var destino = Application.Current?.Windows.FirstOrDefault()?.Page ?? page;
            await destino.DisplayAlertAsync("Aviso", "O processamento continua em segundo plano.", "OK");
        }
        catch { } // aviso apenas: falha ao exibir não derruba o app (async void)
    };
}
