/*
 * Main window of the app. It takes the service provider, resolves the main view model, uses it as
 * the data context and initializes it. It then loads the XAML and shows the product version. Its
 * click handlers open links in the browser, run the update command and let the user pick a file
 * for a file-type effect parameter.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RalriBex.Recast.Wpf.Models.Parameters;
using RalriBex.Recast.Wpf.ViewModels;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using MessageBox = System.Windows.MessageBox;

namespace RalriBex.Recast.Wpf
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        public MainWindow(IServiceProvider provider)
        {
            ServiceProvider = provider;
            var vm = ServiceProvider.GetService<MainViewModel>();
            this.DataContext = vm;
            // Runs before InitializeComponent, so the view model is already initialized and set as
            // DataContext when the XAML bindings first read it.
            vm.Initialize();

            InitializeComponent();
            
            VersionTextBlock.Text = $"v{GetCurrentVersion()}";
        }

        private string GetCurrentVersion()
        {
            try
            {
                // Reads the file version resource of this assembly's file; any failure, such as an
                // empty Location, falls back to "0.0".
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return fileVersionInfo.ProductVersion;
            }
            catch
            {
                return "0.0";
            }
        }

        public IServiceProvider ServiceProvider { get; private set; }

        public void Dispose()
        {
            // Disposal passes to the view model only when it implements IDisposable.
            if (this.DataContext is IDisposable disposable)
                disposable.Dispose();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser rather than
            // being run as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm != null)
            {
                // Checking CanExecute first keeps the link from starting an update while the
                // command is disabled.
                if (vm.UpdateAppCommand.CanExecute(null))
                    vm.UpdateAppCommand.Execute(null);
            }
        }

        /// <summary>
        /// Opens a file dialog for a file parameter, filtered by its allowed extensions and
        /// starting in its default folder; the chosen file becomes the parameter's value.
        /// </summary>
        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose DataContext is a FileEffectParameter react; clicks from any other
            // element are ignored.
            if ((sender as FrameworkElement)?.DataContext is FileEffectParameter parameter)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = parameter.AllowedExtensions,
                    InitialDirectory = parameter.DefaultFolder,
                };
                if (dialog.ShowDialog(this) == true)
                {
                    parameter.Value = dialog.FileName;
                }
            }
        }
    }
}
