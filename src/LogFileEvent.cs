/*
 * Wraps a tagged binary payload as a telemetry event and turns it into a message string: the
 * constructor stamps a new id and UTC times, then GetEventJson adds six short-keyed fields in a
 * fixed order and passes them to MessageTransformer.FieldsToMessage.
 */
using System;
using System.Collections.Generic;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
internal class LogFileEvent : TelemetryEvent
{
internal string EventTag { get; set; }
internal byte[] EventValue { get; set; }
private LogFileEvent()
{
}
/// <summary>
/// Reads the clock twice, so the sent time can trail the created time by a few ticks.
/// </summary>
internal LogFileEvent(EventTelementryType eventType, string eventTag, byte[] eventValue)
{
EventUniqueId = Guid.NewGuid();
EventCreatedUtc = DateTime.UtcNow;
EventTag = eventTag;
EventTelementryType = eventType;
EventSentUtc = DateTime.UtcNow;
EventValue = eventValue;
}
internal string GetEventJson()
{
List<JsonFieldItem> items = new List<JsonFieldItem>();
MessageTransformer.FieldsUpdate(items, "EUID", EventUniqueId.ToString(),isUpdatingSameFields:false,dontDuplicatFields:true);
// Times carry milliseconds but no zone marker, though both hold UTC.
MessageTransformer.FieldsUpdate(items, "TS", EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), isUpdatingSameFields: false, dontDuplicatFields: true);
MessageTransformer.FieldsUpdate(items, "ESTS", EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), isUpdatingSameFields: false, dontDuplicatFields: true); 
MessageTransformer.FieldsUpdate(items, "ET", EventTag, isUpdatingSameFields: false, dontDuplicatFields: true);
MessageTransformer.FieldsUpdate(items, "ETT", EventTelementryType.ToString(), isUpdatingSameFields: false, dontDuplicatFields: true);
// A null EventValue makes ToBase64String throw ArgumentNullException, so the message is never
// built.
MessageTransformer.FieldsUpdate(items, "EV", System.Convert.ToBase64String(EventValue), isUpdatingSameFields: false, dontDuplicatFields: true);
return MessageTransformer.FieldsToMessage(items);
}
}
}
