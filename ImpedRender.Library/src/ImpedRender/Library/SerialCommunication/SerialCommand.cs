/*
 * Describes each device command as a request plus a rule that judges the response text received so
 * far. CheckResponse returns WaitForMore while more text is needed, then Success or Error.
 * OkResponseSerialCommand expects an "Ok!" acknowledgement, and NumericResponseSerialCommand
 * expects an exact count of numbers. The static members and nested classes form a catalog of
 * ready-made commands; EncodedSerialCommand pairs the value sent with a second value carried
 * alongside it.
 */
namespace ImpedRender.Library.SerialCommunication
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;

    public abstract class SerialCommand
    {
        /// <summary>
        /// WaitForMore means the text is incomplete and the check should run again after more
        /// arrives.
        /// </summary>
        public enum ResponseReadability { WaitForMore, Success, Error }

        public abstract RawSerialRequest RawRequest { get; }

        public abstract ResponseReadability CheckResponse(RawSerialResponse response);

        /// <summary>
        /// These '?' commands carry no parameter and succeed only on exactly the given count of
        /// values; GetMeasurementCurve, for example, waits until 256 numbers have arrived.
        /// </summary>
        public static readonly SerialCommand GetBattery = new NumericResponseSerialCommand('?', 'B', null, 1);
        public static readonly SerialCommand GetGainAndSensitivity = new NumericResponseSerialCommand('?', 'G', null, 2);
        public static readonly SerialCommand GetMaxABVoltage = new NumericResponseSerialCommand('?', 'V', null, 1);
        public static readonly SerialCommand GetMeasurements = new NumericResponseSerialCommand('?', 'M', null, 14);
        public static readonly SerialCommand GetMeasurementCurve = new NumericResponseSerialCommand('?', 'F', null, 256);

        /// <summary>
        /// Each call builds a new '%' command that carries value as its parameter and expects
        /// "Ok!".
        /// </summary>
        public static SerialCommand SetA(int value) => new OkResponseSerialCommand('%', 'A', value);
        public static SerialCommand SetB(int value) => new OkResponseSerialCommand('%', 'B', value);

        public static SerialCommand SetM(int value) => new OkResponseSerialCommand('%', 'M', value);
        public static SerialCommand SetN(int value) => new OkResponseSerialCommand('%', 'N', value);

        /// <summary>
        /// Protected, so only subclasses such as the nested ones can be created.
        /// </summary>
        protected SerialCommand() { }

        public class OkResponseSerialCommand : SerialCommand
        {
            internal OkResponseSerialCommand(char type, char name, int? parameter = null)
            {
                this.RawRequest = new RawSerialRequest(type, name, parameter);
            }

            public override RawSerialRequest RawRequest { get; }

            /// <summary>
            /// Empty text waits, "Ok!" succeeds, and numbers or any other text fail at once. A
            /// partial reply such as "Ok" is bad format, so it yields Error rather than
            /// WaitForMore.
            /// </summary>
            public override ResponseReadability CheckResponse(RawSerialResponse response)
            {
                if (response.IsEmpty)
                {
                    return ResponseReadability.WaitForMore;
                }

                if (response.IsOK)
                {
                    return ResponseReadability.Success;
                }

                return ResponseReadability.Error;
            }
        }

        public class NumericResponseSerialCommand : SerialCommand
        {
            private readonly int expectedNumbers;

            /// <summary>
            /// At least one number must be expected, since a numeric response always holds one or
            /// more.
            /// </summary>
            internal NumericResponseSerialCommand(char type, char name, int? parameter, int expectedNumberCount)
            {
                if (expectedNumberCount < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(expectedNumberCount));
                }

                this.RawRequest = new RawSerialRequest(type, name, parameter);
                this.expectedNumbers = expectedNumberCount;
            }

            public override RawSerialRequest RawRequest { get; }

            /// <summary>
            /// With expectedNumbers set to 2, "5" waits, "5 7" succeeds, and "5 7 9" or bad-format
            /// text is an Error.
            /// </summary>
            public override ResponseReadability CheckResponse(RawSerialResponse response)
            {
                if (response.IsEmpty || (response.IsNumeric && response.NumberCount < this.expectedNumbers))
                {
                    return ResponseReadability.WaitForMore;
                }

                if (response.IsNumeric && response.NumberCount == this.expectedNumbers)
                {
                    return ResponseReadability.Success;
                }

                return ResponseReadability.Error;
            }
        }

        /// <summary>
        /// RawParameter is the value put in the request, and DisplayParameter is only stored; Set20
        /// below sends 2 and carries 20.
        /// </summary>
        public class EncodedSerialCommand : OkResponseSerialCommand
        {
            internal EncodedSerialCommand(char type, char name, int rawParameter, int displayParameter)
                : base(type, name, rawParameter)
            {
                this.RawParameter = rawParameter;
                this.DisplayParameter = displayParameter;
            }

            public int RawParameter { get; }

            public int DisplayParameter { get; }
        }

        public static class SetMNVoltageGain
        {
            public static readonly EncodedSerialCommand Set1 = new EncodedSerialCommand('!', 'G', 0, 1);
            public static readonly EncodedSerialCommand Set5 = new EncodedSerialCommand('!', 'G', 1, 5);
            public static readonly EncodedSerialCommand Set20 = new EncodedSerialCommand('!', 'G', 2, 20);
            public static readonly EncodedSerialCommand Set100 = new EncodedSerialCommand('!', 'G', 3, 100);

            /// <summary>
            /// Ordered by DisplayParameter, which here follows the same order as RawParameter.
            /// </summary>
            public static readonly ReadOnlyCollection<EncodedSerialCommand> AllInAscendingOrder =
                new ReadOnlyCollection<EncodedSerialCommand>(new[] { Set1, Set5, Set20, Set100 });
        }

        public static class SetABCurrentSensitivity
        {
            public static readonly EncodedSerialCommand Set1 = new EncodedSerialCommand('!', 'S', 0, 1);
            public static readonly EncodedSerialCommand Set10 = new EncodedSerialCommand('!', 'S', 1, 10);
            public static readonly EncodedSerialCommand Set50 = new EncodedSerialCommand('!', 'S', 2, 50);

            public static readonly ReadOnlyCollection<EncodedSerialCommand> AllInAscendingOrder =
                new ReadOnlyCollection<EncodedSerialCommand>(new[] { Set1, Set10, Set50 });
        }

        public static class SetMaxABVoltage
        {
            /// <summary>
            /// Builds ten commands for 5, 10, up to 50, each sending the same value it carries for
            /// display.
            /// </summary>
            static SetMaxABVoltage()
            {
                var list = new List<EncodedSerialCommand>();

                for (int i = 5; i <= 50; i += 5)
                {
                    list.Add(new EncodedSerialCommand('!', 'V', i, i));
                }

                AllInAscendingOrder = new ReadOnlyCollection<EncodedSerialCommand>(list);
            }

            public static ReadOnlyCollection<EncodedSerialCommand> AllInAscendingOrder { get; }
        }

        public static class SetDividerEnabled
        {
            /// <summary>
            /// Sends parameter 1 or 0 and expects "Ok!".
            /// </summary>
            public static readonly SerialCommand SetTrue = new OkResponseSerialCommand('!', 'D', 1);
            public static readonly SerialCommand SetFalse = new OkResponseSerialCommand('!', 'D', 0);
        }
    }
}
