/*
 * Shows any exception left unhandled on the UI dispatcher in an error box over the main window.
 */
using System;
using System.Windows;

namespace KRT2Manager
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      MessageBox.Show(MainWindow, e.Exception.Message, "KRT2 Manager", MessageBoxButton.OK, MessageBoxImage.Error);
      // Marking it handled keeps the application running.
      e.Handled = true;
    }
  }
}
