/*
 * Lets the user choose a server address, keeps it in a per-user text file and shows the server's
 * pages in the embedded browser. A saved address opens the browser at start unless the window is
 * asked to start in configuration.
 */
using System;
using System.IO;
using System.Windows;

namespace BrideRio.Desktop;

public partial class MainWindow : Window
{
    // The saved server address; with none saved the server's default address is offered.
    static readonly string AddressFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideRio", "sunucu.txt");

    public MainWindow(bool startInConfiguration)
    {
        InitializeComponent();
        var saved = File.Exists(AddressFile) ? File.ReadAllText(AddressFile).Trim() : "";
        Address.Text = saved.Length > 0 ? saved : "http://localhost:5000";
        // With nothing saved, or when configuration is asked for, the address panel stays on
        // screen with the default filled in.
        if (!startInConfiguration && saved.Length > 0) ShowBrowser(saved);
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var address = Address.Text.Trim();
        // Only absolute http or https addresses pass. "localhost:5000" parses with the scheme
        // "localhost" and is refused here.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            MessageBox.Show(this, "Geçerli bir sunucu adresi yazın (http:// veya https:// ile başlamalı).", "BrideRio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The folder under local application data may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(AddressFile)!);
        File.WriteAllText(AddressFile, address);
        ShowBrowser(address);
    }

    void ShowBrowser(string address)
    {
        Configuration.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Visible;
        Browser.Navigate(new Uri(address));
    }
}
