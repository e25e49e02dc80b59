namespace RalmeLia.Mobile.Views;

/// <summary>
/// Mostra o arquivo local de um input (imagem); "Fechar" volta ao console.
/// </summary>
public class PreviewPage : ContentPage
{
    public PreviewPage(string path)
    {
        Title = System.IO.Path.GetFileName(path);
        ToolbarItems.Add(new ToolbarItem
        {
            Text = "Fechar",
            Command = new Command(async () => await Navigation.PopModalAsync())
        });
        Content = new Image { Source = ImageSource.FromFile(path), Aspect = Aspect.AspectFit };
    }
}
