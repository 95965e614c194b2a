/*
 * A toolbar user control whose close button closes whichever window currently hosts it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DaldaTia.Infrastructure.WPF
{
    /// <summary>
    /// Interaction logic for DaldaTiaResultsToolBarItems.xaml
    /// </summary>
    public partial class DaldaTiaResultsToolBarItems : UserControl
    {
        public DaldaTiaResultsToolBarItems()
        {
            InitializeComponent();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not inside a window, so the close is
            // skipped rather than throwing.
            Window parentWindow = Window.GetWindow(this);
            parentWindow?.Close();
        }
    }
}
