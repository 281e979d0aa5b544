using System.Windows;

namespace SimpleFlightTraffic;

/// <summary>The one-screen "how this works" note shown the first time someone opens Simple Flight Traffic.</summary>
public partial class GuideWindow : Window
{
    /// <summary>
    /// Has no state; closing only dismisses it.
    /// </summary>
    public GuideWindow() => InitializeComponent();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
