// Code-behind of the force window.
using Avalonia.Controls;

namespace StEditor.Infrastructure.Details.Views;

public partial class ForceWindowView : Window
{
    public ForceWindowView()
    {
        InitializeComponent();
    }
}
