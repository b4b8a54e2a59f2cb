using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NonWindowMessages)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "WINPROJ", StringComparison.InvariantCultureIgnoreCase);
    }

    private const uint RpcServerCallRetryLater = 0x8001010A;

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        var window = application.WindowHandle.ToString();
        try
        {
            var info = GetActiveDocumentInfo();
            if (info != null)
            {
                // Only successful lookups are cached, so a null result leaves the previous entry
                // in place.
                _cache[window] = info;
            }
            return info;
        }
        catch (COMException e) when ((uint)e.ErrorCode == RpcServerCallRetryLater)
        {
            // Project rejected the call because it is busy; fall back to the last document seen
            // for this window, or null if none was cached.
            return _cache.GetValueOrDefault(window);
        }
    }

    private DocumentInfo? GetActiveDocumentInfo()
    {
        DocumentInfo documentInfo;
        dynamic? applicationObject = null;
        try
        {
            applicationObject = MarshalEx.GetActiveObject("MSProject.Application");
            dynamic document = ReflectionDynamicWrapperExtension.AsDynamic(applicationObject).ActiveProject;
            dynamic fullName = ReflectionDynamicWrapperExtension.AsDynamic(document).FullName;
            // No open project or an empty path yields null.
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            documentInfo = new DocumentInfo();
            // The folder groups documents, e.g. C:\Plans\a.mpp gives C:\Plans.
            documentInfo.DocumentGroupName = Path.GetDirectoryName(fullName);
            documentInfo.DocumentName = fullName;
            documentInfo.DocumentType = "MS_PROJECT";
            return documentInfo;
        }
        finally
        {
            // Released even when a later step throws.
            if (applicationObject != null) Marshal.ReleaseComObject(applicationObject);
        }
    }

    private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();
}
