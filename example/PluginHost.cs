// The host's part: loads the plug-ins as the host does (configurators, container, [Plugin] classes).
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

public sealed class PluginHost : IDisposable
{
    public GlobalAppSettings Settings { get; }
    public ServiceProvider Services { get; }
    public List<object> Plugins { get; } = new();
    public IDocumentRetreiver[] Retrievers { get; }
    public IApplicationStatusProvider[] StatusProviders { get; }

    public PluginHost(string dataDir, TextWriter output, Func<AssemblyName, bool>? include = null)
    {
        Settings = new GlobalAppSettings(dataDir);
        var services = new ServiceCollection();
        services.AddSingleton(Settings);

        var plugins = new List<(Type Type, PluginContext Context)>();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll").Order())
        {
            var name = AssemblyName.GetAssemblyName(file);
            if (include != null && !include(name))
                continue;
            var assembly = Assembly.LoadFrom(file);
            var context = new PluginContext(new PluginSpec(name.Name!), Path.GetDirectoryName(file)!, Path.Combine(dataDir, name.Name!));
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                if (typeof(IServiceConfigurator).IsAssignableFrom(type))
                {
                    var configurator = (IServiceConfigurator)(TakesContext(type) ? Activator.CreateInstance(type, context)! : Activator.CreateInstance(type)!);
                    configurator.ConfigureServices(services);
                }
                if (type.GetCustomAttribute<PluginAttribute>() != null)
                    plugins.Add((type, context));
            }
        }

        // The host hands a Func<T> for each service a plug-in asks to create on demand.
        var funcs = plugins.SelectMany(p => p.Type.GetConstructors().SelectMany(c => c.GetParameters()))
            .Select(p => p.ParameterType)
            .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>))
            .Distinct();
        foreach (var func in funcs)
        {
            var make = typeof(PluginHost).GetMethod(nameof(MakeFunc), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(func.GetGenericArguments()[0]);
            services.AddSingleton(func, sp => make.Invoke(null, [sp])!);
        }

        Services = services.BuildServiceProvider();
        Retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
            .ToArray();
        StatusProviders = Services.GetServices<IApplicationStatusProvider>().ToArray();
        foreach (var (type, context) in plugins)
        {
            Plugins.Add(TakesContext(type) ? ActivatorUtilities.CreateInstance(Services, type, context) : ActivatorUtilities.CreateInstance(Services, type));
            output.WriteLine($"plugin: {type.FullName}");
        }
    }

    private static bool TakesContext(Type type) =>
        type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext)));

    private static Func<T> MakeFunc<T>(IServiceProvider provider) where T : notnull => () => provider.GetRequiredService<T>();

    /// <summary>Asks every retriever, in call order, until one answers, then every status provider.</summary>
    public void Window(string processName, int processId, string title, TextWriter output)
    {
        var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title, WindowHandle = processId };
        DocumentInfo document = null;
        foreach (var retriever in Retrievers)
        {
            try
            {
                document = retriever.GetDocument(application);
            }
            catch (Exception e)
            {
                output.WriteLine($"{retriever.GetType().Name}: error: {e.GetType().Name}: {e.Message}");
            }
            if (document != null)
                break;
        }
        output.WriteLine(document == null
            ? "document: none answered"
            : $"document: type={document.DocumentType} group={document.DocumentGroupName} name={document.DocumentName} title={document.Title}");

        var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
        var status = StatusProviders
            .Select(p => p.GetApplicationStatus(process, application.WindowHandle))
            .FirstOrDefault(s => s != null);
        output.WriteLine(status == null ? "status: none answered" : $"status: {status}");
    }

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}
