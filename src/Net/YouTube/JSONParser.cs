using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace XDM.Net.YouTube
{
    /// <summary>
    /// One stream of a video: its address, its MIME type and its quality.
    /// </summary>
    public class YouTubeVideoInfo
    {
        public string url;
        public string type;
        public string quality;
    }

    /// <summary>
    /// Finds the streams of a video in its watch page: every JSON object in the page text that
    /// has string members url, type and quality.
    /// </summary>
    public class JSONParser
    {
        string text;
        int pos;
        ArrayList found;

        /// <summary>
        /// Reads the page to its end and returns a YouTubeVideoInfo for each such object, in the
        /// order they stand in the page.
        /// </summary>
        public ArrayList List(Stream s)
        {
            text = new StreamReader(s).ReadToEnd();
            found = new ArrayList();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '{')
                {
                    continue;
                }
                int mark = found.Count;
                pos = i;
                try
                {
                    Value();
                    i = pos - 1;
                }
                catch (Exception)
                {
                    // Not JSON from here: what this try found is dropped and the scan goes on
                    // with the next character, so an object nested in it is still tried.
                    found.RemoveRange(mark, found.Count - mark);
                }
            }
            return found;
        }

        object Value()
        {
            Space();
            char c = text[pos++];
            if (c == '{')
            {
                int slot = found.Count;
                Hashtable members = new Hashtable();
                Items('}', delegate
                {
                    Space();
                    if (text[pos++] != '"')
                    {
                        throw new FormatException();
                    }
                    string key = String();
                    Space();
                    if (text[pos++] != ':')
                    {
                        throw new FormatException();
                    }
                    members[key] = Value();
                });
                if (members["url"] is string && members["type"] is string && members["quality"] is string)
                {
                    found.Insert(slot, new YouTubeVideoInfo { url = (string)members["url"], type = (string)members["type"], quality = (string)members["quality"] });
                }
                return members;
            }
            if (c == '[')
            {
                Items(']', delegate { Value(); });
                return null;
            }
            if (c == '"')
            {
                return String();
            }
            int start = --pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || "+-.".IndexOf(text[pos]) >= 0))
            {
                pos++;
            }
            string literal = text.Substring(start, pos - start);
            double number;
            if (literal == "true" || literal == "false" || literal == "null" ||
                double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            throw new FormatException();
        }

        /// <summary>
        /// Reads the members or elements, separated by commas, up to the closing bracket.
        /// </summary>
        void Items(char close, Action item)
        {
            Space();
            if (text[pos] == close)
            {
                pos++;
                return;
            }
            char c;
            do
            {
                item();
                Space();
                c = text[pos++];
            } while (c == ',');
            if (c != close)
            {
                throw new FormatException();
            }
        }

        /// <summary>
        /// Reads a string whose opening quote is read, decoding its escapes.
        /// </summary>
        string String()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                char c = text[pos++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                c = text[pos++];
                switch (c)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(text.Substring(pos, 4), 16));
                        pos += 4;
                        break;
                    default: sb.Append(c); break;
                }
            }
        }

        void Space()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
        }
    }
}
