/*
 * Queues event JSON as text files under a per-API-key folder and later drains them to an Azure
 * Event Hub publisher, adding device, OS and application profile fields to each event on the way.
 * SendBatchEvents is the main path. It loads or rebuilds the cached device profile, and loads the
 * cached endpoint or asks the web service for a priority-sorted list through GetEndPointInfo and
 * EndPointInfoGet. It then builds batches under 256000 bytes and sends them through an
 * EventHubSender, falling back to one HTTPS post per message when the batch send fails.
 * BuildMessage and SendEvent give the same enrichment and HTTPS post for a single message, and
 * RefreshDeviceProfile keeps the settings file current. State shared between calls lives only on
 * disk: the settings file, the endpoint cache file, the device application id file and the queued
 * event files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.Common.Security;
using Torritix.Pla.P1.MessageClient.Exceptions;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

using Newtonsoft.Json;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Every member is static and the only fields are constants, so calls share nothing in memory;
    /// the per-key folder on disk carries all persistent state between them.
    /// </summary>
    internal class MessageHelper
    {
        private const char Data_Seperator = '|';
        /// <summary>
        /// Extension of each queued event file; QueueEvent appends it after the HHmm time prefix
        /// and the event id.
        /// </summary>
        private const string Text_File_Extention = ".txt";

        #region Http Clients
        /// <summary>
        /// Create Http Client for Endpoint info request
        /// </summary>
        /// <param name="webSvcEndPoint">End point Uri</param>
        /// <param name="apiKey">API Key</param>
        /// <param name="hmac">Message HMAC</param>
        /// <param name="timeOut">timeout</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <returns></returns>
        private static HttpClient MakeEndpointClient(string webSvcEndPoint, string apiKey, string hmac, int timeOut, ProxySettings proxySetting)
        {
            // Create a client
            HttpClient endPointClient = MakeHttpClient(webSvcEndPoint, proxySetting);

            // Update the header
            endPointClient.DefaultRequestHeaders.Add("PlatinumAuthorizationKey", apiKey);
            // The HMAC passed in is computed by EndPointInfoGet from the same request object it
            // then posts, so this header and the body describe the same fields.
            endPointClient.DefaultRequestHeaders.Add("PlatinumHmac", hmac);

            // Update the end point
            endPointClient.BaseAddress = new Uri(webSvcEndPoint);

            // Update the time out
            TimeSpan requestTimeOut = new TimeSpan(0, 0, timeOut);
            // timeOut is in seconds, so TimeSpan(0, 0, 30) gives a 30-second limit per request;
            // when it runs out, the blocking calls in EndPointInfoGet fail with a cancellation
            // wrapped in an AggregateException.
            endPointClient.Timeout = requestTimeOut;

            // Json format Header
            endPointClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return endPointClient;
        }

        /// <summary>
        /// Get Event Hub Client
        /// </summary>
        /// <param name="eventHubUri">Service Bus End point URI</param>
        /// <param name="endpoint">Event Hub endpoint</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <returns></returns>
        private static HttpClient MakeEventHubClient(string eventHubUri, EndPointInfo endpoint, ProxySettings proxySetting)
        {
            // Create a client
            HttpClient eventHubClient = MakeHttpClient(eventHubUri, proxySetting);

            // Update the header
            eventHubClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", endpoint.Token);

            // Json format Header
            eventHubClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Unlike the endpoint client, no base address or timeout is set here, so callers pass
            // the full access URL to PostAsync and the HttpClient default timeout applies.
            return eventHubClient;
        }

        /// <summary>
        /// The event hub's HTTPS address for the publisher's messages.
        /// </summary>
        private static string MakeEventHubAccessUrl(EndPointInfo endpoint)
        {
            return endpoint.NamespaceUrl.Replace("sb:", "https:") + string.Format("{0}/publishers/{1}/messages", endpoint.EventHubName, endpoint.Publisher);
        }

        /// <summary>
        /// Make HttpClient
        /// </summary>
        /// <param name="requestUri">Request URI</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <returns></returns>
        private static HttpClient MakeHttpClient(string requestUri, ProxySettings proxySetting)
        {
            HttpClient httpClient = null;

            // The first branch handles a null proxySetting, a ready-made Proxy object, or settings
            // that fail ValidateProxy; only a complete URI, port, username and password with no
            // Proxy object reach the explicit-credential branch.
            if (null == proxySetting || null != proxySetting?.Proxy || false == ValidateProxy(proxySetting))
            {
                WebRequestHandler handler = new WebRequestHandler();
                // With no ready-made proxy, this branch covers a null or incomplete proxySetting:
                // it falls back to the system proxy that WebRequest resolves for this URI and
                // sends the current user's default credentials to it.
                if (null == proxySetting?.Proxy)
                {
                    // read the system proxy
                    IWebProxy proxy = WebRequest.Create(requestUri).Proxy;
                    proxy.Credentials = CredentialCache.DefaultCredentials;

                    // update the handler proxy
                    handler.Proxy = proxy;
                }
                else
                {
                    // A caller-supplied IWebProxy is used as it is, together with whatever
                    // credentials it already carries.
                    handler.Proxy = proxySetting.Proxy;
                }

                // Create http client using the proxy settings
                httpClient = new HttpClient(handler);
            }
            else
            {
                WebProxy webProxy = null;

                string proxyUrl = string.Format("{0}:{1}", proxySetting.ProxyUri.ToString(), proxySetting.ProxyUri.Port);
                // Domain may be null or empty here, since ValidateProxy checks only the URI, port,
                // username and password.
                NetworkCredential proxyCreds = new NetworkCredential(proxySetting.Username, proxySetting.Password, proxySetting.Domain);
                // The false argument is BypassProxyOnLocal, so local addresses also go through the
                // proxy; default credentials are switched off so only the configured user is
                // offered.
                webProxy = new WebProxy(proxyUrl, false)
                {
                    UseDefaultCredentials = false,
                    Credentials = proxyCreds
                };

                // Create http client using the proxy settings
                httpClient = new HttpClient(new HttpClientHandler
                {
                    Proxy = webProxy,
                    PreAuthenticate = false,
                    UseDefaultCredentials = false
                });
            }

            // Each call yields a new client that owns its handler, and the callers in this class
            // dispose it when done.
            return httpClient;
        }
        #endregion Http Clients

        #region Web apis
        /// <summary>
        /// Gets the end point info from the web service
        /// </summary>
        /// <returns></returns>
        private static string EndPointInfoGet(EndPointInfoRequest endPointRequest, MessageClientConfiguration configuration)
        {
            // The API path comes from settings and is posted against the client's base address,
            // which MakeEndpointClient sets to the configured web service endpoint.
            string requestUri = SettingHelper.GetApiPath();
            string payload = null;

            // The HMAC is built with the configured secret from the name/value form of the same
            // request that is posted as JSON, and travels in the PlatinumHmac header.
            string hmac = HmacHelper.GenerateHmac(configuration.SecretKey, endPointRequest.ToNameValueCollection());

            // The client, its handler and its proxy are created per call and disposed when the
            // using block ends.
            using (HttpClient endPointClient = MakeEndpointClient(configuration.WebSvcEndPoint, configuration.ApiKey, hmac, configuration.Timeout, configuration.UserProxy))
            {
                try
                {
                    // Result blocks until the response arrives, so transport failures surface
                    // wrapped in an AggregateException rather than as a bare WebException; the
                    // catch below walks the inner chain for that reason.
                    HttpResponseMessage response = endPointClient.PostAsJsonAsync(requestUri, endPointRequest).Result;
                    // The body is read before the status check so it is available both as the
                    // return value and for the error trace.
                    payload = response.Content.ReadAsStringAsync().Result;

                    if (false == response.IsSuccessStatusCode)
                    {
                        payload = response.Content.ReadAsStringAsync().Result;

                        Trace.TraceError("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, payload);
                        // A non-success status becomes a WebException with ReceiveFailure and no
                        // Response; the catch below does not treat that status as a proxy problem,
                        // so it reaches the caller as a WebException.
                        throw new WebException(response.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                    }
                }
                catch(Exception ex)
                {
                    Trace.TraceError("{0}", ex.ToString());
                    // The WebException may stand anywhere in the chain: a failed connect holds a SocketException.
                    Exception inner = ex;
                    // Stops at the first WebException found, or at the end of the chain when there
                    // is none; ex itself counts if it already is a WebException.
                    while (null != inner.InnerException && !(inner is WebException))
                    {
                        inner = inner.InnerException;
                    }

                    if (inner is WebException)
                    {
                        WebException wex = (WebException)inner;

                        // Because && binds tighter than ||, the 407 and proxy-name checks apply
                        // only when the exception carries a response, while name-resolution and
                        // connect failures become ProxySettingException with or without one.
                        if (null != wex?.Response && (HttpStatusCode.ProxyAuthenticationRequired == ((HttpWebResponse)wex.Response).StatusCode || WebExceptionStatus.ProxyNameResolutionFailure == wex.Status) || WebExceptionStatus.NameResolutionFailure == wex.Status || WebExceptionStatus.ConnectFailure == wex.Status)
                        {
                            throw new ProxySettingException(wex.Message, wex);
                        }
                        else
                        {
                            if(null != wex)
                            {
                                // Other WebExceptions are thrown as themselves, stripped of any
                                // AggregateException around them, so callers can catch
                                // WebException directly.
                                throw wex;
                            }
                        }
                    }

                    // With no WebException in the chain, the original exception is rethrown
                    // unchanged, for example an AggregateException from a timeout.
                    throw;
                }
            }

            return payload;
        }

        #endregion Web apis
        /// <summary>
        /// Builds a fresh device profile, stamps it with the current UTC time and writes it to
        /// path, which callers give as the settings file path. Errors are traced and swallowed: a
        /// failure while building returns null, while a failure only during saving returns the
        /// built but unsaved profile.
        /// </summary>
        internal static Profile BuildAndSaveProfile(string path)
        {
            // step names the stage in progress so the generic catch can report where it failed.
            string step = string.Empty;
            Profile profileSetting = null;

            try
            {
                #region Build Device Profile
                //Build Device Profile
                step = "Build valid device profile";
                DeviceProfile device = DeviceProfileHelper.GetProfile();

                //Build Settings
                step = "Build Settings";
                // The timestamp uses the yyyy-MM-dd HH:mm:ss.fff layout in UTC;
                // RefreshDeviceProfile parses it back to decide when the profile is stale.
                profileSetting = new Profile
                {
                    // Update the device profile
                    Device = device,

                    // Update the profile time
                    lastSavedDateTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")
                };
                #endregion Build Device Profile

                #region Save Settings
                // Save the settings file
                step = "Save Settings File";
                FileHelper.SaveSettings(profileSetting, path);
                #endregion Save Settings
            }
            catch (WmiException wex)
            {
                // WMI failures are traced without the step text; in both catch paths the method
                // goes on to return whatever was built.
                Trace.TraceError("Building Device Profile: WMI exception - " + wex);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Building Device Profile:{0}|{1}", step, ex);
            }

            return profileSetting;
        }

        /// <summary>
        /// The id file sits at the resolved folder, then the subfolder named from the API key, then
        /// a file named after the key plus the application extension; for a key K the file name is
        /// K followed by that extension.
        /// </summary>
        internal static Guid GetDeviceApplicationId(string apiKey, string folderPath)
        {
            // Get the path
            string path = SettingHelper.GetFolderPath(folderPath);

            // Query the Did files
            return FileHelper.GetDeviceApplicationIdFromFile(path + System.IO.Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey) + System.IO.Path.DirectorySeparatorChar + apiKey + SettingHelper.GetApplicationFileExtention());
        }

        /// <summary>
        /// Get End Point Info for the device and GEO
        /// </summary>
        /// <param name="configuration"> message caller configuration</param>
        /// <param name="deviceId">Device ID</param>
        /// <param name="geoId"> GEO ID </param>
        /// <returns> Valid Endpoint </returns>
        internal static List<EndPointInfo> GetEndPointInfo(MessageClientConfiguration configuration, string deviceId, string geoId)
        {
            // step records progress for the trace written in each catch block.
            string step = string.Empty;

            List<EndPointInfo> endPointList = null;

            try
            {
                #region Build Message

                step = "Create Request Data()";
                // The request carries the device serial number and GEO id given by the caller,
                // plus an Entropy value from HmacHelper.MakeRandomString.
                EndPointInfoRequest endpointRequest = new EndPointInfoRequest
                {
                    Entropy = HmacHelper.MakeRandomString(),
                    SerialNumber = deviceId,
                    GeoID = geoId,
                };

                Trace.TraceInformation("EndPointInfoRequest: {0}", endpointRequest.ToString());

                // Build the message digest for validating the information
                step = "Compute Hmac()";
                // This digest is written only to the trace; EndPointInfoGet computes the header
                // HMAC itself from the same request and secret key.
                string digestHmac = HmacHelper.GenerateHmac(configuration.SecretKey, endpointRequest.ToNameValueCollection());

                Trace.TraceInformation("HMAC: {0}", digestHmac);
                #endregion Build Message

                #region Get End Point

                step = "EndPointInfoGet()";
                // Proxy and web failures from this call leave through the first two catch blocks;
                // anything else is caught further down.
                string endPointResponse = EndPointInfoGet(endpointRequest, configuration);

                step = "Parse Json";
                // The body is expected to be a JSON array of endpoints; a body of null
                // deserializes to a null list, which then fails in Sort and ends in the generic
                // catch, so the method returns null.
                endPointList = JsonConvert.DeserializeObject<List<EndPointInfo>>(endPointResponse);

                step = "Sort based on priority";
                // The Event Hub with the highest priority and is sortable
                endPointList.Sort(delegate (EndPointInfo a, EndPointInfo b)
                {
                    // Ascending order on Priority, so the smallest Priority number comes first:
                    // priorities 3, 1, 2 become 1, 2, 3, and GetEventHubEndpoint takes the entry
                    // with 1.
                    return a.Priority.CompareTo(b.Priority);
                });
                #endregion Get End Point
            }
            catch (ProxySettingException pex)
            {
                Trace.TraceError("{0} - {1}", step, pex.ToString());
                // Proxy problems are rethrown so the caller can handle proxy configuration apart
                // from other errors.
                throw;
            }
            catch (WebException wex)
            {
                Trace.TraceError("{0} - {1}", step, wex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                // Parsing and sorting errors are only traced, and the list is returned null or
                // unsorted; GetEventHubEndpoint then works with that value.
                Trace.TraceError("{0} - {1}", step, ex.ToString());
                // Other errors will be suppressed.
            }
            return endPointList;
        }

        /// <summary>
        /// Collects, in a fixed order, the profile fields merged into every outgoing event, taken
        /// from the device, its OS profile, the application profile and the schema version in
        /// settings. deviceProfile.OsProfile must be set, since its members are read directly.
        /// </summary>
        internal static List<JsonFieldItem> GetProfilesJsonList(DeviceProfile deviceProfile, ApplicationProfile applicationProfile)
        {
            List<JsonFieldItem> profileFields = new List<JsonFieldItem>();

            MessageTransformer.FieldsUpdate(profileFields, "ST", deviceProfile.ServiceTag, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "SN", deviceProfile.SerialNumber, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "MFR", deviceProfile.Manufacturer, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "PN", deviceProfile.Model, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "OSVer", deviceProfile.OsProfile.OsVersion, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "OSSku", deviceProfile.OsProfile.OSSKU, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "LC", deviceProfile.OsProfile.OsLanguage, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "GeoId", deviceProfile.OsProfile.GeoId, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "OCD", deviceProfile.OsProfile.OobeDate, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "AppKey", applicationProfile.ApplicationKey, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "DAID", applicationProfile.DeviceApplicationId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(profileFields, "AppVersion", applicationProfile.ApplicationVersion, false, true);
            MessageTransformer.FieldsUpdate(profileFields, "SV", SettingHelper.GetSchemaVersion(), false, true);
            return profileFields;
        }

        /// <summary>
        /// Validates whether the proxy settings are available or not
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns>true - proxy settings are available</returns>
        private static bool ValidateProxy(ProxySettings proxy)
        {
            // Enable the proxy setting only if all the values are valid
            return !string.IsNullOrEmpty(proxy?.ProxyUri?.ToString()) && !string.IsNullOrEmpty(proxy.Username) && !string.IsNullOrEmpty(proxy.Password) && proxy.ProxyUri.Port > 0;
        }

        /// <summary>
        /// Writes one event's JSON unchanged to a time-named file in the key's queue folder, where
        /// SendBatchEvents later picks it up; the flags inside the JSON stay in place until send
        /// time.
        /// </summary>
        internal static void QueueEvent(string eventJson, string apiKey, string path)
        {
            string step = string.Empty;

            try
            {
                #region Get remote file path

                step = "Get Root FolderPath";
                // Same folder layout that GetDeviceApplicationId uses: the resolved root plus the
                // subfolder named from the API key.
                string messageRootPath = SettingHelper.GetFolderPath(path) + System.IO.Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey);

                step = "Get Event unique ID";
                List<JsonFieldItem> eventJsonValue = MessageTransformer.MessageToFields(eventJson);

                // The event's EUID value becomes part of the file name, so two events queued in
                // the same minute get distinct files when their EUIDs differ.
                string eventUuid = MessageTransformer.ValueFromFields(eventJsonValue, "EUID");

                step = "Get current date time in UTC";
                DateTime utcNow = DateTime.UtcNow;

                step = "Build file name and folder path";
                // Example: an event with EUID abc queued at 14:05 UTC goes into today's date
                // folder, named with FileHelper.Date_Folder_Format, as 1405abc.txt.
                string remoteFilePath = messageRootPath + Path.DirectorySeparatorChar + utcNow.Date.ToString(FileHelper.Date_Folder_Format) + System.IO.Path.DirectorySeparatorChar + utcNow.ToString("HHmm") + eventUuid + Text_File_Extention;

                #endregion Get remote file path

                #region Save file
                step = "Save message file";
                // VerifyAndSaveFile receives the queue root and the stored-message limit from
                // settings, besides the target path and the content.
                FileHelper.VerifyAndSaveFile(messageRootPath, SettingHelper.GetMaxStoredMessages(), remoteFilePath, eventJson);
                #endregion Save file
            }
            catch (Exceptions.FolderPathException fex)
            {
                Trace.TraceError("Queue Event:{0}|{1}", step, fex);
                // Folder-path problems reach the caller; any other error leaves the event unsaved,
                // with only a trace entry to show for it.
                throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Queue Event:{0}|{1}", step, ex);
                // Other errors will be suppressed.
            }
        }

        internal static EndPointInfo GetEventHubEndpoint(MessageClientConfiguration configuration, Profile profile)
        {
            string step = string.Empty;

            try
            {
                step = "Get endpoints";
                List<EndPointInfo> eventHubs = GetEndPointInfo(configuration, profile.Device.SerialNumber, profile.Device.OsProfile.GeoId);

                // An empty list gives null here, but a null list from GetEndPointInfo makes
                // FirstOrDefault throw ArgumentNullException, which is traced and rethrown.
                step = "Choose the sorted high priority endpoint";
                // The Event Hub with the highest priority and is sortable
                return eventHubs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Get Event Hub Endpoint:{0}|{1}", step, ex);
                throw;
            }
        }
        
        private static EventHubSender GetEventHubSender(EndPointInfo endpoint)
        {
            string step = string.Empty;

            try
            {
                step = "ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature()";
                // The shared access signature token from the endpoint info signs the connection,
                // and the publisher name scopes the sender to that publisher path.
                string connectionString = ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature(new Uri(endpoint.NamespaceUrl), endpoint.EventHubName, endpoint.Publisher, endpoint.Token);

                step = "EventHubClient.CreateFromConnectionString()";
                return EventHubSender.CreateFromConnectionString(connectionString);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Get Event Hub client:{0}|{1}", step, ex);
                throw;
            }
        }
        
        /// <summary>
        /// Drains the key's queue folder to the Event Hub pass by pass, each pass reading up to
        /// batchSize file names. Failures are traced and either rethrown or absorbed as described
        /// at the catch blocks below.
        /// </summary>
        internal static void SendBatchEvents(MessageClientConfiguration configuration, string path, int batchSize, DecryptionHelper helper)
        {
            string step = string.Empty;
            string messageData = string.Empty;
            Profile profileSetting = null;
            EndPointInfo endPointInfo = null;
            // Serialized bytes collected in the current batch, reset at the start of each pass.
            long totalBytesToBeSent = 0;
            int eventsInEachBatch = 0;
            // Counts failed fallback sends across all passes; the loop stops once this exceeds the
            // retry count from settings.
            int errorCount = 0;
            // filesUsedForJsonBuild and batchJsonList are filled together, entry by entry, so
            // position i in one names the file that produced message i in the other; the HTTPS
            // fallback relies on that pairing to delete the right file.
            List<string> filesUsedForJsonBuild = new List<string>();
            List<string> batchJsonList = new List<string>();
            // Files whose content could not be turned into a message, or whose single event is too
            // large; they are deleted after each pass.
            List<string> faultyFiles = new List<string>();
            // Starts true so that, when the folder does not exist yet, the profile is built rather
            // than read.
            bool isProfileMissing = true;

            try
            {
                step = "Build File Paths";
                string folderPath = path + System.IO.Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(configuration.ApiKey);

                // Peeks at one file only: with an empty queue the method returns without touching
                // the profile, the endpoint or the network.
                if (FileHelper.GetNextEventFileDetails(1, folderPath).Count() > 0)
                {
                    // Initialize variables
                    EndPointInfo validEndpoint = null;
                    string profileFilePath = folderPath + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();

                    step = "Get Device Profile";
                    if (FileHelper.DirectoryExists(folderPath))
                    {
                        step = "Get Settings File Data";
                        // Get the settings from the file
                        profileSetting = FileHelper.GetDeviceProfileFromFile(profileFilePath);
                        if (null == profileSetting)
                        {
                            isProfileMissing = true;
                        }
                        else
                        {
                            isProfileMissing = false;
                        }
                    }

                    if (isProfileMissing)
                    {
                        step = "Building device profile";
                        // Builds and writes the settings file in place; a null result falls
                        // through to the check below.
                        profileSetting = BuildAndSaveProfile(profileFilePath);
                    }

                    step = "Validate Device Profile";
                    if ((null == profileSetting) || (null == profileSetting.Device))
                    {
                        // This lands in the generic catch at the end, which traces and absorbs it,
                        // so nothing is sent this time.
                        throw new Exception("Device Profile is not valid");
                    }

                    step = "Build Application Profile";
                    // GetDeviceApplicationId gets the raw path rather than folderPath, since it
                    // resolves the key subfolder itself.
                    ApplicationProfile applicationProfile = new ApplicationProfile
                    {
                        DeviceApplicationId = GetDeviceApplicationId(configuration.ApiKey, path),
                        ApplicationKey = configuration.ApiKey,
                        ApplicationVersion = configuration.ApplicationVersion,
                    };

                    string endPointFilePath = folderPath + Path.DirectorySeparatorChar + SettingHelper.GetEventHubProfileName();

                    step = "Read Event Hub Endpoint";
                    if (FileHelper.FileExists(endPointFilePath))
                    {
                        endPointInfo = FileHelper.GetEndPointInfoFromFile(endPointFilePath);
                    }

                    step = "Validate Event Hub Endpoint";
                    // The cached endpoint is reused only while present and not expired; otherwise
                    // a fresh one is fetched and written back to the cache file before use.
                    if (null != endPointInfo && false == endPointInfo.HasExpired)
                    {
                        validEndpoint = endPointInfo;
                    }
                    else
                    {
                        // Get profile
                        step = "Get Event Hub Endpoint";
                        // An empty endpoint list yields null here and the following steps fail on
                        // it, which the outer catch absorbs; proxy and web errors from the lookup
                        // reach the caller.
                        endPointInfo = GetEventHubEndpoint(configuration, profileSetting);

                        //save the end point info
                        FileHelper.SaveEndPointDataFile(endPointFilePath, endPointInfo);
                        validEndpoint = endPointInfo;
                    }

                    // One sender serves every pass until a fallback fails or the endpoint expires.
                    EventHubSender eventHubClient = GetEventHubSender(validEndpoint);

                    do
                    {
                        // reset the values
                        totalBytesToBeSent = 0;
                        eventsInEachBatch = 0;

                        // The sender is null only after a failed fallback, which also clears
                        // endPointInfo, so this branch fetches and caches a new endpoint before
                        // the next batch.
                        if (null == eventHubClient)
                        {
                            if (null != endPointInfo && false == endPointInfo.HasExpired)
                            {
                                validEndpoint = endPointInfo;
                            }
                            else
                            {
                                // Get profile
                                step = "Get Event Hub Endpoint";
                                endPointInfo = GetEventHubEndpoint(configuration, profileSetting);

                                //save the end point info
                                FileHelper.SaveEndPointDataFile(endPointFilePath, endPointInfo);

                                validEndpoint = endPointInfo;
                            }

                            eventHubClient = GetEventHubSender(validEndpoint);
                        }

                        List<EventData> events = new List<EventData>();

                        step = "Get next event details for sending";
                        // The names returned are relative to folderPath, which is why each is
                        // joined to it below.
                        List<string> eventFileDetails = FileHelper.GetNextEventFileDetails(batchSize, folderPath);

                        step = "Get next events messages";
                        if (eventFileDetails != null && eventFileDetails.Count > 0)
                        {
                            foreach (string eventFilePath in eventFileDetails)
                            {
                                string remoteFilePath = string.Empty;

                                try
                                {
                                    #region Build Messages

                                    step = "Build File Path";
                                    remoteFilePath = folderPath + System.IO.Path.DirectorySeparatorChar + eventFilePath;

                                    step = "get encrypted message from file";
                                    string eventJson = FileHelper.GetEncryptedMessageFromFile(remoteFilePath);

                                    // A file with empty content is neither batched nor marked
                                    // faulty, so this method leaves it on disk.
                                    if (false == string.IsNullOrEmpty(eventJson))
                                    {
                                        step = "Check decryption requirement";
                                        List<JsonFieldItem> eventJsonValue = MessageTransformer.MessageToFields(eventJson);

                                        bool isEncryptionSupported = false;
                                        bool isComplexEvent = false;
                                        // TryParse leaves a flag false when the field is absent or
                                        // not a true/false string, so such events are treated as
                                        // simple and unencrypted.
                                        bool.TryParse(MessageTransformer.ValueFromFields(eventJsonValue, "IsEncryptionSupported"), out isEncryptionSupported);
                                        bool.TryParse(MessageTransformer.ValueFromFields(eventJsonValue, "IsComplexEvent"), out isComplexEvent);

                                        #region Refine the event Json
                                        step = "Refine eventJson";
                                        // Remove the encryption and complex event flag
                                        eventJsonValue = MessageTransformer.RemoveField(eventJsonValue, "IsEncryptionSupported");
                                        eventJsonValue = MessageTransformer.RemoveField(eventJsonValue, "IsComplexEvent");

                                        // Remove the empty check flag
                                        eventJsonValue = MessageTransformer.RemoveField(eventJsonValue, "isEvEmpty");

                                        step = "Update Event sent time";
                                        // update the event sent time
                                        MessageTransformer.FieldsUpdate(eventJsonValue, "ESTS", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);

                                        // EV holds the event payload that may need decrypting; the
                                        // three flags removed above are not forwarded to the hub.
                                        string eventValue = MessageTransformer.ValueFromFields(eventJsonValue, "EV");
                                        #endregion Refine the event Json

                                        #region Complex events
                                        // For complex events, EV is split into fields by
                                        // EventValueToFields; each non-blank value is decrypted on
                                        // its own, blank ones become empty strings, and the fields
                                        // are serialized again. Without a helper, the value passes
                                        // through unchanged.
                                        if (isComplexEvent)
                                        {
                                            // execute only if decryption is required
                                            if (null != helper)
                                            {
                                                step = "Decrypt eventJson";
                                                List<JsonFieldItem> eventJsons = MessageTransformer.EventValueToFields(eventValue);

                                                foreach (JsonFieldItem item in eventJsons)
                                                {
                                                    string value = string.Empty;
                                                    if (false == string.IsNullOrWhiteSpace(item.Value))
                                                    {
                                                        value = helper.Decrypt(item.Value);
                                                    }

                                                    MessageTransformer.FieldsUpdate(eventJsons, item.Name, value, false, true);
                                                }

                                                eventValue = MessageTransformer.FieldsToMessage(eventJsons);
                                            }
                                        }
                                        #endregion Complex events

                                        #region Simple events
                                        else if (isEncryptionSupported && false == string.IsNullOrWhiteSpace(eventValue) && null != helper)
                                        {
                                            // Simple events are decrypted as a whole, and only
                                            // when flagged, non-blank and given a helper.
                                            step = "Decrypt eventJson";
                                            eventValue = helper.Decrypt(eventValue);
                                        }
                                        #endregion Simple events

                                        step = " Update Decrypted value";
                                        // isComplexEvent goes to FieldsUpdate as the first flag
                                        // for EV, while every profile field passes false.
                                        MessageTransformer.FieldsUpdate(eventJsonValue, "EV", eventValue, isComplexEvent, false);

                                        step = "Build event json";
                                        string eventJsonMsg = MessageTransformer.FieldsToMessage(eventJsonValue);

                                        step = "Enrich message with device and OS info";
                                        List<JsonFieldItem> deviceProfileJson = GetProfilesJsonList(profileSetting.Device, applicationProfile);

                                        step = "JSON the message";
                                        string profileJson = MessageTransformer.FieldsToMessage(deviceProfileJson);

                                        step = "Enrich Message with event details";
                                        // The profile fields are merged into the event JSON; the
                                        // result is both sent and kept in batchJsonList for the
                                        // HTTPS fallback.
                                        messageData = MessageTransformer.JsonAddUpdate(eventJsonMsg, profileJson);

                                        step = "Create EventData()";
                                        EventData eventData = new EventData(Encoding.UTF8.GetBytes(messageData));

                                        // Validate batch size
                                        long bytesToBeSent = eventData.SerializedSizeInBytes;

                                        // An event that alone reaches 256000 bytes can never fit a
                                        // batch, so its file is marked faulty and deleted after
                                        // the pass.
                                        if (bytesToBeSent < 256000)
                                        {
                                            // The running total includes this event before the
                                            // check: with sizes 100000, 100000 and 80000 the
                                            // totals are 100000, 200000 and 280000, so the third
                                            // event is left out and the loop stops.
                                            totalBytesToBeSent += bytesToBeSent;

                                            step = "Validate batch size";
                                            // Check batch limit
                                            if (totalBytesToBeSent < 256000)
                                            {
                                                eventsInEachBatch++;

                                                step = "Add message to batch";
                                                events.Add(eventData);
                                                batchJsonList.Add(messageData);
                                                filesUsedForJsonBuild.Add(eventFilePath);
                                            }
                                            else
                                            {
                                                // The event that overflowed is not added, and its
                                                // file stays on disk along with the files after it
                                                // in this list, so they are read again in a later
                                                // pass.
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            faultyFiles.Add(eventFilePath);
                                        }
                                    }
                                    #endregion Build Messages
                                }
                                catch (Newtonsoft.Json.JsonException)
                                {
                                    // Malformed JSON, or any other failure for this file, marks it
                                    // faulty, so it is deleted rather than retried.
                                    faultyFiles.Add(eventFilePath);
                                }
                                catch(Exception)
                                {
                                    faultyFiles.Add(eventFilePath);
                                }
                            }
                        }

                        if (events.Count > 0)
                        {
                            step = "Send()";
                            Trace.TraceInformation("Sending batch message: {0}", DateTime.UtcNow);


                            try
                            {
                                // Update the endpoint if expired.
                                if (validEndpoint.HasExpired)
                                {
                                    // An endpoint that expired while the batch was built is
                                    // replaced and cached, and the old sender is closed in favour
                                    // of one for the new endpoint; a failure here drops into the
                                    // HTTPS fallback below.
                                    step = "Get Event Hub Endpoint";
                                    endPointInfo = GetEventHubEndpoint(configuration, profileSetting);

                                    //save the end point info
                                    FileHelper.SaveEndPointDataFile(endPointFilePath, endPointInfo);

                                    validEndpoint = endPointInfo;

                                    // Close the old client and get a new one
                                    eventHubClient.Close();
                                    eventHubClient = GetEventHubSender(validEndpoint);
                                }

                                // All collected events go in a single call; any exception from it,
                                // or from the refresh above, switches to the per-message HTTPS
                                // path.
                                eventHubClient.SendBatch(events);

                                step = "Mark sent files for cleanup";
                                FileHelper.DeleteFiles(folderPath, filesUsedForJsonBuild);
                                FileHelper.DeleteEmptyFolders(folderPath);

                                // Empty the Json list, so a later fallback sends only its own batch
                                batchJsonList.Clear();
                            }
                            catch (Exception)
                            {
                                // Create the endpoint uri
                                string accessUrl = MakeEventHubAccessUrl(validEndpoint);

                                // Update the last familiar endpoint
                                HttpClient httpClient = MakeEventHubClient(accessUrl, validEndpoint, configuration.UserProxy);

                                // The HTTPS client authenticates with the endpoint's SAS token in
                                // the Authorization header and uses the configured user proxy
                                // through MakeHttpClient.
                                try
                                {
                                    int index = 0;

                                    // Messages are posted one at a time in batch order, and each
                                    // file is deleted right after its own post succeeds, so a
                                    // failure midway keeps only the unsent files.
                                    foreach (string message in batchJsonList)
                                    {
                                        HttpContent httpContent = new StringContent(message);

                                        // Update the endpoint if expired.
                                        if (validEndpoint.HasExpired)
                                        {
                                            // A token can expire during a long fallback, so expiry
                                            // is checked before every post; the old HTTP client is
                                            // disposed and a new one built for the new access URL.
                                            step = "Get Event Hub Endpoint";
                                            endPointInfo = GetEventHubEndpoint(configuration, profileSetting);

                                            //save the end point info
                                            FileHelper.SaveEndPointDataFile(endPointFilePath, endPointInfo);

                                            validEndpoint = endPointInfo;

                                            // Remake the endpoint uri and the client
                                            accessUrl = MakeEventHubAccessUrl(validEndpoint);
                                            httpClient.Dispose();
                                            httpClient = MakeEventHubClient(accessUrl, validEndpoint, configuration.UserProxy);
                                        }

                                        HttpResponseMessage httpResponseMessage = httpClient.PostAsync(accessUrl, httpContent).Result;
                                        if (false == httpResponseMessage.IsSuccessStatusCode)
                                        {
                                            string responseContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                                            Trace.TraceError("{0} ({1}) {2}", (int)httpResponseMessage.StatusCode, httpResponseMessage.ReasonPhrase, responseContent);
                                            // A rejected post ends the fallback for this pass
                                            // through the catch below, leaving this file and the
                                            // rest of the batch on disk.
                                            throw new WebException(httpResponseMessage.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                                        }

                                        step = "Mark sent file for cleanup";
                                        // index follows the position in batchJsonList, which
                                        // matches filesUsedForJsonBuild because both were filled
                                        // together.
                                        FileHelper.DeleteFiles(folderPath, new List<string>() { filesUsedForJsonBuild[index] });

                                        index++;
                                    }
                         
                                    FileHelper.DeleteEmptyFolders(folderPath);

                                    // Empty the Json list
                                    batchJsonList.Clear();
                                }
                                catch (Exception ex)
                                {
                                    Trace.TraceError("Sending to eventhub failed", ex);

                                    // close and dereference the client
                                    eventHubClient?.Close();
                                    // Nulling both the sender and endPointInfo makes the next pass
                                    // fetch a fresh endpoint and build a new sender.
                                    eventHubClient = null;
                                    endPointInfo = null;

                                    // Empty the Json list
                                    batchJsonList.Clear();

                                    // Increase the error count
                                    errorCount++;
                                }
                                finally
                                {
                                    // Disposes whichever HTTP client is current, including one
                                    // rebuilt after an expiry.
                                    httpClient.Dispose();
                                }
                            }
                        }

                        // Faulty files are deleted whether or not the send succeeded, so a bad
                        // file is dropped after one attempt.
                        if (faultyFiles.Count > 0)
                        {
                            step = "Issue unreadable files Cleanup";
                            // Issue cleanup for faulty files
                            FileHelper.DeleteFiles(folderPath, faultyFiles);
                            FileHelper.DeleteEmptyFolders(folderPath);

                            faultyFiles.Clear();
                        }

                        // Empty the File numbers
                        filesUsedForJsonBuild.Clear();

                        // Continue while messages are available to send and the retry count is not exceeded
                    } while (FileHelper.IsMessagesAvailableToSend(folderPath, SettingHelper.GetSendThresholdInSeconds()) && errorCount <= SettingHelper.GetBatchSendRetryCount());

                    // The loop above stops when no file is ready to send within the threshold from
                    // settings, or when errorCount exceeds the retry count; with a retry count of
                    // 3, the fourth failed fallback ends it. The sender is then closed.
                    eventHubClient?.Close();
                }
            }
            catch (ProxySettingException pex)
            {
                // Proxy and web exceptions from endpoint lookups made before a send attempt reach
                // the caller; lookups made during a send are caught inside the loop and counted as
                // errors instead.
                Trace.TraceError("Send Batch Events:{0}|{1}", step, pex);
                throw;
            }
            catch (WebException wex)
            {
                Trace.TraceError("Send Batch Events:{0}|{1}", step, wex);
                throw;
            }
            catch (Exception ex)
            {
                //Absorb exception
                Trace.TraceError("Send Batch Events:{0}|{1}", step, ex);
            }
        }

        /// <summary>
        /// Posts one ready-made message over HTTPS to the given endpoint and reports whether it
        /// went through; the endpoint is used as given, with no expiry check. A non-success status
        /// or any exception, proxy errors included, returns false.
        /// </summary>
        internal static bool SendEvent(MessageClientConfiguration configuration, EndPointInfo endpoint, string messageData)
        {
            var accessUrl = string.Empty;

            bool isSent = true;

            accessUrl = MakeEventHubAccessUrl(endpoint);

            try
            {
                // Messages of 256000 UTF-8 bytes or more are not posted and only a warning is
                // traced, with isSent left true; for example, a 300000-byte message returns true
                // without any request.
                if (Encoding.UTF8.GetByteCount(messageData) < 256000)
                {
                    using (HttpClient httpClient = MakeEventHubClient(accessUrl, endpoint, configuration.UserProxy))
                    {
                        HttpContent httpContent = new StringContent(messageData);

                        Trace.TraceInformation("Sending message: {0}", DateTime.UtcNow);

                        HttpResponseMessage httpResponseMessage = httpClient.PostAsync(accessUrl, httpContent).Result;
                        if (false == httpResponseMessage.IsSuccessStatusCode)
                        {
                            string message = httpResponseMessage.Content.ReadAsStringAsync().Result;
                            Trace.TraceError("{0} ({1}) {2}", (int)httpResponseMessage.StatusCode, httpResponseMessage.ReasonPhrase, message);

                            isSent = false;
                        }
                    }
                }
                else
                {
                    Trace.TraceWarning("Message Size is greater than 256K");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Sending to eventhub failed", ex);
                isSent = false;
            }

            return isSent;
        }

        /// <summary>
        /// Builds one outgoing message the same way as the batch loop in SendBatchEvents: it strips
        /// the three flags, stamps ESTS with the current UTC time, decrypts EV when flagged and a
        /// helper is given, and merges in the profile fields. Empty input returns an empty string
        /// after a trace entry; any failure is traced and rethrown.
        /// </summary>
        internal static string BuildMessage(string messageData, DeviceProfile profile, ApplicationProfile applicationProfile, DecryptionHelper helper)
        {
            string step = string.Empty;
            string eventJson = string.Empty;

            try
            {
                step = "Read eventJson";
                // Check the message is empty or not
                if (false == string.IsNullOrEmpty(messageData))
                {
                    List<JsonFieldItem> eventJsonValue = MessageTransformer.MessageToFields(messageData);

                    bool isEncryptionSupported = false;
                    bool isComplexEvent = false;
                    // Example: with IsEncryptionSupported true and IsComplexEvent false, the whole
                    // EV value is decrypted; with IsComplexEvent true, each field inside EV is
                    // decrypted instead and the encryption flag is not consulted.
                    bool.TryParse(MessageTransformer.ValueFromFields(eventJsonValue, "IsEncryptionSupported"), out isEncryptionSupported);
                    bool.TryParse(MessageTransformer.ValueFromFields(eventJsonValue, "IsComplexEvent"), out isComplexEvent);

                    #region Refine the event Json
                    step = "Refine eventJson";
                    // Remove the encryption and complex event flag
                    eventJsonValue = MessageTransformer.RemoveField(eventJsonValue, "IsEncryptionSupported");
                    eventJsonValue = MessageTransformer.RemoveField(eventJsonValue, "IsComplexEvent");

                    // Remove the empty check flag
                    eventJsonValue = MessageTransformer.RemoveField(eventJsonValue, "isEvEmpty");

                    step = "Update Event sent time";
                    // update the event sent time
                    MessageTransformer.FieldsUpdate(eventJsonValue, "ESTS", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);

                    string eventValue = MessageTransformer.ValueFromFields(eventJsonValue, "EV");
                    #endregion Refine the event Json

                    #region Complex events
                    if (isComplexEvent)
                    {
                        // execute only if decryption is required
                        if (null != helper)
                        {
                            step = "Decrypt eventJson";
                            List<JsonFieldItem> eventJsons = MessageTransformer.EventValueToFields(eventValue);

                            foreach (JsonFieldItem item in eventJsons)
                            {
                                string value = string.Empty;
                                if (false == string.IsNullOrWhiteSpace(item.Value))
                                {
                                    value = helper.Decrypt(item.Value);
                                }

                                MessageTransformer.FieldsUpdate(eventJsons, item.Name, value, false, true);
                            }

                            eventValue = MessageTransformer.FieldsToMessage(eventJsons);
                        }
                    }
                    #endregion Complex events

                    #region Simple events
                    else if (isEncryptionSupported && false == string.IsNullOrWhiteSpace(eventValue) && null != helper)
                    {
                        step = "Decrypt eventJson";
                        eventValue = helper.Decrypt(eventValue);
                    }
                    #endregion Simple events

                    step = " Update Decrypted value";
                    MessageTransformer.FieldsUpdate(eventJsonValue, "EV", eventValue, isComplexEvent, false);

                    step = "Build event json";
                    string eventJsonMsg = MessageTransformer.FieldsToMessage(eventJsonValue);

                    step = "Enrich message with device and OS info";
                    List<JsonFieldItem> deviceProfileJson = GetProfilesJsonList(profile, applicationProfile);

                    step = "JSON the message";
                    string profileJson = MessageTransformer.FieldsToMessage(deviceProfileJson);

                    step = "Enrich Message with event details";
                    eventJson = MessageTransformer.JsonAddUpdate(eventJsonMsg, profileJson);
                }
                else
                {
                    Trace.TraceError("Build Message: Message can not be empty");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Build Message:{0}|{1}", step, ex);
                throw;
            }
            return eventJson;
        }

        /// <summary>
        /// Rebuilds the settings file when it is missing, unreadable, or older than the refresh
        /// threshold in seconds from settings, and otherwise leaves it alone. All errors are traced
        /// and swallowed.
        /// </summary>
        internal static void RefreshDeviceProfile(string folderPath, string apiKey)
        {
            string step = string.Empty;

            try
            {
                // folderPath is joined directly with the key subfolder and the settings file name.
                string settingsFilePath = folderPath + System.IO.Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey) + System.IO.Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();
                step = "Check if Settings file exists";
                if (FileHelper.FileExists(settingsFilePath))
                {
                    step = "Get Settings File Data";
                    // Get the settings from the file
                    Profile profileSetting = FileHelper.GetDeviceProfileFromFile(settingsFilePath);

                    if (null != profileSetting)
                    {
                        // Parses the timestamp written by BuildAndSaveProfile; the result carries
                        // no time zone kind, and since the text was UTC, subtracting it from
                        // UtcNow gives the true age. A parse failure ends in the catch and the
                        // profile is not rebuilt.
                        DateTime profileSavedTimeUtc = DateTime.Parse(profileSetting.lastSavedDateTime);

                        // Example: with a threshold of 86400 seconds, a profile saved 25 hours ago
                        // (90000 seconds) is rebuilt, while one saved 23 hours ago is kept.
                        if ((DateTime.UtcNow - profileSavedTimeUtc).TotalSeconds > SettingHelper.GetProfileRefreshThresholdInSeconds())
                        {
                            BuildAndSaveProfile(settingsFilePath);
                        }
                    }
                    else
                    {
                        // Build profile information
                        BuildAndSaveProfile(settingsFilePath);
                    }
                }
                else
                {
                    BuildAndSaveProfile(settingsFilePath);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Refresh Device Profile : {0} - {1}", step, ex);
                // supress all the error 
            }
        }

        /// <summary>
        /// Passes straight through to FileHelper.GetCompressedXmlFile and returns its bytes.
        /// </summary>
        internal static byte[] CompressXmlFile(string filePath)
        {
            return FileHelper.GetCompressedXmlFile(filePath);
        }

        /// <summary>
        /// This method validates the json input against the schema
        /// Before running validation, it creates json message from the json value
        /// </summary>
        /// <param name="jsonValuesToValidate">Value need to be validated</param>
        /// <returns></returns>
        internal static bool ValidateJsonInputs(string[] jsonValuesToValidate)
        {
            // Starts false, so an empty array returns false; otherwise the result is that of the
            // last value checked, which is true only if every value passed.
            bool validation = false;
            // EV is the field to be validated so "EV" is used used
            JsonFieldItem jsonField = new JsonFieldItem();

            // One JsonFieldItem is reused and overwritten on each pass, while each pass builds a
            // new single-item list around it.
            for (int counter = 0; counter < jsonValuesToValidate.Length; counter++)
            {
                //Create a list of json fields
                jsonField.Name = "EV";
                // Example: for the values a and b, each is wrapped as a message whose only field
                // is EV and validated in turn; the first failure stops the loop.
                jsonField.Value = jsonValuesToValidate[counter];

                List<JsonFieldItem> fieldItems = new List<JsonFieldItem>() { jsonField };

                //Create a json message
                string message = MessageTransformer.FieldsToMessage(fieldItems);

                try
                {
                    // Only JsonException is turned into false here; any other exception from
                    // validation reaches the caller.
                    validation = Utility.ValidateJson(message);
                    if (false == validation)
                    {
                        break;
                    }
                }
                catch (JsonException)
                {
                    validation = false;
                    break;
                }
            }

            return validation;
        }
    }
}
