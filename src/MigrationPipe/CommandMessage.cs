using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MigrationPipe
{
    /// <summary>
    /// One message of the pipe between the service and the desktop app. On the wire it is one line of
    /// UTF-8 JSON: {"Type":12,"Args":"text"}. A string argument travels as a JSON string, any other
    /// object as its JSON value ({"Type":300,"Args":{"Version":"1.0"}}), no argument as null.
    /// </summary>
    public class CommandMessage
    {
        private readonly JToken value;

        public CommandMessage(int type, object args)
        {
            Type = type;
            if (args == null)
                value = JValue.CreateNull();
            else if (args is string)
                value = new JValue((string)args);
            else if (args is JToken)
                value = ((JToken)args).DeepClone();
            else
                value = Parse(JsonConvert.SerializeObject(args));
            Args = TextOf(value);
        }

        public int Type { get; private set; }

        /// <summary>The argument as the receiver gets it: the string itself, or the JSON text of
        /// anything else; "" when there is none. Never null.</summary>
        public string Args { get; private set; }

        /// <summary>The message as one line of JSON (no line break inside).</summary>
        public string Encode()
        {
            var o = new JObject();
            o["Type"] = Type;
            o["Args"] = value;
            return o.ToString(Formatting.None);
        }

        /// <summary>Reads one line written by Encode. Throws on text that is not such a message.</summary>
        public static CommandMessage Decode(string line)
        {
            var o = (JObject)Parse(line);
            return new CommandMessage((int)o["Type"], o["Args"] ?? JValue.CreateNull());
        }

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                // keep date-like strings and decimals as they were written
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JToken.ReadFrom(reader);
            }
        }

        private static string TextOf(JToken token)
        {
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return "";
            if (token.Type == JTokenType.String)
                return (string)token;
            return token.ToString(Formatting.None);
        }
    }
}
