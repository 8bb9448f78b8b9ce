/*
 * Custom exception types for this client, each with the three standard constructors and marked
 * serializable.
 */
using System;
using System.Net;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [Serializable]
    public class FolderPathException : AccessViolationException
    {
        public FolderPathException() : base()
        { }
        public FolderPathException(string message): base(message)
        { }
        public FolderPathException(string message, Exception inner) : base(message, inner)
        {}
    }

    [Serializable]
    public class ProxySettingException : WebException
    {
        public ProxySettingException() : base()
        { }
        public ProxySettingException(string message) : base(message)
        { }
        public ProxySettingException(string message, Exception inner)
            : base(message, inner)
        { }
    }
    [Serializable]
    public class MessageSchemaException : Exception
    {
        public MessageSchemaException() : base()
        { }
        public MessageSchemaException(string message) : base(message)
        { }
        public MessageSchemaException(string message, Exception inner)
            : base(message, inner)
        { }
    }
    [Serializable]
    public class WmiException : Exception
    {
        public WmiException() : base()
        { }
        public WmiException(string message) : base(message)
        { }
        public WmiException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
