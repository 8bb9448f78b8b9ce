/*
 * Base software telemetry event. The constructor stamps a fresh GUID, creation and sent times, the
 * given kind and the SW category. GetEventJson turns these and the inherited SRC into a six-field
 * message. Subclasses replace ET with their tag and hide GetEventJson with their own fields.
 */
using System;
using System.Collections.Generic;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
     internal class SoftwareEvent : TelemetryEvent
    {
        /// <summary>
        /// SW Heart beat and OTP event is Software 
        /// </summary>
        internal SoftwareEventType EventType
        {
            get;
            set;
        }

        /// <summary>
        /// Being private, this blocks construction without an event kind, except from inside the
        /// class.
        /// </summary>
        private SoftwareEvent()
        { }
        /// <summary>
        /// Both timestamps come from separate UtcNow calls at construction, so they are nearly
        /// equal until a caller changes EventSentUtc.
        /// </summary>
        internal SoftwareEvent(SoftwareEventType eventType)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = eventType;
            EventTelementryType = EventTelementryType.SW;
            EventSentUtc = DateTime.UtcNow;
        }
        internal string GetEventJson()
        {
            var jsonItems = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(jsonItems, "EUID", this.EventUniqueId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "TS", this.EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ESTS", this.EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            // ET is the enum name, for example "HB" for a heartbeat.
            MessageTransformer.FieldsUpdate(jsonItems, "ET", this.EventType.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ETT", this.EventTelementryType.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "SRC", this.SRC, false, true);
            return MessageTransformer.FieldsToMessage(jsonItems);
        }
    }
}
