/*
 * Code-behind for the start page that is shown first in the main window's frame.
 */
using System.Windows.Controls;

namespace chwin
{
    /// <summary>
    /// HomePage.xaml の相互作用ロジック
    /// </summary>
    public partial class HomePage : Page
    {
        public HomePage()
        {
            InitializeComponent();
        }
    }
}
