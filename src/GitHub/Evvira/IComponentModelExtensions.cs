/*
 * Resolves services from a Visual Studio component model, either by type through GetService or by
 * type plus contract name through the default export provider. The Try methods return false with a
 * null out value when the component model is null or the lookup yields null. Each throwing
 * overload wraps its Try counterpart and raises InvalidOperationException naming the type's full
 * name on failure.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Microsoft.VisualStudio.ComponentModelHost;

namespace GitHub.Evvira;

internal static class IComponentModelExtensions
{
    public static void ResolveDependency<T>(this IComponentModel componentModel, out T dependency) where T : class
    {
        if (!TryResolveDependency(componentModel, out T? result))
        {
            throw new InvalidOperationException(typeof(T).FullName + " dependency not found");
        }

        // The compiler treats result as non-null here because the Try call returned true.
        dependency = result;
    }

    public static bool TryResolveDependency<T>(this IComponentModel componentModel, [NotNullWhen(returnValue: true)] out T? dependency) where T : class
    {
        // Assigned first so the out parameter holds null on the early return for a missing
        // component model.
        dependency = null;
        if (componentModel == null)
        {
            return false;
        }

        dependency = componentModel.GetService<T>();
        return dependency != null;
    }

    /// <summary>
    /// Resolve an exported dependency.
    /// </summary>
    /// <typeparam name="T">Exported type.</typeparam>
    /// <param name="componentModel">Component model.</param>
    /// <param name="contractName">Export contract name.</param>
    /// <param name="dependency">Dependency.</param>
    /// <exception cref="InvalidOperationException">Dependency not found.</exception>
    public static void ResolveDependency<T>(this IComponentModel componentModel, string contractName, out T dependency) where T : class
    {
        if (!TryResolveDependency(componentModel, contractName, out T? result))
        {
            throw new InvalidOperationException(typeof(T).FullName + " dependency not found");
        }

        dependency = result;
    }

    public static bool TryResolveDependency<T>(this IComponentModel componentModel, string contractName, [NotNullWhen(returnValue: true)] out T? dependency) where T : class
    {
        // Same early null assignment as the by-type lookup, before the component model check.
        dependency = null;
        if (componentModel == null)
        {
            return false;
        }

        dependency = componentModel.DefaultExportProvider.GetExportedValue<T>(contractName);
        return dependency != null;
    }
}
