/*
 * WPF window code-behind; its constructor only builds the layout declared in the XAML markup.
 */
using System.Windows;

namespace WpfApp1
{
    /// <summary>
    /// ProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }
    }
}
