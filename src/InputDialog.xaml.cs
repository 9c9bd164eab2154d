using System.Windows;

namespace UsbPortMap;

/// <summary>Fragt einen Text ab; ShowDialog() ist true bei OK.</summary>
public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string value)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = value;
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    public string Value => ValueBox.Text;

    private void BtnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
