/*
 * Resolves runtime settings for the message client. Integer settings are read from the
 * application's appSettings first, then from the Platinum.config file, and otherwise fall back to
 * a built-in default. The folder path is resolved in the same order, but a caller-supplied path is
 * tried before either config source, and each candidate folder is created if missing and then
 * access-checked. Every read of Platinum.config happens under one shared lock. The remaining
 * getters return fixed file names, versions and paths.
 */
using System;
using System.Configuration;
using System.IO;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torritix.Pla.P1.MessageClient
{
    internal class SettingHelper
    {
        /// <summary>
        /// Shared by GetIntegerValueFromConfig and GetFolderPath, so only one thread at a time
        /// opens and reads Platinum.config.
        /// </summary>
        private static object _externalConfigLock = new object();
        /// <summary>
        /// Fallbacks used when no source gives a parseable integer; the interval values are
        /// seconds, as the getter names state, so 180 is three minutes, 86400 one day and 172800
        /// two days.
        /// </summary>
        private const int Default_MessageSchedularInterval = 180;
        private const int Default_ProfileRefereshInterval = 86400;
        private const int Default_CleanupInterval = 960;
        private const int Default_RetryCount = 1;
        private const int Default_ProfileExpiration = 172800;
        private const int Default_Batch_Size = 25;
        private const int Default_Send_Threshold = 900;
        private const int Default_Platinum_Delayed_Start = 60;
        private const int Default_DeadLetter_Threshold = 5;

        private const string Platinum_Setting_Filename = "profile.xml";

        private const string Platinum_EventHub_Filename = "eventhubprofile.xml";

        /// <summary>
        /// Second source after the application's own appSettings; it is opened as a mapped exe
        /// configuration by file name.
        /// </summary>
        private const string ExternalConfigName = "Platinum.config";

        private const string App_File_Ext = ".txt";
        /// <summary>
        /// GetApiPath fills {0} with Api_Version, giving api/v2/GetEndpointInfo.
        /// </summary>
        private const string Default_WebSvc_GetEndpointInfo = "api/v{0}/GetEndpointInfo";
        private const string Api_Version = "2";
        private const string Schema_Version = "1.0.0.0";
        private const int Default_MaxMessages = 1000;
        /// <summary>
        /// GetBatchSize clamps any configured value down to this ceiling.
        /// </summary>
        private const int Max_BatchSize = 30;

        /// <summary>
        /// Check folder existence and access
        /// </summary>
        private static bool CheckPath(string path)
        {
            // Any exception, such as an invalid path or denied creation, turns into false, so
            // GetFolderPath moves on to its next source.
            try
            {
                // An existing folder is only access-checked; a missing one is created first and
                // then checked.
                if (Directory.Exists(path))
                {
                    // Check access permission
                    return FileHelper.CheckPathAccess(path);
                }

                // Create folder if not exists
                Directory.CreateDirectory(path);
                return FileHelper.CheckPathAccess(path);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static bool CheckFileExists(string fileName)
        {
            try
            {
                // Errors while probing the file count as "not present".
                return FileHelper.FileExists(fileName);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first value that parses as an integer, from appSettings first and then
        /// Platinum.config, or else defaultValue; it never throws.
        /// </summary>
        private static int GetIntegerValueFromConfig(string configurationName, int defaultValue)
        {
            var configurationValue = defaultValue;
            var isConfiguratonAvailable = false;
            try
            {
                if (ConfigurationManager.AppSettings[configurationName] != null)
                {
                    // On failure TryParse sets configurationValue to 0. The flag, not the value,
                    // records success, and that is why the default is restored at the end.
                    if (Int32.TryParse(ConfigurationManager.AppSettings[configurationName], out configurationValue))
                    {
                        isConfiguratonAvailable = true;
                    }
                }
                if (!isConfiguratonAvailable)
                {
                    // Check platinum.config file
                    lock (_externalConfigLock)
                    {
                        // No existence check is made here, unlike in GetFolderPath. Any error
                        // opening or reading the file lands in the catch and yields the default.
                        var externalMap = new ExeConfigurationFileMap { ExeConfigFilename = ExternalConfigName };
                        var externalConfig = ConfigurationManager.OpenMappedExeConfiguration(
                            externalMap, ConfigurationUserLevel.None);
                        if (externalConfig.AppSettings.Settings[configurationName] != null)
                        {
                            if (Int32.TryParse(externalConfig.AppSettings.Settings[configurationName].Value, out configurationValue))
                            {
                                isConfiguratonAvailable = true;
                            }
                        }
                    }
                }

                // Undoes the 0 left by a failed TryParse. Example: the key is set to "abc" in both
                // sources, so both parses fail and the result is defaultValue, not 0.
                configurationValue = isConfiguratonAvailable ? configurationValue : defaultValue;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Get {0} error:{1}", configurationName, ex);
                configurationValue = defaultValue;
            }
            return configurationValue;
        }

        /// <summary>
        /// Provide valid folder path
        /// Check existence and if access is allowed
        /// </summary>
        internal static string GetFolderPath(string folderPath)
        {
            bool isValid = false;
            var resultPath = string.Empty;
            try
            {
                // 1. Check if passed value is valid, if valid use it
                // 2. Check app.config has folder path and use it
                // 3. Check platinum.config has folder path and use it

                // 1.
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    resultPath = folderPath;
                    if (CheckPath(resultPath))
                    {
                        isValid = true;
                    }
                }

                // 2.
                if (ConfigurationManager.AppSettings[Settings.PlatinumFolderPath] != null && !isValid)
                {
                    resultPath = ConfigurationManager.AppSettings[Settings.PlatinumFolderPath];
                    if (CheckPath(resultPath))
                    {
                        isValid = true;
                    }
                }

                // 3.
                if (!isValid && CheckFileExists(ExternalConfigName))
                {
                    lock (_externalConfigLock)
                    {
                        var externalMap = new ExeConfigurationFileMap { ExeConfigFilename = ExternalConfigName };
                        var externalConfig = ConfigurationManager.OpenMappedExeConfiguration(
                            externalMap, ConfigurationUserLevel.None);
                        // The null-conditional access lets a missing key simply skip this step.
                        if (externalConfig.AppSettings.Settings[Settings.PlatinumFolderPath]?.Value != null)
                        {
                            resultPath = externalConfig.AppSettings.Settings[Settings.PlatinumFolderPath].Value;
                            if (CheckPath(resultPath))
                            {
                                isValid = true;
                            }
                        }
                    }
                }

                // resultPath holds the last candidate tried, so the message names it. Example: a
                // passed folder fails the check and neither config has the key, so resultPath
                // keeps that folder and the "not accessible" branch is taken.
                if (!isValid)
                {
                    // Empty means no source supplied any path at all, as opposed to a path that
                    // was supplied but not usable.
                    if (string.IsNullOrEmpty(resultPath))
                    {
                        throw new FolderPathException($"Platinum Folder Path ({resultPath}) not available",
                            new ArgumentNullException($"Platinum Folder Path ({resultPath}) not configured"));
                    }
                    throw new DirectoryNotFoundException($"Platinum Folder Path ({resultPath}) not accessible",
                        new AccessViolationException($"Platinum Folder Path({resultPath}) not accessible"));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("GetFolderPath:{0}", ex);
                // This also catches the two exceptions thrown just above, so callers always
                // receive FolderPathException with the original as its inner exception.
                throw new FolderPathException("Platinum Folder Path configuration not available", ex);
            }
            return resultPath;
        }

        internal static int GetMessageSchedulerIntervalInSeconds()
        {
            var resultInterval = 0;
            try
            {
                // With no key in either source this yields 180 seconds.
                resultInterval = GetIntegerValueFromConfig(Settings.BatchSendInterval, Default_MessageSchedularInterval);
            }
            catch
            {
                resultInterval = Default_MessageSchedularInterval;
            }
            return resultInterval;
        }

        internal static int GetBatchSendRetryCount()
        {
            var resultValue = 0;
            try
            {
                resultValue = GetIntegerValueFromConfig(Settings.BatchSendRetryCount, Default_RetryCount);
            }
            catch
            {
                resultValue = Default_RetryCount;
            }
            return resultValue;
        }

        internal static int GetProfileRefreshIntervalInSeconds()
        {
            var resultInterval = 0;
            try
            {
                resultInterval = GetIntegerValueFromConfig(Settings.ProfileRefereshInterval,
                    Default_ProfileRefereshInterval);
            }
            catch
            {
                resultInterval = Default_ProfileRefereshInterval;
            }
            return resultInterval;
        }


        /// <summary>
        /// The subfolder name is the API key itself, unchanged.
        /// </summary>
        internal static string GetSubFolderName(string apiKey)
        {
            return apiKey;
        }

        /// <summary>
        /// To get Platinum settings filename for look up under folder path
        /// </summary>
        internal static string GetSettingsFileName()
        {
            return Platinum_Setting_Filename;
        }

        /// <summary>
        /// To get EventHub profile filename for look up under folder path
        /// </summary>
        internal static string GetEventHubProfileName()
        {
            return Platinum_EventHub_Filename;
        }

        /// <summary>
        /// If not refreshed within this number of seconds, use default values
        /// </summary>
        internal static int GetProfileRefreshThresholdInSeconds()
        {
            var resultInterval = 0;
            try
            {
                resultInterval = GetIntegerValueFromConfig(Settings.ProfileExpiration, Default_ProfileExpiration);
            }
            catch
            {
                resultInterval = Default_ProfileExpiration;
            }
            return resultInterval;
        }

        /// <summary>
        /// There is no lower bound: 0 or a negative configured value passes through as is.
        /// </summary>
        internal static int GetBatchSize()
        {
            // Make sure batch size is lesser than Max_batch size
            var resultBatchSize = 0;
            try
            {
                resultBatchSize = GetIntegerValueFromConfig(Settings.BatchSize, Default_Batch_Size);
                // Example: a configured 50 becomes 30, while a configured 10 stays 10.
                if (resultBatchSize > Max_BatchSize)
                {
                    resultBatchSize = Max_BatchSize;
                }
            }
            catch
            {
                resultBatchSize = Default_Batch_Size;
            }
            return resultBatchSize;
        }

        internal static string GetApplicationFileExtention()
        {
            return App_File_Ext;
        }

        internal static int GetSendThresholdInSeconds()
        {
            var sendThreshold = 0;
            try
            {
                sendThreshold = GetIntegerValueFromConfig(Settings.SendThreshold, Default_Send_Threshold);
            }
            catch
            {
                sendThreshold = Default_Send_Threshold;
            }
            return sendThreshold;
        }

        internal static int GetDelayedStartTimeInSeconds()
        {
            var delayedStart = 0;
            try
            {
                // Defaults to 60 seconds when unconfigured.
                delayedStart = GetIntegerValueFromConfig(Settings.DelayedStart, Default_Platinum_Delayed_Start);
            }
            catch
            {
                delayedStart = Default_Platinum_Delayed_Start;
            }
            return delayedStart;
        }
        internal static string GetApiPath()
        {
            // Produces "api/v2/GetEndpointInfo".
            return string.Format(Default_WebSvc_GetEndpointInfo, Api_Version);
        }
        internal static string GetSchemaVersion()
        {
            return Schema_Version;
        }

        internal static int GetMaxStoredMessages()
        {
            var maxMessages = 0;
            try
            {
                // Defaults to 1000 messages; the configured value is not range-checked.
                maxMessages = GetIntegerValueFromConfig(Settings.MaxStoredMessages, Default_MaxMessages);
            }
            catch
            {
                maxMessages = Default_MaxMessages;
            }
            return maxMessages;
        }
    }
}
