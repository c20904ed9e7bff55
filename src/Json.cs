/*
 * Turns JSON text into objects, and objects into indented JSON, through one shared
 * JavaScriptSerializer. Serialize first gets the compact output. It then walks that output
 * character by character, inserting newlines and two spaces per nesting level. An in-string flag
 * keeps braces, commas and colons inside string values untouched.
 */
using System.Text;
using System.Web.Script.Serialization;

namespace FacturaeZen
{
    internal static class Json
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static T Deserialize<T>(string text)
        {
            return Serializer.Deserialize<T>(text);
        }

        /// <summary>Sangrado como JSON.stringify(x, null, 2), para que el fichero se pueda abrir y leer.</summary>
        public static string Serialize(object value)
        {
            string compact = Serializer.Serialize(value);
            var sb = new StringBuilder();
            int level = 0;
            bool inString = false;
            for (int i = 0; i < compact.Length; i++)
            {
                char c = compact[i];
                if (inString)
                {
                    sb.Append(c);
                    // A backslash also copies the character after it, so an escaped quote such as
                    // \" does not end the string.
                    if (c == '\\') sb.Append(compact[++i]);
                    else if (c == '"') inString = false;
                    continue;
                }
                switch (c)
                {
                    case '"': inString = true; sb.Append(c); break;
                    case '{':
                    case '[':
                        sb.Append(c);
                        // An empty object or array stays on one line: "[]" is written as "[]" and
                        // the level is not raised.
                        if (i + 1 < compact.Length && (compact[i + 1] == '}' || compact[i + 1] == ']')) sb.Append(compact[++i]);
                        else sb.Append('\n').Append(' ', ++level * 2);
                        break;
                    case '}':
                    case ']':
                        // Example: {"a":1} becomes {, newline, two spaces, "a": 1, newline, },
                        // because the level drops back to 0 before the closer is written.
                        sb.Append('\n').Append(' ', --level * 2).Append(c);
                        break;
                    case ',':
                        sb.Append(",\n").Append(' ', level * 2);
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
