/*
 * A software event identified by a caller-chosen tag instead of a fixed kind. The constructor
 * forces the EventCounter kind and SW category, and GetEventJson writes the tag as ET. It is the
 * base for the metric and complex events, which change the kind and add a value.
 */
using System;
using System.Collections.Generic;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    class SoftwareEventCounter : SoftwareEvent, IEventTagCounter
    {
        private SoftwareEventCounter()
            : base(SoftwareEventType.EventCounter)
        {
        }
        /// <summary>
        /// The base constructor already set a GUID and timestamps. They are generated again here,
        /// so the final values come from this body.
        /// </summary>
        internal SoftwareEventCounter(string customEventTag)
            : base(SoftwareEventType.EventCounter)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = SoftwareEventType.EventCounter;
            EventTelementryType = EventTelementryType.SW;
            EventSentUtc = DateTime.UtcNow;
            // A null tag is stored as is; nothing checks it.
            EventTag = customEventTag;
        }

        #region IEventTagCounter Members
        public string EventTag
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// This hides SoftwareEvent.GetEventJson, so the tag appears as ET only when called through
        /// this type or a reference to it.
        /// </summary>
        internal string GetEventJson()
        {
            var jsonItems = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(jsonItems, "EUID", this.EventUniqueId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "TS", this.EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ESTS", this.EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ET", this.EventTag, false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "ETT", this.EventTelementryType.ToString(), false, true);
            MessageTransformer.FieldsUpdate(jsonItems, "SRC", this.SRC, false, true);
            return MessageTransformer.FieldsToMessage(jsonItems);
        }
    }
}
