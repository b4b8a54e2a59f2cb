/*
 * Registers the Outlook calendar timeline with the host's registries when the plugin is
 * constructed, and declares the services that construction depends on. The constructor registers a
 * timeline type that allows multiple instances, then a factory that creates the timeline objects,
 * then the day-view loader and activity fetcher, all under one type name. The configurator
 * registers the loader and fetcher as singletons and the wizard view model as transient.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public partial class OutlookCalendarPlugin
{
    private const string PluginDisplayNamePrefix = "ManicTime.Plugin.OutlookCalendar.Name";
    /// <summary>
    /// Both constants hold the same string, so the timeline type, its factory and the loader and
    /// fetcher registrations all share one key.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader, OutlookCalendarActivityFetcher outlookCalendarActivityFetcher) : this()
    {
        // The display name is passed as a lambda, so the translation is looked up each time the
        // name is needed rather than fixed at startup.
        var timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(PluginDisplayNamePrefix)).WithAllowMultipleInstances(allowMultipleInstances: true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // The factory runs once for each new timeline, giving it version "1.0" and a default
        // display name taken from its timeline type.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "1.0", (Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName()));
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        // Transient means each resolution yields a new view model, so every wizard run starts with
        // fresh state.
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}
