/*
 * Maps each requested type to a factory: Resolve calls Register factories anew on every call,
 * while RegisterSingleton factories are wrapped in a shared Lazy that is built on first use.
 * Singleton Lazies are also kept apart, so Dispose can dispose the created ones before clearing
 * both maps.
 */
using System;

using System.Collections.Concurrent;

namespace Keynotes.UI.App;



public static class ServiceLocator

{

    private static readonly ConcurrentDictionary<Type, Func<object>> _registrations = new();

    private static readonly ConcurrentDictionary<Type, Lazy<object>> _singletons = new();

    private static volatile bool _disposed;



    public static void Register<T>(Func<T> factory) where T : class

    {

        // Registering the same type again replaces the earlier factory.
        _registrations[typeof(T)] = () => factory();

    }



    public static void RegisterSingleton<T>(Func<T> factory) where T : class

    {

        // A default Lazy runs the factory once, even if Resolve is called from several threads at
        // the same time.
        var lazy = new Lazy<object>(() => factory());

        _singletons[typeof(T)] = lazy;

        _registrations[typeof(T)] = () => lazy.Value;

    }



    public static T Resolve<T>() where T : class

    {

        // After Dispose, this throws until Reset runs.
        if (_disposed) throw new ObjectDisposedException(nameof(ServiceLocator));



        if (!_registrations.TryGetValue(typeof(T), out var factory))

            throw new InvalidOperationException($"No registration found for type {typeof(T).Name}");



        return (T)factory();

    }



    public static bool IsRegistered<T>() => _registrations.ContainsKey(typeof(T));



    /// <summary>

    /// Dispose all singleton instances and clear all registrations.

    /// </summary>

    public static void Dispose()

    {

        _disposed = true;



        foreach (var lazy in _singletons.Values)

        {

            // Skipping unbuilt singletons avoids creating them just to dispose them.
            if (lazy.IsValueCreated)

            {

                if (lazy.Value is IDisposable disposable)

                    disposable.Dispose();

            }

        }



        _singletons.Clear();

        _registrations.Clear();

    }



    /// <summary>

    /// Reset the locator for reuse (e.g., in tests).

    /// </summary>

    public static void Reset()

    {

        Dispose();

        _disposed = false;

    }

}
