/*
 * Proxy options for the client: a proxy address with username, password and domain, or a
 * ready-made IWebProxy.
 */
using System;
using System.Net;

namespace Torritix.Pla.P1.MessageClient
{
    public class ProxySettings
    {
        public Uri ProxyUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public IWebProxy Proxy { get; set; }
    }
}
