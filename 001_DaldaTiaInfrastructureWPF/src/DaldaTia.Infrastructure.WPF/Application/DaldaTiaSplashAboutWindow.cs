using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DaldaTia.Infrastructure.Extensions;

namespace DaldaTia.Infrastructure.WPF;

/// <summary>
/// The small branded window <see cref="DaldaTiaApplication"/> shows for a moment before the
/// main window: the application's title, and the entry assembly's company and version.
/// </summary>
public sealed class DaldaTiaSplashAboutWindow : Window
{
    public DaldaTiaSplashAboutWindow(string title)
    {
        var entryAssembly = Assembly.GetEntryAssembly();

        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        var panel = new StackPanel { Margin = new Thickness(30, 20, 30, 20) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = entryAssembly?.GetCompany() ?? string.Empty });
        panel.Children.Add(new TextBlock { Text = "Version " + entryAssembly?.GetName().Version });
        Content = panel;
    }
}
