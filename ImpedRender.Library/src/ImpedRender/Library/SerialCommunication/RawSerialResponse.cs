/*
 * Classifies text from the device as empty, an "Ok!" acknowledgement, a list of numbers, or bad
 * format. Parse scans the text once to pick the kind and count the numbers. AppendAndParse runs
 * Parse again on the joined text, so a response can grow piece by piece. GetFirstNumber and
 * GetNumbers convert the stored text through ParseNum, which uses the invariant culture and also
 * accepts NaN and infinity tokens. One separator set is shared by scanning, splitting and
 * trimming.
 */
namespace ImpedRender.Library.SerialCommunication
{
    using System;
    using System.Globalization;

    public struct RawSerialResponse
    {
        /// <summary>
        /// Space, tab, CR, LF and comma; any run of them separates numbers.
        /// </summary>
        private static readonly char[] NumberArraySeparators = " \t\r\n,".ToCharArray();

        /// <summary>
        /// The result of parsing empty text, so IsEmpty is true.
        /// </summary>
        public static readonly RawSerialResponse Empty = Parse(string.Empty);

        /// <summary>
        /// At most one kind flag may be set, and numberCount must be positive exactly when
        /// isNumeric is; all flags false means bad format.
        /// </summary>
        private RawSerialResponse(string raw, bool isOK, bool isNumeric, bool isEmpty, int numberCount)
        {
            int asInt(bool value)
                => value ? 1 : 0;

            if (asInt(isOK) + asInt(isNumeric) + asInt(isEmpty) > 1)
            {
                throw new ArgumentException("Invalid response kind!");
            }

            if (numberCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberCount));
            }

            if ((isNumeric && numberCount == 0) || (!isNumeric && numberCount != 0))
            {
                throw new ArgumentException("Invalid number count!");
            }

            this.RawText = raw;
            this.IsOK = isOK;
            this.IsNumeric = isNumeric;
            this.IsEmpty = isEmpty;
            this.NumberCount = numberCount;
        }

        public string RawText { get; }

        public bool IsOK { get; }

        public bool IsNumeric { get; }

        public bool IsEmpty { get; }

        public bool IsBadFormat => !IsOK && !IsNumeric && !IsEmpty;

        public int NumberCount { get; }

        /// <summary>
        /// Joins the new text straight onto the old one without adding a separator, and classifies
        /// the whole string again, so each call rescans everything received so far.
        /// </summary>
        public RawSerialResponse AppendAndParse(string line)
            => Parse(RawText + line);

        /// <summary>
        /// ParseNum reads the whole text after trimming the outer separators, so this succeeds only
        /// when the response holds a single number; "3 4" throws FormatException. With a debugger
        /// attached, it breaks before rethrowing.
        /// </summary>
        public float GetFirstNumber()
        {
            if (!IsNumeric || NumberCount == 0)
            {
                throw new InvalidOperationException();
            }

            try
            {
                return ParseNum(RawText);
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                throw;
            }
        }

        public float[] GetNumbers()
        {
            if (!IsNumeric || NumberCount == 0)
            {
                throw new InvalidOperationException();
            }

            try
            {
                // Empty entries are dropped, so "1.5, -2\r\n" splits into "1.5" and "-2".
                var arr = RawText.Split(NumberArraySeparators, StringSplitOptions.RemoveEmptyEntries);

                var result = new float[arr.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = ParseNum(arr[i]);
                }

                return result;
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                throw;
            }
        }

        /// <summary>
        /// Null or empty input, or text that fits no form, throws FormatException. The special
        /// tokens are tried first. Then NumberStyles.Float with the invariant culture accepts a
        /// sign, a '.' decimal point and an exponent, but no thousands separators.
        /// </summary>
        private static float ParseNum(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                var trimmed = str.Trim(NumberArraySeparators);

                if (IsNaN(trimmed, 0, out int _))
                {
                    return float.NaN;
                }

                if (IsPositiveInfinity(trimmed, 0, out int _))
                {
                    return float.PositiveInfinity;
                }

                if (IsNegativeInfinity(trimmed, 0, out int _))
                {
                    return float.NegativeInfinity;
                }

                if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
                {
                    return result;
                }
            }

            throw new FormatException($"Could not parse: \"{str}\"!");
        }

        /// <summary>
        /// Null or whitespace-only text is empty, and "Ok!" in any case, with outer whitespace
        /// ignored, is an acknowledgement. Otherwise the characters are checked in turn, and the
        /// first one that fits no number form makes the result bad format. Example: "12.5 -3e2,NaN"
        /// counts three numbers, while "12;5" is bad format.
        /// </summary>
        public static RawSerialResponse Parse(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return new RawSerialResponse(rawText, false, false, true, 0);
            }

            if (string.Equals(rawText.Trim(), "Ok!", StringComparison.OrdinalIgnoreCase))
            {
                return new RawSerialResponse(rawText, true, false, false, 0);
            }

            var counter = 0;
            var i = 0;

            while (i < rawText.Length)
            {
                if (IsNumberArraySeparator(rawText[i]))
                {
                    i++;
                    continue;
                }

                // The special tokens are tried before single characters, so "-INF" is consumed
                // whole rather than as a '-' followed by letters.
                if (IsNaN(rawText, i, out var eIndex))
                {
                    i = eIndex;
                    counter++;
                    continue;
                }

                if (IsPositiveInfinity(rawText, i, out eIndex))
                {
                    i = eIndex;
                    counter++;
                    continue;
                }

                if (IsNegativeInfinity(rawText, i, out eIndex))
                {
                    i = eIndex;
                    counter++;
                    continue;
                }

                // Only the start of a run of number characters is counted, so "1-2" counts as one
                // number. The order of the characters is not checked here, and a run such as
                // "1.2.3" fails only later, in ParseNum.
                if (IsNumberChar(rawText[i]))
                {
                    if (i == 0 || IsNumberArraySeparator(rawText[i - 1]))
                    {
                        counter++;
                    }

                    i++;
                    continue;
                }

                return new RawSerialResponse(rawText, false, false, false, 0);
            }

            return new RawSerialResponse(rawText, false, true, false, counter);
        }

        private static bool IsNumberArraySeparator(char ch)
        {
            for (int i = 0; i < NumberArraySeparators.Length; i++)
            {
                if (NumberArraySeparators[i] == ch)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Equals(string stringToFind, CompareOptions compareOptions, string stringToSearch, int startIndex, out int firstIndexAfter)
        {
            // This compares a slice exactly the length of stringToFind, so "NaNx" still matches
            // "NaN" at index 0; the following 'x' then makes Parse report bad format. A slice that
            // would run past the end of the text does not match.
            if (startIndex + stringToFind.Length > stringToSearch.Length)
            {
                firstIndexAfter = -1;
                return false;
            }

            var result = CultureInfo.InvariantCulture.CompareInfo.Compare(stringToSearch, startIndex, stringToFind.Length, stringToFind, 0, stringToFind.Length, compareOptions);
            if (result == 0)
            {
                firstIndexAfter = startIndex + stringToFind.Length;
                return true;
            }

            firstIndexAfter = -1;
            return false;
        }

        private static bool IsNaN(string str, int startIndex, out int firstIndexAfter)
            => Equals("NaN", CompareOptions.OrdinalIgnoreCase, str, startIndex, out firstIndexAfter);

        /// <summary>
        /// Accepts an optional '+' before "INF", so "+inf" and "INF" both match; a '+' at the very
        /// end fails the length check in Equals.
        /// </summary>
        private static bool IsPositiveInfinity(string str, int startIndex, out int firstIndexAfter)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= startIndex)
            {
                firstIndexAfter = -1;
                return false;
            }

            if (str[startIndex] == '+')
            {
                startIndex++;
            }

            return Equals("INF", CompareOptions.OrdinalIgnoreCase, str, startIndex, out firstIndexAfter);
        }

        private static bool IsNegativeInfinity(string str, int startIndex, out int firstIndexAfter)
            => Equals("-INF", CompareOptions.OrdinalIgnoreCase, str, startIndex, out firstIndexAfter);

        private static bool IsNumberChar(char ch)
            => char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+' || ch == 'e' || ch == 'E';
    }
}
