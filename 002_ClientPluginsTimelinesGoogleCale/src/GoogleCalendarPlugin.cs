/*
 * Registers a calendar timeline with the host and sets up the services it depends on. The plugin
 * constructor registers a timeline type that allows multiple instances, plus a factory for new
 * timelines. Under the same type name it also registers a day view loader, a source type with a
 * help topic, an add-timeline view model factory and an activity fetcher. The service configurator
 * adds to the container the services that the constructor receives as parameters.
 */
#nullable enable
using System;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

[Plugin]
public class GoogleCalendarPlugin 
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    /// <summary>
    /// The timeline type name equals the source type name, so every registration in the constructor
    /// shares one key.
    /// </summary>
    public const string TimelineTypeName = SourceTypeName;

    const string TranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader, Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(TranslationKey)).WithAllowMultipleInstances(allowMultipleInstances: true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each call of the factory creates a new timeline of version "1.0". Its display name is
        // taken from the timeline type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "1.0", (Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName()));
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () => translator.GetTranslation(TranslationKey), 17).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
    }
}
#region Importer registration

/// <summary>
/// Implements the IServiceConfigurator interface from ManicTime.Api.
/// This class is used to register additional services which are required for the imports.
/// </summary>
public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }
    public void ConfigureServices(IServiceCollection services)
    {
        // The calendar service is created here with the plugin's content directory as an argument.
        // The container builds the other services and supplies their constructor arguments.
        services.AddSingleton<GoogleCalendarService>(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // The view model is transient, so the container creates a fresh one each time it is
        // resolved, while the other registrations share one instance.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}

#endregion
