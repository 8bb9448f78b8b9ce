/*
 * Rebuilds a MessageClientConfiguration from the strings and objects stored in its Quartz job data
 * map. It then passes that configuration, the folder path, the batch size and the decryption
 * helper to MessageHelper.SendBatchEvents. DisallowConcurrentExecution keeps runs of this job from
 * overlapping, and PersistJobDataAfterExecution keeps the data map between runs. Folder-path,
 * proxy and web exceptions are traced and rethrown to the scheduler; any other exception is traced
 * and swallowed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Quartz;

namespace Torritix.Pla.P1.MessageClient
{
    [DisallowConcurrentExecution]
    [PersistJobDataAfterExecution]
    internal class SendMessageJob : IJob
    {
        #region Config Keys

        /// <summary>
        /// Key values must match those QueueMessageClient writes when it builds this job.
        /// </summary>
        public const string Key_Config_ApiKey = "config-ApiKey";
        public const string Key_Config_SecretKey = "config-SecretKey";
        public const string Key_Config_Timeout = "config-Timeout";
        public const string Key_Config_WebSvcEndPoint = "config-WebSvcEndPoint";
        public const string Key_Config_DecryptionCallback = "config-DecryptionCallback";
        public const string Key_Config_Proxy = "config-Proxy";
        public const string Key_Config_AppVersion = "config-AppVersion";

        public const string Key_Batch_Size = "setting-Batch-Size";
        public const string Key_Instance_Name = "setting-Instance-Name";
        public const string Key_Folder_Path = "setting-FolderPath";

        #endregion

        void IJob.Execute(IJobExecutionContext context)
        {
            string workingItem = "Send Job Setup";
            try
            {
                JobKey jobKey = context.JobDetail.Key;
                JobDataMap dataMap = context.JobDetail.JobDataMap;

                #region Config

                workingItem = "Config Setup";
                var clientConfiguration = new MessageClientConfiguration
                {
                    ApiKey = dataMap.GetString(Key_Config_ApiKey),
                    SecretKey = dataMap.GetString(Key_Config_SecretKey),
                    WebSvcEndPoint = dataMap.GetString(Key_Config_WebSvcEndPoint),
                    Timeout = Torritix.Pla.P1.Common.Utility.StringToInt(dataMap.GetString(Key_Config_Timeout)),
                    UserProxy = (ProxySettings)dataMap.Get(Key_Config_Proxy),
                    ApplicationVersion = dataMap.GetString(Key_Config_AppVersion)
                };

                // The object stored under this key must be a DecryptionHelper, or the cast throws
                // and falls to the general catch.
                DecryptionHelper decryptionHelper = (DecryptionHelper)dataMap.Get(Key_Config_DecryptionCallback);

                #endregion

                MessageHelper.SendBatchEvents(clientConfiguration, dataMap.GetString(Key_Folder_Path), Convert.ToInt32(dataMap.GetString(Key_Batch_Size)), decryptionHelper);
            }
            catch (Torritix.Pla.P1.MessageClient.Exceptions.FolderPathException fpe)
            {
                System.Diagnostics.Trace.TraceError("{0}->{1}", workingItem, fpe.Message);
                throw;
            }
            catch (Torritix.Pla.P1.MessageClient.Exceptions.ProxySettingException pse)
            {
                System.Diagnostics.Trace.TraceError("{0}->{1}", workingItem, pse.Message);
                throw;
            }
            catch (System.Net.WebException we)
            {
                System.Diagnostics.Trace.TraceError("{0}->{1}", workingItem, we.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Swallowed exceptions end the run normally, and the trigger keeps firing at its
                // interval.
                System.Diagnostics.Trace.TraceError("{0}->{1}", workingItem, ex.Message);
            }
        }
    }
}
