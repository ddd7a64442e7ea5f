using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Application.Tests;

/// <summary>
/// The application's registration: every service it registers resolves, given what the host supplies
/// (the interfaces the application calls and does not implement itself).
/// </summary>
public sealed class RegistrationTests
{
    /// <summary>A host-supplied interface nothing here calls: any call fails the test.</summary>
    public class Absent : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new NotSupportedException(targetMethod?.Name);
    }

    [Fact]
    public void Every_registered_service_resolves()
    {
        var services = new ServiceCollection().AddLogging().AddLanverexApplication();
        // The host supplies the installed countries and the module switches.
        services.AddSingleton(new Lanverex.Countries.CountryRegistry([])).AddSingleton<Abstractions.ModuleSwitches>();
        var store = new Store();
        foreach (var type in typeof(Store).GetInterfaces()) services.AddSingleton(type, store);

        // What the host supplies: the interfaces a registered service takes that no class of the
        // application implements.
        var application = typeof(DependencyInjection).Assembly;
        var registered = services.Select(d => d.ServiceType).ToHashSet();
        var wanted = services.Select(d => d.ImplementationType).OfType<Type>()
            .SelectMany(t => t.GetConstructors().SelectMany(c => c.GetParameters()))
            .Select(p => p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? p.ParameterType.GetGenericArguments()[0] : p.ParameterType)
            .Where(t => t.IsInterface && !t.IsGenericType && t.Namespace!.StartsWith("Lanverex.") && !registered.Contains(t)
                && !application.GetTypes().Any(c => c.IsClass && !c.IsAbstract && t.IsAssignableFrom(c)))
            .Distinct().ToList();
        foreach (var type in wanted)
            services.AddSingleton(type, DispatchProxy.Create(type, typeof(Absent)));

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = provider.CreateScope();
        foreach (var type in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            Assert.NotNull(scope.ServiceProvider.GetService(type));
    }
}
