using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;
using Quest.Reactive.Extensions;
using Quest.Reactive.Utils;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Quest.Reactive
{
    /// <summary>
    /// Per-product telemetry client. Events are queued in memory, mirrored to a JSON file, and sent
    /// in batches by a background thread.
    /// </summary>
    public class ReactiveTelemetry : IReactiveTelemetry
    {
        private static Log log = Log.Get();

        private static Hashtable reactiveTelemetryPool = new Hashtable();

        private Guid productToken;
        
        private Guid _sessionId;
        public Guid SessionId
        {
            get
            {
                return this._sessionId;
            }
        }

        private string _machineId;
        public string MachineId
        {
            get
            {
                return this._machineId;
            }
        }

        private string _userHash;
        public string UserHash
        {
            get
            {
                return this._userHash;
            }
        }
        /// <summary>
        /// Matches any character not allowed in additional-value keys.
        /// </summary>
        private Regex keyValidationRegex = new Regex(@"[^A-Za-z0-9._-]");

        /// <summary>
        /// Starts at construction, so the first interval is counted from when the instance was
        /// created.
        /// </summary>
        private DateTime timeSinceLastTransmit = DateTime.UtcNow;
        private Thread queueTransmitThread;
        private Dictionary<Guid, DateTime> startTimeMap = new Dictionary<Guid, DateTime>();

        private Queue<Event> transmitQueue;
        private bool optInState;

        private bool queueThreadStop;
        private bool queueFlushOnThreadStop;

        /** Current queue state */
        private QueueState queueState = QueueState.Offline;

        /** Max queue size in number of events. */
        private int queueSizeLimit = 1000;

        /** The count threshold to trigger queue transmission.
        * If queue size grows bigger than this queue will be transmitted.
        */
        private int queueSendCountThreshold = 10;

        /* The interval threshold to trigger queue transmission.
        * If the time since last transmit grows bigger than this queue will be transmitted.
        * If the queue size grows bigger than the count threshold the queue transmission
        * will be triggered regardless the interval threshold.
        */
        private int queueSendIntervalThreshold = 30000;

        private Configuration configuration;
        private SystemProfile sysProfileCollector = SystemProfile.Get();

        /// <summary>
        /// Guards transmitQueue and its file mirror.
        /// </summary>
        private readonly Object _queueLock = new Object();

        private ReactiveTelemetry(Guid productToken)
        {
            this.LoadConfiguration();
            this.productToken = productToken;
            ReactiveContext reactContext = ReactiveContext.Create(configuration);
            this._sessionId = reactContext.SessionId;
            this._userHash = reactContext.UserHash;
            this._machineId = reactContext.MachineId;
            // The queue must exist before DeserializeTransmitQueue runs, because events saved on
            // disk by an earlier process are appended to it. That way they are sent by this
            // session.
            this.transmitQueue = new Queue<Event>();//preserve even if the process ends before the end of the queue.

            lock (_queueLock)
            {
                // productToken is assigned above this call because the on-disk folder name is
                // built from it.
                this.DeserializeTransmitQueue();
            }
        }

        /// <summary>
        /// Gets and initialises the ReactiveTelemetry instance to be used for transmitting telemetry.
        /// </summary>
        /// <param name="aProduct">Subscriber's product unique identifier that they are collecting telemetry for.</param>
        /// <returns>ReactiveTelemetry telemetry instance that can be used to send telemetry to Reactive.</returns>
        public static ReactiveTelemetry Get(Guid aProduct)
        {
            // Pool lookup and insert happen under one lock on the pool. The pool holds one
            // instance per product token, and each instance owns its own queue file and transmit
            // thread.
            lock (reactiveTelemetryPool)
            {
                if (!reactiveTelemetryPool.ContainsKey(aProduct))
                {
                    ReactiveTelemetry telem = new ReactiveTelemetry(aProduct);
                    reactiveTelemetryPool.Add(aProduct, telem);
                }
                return (ReactiveTelemetry)reactiveTelemetryPool[aProduct];
            }
        }

        IReactiveTelemetry IReactiveTelemetry.Get(Guid aProduct)
        {
            return Get(aProduct);
        }
        
        /// <summary>
        /// The pool entry is removed and its transmit thread stopped without a flush. The queue
        /// file is left as it is. A later Get for the same token builds a new instance that reloads
        /// the file.
        /// </summary>
        public void Close(Guid aProduct)
        {
            lock (reactiveTelemetryPool)
            {
                if (reactiveTelemetryPool.ContainsKey(aProduct))
                {
                    ((ReactiveTelemetry)reactiveTelemetryPool[aProduct]).DeactivateTransmitQueue(false);
                    reactiveTelemetryPool.Remove(aProduct);
                }
            }
        }

        /// <summary>
        /// Load global configurations from configuration files
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                string configFile = PathUtils.GetConfigurationFullPath();
                if (File.Exists(configFile))
                {
                    string configContent = File.ReadAllText(configFile);
                    // If the file is missing or fails to parse, configuration stays null, and
                    // ReactiveContext.Create receives null.
                    this.configuration = JsonConvert.DeserializeObject<Configuration>(configContent);
                }
            }
            catch (Exception e)
            {
                log.Error("Can NOT load and parse configuration file.", e);
            }
        }

        private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A server certificate is accepted only when the platform reports no policy errors at
            // all.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Get TestUserId (Windows user name) from TestUserId file in installation folder.
        /// </summary>
        /// <returns>UserId or null if file is read failed</returns>
        private string GetTestUserId()
        {
            // get file full path
            string filePath = PathUtils.GetTestUserIdFileFullPath();

            string userId = null;
            // if file exist
            if (File.Exists(filePath))
            {
                try
                {
                    userId = File.ReadAllText(filePath).Trim();
                }
                catch (Exception e)
                {
                    log.Error(GetType().FullName + ".GetTestUserId(...) Get test user id from " + filePath + " failed.", e);
                    userId = null;
                }
            }
            return userId;
        }

        /// <summary>
        /// Returns the HTTP status name, such as "OK" or "BadRequest", for the caller to compare as
        /// text.
        /// </summary>
        private string PerformPUTRequest(string restURI, string productToken, string json)
		{
	        try
	        {


                if (log.DebugEnabled)
                {
                    log.Debug(GetType().FullName + ".PerformPUTRequest(...) sends \"" + json + "\" to " + restURI + ".");
                }

                // ServicePointManager is process-wide, so this callback applies to every HTTP
                // request in the process, not just this one. It is set again on each call.
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                
                HttpWebRequest webRequest = WebRequest.Create(restURI) as HttpWebRequest;
                webRequest.UserAgent = "ReactiveTelemetry/" + Version.Full;
                webRequest.Method = "PUT";
                // 300000 ms is a five-minute limit on the whole request.
                webRequest.Timeout = 300000;
                webRequest.Headers.Add("x-product-token", productToken);

                UTF8Encoding encoding = new UTF8Encoding();
                // ContentLength must be the UTF-8 byte count, not the character count. A two-byte
                // character such as "é" counts as 2.
                Byte[] data = encoding.GetBytes(json);
                webRequest.ContentLength = data.Length;
                webRequest.ContentType = "application/json";

                using (Stream strm = webRequest.GetRequestStream())
                {
                    strm.Write(data, 0, data.Length);
                }


                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    if (log.DebugEnabled)
                    {
                        log.Debug(GetType().FullName + ".PerformPUTRequest(...) response status code is " + webResponse.StatusCode.ToString() + ".");
                    }
                    //Passing back the response status code
                    return webResponse.StatusCode.ToString();
                }

	        }
            catch (WebException webEx)
            {
                // Only a 400 response is turned into a return value ("BadRequest"). The caller
                // then logs it as an unsuccessful transmit instead of seeing an exception. Any
                // other WebException, including one with no response, is rethrown so RetryHelper
                // sees the failure.
                using (WebResponse webResponse = webEx.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)webResponse;
                    if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //Passing back the response status code
                        return httpResponse.StatusCode.ToString();
                    }

                    throw;
                }
            }
            catch (Exception e)
	        {
                log.Error(GetType().FullName + ".PerformPUTRequest(...) sends \"" + json + "\" to " + restURI + " failed.", e);
                throw;
	        }
        }

        /// <summary>
        /// Sends at most one batch of 20 events per call. Queue access happens under _queueLock,
        /// but the network call happens outside it, so Enqueue is not blocked for the length of a
        /// send.
        /// </summary>
        private void ServiceTheQueue()
        {
          // assemble a package
            string batchEventsJson;
            List<Event> eventList = new List<Event>();
            try{
				lock (_queueLock)
				{
			    	// Batches are capped at 20 events. A queue of 45 needs three calls: 20, 20,
			    	// then 5.
			    	for (int i = 0; i < 20; i++)
			    	{
			            if (transmitQueue.Count <= 0)
			                break;
			            Event eventJson = transmitQueue.Dequeue();
			            try
			            {
			                // The queue file is rewritten after each dequeue, so by the end of the
			                // loop the file holds only what is still queued. A dequeued event then
			                // lives only in eventList until the send fails, when it goes back to
			                // the head of the queue and the file.
			                SerializeTransmitQueue();
			            }
			            catch (Exception serialExp)
			            {
			                log.Error(GetType().FullName + ".ServiceTheQueue serialize failed.", serialExp);
			            }
			             eventList.Add(eventJson);
			        }
                }
            }
            catch (Exception e){
                log.Error(GetType().FullName + ".ServiceTheQueue assemble packet failed.", e);
            }
            // send to server
			if (eventList.Count > 0){
                try{
                    batchEventsJson = JsonConvert.SerializeObject(eventList);
					// The product token goes in the x-product-token header. Each attempt resends
					// the same serialized batch.
					var serviceCall = new RetryHelper<string>(()=> PerformPUTRequest((configuration ?? new Configuration()).EventsUrl, productToken.ToString(), batchEventsJson), 5,250);

                    // HttpStatusCode.OK.ToString() is "OK", so lowercasing makes this match. Any
                    // other status returned without an exception, such as "BadRequest", is only
                    // logged.
                    if(serviceCall.Value.ToLower().Equals("ok"))
                    {
                        if (log.DebugEnabled)
                        {
                            log.Debug(GetType().FullName + ".ServiceTheQueue(...) transmit successfully. Sent " + eventList.Count + " events from transmit queue.");
                        }
                    }
					else
					{
                        log.Error(GetType().FullName + ".ServiceTheQueue(...) transmit unsuccessfull. Response was "+ serviceCall.Value.ToLower());
					}
				}
                catch (Exception e){
                    log.Error(GetType().FullName + ".ServiceTheQueue send failed.", e);
                    lock (_queueLock)
                    {
                        transmitQueue = new Queue<Event>(eventList.Concat(transmitQueue));
                        SerializeTransmitQueue();
                    }
                }

			}
        }
        
        /**
         * Transmitting the queue in a separate background thread. When to transmit is controlled by queueSendCountThreshold (how many items) and queueSendIntervalThreshold (time).
         * Similar concept to TCP buffer, that transmits when either of the two predicates is met.
        */
        private void TransmitQueueThreadProc()
        {
            try
            {
                // queueThreadStop is polled every 100 ms, so a stop request takes effect within
                // about that time plus any send in progress.
                while (!queueThreadStop && Thread.CurrentThread == queueTransmitThread)
                {
                    // Count is read without the lock, so this is a hint. ServiceTheQueue checks
                    // again under the lock.
                    if (transmitQueue.Count > 0)
                    {
                        // Transmit the queue if the send interval has passed since the last transmit
                        // or if the queue has grown bigger than the send count threshold.
                        if ((DateTime.UtcNow - timeSinceLastTransmit).TotalMilliseconds > queueSendIntervalThreshold || transmitQueue.Count > queueSendCountThreshold)
                        {
                            try
                            {
                                ServiceTheQueue();
                                // The interval restarts only when ServiceTheQueue returns
                                // normally. It catches its own errors, so a failed send still
                                // restarts the interval.
                                timeSinceLastTransmit = DateTime.UtcNow;
                            }
                            catch (Exception e)
                            {
                                log.Error(GetType().FullName + ".TransmitQueueThreadProc(...) ServiceTheQueue failed.", e);
                            }
                        }
                    }

                    //Check stop state 10 times per second
                    Thread.Sleep(100);
                }
                //should have been done already but do a last round of flush as the services could have been brought down by administrator
                if (transmitQueue.Count > 0 && queueFlushOnThreadStop)
                {
                    // Each pass sends up to 20 events, so this drains the whole queue in batches.
                    // It runs only when DeactivateTransmitQueue asked for a flush, and stops at a
                    // failed send, which leaves the batch queued.
                    int queued = int.MaxValue;
                    while (transmitQueue.Count > 0 && transmitQueue.Count < queued)
                    {
                        queued = transmitQueue.Count;
                        ServiceTheQueue();
                    }
                }
            }
            catch(Exception e)
            {
                try{log.Error(GetType().FullName + ".TransmitQueueThreadProc failed.", e);}  catch (Exception){ }
                //do nothing just kill the thread
            }
        }

        /// <summary>
        /// Enqueue the new object (event)
        /// </summary>
        /// <param name="eventJson">the envelope for the event with the data</param>
        private void Enqueue(Event eventJson)
        {
            // Everything below, including the file rewrite, runs under the queue lock. Callers on
            // other threads wait for the disk write.
            lock (_queueLock)
            {
                // drop events if we get too many events queue up
                if (transmitQueue.Count >= queueSizeLimit)
                {
                    if (log.DebugEnabled)
                    {
                        log.Debug(GetType().FullName + ".Enqueue(...) queue count " + transmitQueue.Count + " >= queue size limit " + queueSizeLimit);
                    }
                    while (transmitQueue.Count >= queueSizeLimit)
                    {
                        try
                        {
                            Event discardedEvent = transmitQueue.Dequeue();
                            if (log.DebugEnabled)
                            {
                                log.Debug(GetType().FullName + ".Enqueue(...) discard event " + discardedEvent.ToJson());
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error(GetType().FullName + ".Enqueue(...) Dequeue failed.", e);
                        }
                    }
                }
                transmitQueue.Enqueue(eventJson);
                // The whole queue is rewritten to disk on every enqueue, so the file cost grows
                // with queue length.
                this.SerializeTransmitQueue(); 
            }
        }
        
        /// <summary>
        /// Deserialize transmitQueue from JSON when session starts
        /// </summary>
        private void DeserializeTransmitQueue()
        {
            // queue folder
            if (log.DebugEnabled)
            {
                log.Debug(GetType().FullName + ".DeserializeTransmitQueue(...) Start.");
            }
            // Each product token has its own folder, so instances for different products never
            // share a queue file.
            string folderPath = Path.Combine(PathUtils.GetSerializationDataFolder(), productToken.ToString());
            string filePath = Path.Combine(folderPath, PathUtils.C_SerializeDataFileName);
            // if folder not exist, just return
            if (!Directory.Exists(folderPath))
            {
                if (log.DebugEnabled)
                {
                    log.Debug(GetType().FullName + ".DeserializeTransmitQueue(...) serialization folder \"" + folderPath + "\" hasn't been found. Skip deserialization.");
                }
                return;
            }
            try
            {
                lock (_queueLock)
                {
                    if (log.DebugEnabled)
                    { 
                        log.Debug(GetType().FullName + ".DeserializeTransmitQueue(...) deserialize event from file " + filePath );
                    }
                    // deserialize events from file
                    List<Event> list = JsonConvert.DeserializeObject<List<Event>>(File.ReadAllText(filePath));

                    // add all event to queue
                    foreach (var a in list)
                    {
                        transmitQueue.Enqueue(a);
                    }
               }
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".DeserializeTransmitQueue(...) failed.", e);
            }
        }

        /// <summary>
        /// Serialize transmitQueue to a JSON file
        /// </summary>
        private void SerializeTransmitQueue()
        {
            // queue folder
            if (log.DebugEnabled)
            {
                log.Debug(GetType().FullName + ".SerializeTransmitQueue(...) Start.");
            }
            string folderPath = Path.Combine(PathUtils.GetSerializationDataFolder(), productToken.ToString());
            string filePath = Path.Combine(folderPath, PathUtils.C_SerializeDataFileName);

            try
            {
                lock (_queueLock)
                {
                    // The queue is copied under the lock, so the file always holds one consistent
                    // snapshot. Monitor locks are re-entrant, so this works when called from
                    // Enqueue or ServiceTheQueue while they already hold _queueLock.
                    string jsonStrList = JsonConvert.SerializeObject(transmitQueue.ToList());

                    if (log.DebugEnabled)
                    {
                        log.Debug(GetType().FullName + ".SaveToFile(...) save " + jsonStrList + " to " + folderPath + "/" + PathUtils.C_SerializeDataFileName);
                    }
                    // if directory isn't exist, create directory
                    try
                    {
    					// If creating the folder fails, the write below is still attempted and its
    					// failure is logged separately.
    					if (!Directory.Exists(folderPath))
    					{
    						Directory.CreateDirectory(folderPath);
    					}
    				}catch (Exception e)
					{
						log.Error(GetType().FullName + ".SaveToFile(...) create directory " + folderPath + " failed.", e);
					}

                    // serialize transmitQueue to file
					try
					{
						// Overwrites the file with the full current queue; an empty queue writes
						// "[]".
						File.WriteAllText(filePath, jsonStrList);
					}
					catch (Exception e)
					{
						log.Error(GetType().FullName + ".SaveToFile(...) save to " + folderPath + "/" + PathUtils.C_SerializeDataFileName + " failed.", e);
					}
                }
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".SerializeTransmitQueue(...) serialize failed.", e);
            }

            if (log.DebugEnabled)
            {
                log.Debug(GetType().FullName + ".SerializeTransmitQueue(...) End.");
            }
        }

        /// <summary>
        /// Send Event Event
        /// </summary>
        /// <param name="aSubProduct">subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">time in UTC when the event took place</param>
        /// <param name="aEventType">category of event, like AppStart/FeatureEnter/GenericException etc</param>
        /// <param name="aEventText">additional event identifier depending on who is reporting the event</param>
        /// <param name="aEventValue">additional event text information related to the event category</param>
        /// <param name="aAdditionalValues">keys and values defined by the subscriber to be sent to Reactive</param>
        public void SendEventEvent(Guid aSubProduct, DateTime aTimeStamp, EventType aEventType, string aEventText, string aEventValue, Dictionary<String, String> aAdditionalValues)
        {
            if (log.DebugEnabled)
            {
                log.Debug(GetType().FullName + ".SendEventEvent(...) Start.");
            }
            // validate timestamp format
            if (aTimeStamp.Kind != DateTimeKind.Utc)
            {
                log.Error("Time stamp format is not UTC.");
                throw new System.ArgumentException("aTimeStamp must be UTC");
            }

            // validate all keys in aAdditionalValues dictionary
            foreach (string key in aAdditionalValues.Keys)
            {
                if (keyValidationRegex.IsMatch(key))
                {
                    throw new ArgumentException("'" + key + "' in aAdditionalValues has invalid characters. Valid characters are A-Za-z0-9._-");
                }
            }
            
            // use sub product token from develperment environment
            // if the development configuration file/environment exists
            var devSubProdToken = DevelopmentEnvironment.Instance.HasDevSubProductToken ? DevelopmentEnvironment.Instance.DevSubProductToken : aSubProduct;
            
            // The UTC and key checks above run before this test, so invalid input throws even when
            // the user has opted out. Events built while opted out are dropped and are not queued
            // for later.
            if (optInState)
            {
                // compose event
                Event eventJson = new Event()
                {
                    SubProductToken = devSubProdToken, SessionId = _sessionId, UserHash = _userHash, MachineId = _machineId,
                    EventType = aEventType,
                    Time = aTimeStamp.ToString("o"),
                    Text = aEventText,
                    Value = aEventValue,
                    AddValues = aAdditionalValues
                };

                if (log.DebugEnabled)
                {
                    log.Debug(GetType().FullName + ".SendEventEvent(...) " + eventJson.ToJson());
                }

                try
                {
                    // Enqueue failures are logged and not thrown, so callers never see disk
                    // errors.
                    Enqueue(eventJson);
                }
                catch (Exception e)
                {
                    log.Error(GetType().FullName + ".SendEventEvent(...) enqueue event " + eventJson.ToJson() + " failed.", e);
                }
            }
        }


        /// <summary>
        /// Log InstallerEvent
        /// Use this for InstallerStart, InstallerCancel, InstallerFail, and InstallerSuccess
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="eventText">Additional event identifier depending on who is reporting the event</param>
        /// <param name="eventValue">Additional event text information related to the event category</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void InstallerEvent(Guid aSubProduct, string aVersion, string aTier, String eventText, String eventValue, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value?.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            SendEventEvent(aSubProduct, DateTime.UtcNow, EventType.Installer, eventText, eventValue, values);
        }

        /// <summary>
        /// Log InstallerStart Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        /// <returns>Token which can be used later</returns>
        public Guid InstallerStartEvent(Guid aSubProduct, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
            Guid tempToken = Guid.NewGuid();
            
            // startTimeMap is a plain Dictionary, used under its own lock. Each start token stays in it
            // until a matching GetDuration call removes it, so tokens that are never ended stay
            // for the life of the instance.
            lock (startTimeMap) startTimeMap[tempToken] = DateTime.UtcNow;
            // InstallerEvent clones the values again and adds ClientVersion and Tier.
            this.InstallerEvent(aSubProduct, aVersion, aTier, "", "Start", values);
            return tempToken;
        }

        /// <summary>
        /// Log InstallerCancel Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aToken">Token which can be used to associate multiple events to each other</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="installerPage">The last known pager visited by the user when installing</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void InstallerCancelEvent(Guid aSubProduct, Guid aToken, string aVersion, string aTier, String installerPage, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[FeatureEventDictionaryKeys.FEATURE_DURATION_KEY] = GetDuration(aToken);

            // A page of "Welcome" becomes "Page: Welcome"; null or empty becomes "Page: Unknown".
            installerPage = String.IsNullOrEmpty(installerPage) ? "Page: Unknown" : "Page: " + installerPage;
            this.InstallerEvent(aSubProduct, aVersion, aTier, installerPage, "Cancel", values);
        }

        /// <summary>
        /// Log InstallerException Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="exceptionMessage">Exception message</param>
        /// <param name="exceptionDescription">Exception details</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void InstallerException(Guid aSubProduct, string aVersion, string aTier, String exceptionMessage, String exceptionDescription, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values["ExceptionMessage"] = exceptionMessage;
            values["ExceptionDescription"] = exceptionDescription;

            this.SendEventEvent(aSubProduct, DateTime.UtcNow, EventType.Exception, "Installer.Exception", "", values);
        }

        /// <summary>
        /// Log Installer.Fail Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aToken">Token which can be used to associate multiple events to each other</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="errorCode">Error Code (if one exists; empty string will be added to event data if parameter is omitted)</param>
        /// <param name="errorMessage">Error Message thrown by Installer (Windows error message, MSI error message, Exception message, etc)</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void InstallerFailEvent(Guid aSubProduct, Guid aToken, string aVersion, string aTier, String errorCode, String errorMessage, Dictionary<String, String> aAdditionalValues)
        {
            // Null or empty becomes "Unknown", so the event text reads "Error: Unknown".
            errorCode = String.IsNullOrEmpty(errorCode) ? "Unknown" : errorCode;

            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[FeatureEventDictionaryKeys.FEATURE_DURATION_KEY] = GetDuration(aToken);
            values["ErrorCode"] = errorCode;
            values["ErrorMessage"] = errorMessage;

            this.InstallerEvent(aSubProduct, aVersion, aTier, "Error: " + errorCode, "Fail", values);
        }

        /// <summary>
        /// Log Installer.Success Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aToken">Token which can be used to associate multiple events to each other</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void InstallerSuccessEvent(Guid aSubProduct, Guid aToken, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[FeatureEventDictionaryKeys.FEATURE_DURATION_KEY] = GetDuration(aToken);

            this.InstallerEvent(aSubProduct, aVersion, aTier, "", "Success", values);
        }

        /// <summary>
        /// Log AppStart Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event started</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        /// <returns>Token which can be used later</returns>
        public Guid AppStartEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            Guid tempToken = Guid.NewGuid();
            lock (startTimeMap) startTimeMap[tempToken] = DateTime.UtcNow;
            
            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.AppStart, "", "", values);

            return tempToken;
        }

        
        /// <summary>
        /// Log AppStop Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aToken">Token which can be used to associate multiple events to each other</param>
        /// <param name="aTimeStamp">The time when the event ended</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void AppStopEvent(Guid aSubProduct, Guid aToken, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[FeatureEventDictionaryKeys.FEATURE_DURATION_KEY] = GetDuration(aToken);

            AppStopEvent(aSubProduct, aTimeStamp, aVersion, aTier, values);
        }

        /// <summary>
        /// Log AppStop Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event ended</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void AppStopEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.AppStop, "", "", values);
        }

        /// <summary>
        /// Log FeatureEnter Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event started</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        /// <returns>Token which can be used later</returns>
        public Guid FeatureEnterEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            return FeatureEnterEvent(aSubProduct, aTimeStamp, string.Empty, aFeatureIdentifier, aVersion, aTier, aAdditionalValues);
        }

        /// <summary>
        /// Log FeatureEnter Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event started</param>
        /// <param name="aFeatureCategory">The category of the feature (referenced during import after event collection)</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        /// <returns>Token which can be used later</returns>
        public Guid FeatureEnterEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values[FeatureEventDictionaryKeys.FEATURE_CATEGORY] = aFeatureCategory;

            Guid tempToken = Guid.NewGuid();
            lock (startTimeMap) startTimeMap[tempToken] = DateTime.UtcNow;
                        
            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Feature, aFeatureIdentifier, FeatureEventType.Enter.ToString(), values);

            return tempToken;
        }

        /// <summary>
        /// Log FeatureExit Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aToken">Token which can be used to associate multiple events to each other</param>
        /// <param name="aTimeStamp">The time when the event ended</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureExitEvent(Guid aSubProduct, Guid aToken, DateTime aTimeStamp, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            FeatureExitEvent(aSubProduct, aToken, aTimeStamp, string.Empty, aFeatureIdentifier, aVersion, aTier, aAdditionalValues);
        }

        /// <summary>
        /// Log FeatureExit Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aToken">Token which can be used to associate multiple events to each other</param>
        /// <param name="aTimeStamp">The time when the event ended</param>
        /// <param name="aFeatureCategory">The category of the feature (referenced during import after event collection)</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureExitEvent(Guid aSubProduct, Guid aToken, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[FeatureEventDictionaryKeys.FEATURE_DURATION_KEY] = GetDuration(aToken);
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values[FeatureEventDictionaryKeys.FEATURE_CATEGORY] = aFeatureCategory;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Feature, aFeatureIdentifier, FeatureEventType.Exit.ToString(), values);
        }

        /// <summary>
        /// Log FeatureChange Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aFeatureChangedFromValue">The value before the feature changed</param>
        /// <param name="aFeatureChangedToValue">The value after the feature changed</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureChangeEvent(Guid aSubProduct, DateTime aTimeStamp, String aFeatureIdentifier, String aFeatureChangedFromValue, String aFeatureChangedToValue, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            FeatureChangeEvent(aSubProduct, aTimeStamp, string.Empty, aFeatureIdentifier, aFeatureChangedFromValue, aFeatureChangedToValue, aVersion, aTier, aAdditionalValues);
        }

        /// <summary>
        /// Log FeatureChange Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aFeatureCategory">The category of the feature (referenced during import after event collection)</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aFeatureChangedFromValue">The value before the feature changed</param>
        /// <param name="aFeatureChangedToValue">The value after the feature changed</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureChangeEvent(Guid aSubProduct, DateTime aTimeStamp, String aFeatureCategory, String aFeatureIdentifier, String aFeatureChangedFromValue, String aFeatureChangedToValue, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update 'values'
            values[FeatureEventDictionaryKeys.FEATURE_VALUE_CHANGED_FROM_KEY] = aFeatureChangedFromValue;
            values[FeatureEventDictionaryKeys.FEATURE_VALUE_CHANGED_TO_KEY] = aFeatureChangedToValue;
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values[FeatureEventDictionaryKeys.FEATURE_CATEGORY] = aFeatureCategory;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Feature, aFeatureIdentifier, FeatureEventType.Changed.ToString(), values);
        }

        /// <summary>
        /// Log FeatureClickStream Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aClickStreamDataItem">Clickstream information; for example if the event is a mouse click,
        /// then aClickStreamDataItem could be the X and Y coordinates of where the click occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureClickStreamEvent(Guid aSubProduct, DateTime aTimeStamp, String aClickStreamDataItem, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            FeatureClickStreamEvent(aSubProduct, aTimeStamp, string.Empty, aClickStreamDataItem, aVersion, aTier, aAdditionalValues);
        }

        /// <summary>
        /// Log FeatureClickStream Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aFeatureCategory">The category of the feature (referenced during import after event collection)</param>
        /// <param name="aClickStreamDataItem">Clickstream information; for example if the event is a mouse click,
        /// then aClickStreamDataItem could be the X and Y coordinates of where the click occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureClickStreamEvent(Guid aSubProduct, DateTime aTimeStamp, String aFeatureCategory, String aClickStreamDataItem, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values[FeatureEventDictionaryKeys.FEATURE_CATEGORY] = aFeatureCategory;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Feature, aClickStreamDataItem, FeatureEventType.ClickStream.ToString(), values);
        }

        /// <summary>
        /// Log FeatureCustom Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aFeatureCustomValue">Details about the feature</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureCustomEvent(Guid aSubProduct, DateTime aTimeStamp, String aFeatureCustomValue, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Feature, aFeatureCustomValue, FeatureEventType.Custom.ToString(), values);
        }

        /// <summary>
        /// Log Feature Event (general method)
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aFeatureSubType">Identifies the feature event type (enter/exit etc)</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureIdentifier, FeatureEventType aFeatureSubType, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            FeatureEvent(aSubProduct, aTimeStamp, string.Empty, aFeatureIdentifier, aFeatureSubType, aVersion, aTier, aAdditionalValues);
        }

        /// <summary>
        /// Log Feature Event (general method)
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aFeatureCategory">The category of the feature (referenced during import after event collection)</param>
        /// <param name="aFeatureIdentifier">An identifer for the feature</param>
        /// <param name="aFeatureSubType">Identifies the feature event type (enter/exit etc)</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void FeatureEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, FeatureEventType aFeatureSubType, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values[FeatureEventDictionaryKeys.FEATURE_CATEGORY] = aFeatureCategory;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Feature, aFeatureIdentifier, aFeatureSubType.ToString(), values);
        }

        /// <summary>
        /// Log Config Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aConfigIdentifier">The type/name of the configuration item</param>
        /// <param name="aConfigValue">The value/selection of the configuration item (in string format)</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void ConfigEvent(Guid aSubProduct, DateTime aTimeStamp, String aConfigIdentifier, String aConfigValue, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Config, aConfigIdentifier, aConfigValue, values);
        }


        /// <summary>
        /// Log System Profile Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void SystemProfileEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            // Each collector sends its own event with the same timestamp and base values. Each one
            // catches its own failure, so one failing profile does not stop the ones after it.
            this.CollectProcessorProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectOSProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectDotNetProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectLogicalDiskProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectMemoryProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectNetworkAdapterProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectVideoAdapterProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectTerminalServiceProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectSoundProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);

            this.CollectLocaleProfile(aSubProduct, aTimeStamp, aVersion, aTier, values);
        }

        /// <summary>
        /// Collect Processors profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectProcessorProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                // Union compares whole key/value pairs, so it only drops pairs that match exactly.
                // If the caller's values and the processor profile share a key with different
                // values, ToDictionary throws ArgumentException. The catch below then logs it and
                // this one profile event is not sent. The same rule applies to every
                // Collect*Profile method.
                values = values.Union(sysProfileCollector.GetProcessorProfile()).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "Processors", "", values);
            }
            catch(Exception e)
            {
                log.Error(GetType().FullName + ".CollectProcessorProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect OS profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectOSProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            try
            {
                // Of all the collectors, only this one checks sysProfileCollector for null. The
                // others rely on their catch blocks.
                if (sysProfileCollector != null)
                {
                    var osValues = sysProfileCollector.GetOSProfile();
                    values = values.Union(osValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                }
                else
                {
                    // Fallback keys come from RuntimeInformation, so an OS event is still sent
                    // without the collector.
                    values["OS.VersionCaption"] = RuntimeInformation.OSDescription;
                    values["OS.Architecture"] = RuntimeInformation.OSArchitecture.ToString();
                }

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "OS", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectOSProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect DotNet profile.
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectDotNetProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                values = values.Union(sysProfileCollector.GetDotNetProfile()).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "DotNet.Version", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectDotNetProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect LogicalDisk profile.
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectLogicalDiskProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                var diskValues = sysProfileCollector.GetDiskProfile();

                values = values.Union(diskValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "LogicalDisks", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectLogicalDiskProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect Memory profile.
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectMemoryProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                values = values.Union(sysProfileCollector.GetMemoryProfile()).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "PhysicalMemory", "", values);
            }
            catch(Exception e)
            {
                log.Error(GetType().FullName + ".CollectMemoryProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect NetworkAdapter profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectNetworkAdapterProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                var adapterValues = sysProfileCollector.GetNetworkAdapterProfile();
                values = values.Union(adapterValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "NetworkAdapters", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectNetworkAdapterProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect VideoAdapter profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectVideoAdapterProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                var adapterValues = sysProfileCollector.GetVideoAdapterProfile();
                values = values.Union(adapterValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "VideoAdapter", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectVideoAdapterProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect Sound profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectSoundProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                var soundValues = sysProfileCollector.GetSoundProfile();
                values = values.Union(soundValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "Sound", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectSoundProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Collect TerminalService profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectTerminalServiceProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                var terminalServiceValues = sysProfileCollector.GetTerminalServiceProfile();
                values = values.Union(terminalServiceValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                // Failures here are swallowed without a log entry.
                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "TerminalServices", "", values);
            }
            catch (Exception)
            {
                //ignore this one
            }
        }

        /// <summary>
        /// Collect Locale profile. 
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        private void CollectLocaleProfile(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            try
            {
                var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());
                var localeValues = sysProfileCollector.GetLocaleProfile();
                values = values.Union(localeValues).ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

                this.SendEventEvent(aSubProduct, aTimeStamp, EventType.SystemProfile, "Locale", "", values);
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".CollectLocaleProfile(...) failed.", e);
            }
        }

        /// <summary>
        /// Log TargetSystemProfile Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time when the event occured</param>
        /// <param name="aTargetSystemTypeName">The type of the system that is being monitored</param>
        /// <param name="aTargetSystemName">The name of the system that is being monitored</param>
        /// <param name="aTargetSystemVersion">The version of the system that is being monitored</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void TargetSystemProfileEvent(Guid aSubProduct, DateTime aTimeStamp, string aTargetSystemTypeName, string aTargetSystemName, string aTargetSystemVersion, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            // update values with target system id and name 
            values[TargetSystemProfileEventDictionaryKeys.TARGET_SYSTEM_TYPE_NAME_KEY] = aTargetSystemTypeName;
            values[TargetSystemProfileEventDictionaryKeys.TARGET_SYSTEM_NAME_KEY] = aTargetSystemName;
            values[TargetSystemProfileEventDictionaryKeys.TARGET_SYSTEM_VERSION_KEY] = aTargetSystemVersion;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.TargetSystemProfile, "", "", values);
        }

        /// <summary>
        /// Log Performance Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">The time for when the event occured</param>
        /// <param name="aCounterNames">List of performance counters as Strings, formatted like "PerfMon.CategoryName\CounterName;PerfMon.CategoryName\CounterName"</param>
        /// <param name="aVersion">The version of the product</param>
        /// <param name="aTier">The distribution tier of the product, for example DEV/ALPHA/BETA/GM</param>
        /// <param name="aAdditionalValues">Additional information send along with the event (keys and values are defined by the subscriber)</param>
        public void PerformanceEvent(Guid aSubProduct, DateTime aTimeStamp, String[] aCounterNames, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            try
            {
                // One Performance event is sent per counter name. An exception on one counter
                // stops the remaining counters, and it is logged rather than thrown. A null
                // aCounterNames is also caught here and logged.
                foreach (string counterName in aCounterNames)
                {
                    // collect the performance value
                    string counterValue = sysProfileCollector.GetPerformanceCounterValue(counterName);
                    //Performance counters are sent as eventType = Performance.
                    this.SendEventEvent(aSubProduct, aTimeStamp, EventType.Performance, counterName, counterValue, values);
                }
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".PerformanceEvent(...) PerformanceEvent failed.", e);
            }
        }

        /// <summary>
        /// Log Exception Event
        /// </summary>
        /// <param name="aSubProduct">Subscriber's selected product that the client is reporting telemetry for</param>
        /// <param name="aTimeStamp">Time this event took place</param>
        /// <param name="aExceptionMessage">The Exceptions Message</param>
        /// <param name="aExceptionDescription">The Exceptions description</param>
        /// <param name="aVersion">Software Version</param>
        /// <param name="aTier">Software Distribution Tier (BETA/GOLD)</param>
        /// <param name="aAdditionalValues">Any additional information as Key Value Pairs to be sent.</param>
        public void ExceptionEvent(Guid aSubProduct, DateTime aTimeStamp, string aExceptionMessage, string aExceptionDescription, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values["ExceptionMessage"] = aExceptionMessage;
            values["ExceptionDescription"] = aExceptionDescription;
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            
            SendEventEvent(aSubProduct, aTimeStamp, EventType.Exception, "GenericException", "", values);
        }

        /// <summary>
        /// Log exception details that occurred in application with dot net framework
        /// </summary>
        /// <param name="aSubProduct">Subscriber's product token that client is reporting for.</param>
        /// <param name="aTimeStamp">timestamp when exception is occurred</param>
        /// <param name="aException">exception instance</param>
        /// <param name="aVersion">software version</param>
        /// <param name="aTier">Software Distribution Tier</param>
        /// <param name="aAdditionalValues">collection of additional values. This will be merged with the exception details and sent to server</param>
        public void DotNetExceptionEvent(Guid aSubProduct, DateTime aTimeStamp, Exception aException, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values["ExceptionMessage"] = aException.Message;
            // TargetSite is null for an exception that was created but never thrown; the event
            // then carries a null target site.
            values["ExceptionTargetSite"] = aException.TargetSite?.ToString();
            values["ExceptionStackTrace"] = aException.StackTrace;
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            SendEventEvent(aSubProduct, aTimeStamp, EventType.Exception, "DotNetException", "", values);
        }

        /// <summary>
        /// Control whether sending data to Reactive is allowed or not
        /// </summary>
        /// <param name="desiredState">Desired Opt-In/Out state</param>
        public void SetOptInState(Boolean desiredState)
        {
            if (log.DebugEnabled)
            {
                log.Debug(GetType().FullName + ".SetOptInState(...) current optInState: " + optInState + " desired optInState: " + desiredState);
            }
            if (optInState != desiredState)
            {
                // Opting in only lets events be queued. It does not start the transmit thread;
                // ActivateTransmitQueue does that. Opting out stops the thread before clearing the
                // flag, without a final flush and with the default 5 s join.
                if (desiredState)
                {
                    optInState = desiredState;
                }
                else
                {
                    if (this.queueState == QueueState.Online)
                    {
                        // Turn off transmit queue without waiting, otherwise Disable method would block for 5 seconds (max wait until cancel)
                        this.DeactivateTransmitQueue(false);
                    }
                    optInState = desiredState;
                }
            }
        }

        /// <summary>
        /// Get the current opt-in state
        /// </summary>
        /// <returns>opt-in state</returns>
        public Boolean GetOptInState()
        {
            return optInState;
        }

        /// <summary>
        /// To start the ReactiveTelemetry
        /// </summary>
        public void ActivateTransmitQueue()
        {
            try
            {
                if (log.DebugEnabled)
                {
                    log.Debug(GetType().FullName + ".ActivateTransmitQueue(...)");
                }

                // The thread is started only from Offline, so repeated calls do not start extra
                // threads. Both flags are reset first for the new thread. A thread left over from
                // a previous stop leaves its loop, as it is no longer the transmit thread.
                if (this.queueState == QueueState.Offline)
                {
                    this.queueFlushOnThreadStop = false;
                    this.queueThreadStop = false;
                    this.queueTransmitThread = new Thread(this.TransmitQueueThreadProc);
                    this.queueTransmitThread.Name = "com.quest.reactive.transmit." + this.productToken.ToString();
                    // A background thread does not keep the process alive. Whatever is still
                    // queued at exit stays in the file for the next session.
                    this.queueTransmitThread.IsBackground = true;
                    this.queueTransmitThread.Start();

                    this.queueState = QueueState.Online;
                }
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".ActivateTransmitQueue(...)  failed.", e);
            }
        }

        /// <summary>
        /// To stop the ReactiveTelemetry
        /// </summary>
        /// <param name="waitForFlush">true - flushes the queue, then terminates the thread; false - immediately terminates the thread</param>
        public void DeactivateTransmitQueue(Boolean waitForFlush)
        {
            this.DeactivateTransmitQueue(waitForFlush, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// To stop the ReactiveTelemetry
        /// </summary>
        /// <param name="waitForFlush">true - flushes the queue, then terminates the thread; false - immediately terminates the thread</param>
        /// <param name="timeOut">max time joining the transmit thread</param>
        public void DeactivateTransmitQueue(Boolean waitForFlush, TimeSpan timeOut)
        {
            try
            {
                if (log.DebugEnabled)
                {
                    log.Debug(GetType().FullName + ".DeactivateTransmitQueue(...)");
                }

                if (this.queueState == QueueState.Online)
                {
                    this.queueFlushOnThreadStop = waitForFlush;
                    this.queueThreadStop = true;
                    
                    // Join waits at most timeOut. The state is set to Offline and the thread
                    // reference dropped even if the thread is still running. A later
                    // ActivateTransmitQueue can therefore start a second thread while the first is
                    // finishing a send; the first then leaves its loop, as it is no longer the
                    // transmit thread.
                    this.queueTransmitThread.Join(timeOut);
                    this.queueTransmitThread = null;

                    this.queueState = QueueState.Offline;
                }
            }
            catch (Exception e)
            {
                log.Error(GetType().FullName + ".DeactivateTransmitQueue(...)  failed.", e);
            }
        }
        
        /// <summary>
        /// Get the current Queue State
        /// </summary>
        /// <returns>Queue State</returns>
        public QueueState GetQueueState()
        {
            return this.queueState;
        }

        /// <summary>
        /// Get the count of events in the transmit queue
        /// </summary>
        /// <returns>Queue Count</returns>
        public Int32 GetQueueCount()
        {
            // Read without the lock, so the value can be stale while the transmit thread or
            // another caller is changing the queue.
            return this.transmitQueue.Count;
        }

        /// <summary>
        /// Set queue size limit after which the oldest items in the queue are dropped to prevent queue from growing too large.
        /// </summary>
        /// <param name="queueSize">Max queue size</param>
        public void SetQueueSizeLimit(Int32 queueSize)
        {
            // set queueSizeLimit global variable.
            if (queueSize < 1)
            {
                // The lower bound is 1. The new limit takes effect at the next Enqueue, which
                // trims down to it.
                throw new InvalidOperationException("1 is the lower limit for queue size limit");
            }
            queueSizeLimit = queueSize;
        }

        /// <summary>
        /// Get the current queue size limit
        /// </summary>
        /// <returns>queue size limit</returns>
        public Int32 GetQueueSizeLimit()
        {
            return queueSizeLimit;
        }

        /// <summary>
        /// Set Interval threshold to trigger queue transmission.
        /// If the time since last transmit grows bigger than this interval and there is something in the queue, the queue will be transmitted.
        /// </summary>
        /// <param name="queueInterval">Time in ms</param>
        public void SetQueueSendIntervalThreshold(Int32 queueInterval)
        {
            // set queueSendIntervalThreshold global variable.
            if (queueInterval < 5000)
            {
                // The interval is in milliseconds, and 5000 is the smallest accepted value.
                throw new InvalidOperationException("5000ms is the lower limit for queue send interval threshold");
            }
            queueSendIntervalThreshold = queueInterval;

        }

        /// <summary>
        /// Get the current threshold for triggering queue transmission
        /// </summary>
        /// <returns>Queue Interval</returns>
        public Int32 GetQueueSendIntervalThreshold()
        {
            return this.queueSendIntervalThreshold;
        }

        /// <summary>
        /// Set Count threshold to trigger queue transmission.
        /// If queue size grows bigger than this value the queue will be transmitted.
        /// </summary>
        /// <param name="queueCount">the count threshold</param>
        public void SetQueueSendCountThreshold(Int32 queueCount)
        {
            // set queueSendCountThreshold global variable.
            if (queueCount < 1)
            {
                // A threshold of 1 sends as soon as 2 events are queued, because the test is
                // "greater than".
                throw new InvalidOperationException("1 is the lower limit for queue send count threshold");
            }
            queueSendCountThreshold = queueCount;
        }

        /// <summary>
        /// Get the current threshold for triggering queue transmission
        /// </summary>
        /// <returns>Queue count</returns>
        public Int32 GetQueueSendCountThreshold()
        {
            return this.queueSendCountThreshold;
        }

        private string GetDuration(Guid aToken)
        {
            // A token that is unknown, or that was already used, yields a zero duration. The token
            // is removed on first use, so only the first exit, stop, cancel, fail or success call
            // for a start token carries a real duration.
            TimeSpan span = TimeSpan.FromMilliseconds(0);
            lock (startTimeMap)
            {
                if (startTimeMap.ContainsKey(aToken))
                {
                    span = DateTime.UtcNow - startTimeMap[aToken];
                    startTimeMap.Remove(aToken);
                }
            }

            return span.TotalMilliseconds.ToStringWithStandardFormat();
        }

        [Obsolete]
        public void AppStartEvent(Guid aSubProduct, string aEventText, Dictionary<String, String> aAdditionalValues)
        {
            // aEventText is ignored, and version and tier are sent as empty strings.
            AppStartEvent(aSubProduct, DateTime.UtcNow, "", "", aAdditionalValues);
        }

        [Obsolete]
        public void AppStopEvent(Guid aSubProduct, string aEventText, Dictionary<String, String> aAdditionalValues)
        {
            AppStopEvent(aSubProduct, DateTime.UtcNow, "", "", aAdditionalValues);
        }

        [Obsolete]
        public void ExceptionEvent(Guid aSubProduct, string aExceptionMessage, string aExceptionDescription, Dictionary<String, String> aAdditionalValues)
        {
            ExceptionEvent(aSubProduct, DateTime.UtcNow, aExceptionMessage, aExceptionDescription, "", "", aAdditionalValues);
        }

        [Obsolete]
        public Guid FeatureEnterEvent(Guid aSubProduct, string aFeatureIdentifier, Dictionary<String, String> aAdditionalValues)
        {
            return FeatureEnterEvent(aSubProduct, DateTime.UtcNow, aFeatureIdentifier, "", "", aAdditionalValues);
        }

        [Obsolete]
        public void FeatureEvent(Guid aSubProduct, string aFeatureIdentifier, FeatureEventType aFeatureSubType, Dictionary<String, String> aAdditionalValues)
        {
            FeatureEvent(aSubProduct, DateTime.UtcNow, aFeatureIdentifier, aFeatureSubType, "", "", aAdditionalValues);
        }

        [Obsolete]
        public void FeatureExitEvent(Guid aSubProduct, Guid aToken, string aFeatureIdentifier, Dictionary<String, String> aAdditionalValues)
        {
            FeatureExitEvent(aSubProduct, aToken, DateTime.UtcNow, aFeatureIdentifier, "", "", aAdditionalValues);
        }

        [Obsolete]
        public void LicenseEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;

            this.SendEventEvent(aSubProduct, aTimeStamp, EventType.License, "", "", values);
        }

        [Obsolete]
        public void LicenseQuestKeyEvent(Guid aSubProduct, DateTime aTimeStamp, QuestKeyLicenseProperties aLicenseProperties, string aVersion, string aTier, Dictionary<String, String> aAdditionalValues)
        {
            // clone aAdditionalValues dictionary
            var values = aAdditionalValues.ToDictionary(entry => entry.Key, entry => (String)entry.Value.Clone());

            // update key-value pairs 'values'
            values[EventDictionaryKeys.CLIENT_VERSION_KEY] = aVersion;
            values[EventDictionaryKeys.TIER_KEY] = aTier;
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_VERSION_KEY] = aLicenseProperties.Version;
            // The "o" format gives a round-trip ISO 8601 string for Expiry.
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_EXPIRY_KEY] = aLicenseProperties.Expiry.ToString("o");
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_DATEDTRIAL_KEY] = aLicenseProperties.DatedTrial.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_TRIAL_LIMIT_OVERRIDE_KEY] = aLicenseProperties.TrialLimitOverride.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_SYSDATE_TRIAL_KEY] = aLicenseProperties.SysDateTrial.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_TERM_KEY] = aLicenseProperties.Term.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_ENTERPRISE_KEY] = aLicenseProperties.Enterprise.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_TRIAL_LIMIT_KEY] = aLicenseProperties.TrialLimit.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_FREEWARE_KEY] = aLicenseProperties.Freeware.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_SITE_KEY] = aLicenseProperties.Site.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_SYSDATE_TRIAL_LENGTH_KEY] = aLicenseProperties.SysDateTrialLength.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_MAGNITUDE_KEY] = aLicenseProperties.Magnitude.ToString();
            values[QuestKeyLicenseEventDictionaryKeys.QUESTKEY_LICENSE_UOM_KEY] = aLicenseProperties.UOM;

            // LicenseEvent clones again and sets ClientVersion and Tier to the same values.
            this.LicenseEvent(aSubProduct, aTimeStamp, aVersion, aTier, values);
        }

        [Obsolete]
        public void PerformanceEvent(Guid aSubProduct, String[] aCounterNames, Dictionary<String, String> aAdditionalValues)
        {
            PerformanceEvent(aSubProduct, DateTime.UtcNow, aCounterNames, "", "", aAdditionalValues);
        }

        [Obsolete]
        public void SendEventEvent(Guid aSubProduct, EventType aEventType, string aEventText, string aEventValue, Dictionary<String, String> aAdditionalValues)
        {
            SendEventEvent(aSubProduct, DateTime.UtcNow, aEventType, aEventText, aEventValue, aAdditionalValues);
        }

        [Obsolete]
        public void SetQueueState(QueueState desiredQueueState)
        {
            if (log.DebugEnabled)
            {
                log.Debug(GetType().FullName + ".SetQueueState(...) current queueState: " + queueState.ToString() + " desired queueState: " + desiredQueueState.ToString());
            }
            // Offline stops without a flush. Any other state calls ActivateTransmitQueue.
            if (desiredQueueState == QueueState.Offline)
            {
                this.DeactivateTransmitQueue(false);
                return;
            }
            this.ActivateTransmitQueue();
        }

        [Obsolete]
        public void SystemProfileEvent(Guid aSubProduct, Dictionary<String, String> aAdditionalValues)
        {
            SystemProfileEvent(aSubProduct, DateTime.UtcNow, "", "", aAdditionalValues);
        }
    }
}
