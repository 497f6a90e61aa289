using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;

namespace HiNC_2025_win_desktop.Common;

public static class WindowExtensions
{
    /// <summary>
    /// Activates the window held in the field, or resolves a new one through DI, sets its owner,
    /// shows it and stores it in the field. IsNew tells the caller whether it was just created.
    /// </summary>
    public static (T WpfWindow, bool IsNew) ShowOrActivateWindow<T>(IServiceProvider serviceProvider, ref T? field, Window owner) where T : Window
    {
        if (field != null)
        {
            field.Activate();
            return (field, false);
        }

        field = serviceProvider.GetRequiredService<T>();
        field.Owner = owner;
        field.Show();
        return (field, true);
    }

    /// <summary>
    /// For a window the container keeps as a singleton: closing hides it, so it keeps its state
    /// and can be shown again. The application's own shutdown still closes it.
    /// </summary>
    public static void HideOnClose(this Window window)
    {
        window.Closing += (s, e) =>
        {
            e.Cancel = true;
            window.Hide();
        };
    }
}
