// Code-behind of the force window (written for this repo; src/ named it but had no file).
using Avalonia.Controls;

namespace StEditor.Infrastructure.Details.Views;

public partial class ForceWindowView : Window
{
    public ForceWindowView()
    {
        InitializeComponent();
    }
}
