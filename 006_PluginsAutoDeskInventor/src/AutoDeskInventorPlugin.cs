/*
 * Identifies Inventor processes and asks the running Inventor COM application for the full path of
 * its active document, turning it into a DocumentInfo. Each successful result is cached per window
 * handle. When Inventor's COM server is busy and rejects the call with the retry-later code, the
 * last document seen for that window is returned instead. The COM reference is released after
 * every query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Registered as a singleton, so one instance and its window cache persist across calls.
        services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
    }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.OnlyActiveDocument)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// This HRESULT is what a busy COM server returns when it asks the caller to retry later.
    /// </summary>
    private const uint RpcServerCallRetryLater = 0x8001010A;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // The comparison ignores case, so "Inventor" and "inventor.exe"-style names without the
        // extension both match "INVENTOR".
        return string.Equals(application.ProcessName, "INVENTOR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Entries are only added or overwritten, never removed.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        var window = application.WindowHandle.ToString();
        try
        {
            var info = GetActiveDocumentFromApplication();
            if (info != null)
            {
                // A null result leaves the cache untouched, so the last real document survives an
                // empty query.
                _cache[window] = info;
            }
            return info;
        }
        catch (COMException e) when ((uint)e.ErrorCode == RpcServerCallRetryLater)
        {
            // Returns null if this window never had a successful lookup.
            return _cache.GetValueOrDefault(window);
        }
    }

    private DocumentInfo? GetActiveDocumentFromApplication()
    {
        dynamic? inventor = null;

        try
        {
            inventor = MarshalEx.GetActiveObject("Inventor.Application");

            dynamic? path = ReflectionDynamicWrapperExtension.AsDynamic(ReflectionDynamicWrapperExtension.AsDynamic(inventor).ActiveDocument).FullDocumentName;

            if (string.IsNullOrEmpty(path)) return null;

            return new DocumentInfo()
            {
                DocumentGroupName = Path.GetFileNameWithoutExtension(path),
                DocumentName = path,
                DocumentType = "Inventor Document"
            };
        }
        finally
        {
            if(inventor != null)
            {
                // This runs in finally, so the reference is freed even when reading the document
                // throws the retry-later exception.
                Marshal.FinalReleaseComObject(inventor);
            }
        }
    }
}
