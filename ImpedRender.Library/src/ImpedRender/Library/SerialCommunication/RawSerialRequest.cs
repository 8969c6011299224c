/*
 * Holds one device request made of a type character, a name character and an optional non-negative
 * integer. ToString concatenates them into the text sent over the line.
 */
using System;
using System.Globalization;

namespace ImpedRender.Library.SerialCommunication
{
    public struct RawSerialRequest
    {
        public RawSerialRequest(char type, char name, int? parameter)
        {
            // Type and name must be printable ASCII (32 to 126), so neither can be a control
            // character or a line break.
            if (!IsAsciiPrintableCharacter(type))
                throw new ArgumentOutOfRangeException(nameof(type));

            if (!IsAsciiPrintableCharacter(name))
                throw new ArgumentOutOfRangeException(nameof(name));

            // A null parameter is allowed and means the request has no number.
            if (parameter != null && parameter < 0)
                throw new ArgumentOutOfRangeException(nameof(parameter));

            this.Type = type;
            this.Name = name;
            this.Parameter = parameter;
        }

        public char Type { get; }

        public char Name { get; }

        public int? Parameter { get; }

        private static bool IsAsciiPrintableCharacter(char ch)
        {
            //NOTE: space is allowed
            return ' ' <= ch && ch <= 126;
        }

        /// <summary>
        /// For example, ('?', 'G', null) gives "?G" and ('%', 'A', 3) gives "%A3"; a null parameter
        /// formats as nothing.
        /// </summary>
        public override string ToString()
        {
            // A default-constructed instance has Type '\0', which the constructor can never
            // produce, so that value marks an unset request.
            if (this.Type == default(char))
                throw new InvalidOperationException("You must not use the default constructor of this type!");

            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", this.Type, this.Name, this.Parameter);
        }
    }
}
