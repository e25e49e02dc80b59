/*
 * Shows the injected ConnectPage as the root of a navigation stack, so later pages can be pushed.
 */
namespace RalmeLia.Mobile;
using RalmeLia.Mobile.Views;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App(ConnectPage root) // << recebe a página
    {
        InitializeComponent();
        MainPage = new NavigationPage(root);
    }
}
