/*
 * Page showing one status message whose text can be replaced later through UpdateMessage without
 * navigating to a new page.
 */
using System.Windows.Controls;

namespace chwin
{
    /// <summary>
    /// MessagePage.xaml の相互作用ロジック
    /// </summary>
    public partial class MessagePage : Page
    {
        public MessagePage(string message)
        {
            InitializeComponent();
            this.message1.Text = message;
        }
        
        public void UpdateMessage(string message)
        {
            this.message1.Text = message;
        }
    }
}
