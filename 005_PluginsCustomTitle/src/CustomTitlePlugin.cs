/*
 * Sets up a plugin that keeps a local rules file for custom titles and follows an enabled setting.
 * On construction it makes sure the local rules file exists, subscribes to settings changes and
 * applies the current snapshot once, then tries to move a rules file from the data directory into
 * the local path. The enabled flag goes to the jump-list retriever, and disposal ends the
 * subscription and disposes the title retriever.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

using Finkit.ManicTime.Shared.Plugins;
using System;
using System.IO;

[Plugin]
public class CustomTitlePlugin: IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _appSettingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _customTitleRetreiver = customTitleRetreiver;
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;

        // This runs before the global file is processed, so by then the local file normally exists
        // and can only be replaced while it still holds the default text.
        AssertExistOrCreate(_customTitleRetreiver.GetLocalRulesFilePath());
        _appSettingsSubscription = appSettings.SafeSubscribe(HandleAppSettingsChanged);
        // Applies the current snapshot at once instead of waiting for a change notification.
        HandleAppSettingsChanged(appSettings.GetSnapshot());
        ProcessGlobalRulesFile(Path.Combine(appSettings.GetSnapshot().DataDir(), Resource.DefaultRulesFileName),_customTitleRetreiver.GetLocalRulesFilePath());
    }
    

    private void HandleAppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing or null setting counts as disabled.
        var isEnabled = appSettings.Get<bool?>(Resource.IsEnabledSettingsKey);
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled ?? false);
    }
    

    private void ProcessGlobalRulesFile(string globalRulesFilePath,string localRulesFilePath)
    {
        try
        {
            if (File.Exists(globalRulesFilePath))
            {
                // A global file whose text is exactly the default content is deleted, and the
                // local file is left as it is.
                if (File.ReadAllText(globalRulesFilePath) == Resource.VisualStudioProjectSetting)
                {
                    File.Delete(globalRulesFilePath);
                    return;
                }

                {
                    if (!File.Exists(localRulesFilePath))
                    {
                        EnsureDirectoryExists(localRulesFilePath);
                        File.Move(globalRulesFilePath, localRulesFilePath);

                    }
                    else
                    {
                        // An existing local file is replaced only while it still holds the default
                        // text; with any other text it is kept, and the global file stays where it
                        // is.
                        if (File.ReadAllText(localRulesFilePath) == Resource.VisualStudioProjectSetting)
                        {
                            File.Delete(localRulesFilePath);
                            File.Move(globalRulesFilePath, localRulesFilePath);
                        }
                    }
                }
               
            }
        }
        catch (Exception e)
        {
            // Any failure here is logged and swallowed, so construction of the plugin goes on.
            ApplicationLog.WriteError(e);
        }
    }

    private void AssertExistOrCreate(string localRulesFile)
    {
        try
        {
            if (!File.Exists(localRulesFile))
            {
                EnsureDirectoryExists(localRulesFile);
                // The new file gets the same default text that ProcessGlobalRulesFile compares
                // against.
                File.WriteAllText(localRulesFile,Resource.VisualStudioProjectSetting);
                ApplicationLog.WriteInfo("Created {path}",localRulesFile);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void EnsureDirectoryExists(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
