/*
 * Prepares a local custom-title rules file and keeps the jump-list retriever's enabled state in
 * step with the application settings. The constructor first migrates an older rules file from the
 * data directory to the path the title retriever reports. It then writes default rules if none
 * exist, applies the current settings, and subscribes for later changes. Dispose ends that
 * subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
// ReSharper disable once UnusedType.Global
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable subscription;

    // ReSharper disable once MemberCanBePrivate.Global
#pragma warning disable CS8618, CS9264, CS9263
    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
#pragma warning restore CS9263, CS9264, CS8618
    {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;

        var currentSnapshot = appSettings.GetSnapshot();
        // Migration runs before default creation, so a customized old file can take the place of a
        // fresh default at the new path.
        MigrateFile(Path.Combine(currentSnapshot.DataDir(), "custom-titles.csv"), this.customTitleRetreiver.GetLocalRulesFilePath());
        this.CreateDefaultRulesFile(this.customTitleRetreiver.GetLocalRulesFilePath());
        // The snapshot read above is applied directly, so the enabled state is set before any
        // subscription callback.
        this.OnSettings(currentSnapshot);

        subscription = appSettings.SafeSubscribe(this.OnSettings);
    }

    private void OnSettings(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // A missing setting reads as null, and GetValueOrDefault turns it into false, so the
        // retriever stays disabled until the setting is true.
        var isEnabled = appSettingsSnapshot.Get<bool?>(SettingNames.IsEnabled);
        jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
    }

    /// <summary>
    /// If the old file still holds the default text, it is deleted and nothing moves. If it was
    /// customized and the new file exists, it replaces the new file only when that file holds the
    /// default text; otherwise both files stay. If there is no new file, the old one is moved
    /// there. Any error is logged, and construction continues.
    /// </summary>
    private void MigrateFile(string oldFilePath, string newFilePath)
    {
        try
        {
            if (File.Exists(oldFilePath))
            {
                if (File.ReadAllText(oldFilePath) == Resource.DefaultText)
                {
                    File.Delete(oldFilePath);
                }
                else if (File.Exists(newFilePath))
                {
                    if (File.ReadAllText(newFilePath) == Resource.DefaultText)
                    {
                        File.Delete(newFilePath);
                        File.Move(oldFilePath, newFilePath);
                    }
                }
                else
                {
                    CreateDirectory(newFilePath);
                    File.Move(oldFilePath, newFilePath);
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private void CreateDefaultRulesFile(string customTitlePath)
    {
        try
        {
            // Default text is written only when no file exists, so an existing rules file is never
            // overwritten.
            if (!File.Exists(customTitlePath))
            {
                CreateDirectory(customTitlePath);
                File.WriteAllText(customTitlePath, Resource.DefaultText);
                ApplicationLog.WriteInfo("Custom titles file already exists: {0}", customTitlePath);
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void CreateDirectory(string filePath)
    {
#pragma warning disable RCS1048
        var directoryName = Path.GetDirectoryName(filePath);
#pragma warning restore RCS1048
        // Path.GetDirectoryName returns null for a root path, and then nothing is created.
        if (directoryName != null && !Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
    }

    public void Dispose()
    {
        subscription.Dispose();
        customTitleRetreiver.Dispose();
    }
}
