namespace Torritix.Pla.P1.MessageClient
{
    using System;
    using System.Collections.Generic;
    using Torritix.Pla.P1.Common;
    using Torritix.Pla.P1.Common.Dto;

    /// <summary>
    /// Represents Hardware and device variable event.
    /// </summary>
    /// <seealso cref="Torritix.Pla.P1.MessageClient.TelemetryEvent" />
    internal class HardwareDdvEvent : TelemetryEvent
    {
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        internal HardwareEventType EventType { get; set; }

        /// <summary>
        /// Gets or sets the event value.
        /// </summary>
        internal byte[] EventValue { get; set; }

        /// <summary>
        /// Prevents a default instance of the <see cref="HardwareDdvEvent" /> class from being created.
        /// </summary>
        private HardwareDdvEvent()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HardwareDdvEvent"/> class.
        /// </summary>
        /// <param name="eventType">The event type.</param>
        /// <param name="eventValue">The event value.</param>
        internal HardwareDdvEvent(HardwareEventType eventType, byte[] eventValue)
        {
            this.EventUniqueId = Guid.NewGuid();
            this.EventCreatedUtc = DateTime.UtcNow;
            this.EventType = eventType;
            this.EventTelementryType = EventTelementryType.HW;
            this.EventSentUtc = DateTime.UtcNow;
            this.EventValue = eventValue;
        }

        /// <summary>
        /// Gets the event json string
        /// </summary>
        /// <returns>The event as a json message.</returns>
        internal string GetEventJson()
        {
            List<JsonFieldItem> fields = new List<JsonFieldItem>();

            MessageTransformer.FieldsUpdate(fields, "EUID", this.EventUniqueId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(fields, "TS", this.EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(fields, "ESTS", this.EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            MessageTransformer.FieldsUpdate(fields, "ET", this.EventType.ToString(), false, true);
            MessageTransformer.FieldsUpdate(fields, "ETT", this.EventTelementryType.ToString(), false, true);
            MessageTransformer.FieldsUpdate(fields, "EV", Convert.ToBase64String(this.EventValue), false, true);
            MessageTransformer.FieldsUpdate(fields, "SRC", SRC, false, true);

            return MessageTransformer.FieldsToMessage(fields);
        }
    }
}
