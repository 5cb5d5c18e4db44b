using System.Windows;

namespace RsaKeyGeneratorWpf;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
