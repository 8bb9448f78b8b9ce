/*
 * Quartz job listener that traces each job's lifecycle and, after a run, raises its own events
 * through BeginInvoke, so handlers run on the thread pool without the listener waiting for them.
 * The endpoint reload is tied to the sendMessages job. Failures go to Exception_Reached. The
 * profile reload is tied to a successful refreshProfile run.
 */
using System;
using System.Diagnostics;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;

namespace Torritix.Pla.P1.MessageClient
{
    class JobListener : IJobListener
    {

        /// <summary>
        /// Quartz identifies the listener by this fixed name.
        /// </summary>
        public string Name
        {
            get
            {
                return "JobListener";
            }
        }

        public delegate void ExceptionReachedEventHandler(object sender, ExceptionReachedEventArgs e);

        public delegate void ReloadInMemoryProfiles(string path);

        public delegate void ReloadInMemoryEndPoint(string path);

        public event ExceptionReachedEventHandler Exception_Reached;

        public event ReloadInMemoryProfiles Reload_Profile;

        public event ReloadInMemoryEndPoint Reload_Endpoint;

        public void JobExecutionVetoed(IJobExecutionContext context)
        {
            Trace.TraceInformation(@"Job Vetoed: {0}", context.JobDetail.Key);
        }

        public void JobToBeExecuted(IJobExecutionContext context)
        {
            Trace.TraceInformation(@"Job To Be Executed: {0}", context.JobDetail.Key);
        }

        public void JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException)
        {
            JobDataMap jobDataMap = context.JobDetail.JobDataMap;
            // The endpoint reload fires after every sendMessages run, whether it failed or not,
            // and passes the folder path stored in that job's data map.
            if(context.JobDetail.Key.Name == "sendMessages")
            {
                Reload_Endpoint?.BeginInvoke(jobDataMap.GetString(SendMessageJob.Key_Folder_Path), null, null);
            }
            // A non-null jobException means the run failed; it is wrapped in event args and handed
            // to Exception_Reached subscribers rather than rethrown.
            if (jobException != null)
            {
                Trace.TraceInformation(@"Job Exception: {0} -> {1}", context.JobDetail.Key, jobException.Message);
                ExceptionReachedEventArgs e = new ExceptionReachedEventArgs(jobException);
                Exception_Reached?.BeginInvoke(this, e, null, null);
            }
            else
            {
                Trace.TraceInformation(@"Job Was Executed: {0}", context.JobDetail.Key);
                // Profiles are reloaded only when refreshProfile finishes without an exception,
                // using the folder path stored under DeviceProfileJob's key in its data map.
                if(context.JobDetail.Key.Name == "refreshProfile")
                {
                    // reload profiles after refresh profile job
                    Reload_Profile?.BeginInvoke(jobDataMap.GetString(DeviceProfileJob.Key_Folder_Path),null,null);
                    Trace.TraceInformation("In Memory device profile job Was Executed");
                }
            }
        }
    }
}
