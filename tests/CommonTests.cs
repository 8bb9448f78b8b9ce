/*
 * Unit tests of the common helpers: the round trip between field lists and JSON, in-place field
 * updates, profile merging, JSON validation and the order-independent HMAC.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.Common.Security;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ComplexEventValueRoundTripsAsNestedObject()
        {
            var pairs = new List<JsonFieldItem>();
            // The quotes inside the value check escaping after the pairs have been serialized
            // twice, once inside EV and once with the outer message.
            MessageTransformer.FieldsUpdate(pairs, "Theme", "dark \"blue\"", false, true);
            var fields = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(fields, "ET", "Settings", false, true);
            // The true flag marks EV as JSON, so FieldsToMessage writes the pairs as a nested
            // object instead of an escaped string.
            MessageTransformer.FieldsUpdate(fields, "EV", MessageTransformer.FieldsToMessage(pairs), true, true);

            // MessageToFields keeps the nested EV as compact JSON text with IsJson set, which the
            // final assert relies on.
            List<JsonFieldItem> read = MessageTransformer.MessageToFields(MessageTransformer.FieldsToMessage(fields));
            string ev = MessageTransformer.ValueFromFields(read, "EV");
            Assert.Equal("dark \"blue\"", MessageTransformer.ValueFromFields(MessageTransformer.EventValueToFields(ev), "Theme"));

            // Written back unchanged, the value stays a nested object.
            Assert.Equal(JTokenType.Object, JObject.Parse(MessageTransformer.FieldsToMessage(read))["EV"].Type);
        }

        [Fact]
        public void UpdatesInPlaceWithoutDuplicates()
        {
            List<JsonFieldItem> fields = MessageTransformer.MessageToFields("{\"A\":\"1\",\"B\":\"2\",\"EV\":\"x\"}");

            // An update inside a foreach over the same list leaves the list itself alone.
            foreach (JsonFieldItem item in fields)
            {
                // Every name here already exists, so FieldsUpdate only changes Value; adding an
                // item during the foreach would throw an InvalidOperationException.
                MessageTransformer.FieldsUpdate(fields, item.Name, item.Value + "!", false, true);
            }

            MessageTransformer.FieldsUpdate(fields, "EV", "y", false, false);
            Assert.Equal("{\"A\":\"1!\",\"B\":\"2!\",\"EV\":\"y\"}", MessageTransformer.FieldsToMessage(fields));
            // RemoveField returns a new list, so fields still holds B for the next line.
            Assert.Equal("{\"A\":\"1!\",\"EV\":\"y\"}", MessageTransformer.FieldsToMessage(MessageTransformer.RemoveField(fields, "B")));
            Assert.Null(MessageTransformer.ValueFromFields(fields, "C"));
        }

        [Fact]
        public void JsonAddUpdateLetsProfileFieldsWin()
        {
            // The profile's SN overwrites the existing key in place and new keys are appended, so
            // the order stays ET, SN, AppKey.
            Assert.Equal("{\"ET\":\"HB\",\"SN\":\"new\",\"AppKey\":\"k\"}",
                MessageTransformer.JsonAddUpdate("{\"ET\":\"HB\",\"SN\":\"old\"}", "{\"SN\":\"new\",\"AppKey\":\"k\"}"));
        }

        [Fact]
        public void MalformedJsonThrowsJsonException()
        {
            Assert.True(Utility.ValidateJson("{\"EV\":\"2026-12-18 10:00:00.000\"}"));
            Assert.ThrowsAny<JsonException>(() => Utility.ValidateJson("{\"EV\":"));
            // MessageToFields fails in JObject.Load with a JsonReaderException, which ThrowsAny
            // accepts as a JsonException.
            Assert.ThrowsAny<JsonException>(() => MessageTransformer.MessageToFields("not json"));
        }

        [Fact]
        public void HmacDependsOnPairsAndSecret()
        {
            var pairs = new NameValueCollection { { "SerialNumber", "SN-1" }, { "Entropy", "abc" } };
            var reordered = new NameValueCollection { { "Entropy", "abc" }, { "SerialNumber", "SN-1" } };

            // Same HMAC because GenerateHmac sorts the keys before joining them.
            Assert.Equal(HmacHelper.GenerateHmac("secret", pairs), HmacHelper.GenerateHmac("secret", reordered));
            Assert.NotEqual(HmacHelper.GenerateHmac("secret", pairs), HmacHelper.GenerateHmac("other", pairs));
            Assert.NotEqual(HmacHelper.GenerateHmac("secret", pairs), HmacHelper.GenerateHmac("secret", new NameValueCollection { { "SerialNumber", "SN-2" }, { "Entropy", "abc" } }));
        }
    }
}
