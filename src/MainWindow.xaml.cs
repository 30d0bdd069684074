/*
 * The main window code-behind; the refresh handler requires DataContext to be a MainViewModel, or
 * the cast fails.
 */
using System.Windows;

namespace VacationPlannerWPF
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        // Повторная проверка лицензии (MainViewModel.RefreshLicenseStatus)
        private void RefreshLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            ((ViewModels.MainViewModel)DataContext).RefreshLicenseStatus();
        }
    }
}
