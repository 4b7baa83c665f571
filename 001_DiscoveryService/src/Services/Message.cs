/*
 * Holds a command name, a body and a string header map. Every public constructor chains to the
 * internal one, which keeps the header dictionary it is given and sets its content-length entry
 * from the body's length.
 */
namespace DiscoveryService.Services
{
    using System.Collections.Generic;
    internal class Message
    {
        public Message(string command) : this(command, string.Empty)
        {
        }

        public Message(string command, string body) : this(command, body, new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The constructor replaces this initial dictionary with its argument, so headers set later
        /// land in the caller's dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        internal Message(string command, string body, Dictionary<string, string> headers)
        {
            Command = command;
            Body = body;
            _headers = headers;
            // Message(command) stores "0"; a null body throws here.
            this["content-length"] = body.Length.ToString();
        }

        public Dictionary<string, string> Headers
        {
            get
            {
                return _headers;
            }
        }

        public string Body { get; private set; }

        public string Command { get; private set; }

        /// <summary>
        /// Get or set Message Header
        /// </summary>
        public string this[string header]
        {
            get
            {
                // A missing header reads as an empty string rather than throwing.
                if (!_headers.ContainsKey(header)) return string.Empty;
                return _headers[header];
            }
            set
            {
                _headers[header] = value;
            }
        }
    }
}
