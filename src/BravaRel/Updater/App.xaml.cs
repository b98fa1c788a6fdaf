/*
 * Starts the updater by turning the command line into options, logging them, and then passing an
 * update service and a view model into the main window before starting the update. A help request
 * exits with code 0. Any other parse failure exits with code 2 before a logger or window is
 * created.
 */
using System;
using System.Windows;
using BravaRel.Updater.Models;
using BravaRel.Updater.Services;
using BravaRel.Updater.ViewModels;

namespace BravaRel.Updater;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        UpdateOptions options;
        try
        {
            options = CommandLineParser.Parse(e.Args);
        }
        catch (CommandLineParser.ShowHelpException)
        {
            MessageBox.Show(
                CommandLineParser.Usage,
                "BravaRel Updater",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Shutdown only asks the application to exit, so the return is needed to stop startup
            // from going on with options that were never assigned.
            Shutdown(0);
            return;
        }
        catch (Exception)
        {
            // A parse-time failure is a hard caller error; exit with non-zero and let the main app show the error.
            Shutdown(2);
            return;
        }

        var logger = new FileLogger(options.InstallRoot);
        logger.Info("Updater starting.");
        logger.Info($"Root: {options.InstallRoot}");
        logger.Info($"Zip: {options.UpdateZipPath}");
        logger.Info($"Folder: {options.InstallationFolderName}");
        logger.Info($"Process: {options.MainProcessName}, PID: {options.WaitForPid?.ToString() ?? "(none)"}");

        var service = new UpdateService(options, logger);
        var viewModel = new MainWindowViewModel(service, logger);

        var window = new MainWindow
        {
            DataContext = viewModel,
        };
        MainWindow = window;
        window.Show();

        // The call is not awaited, so OnStartup returns while the update runs. The window is shown
        // first so that progress has a place to appear.
        viewModel.StartAsync();
    }
}
