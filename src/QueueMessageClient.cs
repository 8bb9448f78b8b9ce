/*
 * Turns heartbeat, ping, tag, metric, key-value and hardware XML events into JSON and tries to
 * send each one right away. When a send fails, the event is written to a folder queue through
 * MessageHelper.QueueEvent instead. GetInstance keeps one shared client, and ScheduleStart arms a
 * one-shot timer that later builds a Quartz scheduler. That scheduler runs two repeating jobs:
 * SendMessageJob, which sends queued events in batches, and DeviceProfileJob. A JobListener routes
 * reload requests into LoadProfiles and LoadEndPointInfo, which fill the cached profile,
 * application profile and endpoint fields that SendEvent also reads and fills lazily. Folder-path
 * and proxy errors reach subscribers through ExceptionEvent on a thread-pool task.
 */
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

namespace Torritix.Pla.P1.MessageClient
{
	public sealed class QueueMessageClient : IDisposable
	{
		/// <summary>
		/// Subscribers receive the exception wrapped in ExceptionReachedEventArgs, raised from a
		/// thread-pool task and not from the caller's thread.
		/// </summary>
		public delegate void ExceptionEventHandler(object sender, Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs e);

		/// <summary>
		/// Set only by the constructor; Clear sets it to null.
		/// </summary>
		public MessageClientConfiguration Configuration
		{
			get => _configuration;
			private set => _configuration = value;
		}

		/// <summary>
		/// Filled by LoadEndPointInfo; SendEvent reloads it whenever it is null or HasExpired.
		/// </summary>
		public Torritix.Pla.P1.Common.Dto.EndPointInfo EventHubInfo
		{
			get => _eventhubinfo;
			private set => _eventhubinfo = value;
		}

		public event ExceptionEventHandler ExceptionEvent;

		/// <summary>
		/// Both constructors are private, so instances come only from GetInstance.
		/// </summary>
		private QueueMessageClient()
		{
		}

		private QueueMessageClient(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
		{
			_configuration = configuration;
			_decryptionCallback = decryptionCallback;
		}

		/// <summary>
		/// Double-checked locking: the outer null test skips _instanceLock once an instance exists,
		/// and the inner test stops two threads that both saw null from each creating one. Later
		/// calls return the existing client and ignore their own arguments, though each call's
		/// configuration must still be valid. For example, calling with config A and then config B
		/// returns the client built from A. A null configuration fails at the IsValidConfiguration
		/// check with a NullReferenceException.
		/// </summary>
		public static QueueMessageClient GetInstance(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
		{
			if (configuration.IsValidConfiguration)
			{
				if (_instance == null)
				{
					lock (_instanceLock)
					{
						if (_instance == null)
						{
							_instance = new QueueMessageClient(configuration, decryptionCallback);
						}
					}
				}

				return _instance;
			}
			else
			{
				// Thrown before any instance is created, so an invalid configuration neither
				// creates nor replaces the shared client.
				throw new ArgumentException("Configration is invalid. Please provide all the required configuration");
			}
		}

		private MessageClientConfiguration _configuration;

		private Profile _profile;
		private ApplicationProfile _applicationProfile;
		private Torritix.Pla.P1.Common.Dto.EndPointInfo _eventhubinfo;
		private Func<string, string> _decryptionCallback;
		/// <summary>
		/// Dispose and Clear set this back to null, so the next GetInstance call builds a new
		/// client.
		/// </summary>
		private static QueueMessageClient _instance;

		private IScheduler _scheduler;
		private Timer _startTimer;
		/// <summary>
		/// Recorded once the send job is scheduled and cleared by ScheduleStop.
		/// </summary>
		private JobKey _sendJobKey;

		/// <summary>
		/// Arms a timer only when none exists, so repeated calls before ScheduleStop do nothing.
		/// AutoReset false makes it fire once, and the interval converts seconds to milliseconds: a
		/// 30-second delay gives 30000.
		/// </summary>
		public void ScheduleStart()
		{
			if (_startTimer == null)
			{
				_startTimer = new Timer()
				{
					AutoReset = false,
					Enabled = true,
					Interval = SettingHelper.GetDelayedStartTimeInSeconds() * 1000
				};

				_startTimer.Elapsed += startTimer_Elapsed;

				_startTimer.Start();
			}
		}

		/// <summary>
		/// Separate locks mean instance creation, profile loading and endpoint loading serialize
		/// only against themselves, not against each other.
		/// </summary>
		private static object _instanceLock = new object();
		private static object _profileLock = new object();
		private static object _endPointLock = new object();

		/// <summary>
		/// Runs once on a timer thread. A scheduler is built only when none exists or the previous
		/// one was shut down, so ScheduleStop followed by ScheduleStart yields a fresh scheduler.
		/// </summary>
		private void startTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				_startTimer.Stop();

				if (_scheduler == null || _scheduler.IsShutdown)
				{
					// Three worker threads, enough for the two jobs to run side by side; the
					// instance name is fixed.
					NameValueCollection props = new NameValueCollection
					{
						{"quartz.threadPool.threadCount", "3"},
						{"quartz.scheduler.instanceName", "TorritixPlatinumScheduler"},
					};
					StdSchedulerFactory factory = new StdSchedulerFactory(props);

					_scheduler = factory.GetScheduler();

					//SendMessage Job
					IJobDetail job = JobBuilder.Create<SendMessageJob>()
						.UsingJobData(SendMessageJob.Key_Config_ApiKey, _configuration.ApiKey)
						.UsingJobData(SendMessageJob.Key_Config_SecretKey, _configuration.SecretKey)
						.UsingJobData(SendMessageJob.Key_Config_Timeout, _configuration.Timeout.ToString())
						.UsingJobData(SendMessageJob.Key_Config_WebSvcEndPoint, _configuration.WebSvcEndPoint)
						.UsingJobData(SendMessageJob.Key_Folder_Path, SettingHelper.GetFolderPath(_configuration.FolderPath))
						.UsingJobData(SendMessageJob.Key_Batch_Size, SettingHelper.GetBatchSize().ToString())
						.UsingJobData(SendMessageJob.Key_Instance_Name, Assembly.GetExecutingAssembly().GetName().Name)
						.UsingJobData(SendMessageJob.Key_Config_AppVersion, _configuration.ApplicationVersion)
						.WithIdentity("sendMessages", "jobs")
						.Build();

					// These two values are objects, not strings; SendMessageJob.Execute reads them
					// back with Get and casts them to DecryptionHelper and ProxySettings, so the
					// stored types must match those casts.
					job.JobDataMap.Put(SendMessageJob.Key_Config_DecryptionCallback, new DecryptionHelper(_decryptionCallback));
					job.JobDataMap.Put(SendMessageJob.Key_Config_Proxy, _configuration.UserProxy);

					// Trigger the job to run now, and then at the configured message interval
					ITrigger trigger = TriggerBuilder.Create()
					  .WithIdentity("messageTrigger", "jobs")
					  .StartNow()
					  .WithSimpleSchedule(x => x
						  .WithIntervalInSeconds(SettingHelper.GetMessageSchedulerIntervalInSeconds())
						  .RepeatForever())
					  .Build();

					//DeviceProfile Refresh
					IJobDetail jobProfile = JobBuilder.Create<DeviceProfileJob>()
						.UsingJobData(DeviceProfileJob.Key_Folder_Path, SettingHelper.GetFolderPath(_configuration.FolderPath))
						.UsingJobData(DeviceProfileJob.Key_Config_ApiKey, _configuration.ApiKey)
						.WithIdentity("refreshProfile", "jobs")
						.Build();

					// Trigger the job to run now, and then at the profile refresh interval
					ITrigger profileTrigger = TriggerBuilder.Create()
					  .WithIdentity("profileTrigger", "jobs")
					  .StartNow()
					  .WithSimpleSchedule(x => x
						  .WithIntervalInSeconds(SettingHelper.GetProfileRefreshIntervalInSeconds())
						  .RepeatForever())
					  .Build();


					// Listener events run on scheduler threads, so the reload handlers rely on
					// _profileLock and _endPointLock to avoid racing with SendEvent.
					JobListener jobListener = new JobListener();
					jobListener.Exception_Reached += ExceptionReached;
					jobListener.Reload_Profile += LoadProfiles;
					jobListener.Reload_Endpoint += LoadEndPointInfo;

					// AnyGroup lets the listener observe both jobs.
					_scheduler.ListenerManager.AddJobListener(jobListener, GroupMatcher<JobKey>.AnyGroup());

					// Jobs are scheduled before Start; their StartNow triggers fire as soon as the
					// scheduler starts and then repeat at their intervals indefinitely.
					_scheduler.ScheduleJob(job, trigger);
					_scheduler.ScheduleJob(jobProfile, profileTrigger);

					_sendJobKey = job.Key;

					_scheduler.Start();
				}
			}
			catch (Torritix.Pla.P1.MessageClient.Exceptions.FolderPathException fpe)
			{
				// Only a FolderPathException reaches subscribers; any other failure is just traced
				// below. Because the timer is one-shot, a failed start is not retried until
				// ScheduleStop and ScheduleStart are called again.
				Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs ea = new Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs(fpe);
				ExceptionReached(this, ea);
			}
			catch (Exception ex)
			{
				Trace.TraceError("Delayed start:" + ex);
			}
		}

		/// <summary>
		/// Null-conditional calls make this usable even when ScheduleStart was never called or the
		/// timer never fired.
		/// </summary>
		public void ScheduleStop()
		{
			_startTimer?.Dispose();
			_startTimer = null;
			_sendJobKey = null;
			_scheduler?.Shutdown();
		}

		/// <summary>
		/// Stops scheduling and releases the shared slot, but leaves configuration and cached
		/// profiles on this object.
		/// </summary>
		public void Dispose()
		{
			this.ScheduleStop();

			_instance = null;
		}

		/// <summary>
		/// Also drops configuration, callback and every cached profile and endpoint, so this object
		/// should not be used to send afterwards; call GetInstance for a new client.
		/// </summary>
		public void Clear()
		{
			this.ScheduleStop();

			_instance = null;
			_configuration = null;
			_decryptionCallback = null;

			_profile = null;
			_applicationProfile = null;
			_eventhubinfo = null;
		}

		/// <summary>
		/// Synchronous variants let build and validation exceptions reach the caller; a failed send
		/// is queued rather than thrown.
		/// </summary>
		public void Heartbeat()
		{
			this.QueueSoftwarePredefinedEvent(SoftwareEventType.HB);
		}

		/// <summary>
		/// Each Async variant runs the same work on the thread pool, traces any exception with its
		/// method name, and rethrows it to the awaiting caller.
		/// </summary>
		public async Task HeartbeatAsync()
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueSoftwarePredefinedEvent(SoftwareEventType.HB);
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("HeartbeatAsync:" + ex);
				throw;
			}
		}

		public void OneTimePing()
		{
			this.QueueSoftwarePredefinedEvent(SoftwareEventType.OTP);
		}

		public async Task OneTimePingAsync()
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueSoftwarePredefinedEvent(SoftwareEventType.OTP);
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("OneTimePingAsync:" + ex);
				throw;
			}
		}

		public void LogEvent(string eventTag)
		{
			this.QueueCounterTagEvent(eventTag);
		}

		public async Task LogEventAsync(string eventTag)
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueCounterTagEvent(eventTag);
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogEventAsync:" + ex);
				throw;
			}
		}

		/// <summary>
		/// bool.ToString produces "True" or "False" as the metric value.
		/// </summary>
		public void LogEvent(string eventTag, bool eventState)
		{
			this.QueueMetricEvent(eventTag, eventState.ToString());
		}

		public async Task LogEventAsync(string eventTag, bool eventState)
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueMetricEvent(eventTag, eventState.ToString());
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogEventAsync:" + ex);
				throw;
			}
		}

		/// <summary>
		/// Invariant culture keeps 1.5 as "1.5" even where the current culture would write "1,5".
		/// </summary>
		public void LogEvent(string eventTag, double eventValue)
		{
			this.QueueMetricEvent(eventTag, eventValue.ToString(CultureInfo.InvariantCulture));
		}

		public async Task LogEventAsync(string eventTag, double eventValue)
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueMetricEvent(eventTag, eventValue.ToString(CultureInfo.InvariantCulture));
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogEventAsync:" + ex);
				throw;
			}
		}

		/// <summary>
		/// The string overload passes isEncryptionSupported as true, so the value is decrypted for
		/// validation when a callback exists.
		/// </summary>
		public void LogEvent(string eventTag, string eventValue)
		{
			this.QueueMetricEvent(eventTag, eventValue, true);
		}

		public async Task LogEventAsync(string eventTag, string eventValue)
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueMetricEvent(eventTag, eventValue, true);
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogEventAsync:" + ex);
				throw;
			}
		}

		/// <summary>
		/// Unlike the Async variant, this swallows every exception after tracing it.
		/// </summary>
		protected internal void LogEventDdvAlert(string filePath)
		{
			try
			{
				LogDdvEvent(HardwareEventType.DdvAlert, filePath);
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogDdvAlert:" + ex);
			}
		}

		protected internal async Task LogEventDdvAlertAsync(string filePath)
		{
			try
			{
				await Task.Run(() =>
				{
					LogDdvEvent(HardwareEventType.DdvAlert, filePath);
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogDdvAlertAsync:" + ex);
				throw;
			}
		}

		protected internal void LogEventDdvSummary(string filePath)
		{
			try
			{
				LogDdvEvent(HardwareEventType.DdvSummaryDaily, filePath);
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogDdvAlert:" + ex);
			}
		}

		protected internal async Task LogEventDdvSummaryAsync(string filePath)
		{
			try
			{
				await Task.Run(() =>
				{
					LogDdvEvent(HardwareEventType.DdvSummaryDaily, filePath);
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError("LogDdvSummaryAsync:" + ex);
				throw;
			}
		}

		public void LogEvent(string eventTag, List<KeyValuePair<string, string>> eventValue)
		{
			this.QueueComplexEvent(eventTag, eventValue);
		}

		public async Task LogEventAsync(string eventTag, List<KeyValuePair<string, string>> eventValue)
		{
			try
			{
				await Task.Run(() =>
				{
					this.QueueComplexEvent(eventTag, eventValue);
				});
			}

			catch (Exception ex)
			{
				Trace.TraceError("LogEventAsync:" + ex);
				throw;
			}
		}

		/// <summary>
		/// Only HB and OTP are accepted. workingItem records the current stage so the trace shows
		/// where a failure happened.
		/// </summary>
		private static string BuildSoftwarePredefinedEvent(SoftwareEventType eventType)
		{
			if (eventType != SoftwareEventType.HB && eventType != SoftwareEventType.OTP)
			{
				throw new ArgumentException(@"This type of software event is not supported", "eventType");
			}

			string workingItem = string.Empty;
			try
			{
				workingItem = "Get Event profile";
				SoftwareEvent e = new SoftwareEvent(eventType);

				workingItem = "Get the event JSON";
				return e.GetEventJson();
			}
			catch (Exception ex)
			{
				Trace.TraceError("{0} - {1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// A null or empty tag is rejected before any JSON is built.
		/// </summary>
		private string BuildCounterTagEvent(string eventTag)
		{
			if (string.IsNullOrEmpty(eventTag))
			{
				throw new ArgumentException(@"Custom event tag cannot be empty", "eventTag");
			}

			string workingItem = string.Empty;
			try
			{
				workingItem = "Get Generic event profile";
				SoftwareEventCounter e = new SoftwareEventCounter(eventTag);

				workingItem = "Get event json";
				return e.GetEventJson();
			}
			catch (Exception ex)
			{
				Trace.TraceError("{0} - {1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Only the tag is checked; eventValue may be null or empty.
		/// </summary>
		private string BuildMetricEvent(string eventTag, string eventValue, bool isEncryptionSupported = false)
		{
			if (string.IsNullOrEmpty(eventTag))
			{
				throw new ArgumentException(@"Custom event tag cannot be empty", "eventTag");
			}

			string workingItem = string.Empty;
			try
			{
				workingItem = "Get Generic event profile";
				SoftwareMetricEvent e = new SoftwareMetricEvent(eventTag, eventValue, isEncryptionSupported);

				workingItem = "Get event json";
				return e.GetEventJson();
			}
			catch (Exception ex)
			{
				Trace.TraceError("{0} - {1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Three checks run in order: the tag is non-empty, the list has at least one item, and
		/// every key is non-empty. Values may be empty.
		/// </summary>
		private string BuildComplexEvent(string eventTag, IList<KeyValuePair<string, string>> eventValue)
		{
			if (string.IsNullOrEmpty(eventTag))
			{
				throw new ArgumentException(@"Event tag cannot be empty", "eventTag");
			}

			if (eventValue == null || eventValue.Count <= 0)
			{
				throw new ArgumentException(@"Event value cannot be empty", "eventValue");
			}

			if (eventValue.Any(data => string.IsNullOrEmpty(data.Key)))
			{
				throw new ArgumentException(@"Event value data cannot be empty", "eventValue");
			}

			string workingItem = string.Empty;
			try
			{
				workingItem = "Get Generic event profile";
				var e = new SoftwareComplexEvent(eventTag, eventValue, true);

				workingItem = "Get event json";
				return e.GetEventJson();
			}
			catch (Exception ex)
			{
				Trace.TraceError("{0} - {1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// The fallback store receives the raw configured FolderPath, whereas sending resolves it
		/// through SettingHelper.GetFolderPath.
		/// </summary>
		private void QueueEvent(string eventJson)
		{
			MessageHelper.QueueEvent(eventJson, this.Configuration.ApiKey, this.Configuration.FolderPath);
		}

		/// <summary>
		/// Prefers the profile file at path/subfolder-for-ApiKey/settings-file; for example, path
		/// "C:\q" gives "C:\q", separator, subfolder, separator, file name. When the file is
		/// missing or reads as null, MessageHelper.BuildAndSaveProfile produces one for the same
		/// path. The lock is held across file and service work, so concurrent callers wait.
		/// </summary>
		private void LoadProfiles(string path)
		{
			bool isGetServiceCall = true;
			string workingItem = string.Empty;
			try
			{
				lock (_profileLock)
				{
					workingItem = "Build File Paths";
					string deviceProfileFilePath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(this._configuration.ApiKey) + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();

					workingItem = "Get Device Profile";
					if (FileHelper.FileExists(deviceProfileFilePath))
					{
						_profile = FileHelper.GetDeviceProfileFromFile(deviceProfileFilePath);

						if (_profile != null)
						{
							isGetServiceCall = false;
						}
					}

					if (isGetServiceCall)
					{
						workingItem = "Building device profile";
						_profile = MessageHelper.BuildAndSaveProfile(deviceProfileFilePath);
					}

					workingItem = "Validate Device Profile";
					// Throws after _profile has already been assigned, so an invalid profile stays
					// cached until the next load replaces it.
					if (_profile == null || _profile.Device == null)
					{
						throw new Exception("Device Profile is not valid");
					}

					// Built only once per client; later loads keep the first DeviceApplicationId
					// even if path differs.
					if (_applicationProfile == null)
					{
                        workingItem = "Build Application Profile";
                        _applicationProfile = new ApplicationProfile
						{
							DeviceApplicationId = MessageHelper.GetDeviceApplicationId(this._configuration.ApiKey, path),
							ApplicationKey = this._configuration.ApiKey,
							ApplicationVersion = _configuration.ApplicationVersion
                        };
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Load Profiles:{0}|{1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Uses the endpoint file under the same subfolder. Nothing changes when the cached
		/// endpoint is unexpired and matches the file's CreatedUtc. Otherwise an unexpired file
		/// copy is adopted; if none exists, a new endpoint is fetched, saved and cached, but only
		/// once a profile is loaded. Without a profile the cached value stays as it was and no
		/// exception is raised here.
		/// </summary>
		private void LoadEndPointInfo(string path)
		{
			string workingItem = string.Empty;
			Torritix.Pla.P1.Common.Dto.EndPointInfo endPointInfo = null;

			try
			{
				lock (_endPointLock)
				{
					workingItem = "Build File Paths";
					string eventhubFilePath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(this._configuration.ApiKey) + Path.DirectorySeparatorChar + SettingHelper.GetEventHubProfileName();

					workingItem = "Read Event Hub Endpoint";
					if (FileHelper.FileExists(eventhubFilePath))
					{
						endPointInfo = FileHelper.GetEndPointInfoFromFile(eventhubFilePath);

						if (_eventhubinfo != null && !_eventhubinfo.HasExpired && endPointInfo.CreatedUtc == _eventhubinfo.CreatedUtc)
						{
							return;
						}
                    }

					workingItem = "Validate Event Hub Endpoint";
					if (endPointInfo != null && !endPointInfo.HasExpired)
					{
						_eventhubinfo = endPointInfo;
					}
                    else if (_profile != null)
					{
						workingItem = "Get Event Hub Endpoint";
						endPointInfo = MessageHelper.GetEventHubEndpoint(this.Configuration, _profile);
						FileHelper.SaveEndPointDataFile(eventhubFilePath, endPointInfo);
						_eventhubinfo = endPointInfo;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Load EndPointInfo:{0}|{1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Loads profiles and endpoint on first use or after expiry, builds the message with a
		/// fresh DecryptionHelper, and sends it.
		/// </summary>
		private bool SendEvent(string eventJson)
		{
			string workingItem = string.Empty;
			bool isSuccess = true;
			try
			{
				workingItem = "Load profiles";
				if (_profile == null || _applicationProfile == null)
				{
					LoadProfiles(SettingHelper.GetFolderPath(_configuration.FolderPath));
				}

				workingItem = "Get Eventhub endpoint";
				if (EventHubInfo == null || EventHubInfo.HasExpired)
				{
					LoadEndPointInfo(SettingHelper.GetFolderPath(_configuration.FolderPath));
				}

				workingItem = "Build Eventhub message";
				var message = MessageHelper.BuildMessage(eventJson, this._profile.Device, this._applicationProfile, new DecryptionHelper(_decryptionCallback));

				workingItem = "Send Event";
				isSuccess = MessageHelper.SendEvent(this.Configuration, this.EventHubInfo, message);
			}
			catch (Torritix.Pla.P1.MessageClient.Exceptions.FolderPathException fpe)
			{
				// isSuccess keeps its initial true here, so the caller does not queue the event.
				Trace.TraceError("Send Event:{0}|{1}", workingItem, fpe);

				Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs ea = new Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs(fpe);
				ExceptionReached(this, ea);
			}
			catch (Torritix.Pla.P1.MessageClient.Exceptions.ProxySettingException pse)
			{
				Trace.TraceError("Send Event:{0}|{1}", workingItem, pse);
				Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs ea = new Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs(pse);
				ExceptionReached(this, ea);

				// Proxy and general failures return false, which makes the Queue methods write the
				// event to the folder queue.
				isSuccess = false;
			}
			catch (Exception ex)
			{
				Trace.TraceError("Send Event:{0}", ex.ToString());
				isSuccess = false;
			}

			return isSuccess;
		}

		/// <summary>
		/// Build errors propagate to the caller, while send errors come back as false and cause
		/// queueing.
		/// </summary>
		private void QueueSoftwarePredefinedEvent(SoftwareEventType eventType)
		{
			try
			{
				string eventJson = BuildSoftwarePredefinedEvent(eventType);
				bool isSuccess = this.SendEvent(eventJson);

				if (!isSuccess)
				{
					this.QueueEvent(eventJson);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void QueueCounterTagEvent(string eventTag)
		{
			string eventJson = BuildCounterTagEvent(eventTag);

			// The built JSON itself is validated; a failure becomes an ArgumentException wrapping
			// a JsonException.
			if (Torritix.Pla.P1.Common.Utility.ValidateJson(eventJson))
			{
				bool isSuccess = SendEvent(eventJson);

				if (!isSuccess)
				{
					QueueEvent(eventJson);
				}

				return;
			}

			throw new ArgumentException("Unable to process the event.", new Newtonsoft.Json.JsonException("Unable to serialize the given inputs"));
		}

		private void QueueMetricEvent(string eventTag, string eventValue, bool isEncryptionSupported = false)
		{
			string dataToValidate = string.Empty;
			if (!string.IsNullOrWhiteSpace(eventValue))
			{
				// Validation uses the decrypted value only when a callback exists and the flag is
				// set; a null or whitespace value validates as an empty string. BuildMetricEvent
				// still receives the original eventValue.
				dataToValidate = (_decryptionCallback != null && isEncryptionSupported) ? _decryptionCallback.Invoke(eventValue) : eventValue;
			}

			bool isValid = MessageHelper.ValidateJsonInputs(new string[] { eventTag, dataToValidate });

			if (isValid)
			{
				string eventJson = BuildMetricEvent(eventTag, eventValue, isEncryptionSupported);

				bool isSuccess = this.SendEvent(eventJson);

				if (!isSuccess)
				{
					this.QueueEvent(eventJson);
				}

				return;
			}

			throw new ArgumentException(@"Unable to process the event.", new Newtonsoft.Json.JsonException("Unable to serialize the given inputs"));
		}

		private void QueueComplexEvent(string eventTag, IList<KeyValuePair<string, string>> eventValue)
		{
			// The array holds the tag followed by key/value pairs, giving 2n+1 slots: two pairs
			// give [tag, k1, v1, k2, v2]. A null list gives one slot, and BuildComplexEvent then
			// rejects it.
			string[] dataToValidate = new string[((eventValue?.Count ?? 0) * 2) + 1];
			dataToValidate[0] = eventTag;
			int arrayIndex = 1;

			foreach (var item in eventValue ?? Enumerable.Empty<KeyValuePair<string, string>>())
			{
				string processedValue = string.Empty;

				dataToValidate[arrayIndex] = item.Key;
				arrayIndex++;

				if (!string.IsNullOrWhiteSpace(item.Value))
				{
					// Values are decrypted whenever a callback exists, with no per-call flag,
					// unlike QueueMetricEvent.
					processedValue = _decryptionCallback == null ? item.Value : _decryptionCallback.Invoke(item.Value);
				}

				dataToValidate[arrayIndex] = processedValue;
				arrayIndex++;
			}

			bool isValid = MessageHelper.ValidateJsonInputs(dataToValidate);

			if (isValid)
			{
				string eventJson = BuildComplexEvent(eventTag, eventValue);

				bool isSuccess = this.SendEvent(eventJson);

				if (!isSuccess)
				{
					this.QueueEvent(eventJson);
				}

				return;
			}

			throw new ArgumentException(@"Unable to process the event.", new Newtonsoft.Json.JsonException("Unable to serialize the given inputs"));
		}

		/// <summary>
		/// The task is not awaited, so a handler's exception never reaches the code that raised the
		/// event.
		/// </summary>
		private void ExceptionReached(object sender, Torritix.Pla.P1.MessageClient.Exceptions.ExceptionReachedEventArgs e)
		{
			Task.Run(() => ExceptionEvent?.Invoke(sender, e));
		}

		#region DDV Methods

		/// <summary>
		/// Only DdvAlert and DdvSummaryDaily are accepted.
		/// </summary>
		private static string BuildHardwarePredefinedEvent(HardwareEventType eventType, byte[] eventDataCompressedBytes)
		{
			if (eventType != HardwareEventType.DdvAlert && eventType != HardwareEventType.DdvSummaryDaily)
			{
				throw new ArgumentException(@"This type of hardware event is not supported", "eventType");
			}

			string workingItem = string.Empty;
			try
			{
				workingItem = "Get Event profile";
				HardwareDdvEvent e = new HardwareDdvEvent(eventType, eventDataCompressedBytes);

				workingItem = "Get the event JSON";
				return e.GetEventJson();
			}
			catch (Exception ex)
			{
				Trace.TraceError("{0} - {1}", workingItem, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Sends the hardware event and falls back to the folder queue on failure.
		/// </summary>
		private void QueueDdvEvent(HardwareEventType eventType, byte[] eventDataCompressedBytes)
		{
			string eventJson = BuildHardwarePredefinedEvent(eventType, eventDataCompressedBytes);
			bool isSuccess = SendEvent(eventJson);
			if (!isSuccess)
			{
				QueueEvent(eventJson);
			}
		}
		private byte[] GetCompressedXmlContent(string filePath)
		{
			return MessageHelper.CompressXmlFile(filePath);
		}
		/// <summary>
		///  This method has an underlying call to compress the xml content and queue the created event extracted from input file path.
		/// </summary>
		/// <param name="eventType"></param>
		/// <param name="filePath"></param>
		private void LogDdvEvent(HardwareEventType eventType, string filePath)
		{
			//Compressed DDV summary or alert
			byte[] eventDataCompressedBytes = GetCompressedXmlContent(filePath);
			// When compression yields null, nothing is sent or queued and no error is raised.
			if (eventDataCompressedBytes != null)
			{
				QueueDdvEvent(eventType, eventDataCompressedBytes);
			}
		}
		#endregion
	}
}
