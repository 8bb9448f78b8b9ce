/*
 * Interfaces for the three kinds of event payload: a tag alone, a tag's single string value, or a
 * list of key/value pairs.
 */
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal interface IEventTagCounter
    {
        string EventTag { get; set; }
    }

    internal interface IEventMetric
    {
        /// <summary>
        /// EventValue
        /// </summary>
        string EventValue { get; set; }
    }

    internal interface IComplexEvent
    {
        /// <summary>
        /// Pairs are serialized in list order as the nested EV message.
        /// </summary>
        IList<KeyValuePair<string, string>> EventValue { get; set; }
    }

}
