/*
 * Page telling of a wrong or blocked PIN and the tries left; its button ends the run as cancel does.
 */
using System.Windows;
using System.Windows.Controls;

namespace chwin
{
    /// <summary>
    /// PinErrorPage.xaml の相互作用ロジック
    /// </summary>
    public partial class PinErrorPage : Page
    {
        public PinErrorPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// count is the number of tries left, -1 once the PIN is locked.
        /// </summary>
        public void SetMessage(string message, int count)
        {
            this.message1.Text = message;
            this.count1.Text = count < 0 ? "暗証番号はロックされています。" : string.Format("残り回数：{0}回", count);
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).cancelButton_Click(sender, e);
        }
    }
}
