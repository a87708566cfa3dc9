/*
 * Turns a tab-separated text format of quoted keys, quoted values and brace-delimited blocks into
 * JSON text, one output line per input line, with keys lowercased. Convert holds each converted
 * line in lineBuffer until the next line shows whether a comma must follow it. Values broken
 * across lines are rejoined by counting quotes, and GetQuotedValue takes the value text before the
 * splitting steps change the line.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.IO;
    using System.Text;

    public class SteamDataToJsonConvertSerializer : ISteamDataToJsonConvertSerializer
    {
        public string Convert(string input)
        {
            var jsonBuilder = new StringBuilder();
            char[] allMatch = new char[] { '"', '\t', '{', '}' };
            char[] subsetMatch = new char[] { '"', '\t' };

            using (var textReader = new StringReader(input))
            {
                // The first line is read and dropped, so for input of a key line then "{" the
                // output begins with that brace.
                string line = textReader.ReadLine();
                string lineBuffer = null;
                do
                {
                    line = textReader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                    {
                        // continue jumps to the loop condition, which is false for an empty or
                        // null line, so the first blank line ends the conversion.
                        continue;
                    }

                    int counter = this.CountCharMatching(line, '"');
                    // An odd quote count means a quoted string runs onto the next line; following
                    // lines are appended without the line break until the count is even or a blank
                    // line is met.
                    while (counter % 2 != 0)
                    {
                        string appendedLine = textReader.ReadLine();
                        if (string.IsNullOrEmpty(appendedLine))
                        {
                            break;
                        }

                        counter += this.CountCharMatching(appendedLine, '"');
                        line += appendedLine;
                    }

                    // Backslashes are doubled for JSON, e.g. C:\Games becomes C:\\Games, but only
                    // when the line holds no doubled backslash already.
                    if (line.Contains("\\") && !line.Contains("\\\\"))
                    {
                        line = line.Replace("\\", "\\\\");
                    }

                    // The value is taken as written, before the replacements below.
                    string value = this.GetQuotedValue(line);

                    // An empty or brace-only quoted value would leave no second token; a quoted
                    // space keeps one, e.g. "key"<tab>"" splits to key and a space, while the
                    // written value stays the empty text from GetQuotedValue.
                    line = line.Replace("\"\"", "\" \"");
                    line = line.Replace("\"{\"", "\" \"");
                    line = line.Replace("\"}\"", "\" \"");

                    string[] matches;
                    // A line with both braces keeps them inside tokens; otherwise braces are
                    // separators too, so a bare { or } line yields no tokens.
                    if (line.Contains("{") && line.Contains("}"))
                    {
                        matches = line.Split(subsetMatch, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        matches = line.Split(allMatch, StringSplitOptions.RemoveEmptyEntries);
                    }

                    switch (matches.Length)
                    {
                        // Brace line: the previous buffered line is written without a comma, which
                        // suits both a "key": line before { and the last member before }.
                        case 0:
                        {
                            if (!string.IsNullOrEmpty(lineBuffer))
                            {
                                jsonBuilder.AppendLine(lineBuffer);
                            }
                            
                            lineBuffer = line;
                            continue;
                        }

                        // A lone key opens a nested block: the previous line gets a comma unless
                        // it was an opening brace, and the key waits for its { on the next line.
                        case 1:
                        {
                            if (!string.IsNullOrEmpty(lineBuffer))
                            {
                                if (lineBuffer.Trim().StartsWith("{"))
                                {
                                    jsonBuilder.AppendLine(lineBuffer);
                                }
                                else
                                {
                                    jsonBuilder.AppendLine(lineBuffer + ",");
                                }
                            }
                            
                            lineBuffer = string.Format(@"""{0}"": ", matches[0].ToLowerInvariant());
                            continue;
                        }

                        // A key and its value. A value holding escaped quotes or tabs splits into
                        // more tokens, and is written whole as well.
                        default:
                        {
                            if (!string.IsNullOrEmpty(lineBuffer))
                            {
                                if (lineBuffer.Trim().StartsWith("{"))
                                {
                                    jsonBuilder.AppendLine(lineBuffer);
                                }
                                else
                                {
                                    jsonBuilder.AppendLine(lineBuffer + ",");
                                }
                            }
                            
                            // value is null only when the line lacks three quotes, e.g. an
                            // unquoted key<tab>value pair, and then the second token is written
                            // instead.
                            lineBuffer = string.Format(@"""{0}"": ""{1}""", matches[0].ToLowerInvariant(), value ?? matches[1]);
                            continue;
                        }
                    }
                }
                while (!string.IsNullOrEmpty(line));

                if (!string.IsNullOrEmpty(lineBuffer))
                {
                    jsonBuilder.AppendLine(lineBuffer);
                }
            }

            return jsonBuilder.ToString();
        }

        /// <summary>
        /// The text between the third and the last quote of the line, that is the value after a
        /// quoted key, with its escaped quotes kept and its tabs escaped. A line without it gives
        /// null.
        /// </summary>
        private string GetQuotedValue(string line)
        {
            // For "k"<tab>"v" the quotes sit at 0, 2, 4 and 6, so valueStart is 4 and valueEnd 6,
            // giving v.
            int valueStart = line.IndexOf('"', line.IndexOf('"', line.IndexOf('"') + 1) + 1);
            int valueEnd = line.LastIndexOf('"');
            if (valueStart < 0 || valueEnd <= valueStart)
            {
                return null;
            }

            return line.Substring(valueStart + 1, valueEnd - valueStart - 1).Replace("\\\\\"", "\\\"").Replace("\t", "\\t");
        }

        private int CountCharMatching(string str, char charToMatch)
        {
            var cnt = 0;
            for (var i = 0; i < str.Length; ++i)
            {
                if (str[i] == charToMatch)
                {
                    ++cnt;
                }
            }

            return cnt;
        }
    }
}
