/*
 * Settings for the message client: the web service endpoint, API and secret keys, timeout, proxy,
 * application version and profile folder. The getters normalize the endpoint and the timeout, and
 * IsValidConfiguration checks that the required values are present.
 */
using System;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    public class MessageClientConfiguration
    {
        private string _websvcendpoint;
        public string WebSvcEndPoint
        {
            get
            {
                // A trailing slash is appended once and stored back, so "svc/api" becomes
                // "svc/api/". Null or blank values are returned unchanged.
                if (!String.IsNullOrWhiteSpace(_websvcendpoint) 
                    && !_websvcendpoint.EndsWith("/"))
                {
                    _websvcendpoint = _websvcendpoint + "/";
                }
                return _websvcendpoint;
            }
            set
            {
                _websvcendpoint = value;
            }
        }
        public string SecretKey { get; set; }
        public string ApiKey { get; set; }

        public const int TimeOut_Default = 30;
        private int _timeout;
        public int Timeout
        {
            get
            {
                // An unset field (0) or a negative value falls back to 30, so Timeout never reads
                // as zero or below even if the setter was never called.
                if(_timeout <= 0)
                {
                    _timeout = TimeOut_Default;
                }

                return _timeout;
            }
            set
            {
                _timeout = value;
                if (_timeout <= 0)
                {
                    _timeout = TimeOut_Default;
                }
            }
        }

        public bool IsValidConfiguration
        {
            get
            {
                // The configuration is valid only when ApiKey, SecretKey and the normalized
                // endpoint are non-blank and ApplicationVersion is non-empty. FolderPath and
                // UserProxy are not checked.
                return !String.IsNullOrWhiteSpace(ApiKey) &&
                    !String.IsNullOrWhiteSpace(WebSvcEndPoint) &&
                    !String.IsNullOrWhiteSpace(SecretKey) &&
                    !String.IsNullOrEmpty(ApplicationVersion);
            }
        }
        public ProxySettings UserProxy { get; set; }

        /// <summary>
        /// Application version.
        /// </summary>
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Location of the file path where all the profiles are stored.
        /// </summary>
        public string FolderPath { get; set; }
    }
}
