/*
 * Immutable pair of a caliper length in millimetres and a battery voltage in millivolts, with an
 * invariant-culture display form such as "12 mm, 3700 mV".
 */
using System.Globalization;

namespace Zennorio.Core.SerialPort.Caliper
{
    public struct CaliperMeasurement
    {
        public CaliperMeasurement(int lengthInMM, int batteryInMV)
        {
            // Zero is accepted for both values; only negatives are rejected. A
            // default(CaliperMeasurement) bypasses this constructor and holds zeros.
            if (lengthInMM < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(lengthInMM), lengthInMM, "Length may not be negative!");
            }
            if (batteryInMV < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(batteryInMV), batteryInMV, "Battery may not be negative!");
            }

            LengthInMillimeters = lengthInMM;
            BatteryInMillivolts = batteryInMV;
        }
        public int LengthInMillimeters { get; }
        public int BatteryInMillivolts { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} mm, {1} mV", LengthInMillimeters, BatteryInMillivolts);
    }
}
