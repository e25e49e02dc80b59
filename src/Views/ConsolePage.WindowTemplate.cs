using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace RalmeLia.Mobile.Views {
    public partial class ConsolePage : ContentPage {

        private static DataTemplate CreateWindowItemTemplate() {
            // The factory runs for each row, giving every item its own Grid and Label.
            return new DataTemplate(() => {
                var text = new MultiBinding()
                {StringFormat = "[{0}] {1}  ({2}×{3} @ {4},{5})"};
                // Add order sets which placeholder each value fills, {0} Handle through {5} Y, so
                // reordering these lines swaps fields in the row text.
                text.Bindings.Add(new Binding("Handle"));
                text.Bindings.Add(new Binding("Titulo"));
                text.Bindings.Add(new Binding("W"));
                text.Bindings.Add(new Binding("H"));
                text.Bindings.Add(new Binding("X"));
                text.Bindings.Add(new Binding("Y"));

                var label = new Label();
                label.SetBinding(Label.TextProperty, text);

                var grid = new Grid()
                {Padding = new Thickness(10, 6)};
                grid.Children.Add(label);
                return grid;
            });
        }
    }
}
