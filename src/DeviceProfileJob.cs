/*
 * Refreshes the stored device profile on a Quartz schedule by passing the folder path and API key
 * from its JobDataMap to MessageHelper.RefreshDeviceProfile. The attributes keep two runs of this
 * job from overlapping and save the data map after each run.
 */
namespace Torritix.Pla.P1.MessageClient
{
    using Torritix.Pla.P1.MessageClient.Exceptions;
    using Quartz;
    using System;
    using System.Diagnostics;

    [DisallowConcurrentExecution]
    [PersistJobDataAfterExecution]
    internal class DeviceProfileJob : IJob
    {
        public const string Key_Folder_Path = "setting-FolderPath";
        public const string Key_Config_ApiKey = "config-ApiKey";

        void IJob.Execute(IJobExecutionContext context)
        {
            string _functionality = "Profile Job Setup";
            try
            {
                JobDataMap jobDataMap = context.JobDetail.JobDataMap;

                MessageHelper.RefreshDeviceProfile(jobDataMap.GetString(DeviceProfileJob.Key_Folder_Path), jobDataMap.GetString(DeviceProfileJob.Key_Config_ApiKey));
            }
            catch (FolderPathException fex)
            {
                Trace.TraceError("{0}->{1}", _functionality, fex.Message);
                // Only folder path errors reach the scheduler; every other exception is logged and
                // swallowed, so the run ends normally.
                throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}->{1}", _functionality, ex.Message);
            }
        }
    }
}
