using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;


using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Linq;

namespace Quest.Reactive
{
    public interface IReactiveTelemetry
    {
        /// <summary>
        /// Get a started ReactiveTelemetry instance configured for the given product
        /// </summary>
        /// <param name="aProduct"></param>
        /// <returns></returns>
        IReactiveTelemetry Get(Guid aProduct);

        /// <summary>
        /// Enqueues an App Start Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        Guid AppStartEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueu an App Stop Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aToken">The event ID</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void AppStopEvent(Guid aSubProduct, Guid aToken, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues an App Stop Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void AppStopEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Enter Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        Guid FeatureEnterEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Enter Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureCategory">The category of the feature.</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        Guid FeatureEnterEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Exit Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aToken">The session ID</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureExitEvent(Guid aSubProduct, Guid aToken, DateTime aTimeStamp, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Exit Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aToken">The session ID</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureCategory">The category of the feature.</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureExitEvent(Guid aSubProduct, Guid aToken, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Change Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aFeatureChangedFromValue">The current value of the feature text</param>
        /// <param name="aFeatureChangedToValue">The new value of the feature text</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureChangeEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureIdentifier, string aFeatureChangedFromValue, string aFeatureChangedToValue, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Change Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureCategory">The category of the feature.</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aFeatureChangedFromValue">The current value of the feature text</param>
        /// <param name="aFeatureChangedToValue">The new value of the feature text</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureChangeEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, string aFeatureChangedFromValue, string aFeatureChangedToValue, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature ClickStream Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aClickStreamDataItem">The text of the feature</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureClickStreamEvent(Guid aSubProduct, DateTime aTimeStamp, string aClickStreamDataItem, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature ClickStream Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureCategory">The category of the feature.</param>
        /// <param name="aClickStreamDataItem">The text of the feature</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureClickStreamEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCategory, string aClickStreamDataItem, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Custom Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureCustomValue">The value of the feature text</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
         void FeatureCustomEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCustomValue, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aFeatureSubType">The subtype of the feature</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureIdentifier, FeatureEventType aFeatureSubType, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Feature Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aFeatureCategory">The category of the feature.</param>
        /// <param name="aFeatureIdentifier">The identifier of the feature.</param>
        /// <param name="aFeatureSubType">The subtype of the feature</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void FeatureEvent(Guid aSubProduct, DateTime aTimeStamp, string aFeatureCategory, string aFeatureIdentifier, FeatureEventType aFeatureSubType, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Configuration Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the product</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aConfigIdentifier">The configuration item identifier.</param>
        /// <param name="aConfigValue">The value of the item</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void ConfigEvent(Guid aSubProduct, DateTime aTimeStamp, string aConfigIdentifier, string aConfigValue, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a System Snapshot Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void SystemProfileEvent(Guid aSubProduct, DateTime aTimeStamp, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Target System Snapshot Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aTargetSystemTypeName">Server, VM, etc</param>
        /// <param name="aTargetSystemName">Item name</param>
        /// <param name="aTargetSystemVersion">If any</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void TargetSystemProfileEvent(Guid aSubProduct, DateTime aTimeStamp, string aTargetSystemTypeName, string aTargetSystemName, string aTargetSystemVersion, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Enqueues a Performance Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aCounterNames">The counter values</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void PerformanceEvent(Guid aSubProduct, DateTime aTimeStamp, string[] aCounterNames, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Error Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aExceptionMessage">Exception message</param>
        /// <param name="aExceptionDescription">Exception Description</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void ExceptionEvent(Guid aSubProduct, DateTime aTimeStamp, string aExceptionMessage, string aExceptionDescription, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues a Dot Net Exception Rvent
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aTimeStamp">TimeStamp of event</param>
        /// <param name="aException">Exception</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void DotNetExceptionEvent(Guid aSubProduct, DateTime aTimeStamp, Exception aException, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Installer Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="eventText">The Windows Installer property being set</param>
        /// <param name="eventValue">The value of the property</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void InstallerEvent(Guid aSubProduct, string aVersion, string aTier, string eventText, string eventValue, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Installer Start Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        Guid InstallerStartEvent(Guid aSubProduct, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Installer Cancel Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aToken">The event ID</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="installerPage">The page in the installer where the cancel was clicked</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void InstallerCancelEvent(Guid aSubProduct, Guid aToken, string aVersion, string aTier, string installerPage, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Installer Exception Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="exceptionMessage">Exception message from the installer</param>
        /// <param name="exceptionDescription">Exception description</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void InstallerException(Guid aSubProduct, string aVersion, string aTier, string exceptionMessage, string exceptionDescription, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Installer Fail Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aToken">The event ID</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="errorCode">The error code of the failure</param>
        /// <param name="errorMessage">The Error message</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void InstallerFailEvent(Guid aSubProduct, Guid aToken, string aVersion, string aTier, string errorCode, string errorMessage, Dictionary<string, string> aAdditionalValues);
        /// <summary>
        /// Enqueues an Installer Success Event
        /// </summary>
        /// <param name="aSubProduct">The ID of the Subproduct</param>
        /// <param name="aToken">The event ID</param>
        /// <param name="aVersion">Version of the application</param>
        /// <param name="aTier">Engineering tier of the Subproduct being reported for</param>
        /// <param name="aAdditionalValues">Any additional values to be reported</param>
        void InstallerSuccessEvent(Guid aSubProduct, Guid aToken, string aVersion, string aTier, Dictionary<string, string> aAdditionalValues);

        /// <summary>
        /// Get the state of the Opt-In flag.
        /// </summary>
        bool GetOptInState();

        /// <summary>
        /// Set the state of the Opt-In flag.
        /// </summary>
        /// <param name="desiredState">Desired state of the Opt-In flag.</param>
        void SetOptInState(bool desiredState);

        /// <summary>
        /// Activate the queue.
        /// </summary>
        void ActivateTransmitQueue();

        /// <summary>
        /// Deactivate the queue.
        /// </summary>
        /// <param name="waitForFlush">If True, this method will block until the queue is flushed, or until a timeout occurs</param>
        void DeactivateTransmitQueue(bool waitForFlush);
        
        /// <summary>
        /// Deactivate the queue the specified amount of time.
        /// </summary>
        /// <param name="waitForFlush">If True, this method will block until the queue is flushed, or until a timeout occurs</param>
        /// <param name="timeOut">Amount of Time to wait for flush.</param>
        void DeactivateTransmitQueue(bool waitForFlush, TimeSpan timeOut);

        /// <summary>
        /// Get the current QueueState
        /// </summary>
        QueueState GetQueueState();

        /// <summary>
        /// Get the current Queue Count
        /// </summary>
        int GetQueueCount();

        /// <summary>
        /// Get the current queue size limit.
        /// </summary>
        int GetQueueSizeLimit();

        /// <summary>
        /// Set the current queue size.
        /// </summary>
        /// <param name="queueSize">The desired queue size.</param>
        void SetQueueSizeLimit(int queueSize);

        /// <summary>
        /// Get the current queue send interval threshold.
        /// </summary>
        int GetQueueSendIntervalThreshold();
        
        /// <summary>
        /// Set the current queue send interval threshold.
        /// </summary>
        /// <param name="queueInterval">The desired send interval (seconds)</param>
        void SetQueueSendIntervalThreshold(int queueInterval);

        /// <summary>
        /// Get the current queue send count threshold.
        /// </summary>
        int GetQueueSendCountThreshold();

        /// <summary>
        /// Set the current queue send count threshold.
        /// </summary>
        /// <param name="queueCount">The desired queue send count</param>
        void SetQueueSendCountThreshold(int queueCount);
    }
}
