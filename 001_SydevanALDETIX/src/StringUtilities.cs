/*
 * Text helpers for splitting delimited records, reading durations and turning backslash escapes
 * into control characters.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.IO;

namespace Sydevan.ALDETIX
{
    public static class StringUtilities
    {
        /// <summary>
        /// Reads one delimited record: a field in double quotes may contain the separator, and
        /// whitespace around fields is trimmed, so a, "b,c" split on "," gives a and b,c. A null s
        /// or separator gives null.
        /// </summary>
        public static string[] Split(this string s, string separatorChar)
        {
            if (s is null || separatorChar is null)
            {
                return null;
            }
            TextFieldParser parser = new TextFieldParser(new StringReader(s));
            parser.Delimiters = new[] { separatorChar };
            parser.HasFieldsEnclosedInQuotes = true;
            parser.TrimWhiteSpace = true;
            parser.TextFieldType = FieldType.Delimited;
            return parser.ReadFields();
        }

        public static TimeSpan ToTimeSpan(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new TimeSpan();
            }
            else if (s.IndexOf(':') > 0)
            {
                // A colon at index 0 does not take this branch and falls through to the number
                // parse below; "1:30" here parses as one hour thirty minutes.
                return TimeSpan.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Text without a colon is read as seconds, e.g. "5" is five seconds and "90" is ninety.
            return TimeSpan.FromSeconds(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns \r, \n and \t into CR, LF and tab, while a sequence preceded by a second backslash
        /// stays literal: the first loop hides \\n behind a real control character, the second
        /// converts the rest, and the third restores the hidden ones. Example: a\nb becomes a, LF,
        /// b; a\\nb is returned unchanged.
        /// </summary>
        public static string ParseEscapeCode(string input)
        {
            var escapedCharList = new[] { 'r', 'n', 't' };
            var unescapedCharList = new[] { '\r', '\n', '\t' };
            for (int i = 0; i < 3; i++)
            {
                input = input.Replace(@"\\" + escapedCharList[i].ToString(), @"\\" + unescapedCharList[i].ToString());
            }
            for (int i = 0; i < 3; i++)
            {
                input = input.Replace(@"\" + escapedCharList[i].ToString(), unescapedCharList[i].ToString());
            }
            for (int i = 0; i < 3; i++)
            {
                input = input.Replace(@"\\" + unescapedCharList[i].ToString(), @"\\" + escapedCharList[i].ToString());
            }
            return input;
        }
    }
}
