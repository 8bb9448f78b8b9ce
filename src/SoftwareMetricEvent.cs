/*
 * A tagged software event carrying one string value. It is serialized with EV, an encryption flag
 * and an isEvEmpty marker. The constructor overrides the inherited kind to MetricBased but keeps
 * the SW category. Encryption support defaults to false.
 */
using System;
using System.Collections.Generic;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    class SoftwareMetricEvent : SoftwareEventCounter, IEventMetric
    {

        #region IEventMetric Members
        public string EventValue { get; set; }
        #endregion

        public bool IsEncryptionSupported
        {
            get; set;
        }

        /// <summary>
        /// This holds "yes" or "no", not a bool, and is emitted as a string.
        /// </summary>
        public string isEvEmpty
        {
            get; set;
        }

        internal SoftwareMetricEvent(string customEventTag, string eventValue, bool isEncryptionSupported = false)
            : base(customEventTag)
        {
            // This replaces the GUID and timestamps already set by the base constructors, so the
            // values from this body are final.
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = SoftwareEventType.MetricBased; //By default every Custom event is metric based.
            EventTelementryType = EventTelementryType.SW;
            EventSentUtc = DateTime.UtcNow;
            EventTag = customEventTag;
            EventValue = eventValue;
            IsEncryptionSupported = isEncryptionSupported;
            // This is computed once from the constructor argument; changing EventValue later does
            // not update it. Example: "  " gives "yes", while "42" gives "no".
            isEvEmpty = string.IsNullOrWhiteSpace(eventValue)? "yes":"no";
        }

        /// <summary>
        /// This hides SoftwareEventCounter.GetEventJson, so only a reference of this type emits EV
        /// and the extra flags.
        /// </summary>
        internal string GetEventJson()
        {

            var jsonItems = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(jsonItems, "EUID", this.EventUniqueId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "TS", this.EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ESTS", this.EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ET", this.EventTag, false, true);
            // A null or blank value is still written as EV; isEvEmpty reports which case it is.
            MessageTransformer.FieldsUpdate(jsonItems, "EV", this.EventValue, false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ETT", this.EventTelementryType.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "IsEncryptionSupported", this.IsEncryptionSupported.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "SRC", this.SRC, false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "isEvEmpty", this.isEvEmpty, false, true);
            return MessageTransformer.FieldsToMessage(jsonItems);
        }
    }
}
