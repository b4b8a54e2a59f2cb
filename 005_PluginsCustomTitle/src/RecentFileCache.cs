/*
 * Keeps the document found for one application window so later lookups for that window can reuse
 * it, and counts failed jump list attempts. Any mismatch, or a counted failure, drops the cached
 * document.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private WindowDocumentCache _documentCache;
        public int _retryCount; 

        public void Cache(
            ApplicationInfo applicationInfo, 
            DocumentInfo documentInfo)
        {
            _documentCache = new WindowDocumentCache(
                applicationInfo, 
                documentInfo, 
                DocumentCacheOption.LimitToApplication);
        }

        /// <summary>
        /// Returns the cached document only while it is up to date, has the same window handle and
        /// passes the base match; otherwise the cache is cleared and the retry count reset.
        /// </summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_documentCache == null)
            {
                return null;
            }

            if (_documentCache.IsCacheMatch(applicationInfo))
            {
                return _documentCache.Document;
            }

            _documentCache = null;
            _retryCount = 0;
            return null;
        }

        /// <summary>
        /// Each counted attempt drops the cached document; the limit trips on the fifth increment,
        /// since the count must exceed four. Passing false only reads the current state.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(
            bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _documentCache = null;
                _retryCount += 1;
            }

            return _retryCount > 4;
        }

        internal class WindowDocumentCache : DocumentCache
        {
            public nint WindowHandle { get; set; }

            public WindowDocumentCache(
                ApplicationInfo info, 
                DocumentInfo document, 
                DocumentCacheOption option) 
                : base(info, document, option)
            {
                WindowHandle = info.WindowHandle;
            }

            /// <summary>
            /// The window handle check narrows the base application match down to one window.
            /// </summary>
            public bool IsCacheMatch(ApplicationInfo info)
            {
                if (!IsUpToDate())
                {
                    return false;
                }

                if (!info.WindowHandle.Equals(WindowHandle))
                {
                    return false;
                }

                return base.IsMatch(info);
            }
        }
    }
}
