/*
 * A custom software event whose value is a list of key/value pairs. It is serialized as JSON in
 * which EV is itself a nested message built from those pairs. It reuses SoftwareEventCounter's tag
 * handling, but the constructor then overrides the kind to MetricBased and the category to SWC.
 * Encryption support defaults to true here, unlike SoftwareMetricEvent.
 */
using System;
using System.Collections.Generic;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    class SoftwareComplexEvent : SoftwareEventCounter, IComplexEvent
    {

        #region IComplexEvent Members
        public IList<KeyValuePair<string, string>> EventValue { get; set; }
        #endregion

        public bool IsEncryptionSupported
        {
            get; set;
        }

        public bool IsComplexEvent
        {
            get;
            set;
        }
        /// <summary>
        /// The base constructors run first and set EventCounter/SW with their own GUID and
        /// timestamps. This body then replaces all of them, so the final values come from here.
        /// </summary>
        internal SoftwareComplexEvent(string customEventTag, 
            IList<KeyValuePair<string, string>> eventValue, bool isEncryptionSupported = true)
            : base(customEventTag)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = SoftwareEventType.MetricBased; //By default every Custom event is metric based.
            EventTelementryType = EventTelementryType.SWC;
            // EventSentUtc is stamped at construction from a separate UtcNow call, so it can
            // differ from EventCreatedUtc by a tick.
            EventSentUtc = DateTime.UtcNow;
            EventTag = customEventTag;
            EventValue = eventValue;
            IsEncryptionSupported = isEncryptionSupported;
            IsComplexEvent = true;
        }

        /// <summary>
        /// This hides rather than overrides the base versions. A call made through a
        /// SoftwareEventCounter or SoftwareEvent reference runs that type's method and emits no EV.
        /// </summary>
        internal string GetEventJson()
        {

            var jsonItems = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(jsonItems, "EUID", this.EventUniqueId.ToString(), false, true);
            // Timestamps use a 24-hour clock with millisecond precision.
            MessageTransformer.FieldsUpdate(jsonItems, "TS", this.EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ESTS", this.EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ET", this.EventTag, false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ETT", this.EventTelementryType.ToString(), false, true);
            // bool.ToString gives "True" or "False".
            MessageTransformer.FieldsUpdate(jsonItems, "IsEncryptionSupported", this.IsEncryptionSupported.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "IsComplexEvent", this.IsComplexEvent.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "SRC", this.SRC, false, true);

            var eventItems = new List<JsonFieldItem>();
            // A null EventValue throws here. An empty list produces an EV message with no fields.
            foreach (var item in this.EventValue)
            {
                MessageTransformer.FieldsUpdate(eventItems, item.Key, item.Value, false, true);
            }
            // This is the only field here passed true as the fourth argument; its value is an
            // already-built message rather than a plain string.
            MessageTransformer.FieldsUpdate(jsonItems, "EV", MessageTransformer.FieldsToMessage(eventItems), true, true);
            return MessageTransformer.FieldsToMessage(jsonItems);
        }
    }
}
