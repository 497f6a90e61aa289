/*
 * Resolves services from the app-wide provider; a null provider or an absent registration ends in
 * an InvalidOperationException naming the type.
 */
using Microsoft.Extensions.DependencyInjection;

namespace HiNC_2025_win_desktop.Common;

/// <summary>
/// Static helper for resolving services from the DI container.
/// </summary>
public static class ServiceHelper
{
    public static T GetService<T>() where T : class =>
        App.ServiceProvider?.GetService<T>() ?? throw new InvalidOperationException($"Service of type {typeof(T).Name} is not registered.");

    /// <summary>
    /// An unregistered type throws from the provider itself; this message covers only a null
    /// provider.
    /// </summary>
    public static T GetRequiredService<T>() where T : class =>
        App.ServiceProvider?.GetRequiredService<T>() ?? throw new InvalidOperationException($"Service of type {typeof(T).Name} is not registered.");
}
