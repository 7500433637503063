/*
 * Shows the privacy notice in a WPF window, with each $CompanyName in the resource text replaced
 * by the application's company setting.
 */
using System.Windows;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    /// <summary>
    /// Interaction logic for PrivacyPolicyWindow.xaml
    /// </summary>
    internal partial class PrivacyPolicyWindow : Window
    {
        public PrivacyPolicyWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates PolicyTextBox from the XAML.
            PolicyTextBox.AppendText(Properties.Resources.PrivacyNotice.Replace("$CompanyName", AppSettings.AppCompany));
        }
    }
}
