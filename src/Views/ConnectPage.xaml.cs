using RalmeLia.Mobile.Services;

namespace RalmeLia.Mobile.Views;

public partial class ConnectPage : ContentPage
{
    private readonly ConnectionService _conn;

    public ConnectPage(ConnectionService conn)
    {
        InitializeComponent();
        _conn = conn;
    }

    private async void OnConnectClicked(object sender, EventArgs e)
    {
        try
        {
            var host = string.IsNullOrWhiteSpace(hostEntry.Text) ? "127.0.0.1" : hostEntry.Text.Trim();
            // Empty, non-numeric or non-positive port text (the "0" shown with nothing saved) falls back to 5555.
            var port = int.TryParse(portEntry.Text, out var p) && p > 0 ? p : 5555;
            var user = userEntry.Text?.Trim() ?? "";
            var pass = passEntry.Text ?? "";

            // Connect and login together must finish within 10 seconds or the token cancels them.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            await _conn.ConnectAndLoginAsync(host, port, user, pass, cts.Token);

            // persiste último host/porta/user
            Preferences.Set("LastHost", host);
            // Saved only after a successful login, so failed attempts never overwrite the
            // remembered values.
            Preferences.Set("LastPort", port);
            Preferences.Set("LastUser", user);

            await Navigation.PushAsync(new ConsolePage(_conn));
            // Removed after the push so Back can't return to the login form.
            Navigation.RemovePage(this); // remove a ConnectPage da pilha
        }
        catch (Exception ex)
        {
            await DisplayAlert("Erro", ex.Message, "OK");
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        hostEntry.Text = Preferences.Get("LastHost", "");
        // With nothing saved, the port shows "0" and host is empty, replacing the XAML defaults;
        // connecting then falls back to 127.0.0.1:5555.
        portEntry.Text = Preferences.Get("LastPort", 0).ToString();
        userEntry.Text = Preferences.Get("LastUser", "");
    }
}
