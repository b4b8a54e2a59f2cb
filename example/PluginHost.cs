// The host's part: loads the plug-ins as the host does (configurators, container, [Plugin] classes).
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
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
    public TimelineTypeRegistry TimelineTypes { get; } = new();
    public SourceTypeRegistry SourceTypes { get; } = new();
    public ServiceProvider Services { get; }
    public List<object> Plugins { get; } = new();
    public IDocumentRetreiver[] Retrievers { get; }
    public IApplicationStatusProvider[] StatusProviders { get; }

    public PluginHost(string dataDir, TextWriter output, Func<AssemblyName, bool>? include = null)
    {
        Settings = new GlobalAppSettings(dataDir);
        var services = new ServiceCollection();
        services.AddSingleton(Settings);
        services.AddSingleton(TimelineTypes);
        services.AddSingleton<ITimelineTypeRegistry>(TimelineTypes);
        services.AddSingleton<ITimelineFactory>(TimelineTypes);
        services.AddSingleton<ITimelineEntityFactory>(TimelineTypes);
        services.AddSingleton<ISourceTypeRegistry>(SourceTypes);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<IPE, Base64PE>();
        services.AddSingleton<TimelinesMessageClient>();

        var plugins = new List<(Type Type, PluginContext Context)>();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll").Order())
        {
            var name = AssemblyName.GetAssemblyName(file);
            if (include != null && !include(name))
                continue;
            var assembly = Assembly.LoadFrom(file);
            var context = new PluginContext(new PluginSpec(name.Name!), Path.GetDirectoryName(file)!, Path.Combine(dataDir, name.Name!));
            foreach (var type in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract))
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
        Finkit.ManicTime.Client.Startup.Services.Provider = Services;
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

    /// <summary>The assembly's types that load here: those built on WPF types don't where WPF is missing.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null)!;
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

    /// <summary>A timeline from a file {"type": …, "key": …, "properties": {…}}, made by the factory registered for its type.</summary>
    public Timeline LoadTimeline(string file)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        var timeline = TimelineTypes.Create(json.RootElement.GetProperty("type").GetString()!, json.RootElement.GetProperty("type").GetString()!);
        if (json.RootElement.TryGetProperty("key", out var key))
            timeline.TimelineKey = key.GetString()!;
        foreach (var property in json.RootElement.GetProperty("properties").EnumerateObject())
        {
            var type = timeline.GetType().GetProperty(property.Name)?.PropertyType;
            timeline.Properties[property.Name] = type != null
                ? property.Value.Deserialize(type)!
                : property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.ToString();
        }
        return timeline;
    }

    /// <summary>Loads a day through the registered day view loader, as the day view does.</summary>
    public void Day(Timeline timeline, DateOnly day, TextWriter output)
    {
        if (!SourceTypes.DayViewLoaders.TryGetValue(timeline.TypeName, out var loader))
            throw new InvalidOperationException($"No day view loader registered for '{timeline.TypeName}'");
        var from = day.ToDateTime(TimeOnly.MinValue);
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, from.AddDays(1), (results, error) => done.TrySetResult((results, error)));
        if (!done.Task.Wait(TimeSpan.FromMinutes(1)))
            throw new TimeoutException("The day view loader did not answer");
        var (results, error) = done.Task.Result;
        if (error != null)
        {
            output.WriteLine($"error: {error.GetBaseException().Message}");
            return;
        }
        Print(results[timeline].Activities, output);
    }

    /// <summary>Searches days through the registered activity fetcher, as the search does.</summary>
    public void Search(Timeline timeline, DateOnly from, DateOnly to, string query, TextWriter output)
    {
        if (!SourceTypes.ActivityFetchers.TryGetValue(timeline.TypeName, out var fetcher))
            throw new InvalidOperationException($"No activity fetcher registered for '{timeline.TypeName}'");
        Print(fetcher.Enumerate(timeline, from.DayNumber, to.DayNumber, query, DefaultNodeBehavior.Include), output);
    }

    private static void Print(IEnumerable<Activity> activities, TextWriter output)
    {
        var count = 0;
        foreach (var activity in activities)
        {
            output.WriteLine($"{activity.StartTime.LocalDateTime:yyyy-MM-dd HH:mm} - {activity.EndTime.LocalDateTime:yyyy-MM-dd HH:mm} | {activity.Group?.DisplayName ?? activity.Group?.Name} | {activity.DisplayName}");
            count++;
        }
        output.WriteLine($"activities: {count}");
    }

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}
