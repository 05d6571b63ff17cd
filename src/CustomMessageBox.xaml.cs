/*
 * A modal dialog that shows a title and a message with either one OK button or Yes and No buttons,
 * and reports through Result which choice closed it. Show builds it, sets the owner, blocks on
 * ShowDialog and then reads Result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MidaNia
{
    /// <summary>
    /// CustomMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Stays false unless OK or Yes was clicked, so No and any other way of closing the window
        /// all read as false.
        /// </summary>
        public bool Result { get; private set; } = false;

        public CustomMessageBox(string message, string title, bool isYesNo = false)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;

            if (isYesNo)
            {
                BtnOk.Visibility = Visibility.Collapsed;
                BtnYes.Visibility = Visibility.Visible;
                BtnNo.Visibility = Visibility.Visible;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e) { Result = true; this.DialogResult = true; this.Close(); }
        private void Yes_Click(object sender, RoutedEventArgs e) { Result = true; this.DialogResult = true; this.Close(); }
        private void No_Click(object sender, RoutedEventArgs e) { Result = false; this.DialogResult = false; this.Close(); }
        
        private void DragWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts a drag of the window.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        // 静态调用方法（替代原生MessageBox）
        public static bool Show(string message, string title, Window owner, bool isYesNo = false)
        {
            var msgBox = new CustomMessageBox(message, title, isYesNo) { Owner = owner };
            msgBox.ShowDialog();
            return msgBox.Result;
        }
    }
}
