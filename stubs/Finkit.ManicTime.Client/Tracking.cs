// Stand-in for the host: the window-tracking types that document retrievers and status providers use.
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    using ManicTime.Client.Tracker;

    public enum ApplicationStatus { RegularWindow, PrivateWindow }

    public enum ApplicationStatusPriority { TitleProvider }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption { DoNotCache, LimitToApplication, OnlyForCache, OnlyActiveDocument, NonWindowMessages }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; } = int.MaxValue;
    }

    /// <summary>A document found for a window, valid for a short time and for the same application
    /// (and, unless limited to the application, the same window title).</summary>
    public class DocumentCache
    {
        public static TimeSpan ValidFor = TimeSpan.FromSeconds(10);
        private readonly ApplicationInfo _info;
        private readonly DocumentCacheOption _option;
        private readonly DateTime _created = Clock.Now();

        public DocumentCache(ApplicationInfo info, DocumentInfo document, DocumentCacheOption option)
        {
            _info = info;
            Document = document;
            _option = option;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => Clock.Now() - _created < ValidFor;

        public bool IsMatch(ApplicationInfo info) =>
            string.Equals(info.ProcessName, _info.ProcessName, StringComparison.OrdinalIgnoreCase)
            && info.ProcessId == _info.ProcessId
            && (_option == DocumentCacheOption.LimitToApplication || info.WindowTitle == _info.WindowTitle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Answers only windows of the retriever's own process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetDocumentInfo(ApplicationInfo application);
    }
}
