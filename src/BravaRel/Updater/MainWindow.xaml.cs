/*
 * Keeps the log view scrolled to the newest line. When a MainWindowViewModel becomes the
 * DataContext, the window subscribes to its LogLines collection and scrolls LogScroller to the
 * bottom whenever lines are added.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using BravaRel.Updater.ViewModels;

namespace BravaRel.Updater;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is MainWindowViewModel vm)
        {
            vm.LogLines.CollectionChanged += LogLinesOnCollectionChanged;
        }
    }

    private void LogLinesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions scroll. Removals and resets leave the scroll position unchanged.
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            LogScroller.ScrollToBottom();
        }
    }
}
