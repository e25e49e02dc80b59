using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Collections.Generic;
namespace RalmeLia.Mobile.Views
{
    public partial class ConsolePage : ContentPage
    {
    private sealed class InputRow
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Extra { get; set; } = "";
        public string Caminho { get; set; } = "";
    }
    private sealed class InputGroup : ObservableCollection<InputRow>
    {
        public string Title { get; }
        public InputGroup(string title, IEnumerable<InputRow> items) : base(items) { Title = title; }
    }
    private sealed class TileVM : INotifyPropertyChanged
    {
        private bool _isSelected;
        public int Index { get; }
        public string Label { get; }
        public bool IsSelected
        {
            get => _isSelected;
            // Notifies on every assignment, even when the value is unchanged, so the view
            // refreshes each time.
            set { _isSelected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public TileVM(int index, string label) { Index = index; Label = label; }
    }
    private async void OnOpenWallPreviewClicked(object? sender, EventArgs e)
{
    // Any exception from Cancel, such as on an already disposed source, is swallowed so the
    // preview page still opens.
    try { _cts?.Cancel(); } catch { }
    await Navigation.PushAsync(new WallPreviewPage(_conn));
}
    private object CreateGroupHeader()
    {
        // <Grid Padding="8,6">
        var grid = new Grid { Padding = new Thickness(8, 6) };

        // <Label Text="{Binding Title}" FontAttributes="Bold" FontSize="16"/>
        var label = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 16
        };

        // The string path must match InputGroup.Title; renaming that property breaks the header
        // binding without a compile error.
        label.SetBinding(Label.TextProperty, "Title");
        grid.Children.Add(label);

        return grid;
    }
    }
}
