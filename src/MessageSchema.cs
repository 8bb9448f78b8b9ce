/*
 * Defines the short JSON field keys used in telemetry messages and checks that a serialized
 * message carries the required keys with values. Validation parses the JSON into fields through
 * MessageTransformer and then looks up each key in turn. Any null or empty value raises
 * MessageSchemaException, so callers learn of a bad message only by catching that exception.
 */
using System.Linq;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    internal static class MessageSchema
    {
        internal const string EventUniqueId = "EUID";

        internal const string EventTelemetryType = "ETT";

        internal const string EventTypeTag = "ET";

        internal const string EventValue = "EV";

        internal const string EventCreatedUtc = "TS";

        internal const string EventSentUtc = "ESTS";

        internal const string SerialNumber = "SN";

        internal const string ServiceTag = "ST";
        
        internal const string Manufacturer = "MFR";
        
        internal const string Model = "PN";
        
        internal const string OobeDate = "OCD";
        
        internal const string OsSku = "OSSku";
        
        internal const string GeoId = "GeoId";
        
        internal const string OsVersion = "OSVer";
        
        internal const string OsLanguage = "LC";
        
        internal const string ApplicationKey = "AppKey";

        internal const string DeviceApplicationId = "DAID";

        /// <summary>
        /// Neither this key nor IsComplexEvent is required by ValidateMinimalMessageSchema.
        /// </summary>
        internal const string IsEncrpytionSupported = "IsEncryptionSupported";

        internal const string SchemaVersion = "SV";

        internal const string ApplicationVersionId = "AppVersion";

        /// <summary>
        /// Defines message as a complex message.
        /// </summary>
        internal const string IsComplexEvent = "IsComplexEvent";

        /// <summary>
        /// The key SRC matches the name of EventProfile's SDK version tag, whose value has the form
        /// "SDK-" followed by the file version.
        /// </summary>
        internal const string SdkVersion = @"SRC";

        /// <summary>
        /// This method has no return value, so a normal return means the message passed and any
        /// failure surfaces as a MessageSchemaException.
        /// </summary>
        internal static void ValidateMinimalMessageSchema(string messageJson)
        {
            var fields = MessageTransformer.MessageToFields(messageJson);

            // Input that yields no fields is rejected before any key lookup, with its own message.
            if (fields.Count <= 0)
            {
                throw new MessageSchemaException(@"Message Schema cannot be null");
            }

            // Nineteen keys are required: every constant above except EventValue,
            // IsEncrpytionSupported and IsComplexEvent. For example, a message whose SRC lookup
            // comes back null or empty fails here, even if all other keys are filled.
            if (string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, ApplicationKey))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, DeviceApplicationId))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, EventCreatedUtc))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, EventSentUtc))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, EventTelemetryType))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, EventTypeTag))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, EventUniqueId))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, GeoId))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, OobeDate))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, Manufacturer))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, Model))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, OsLanguage))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, OsSku))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, OsVersion))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, SerialNumber))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, ServiceTag))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, SchemaVersion))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, ApplicationVersionId))
                || string.IsNullOrEmpty(MessageTransformer.ValueFromFields(fields, SdkVersion)))
            {
                throw new MessageSchemaException(
                    @"Message schema is incomplete. This message does not contain all the required data");
            }
        }
    }
}
