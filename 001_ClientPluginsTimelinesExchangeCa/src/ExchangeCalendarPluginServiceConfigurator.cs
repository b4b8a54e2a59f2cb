/*
 * Registers the plugin's calendar, authentication and data-access types with the dependency
 * injection container. Most are singletons, so one instance is shared everywhere it is injected;
 * Office365Authentication, for example, receives the single Office365Credentials instance and
 * writes its token results there.
 */
using Finkit.ManicTime.Shared;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Register services for authentication and calendar access
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<DataAccessApi>();
            // Transient, so each resolution creates a fresh view model instead of reusing a shared
            // one.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
        }
    }
}
