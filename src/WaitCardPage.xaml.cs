/*
 * Page shown while the reader holds no card, until MainWindow.OnCardAdded.
 */
using System.Windows.Controls;

namespace chwin
{
    /// <summary>
    /// WaitCardPage.xaml の相互作用ロジック
    /// </summary>
    public partial class WaitCardPage : Page
    {
        public WaitCardPage()
        {
            InitializeComponent();
        }
    }
}
