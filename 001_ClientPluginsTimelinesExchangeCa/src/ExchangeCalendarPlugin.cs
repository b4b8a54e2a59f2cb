/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed. This
 * covers its timeline type, the factories for timelines and their entities, the day view loader,
 * the source type offered when adding a timeline, the wizard view model factory and the activity
 * fetcher. All registrations use one name key, so the host finds each of them under that key.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // SourceTypeName and TimelineTypeName hold the same string, so this type is registered
            // under the same key as everything below. Allowing multiple instances lets a user add
            // several calendar timelines.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation(ExchangeCalendarPluginTranslationKeys.Timeline_DisplayName)).WithAllowMultipleInstances(allowMultipleInstances: true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline is created with version 1.0 and takes its display name from the
            // timeline type's default.
            timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "1.0", (Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities of this timeline are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            // The source type carries a translated help topic name and description, a help link
            // and a 32 pixel icon path.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(ExchangeCalendarPluginTranslationKeys.SourceType_HelpTopicName), 16).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("_content/ManicTime.Client.Plugins/Style/Images/exchange32.jpg").WithGetDescription(() => translator.GetTranslation(ExchangeCalendarPluginTranslationKeys.SourceType_View_Description)));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            // The activity fetcher is registered under the same key, so activities for this
            // timeline type are pulled through it.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
