/*
 * A window showing about information; clicking a hyperlink passes its URI string to Process.Start
 * so the system opens it.
 */
using System.Windows;

namespace KRT2Manager {
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window {
        public AboutBox() {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            System.Diagnostics.Process.Start(e.Uri.ToString());
        }
    }
}
