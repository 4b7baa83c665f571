/*
 * Converts between Message objects and STOMP-style text frames, which are a command line,
 * key:value header lines, a blank line, the body and a NUL terminator. Serialize builds such a
 * frame. The three readers share one parsing loop and differ only in how they clean the input.
 * Deserialize and DeserializeJson also accept a frame that is still wrapped in a JSON array
 * string: they drop everything up to the first quote and turn literal \n escapes into real
 * newlines before parsing.
 */
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;

namespace DiscoveryService.Services
{
    internal class MessageSerializer
    {
        /// <summary>
        /// Produces command, headers and body in frame order. For example, command CONNECT with
        /// header accept-version 1.2 and an empty body gives "CONNECT\naccept-version:1.2\n\n\0".
        /// </summary>
        public string Serialize(Message message)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{message.Command}\n");
            if (message.Headers != null)
            {
                foreach (KeyValuePair<string, string> header in message.Headers)
                {
                    sb.Append($"{header.Key}:{header.Value}\n");
                }
            }
            sb.Append("\n");
            sb.Append(message.Body);
            sb.Append('\0');
            
            return sb.ToString();
        }
        
        public Message ODeserialize(string message)
        {
            StringReader stringReader = new StringReader(message);
            
            // Read command
            string command = stringReader.ReadLine();        
            
            // Read headers
            Dictionary<string, string> headers = new Dictionary<string, string>();
            string line = stringReader.ReadLine();
            while (!string.IsNullOrEmpty(line ))
            {
                var parts = line .Split(':');
                // A header is kept only when it splits into exactly two parts, so a value that
                // contains a colon, such as host:port, is dropped. A repeated key keeps its last
                // value.
                if (parts.Length == 2)
                {
                    headers[parts[0].Trim()] = parts[1].Trim();
                }
                line  = stringReader.ReadLine() ?? string.Empty;
            }

            // Read body and remove trailing \0
            string body = stringReader.ReadToEnd()??string.Empty;
            body = body.TrimEnd('\r', '\n', '\0');

            return new Message(command,body, headers);
        }
        public Message Deserialize(string message)
        {
            
            // Remove leading [" if present
            string stompMessage = message;
            int firstQuote = message.IndexOf('"');
            // The check is "> 0", not ">= 0", so text that begins with a quote is parsed as is. A
            // leading a[" puts the quote at index 2, so parsing starts at index 3.
            if (firstQuote > 0)
            {
                stompMessage = message.Substring(firstQuote + 1).Replace("\\n","\n");
            }
            // Step 1: Read command
            StringReader reader = new StringReader(stompMessage);
            string command = reader.ReadLine(); // CONNECTED

            // Step 2: Read headers
            Dictionary<string, string> headers = new Dictionary<string, string>();
            string? line = reader.ReadLine();
            while (!string.IsNullOrEmpty(line))
            {
                var parts = line.Split(':');
                if (parts.Length == 2)
                    headers[parts[0].Trim()] = parts[1].Trim();
                line = reader.ReadLine();
            }

            // Step 3: Read body (may be empty)
            string body = reader.ReadToEnd()??string.Empty;
            // These removals apply to the whole body, not only its ends, so any bracket, quote or
            // backslash inside the body is lost as well.
            body = body.Replace("]","");
            body = body.Replace("\\u0000","");
            body = body.Replace("\"","");
            body = body.Replace("\\","");
            body = body.TrimEnd('\r', '\n', '\0');
            return new Message(command,body, headers);
        }
        
        public Message DeserializeJson(string message)
        {
            
            // Remove leading [" if present
            string stompMessage = message;
            int firstQuote = message.IndexOf('"');
            if (firstQuote > 0)
            {
                stompMessage = message.Substring(firstQuote + 1).Replace("\\n","\n");
            }
            // Step 1: Read command
            StringReader reader = new StringReader(stompMessage);
            string command = reader.ReadLine(); // CONNECTED

            // Step 2: Read headers
            Dictionary<string, string> headers = new Dictionary<string, string>();
            string? line = reader.ReadLine();
            while (!string.IsNullOrEmpty(line))
            {
                var parts = line.Split(':');
                if (parts.Length == 2){
                    headers[parts[0].Trim()] = parts[1].Trim();
                }
                line = reader.ReadLine()??string.Empty;
            }

            // Step 3: Read body (may be empty)
            string body = reader.ReadToEnd()??string.Empty;
            body = body.Replace("\\u0000","");
            body = body.TrimEnd('\r', '\n', '\0','"',']');
            return new Message(command,body, headers);
        }
    }
}
