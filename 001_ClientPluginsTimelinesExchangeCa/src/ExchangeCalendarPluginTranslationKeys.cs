namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarPluginTranslationKeys
    {
        public const string Timeline_DisplayName = "ManicTime.Plugin.ExchangeCalendar.Timeline.DisplayName";
        public const string SourceType_HelpTopicName = "ManicTime.Plugin.ExchangeCalendar.SourceType.HelpTopicName";
        public const string SourceType_View_Description = "ManicTime.Plugin.ExchangeCalendar.SourceType.View.Description";
    }
}
