/*
 * Reads battery data on Windows by calling GetSystemPowerStatus in Kernel32 through P/Invoke. The
 * call fills a sequential-layout class, and each byte field is then mapped to the engine's battery
 * enums. If the call fails, the charge is 0 and every other value is Unknown.
 */
using System;
using System.Runtime.InteropServices;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Battery tracker for Desktop Windows
    /// </summary>
    /// <seealso cref="DesktopBatteryTracker" />
    internal class DesktopWinBatteryTracker : DesktopBatteryTracker
    {
        /// <summary>
        /// PowerState is a class, so it is passed by reference and the native call fills its fields
        /// in place. The result is true on success.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "GetSystemPowerStatus")]
        private static extern bool GetSystemPowerStatusRef(PowerState sps);

        protected override void GetBatteryInfo(out float chargeLevel, out BatteryPowerSources powerSource, out BatteryStates state, out EnergySaverStates energySaver)
        {
            var powerState = new PowerState();

            if (GetSystemPowerStatusRef(powerState))
            {
                // The percentage is divided by 100 and capped at 1.0. For example, 73 gives 0.73,
                // while 255 gives 2.55, which is capped to 1.0.
                chargeLevel = Math.Min(powerState.BatteryLifePercent / 100f, 1.0f);
                powerSource = this.GetPowerSource(powerState);
                state = this.GetState(powerState);
                energySaver = this.GetEnergySaverStatus(powerState);
            }
            else
            {
                chargeLevel = 0.0f;
                powerSource = BatteryPowerSources.Unknown;
                state = BatteryStates.Unknown;
                energySaver = EnergySaverStates.Unknown;
            }
        }

        private BatteryStates GetState(PowerState state)
        {
            // BatteryFlag is a bit mask (Charging comes with the level's bit, and a medium level
            // sets none); 255 alone means the status is unknown.
            switch (state.BatteryFlag)
            {
                // The exact Unknown match must come first, because 255 has every bit set and would
                // otherwise match NoSystemBattery and Charging below.
                case BatteryFlag.Unknown: return BatteryStates.Unknown;
                case var flag when (flag & BatteryFlag.NoSystemBattery) != 0: return BatteryStates.NotPresent;
                case var flag when (flag & BatteryFlag.Charging) != 0: return BatteryStates.Charging;
                // For High, Low, Critical or a medium level, exactly 100 percent counts as Full
                // and anything else as Discharging.
                case var flag when (flag & ~(BatteryFlag.High | BatteryFlag.Low | BatteryFlag.Critical)) == 0: return state.BatteryLifePercent != 100 ? BatteryStates.Discharging : BatteryStates.Full;
                default: return BatteryStates.Unknown;
            }
        }

        private BatteryPowerSources GetPowerSource(PowerState state)
        {
            switch (state.ACLineStatus)
            {
                case ACLineStatus.Offline: return BatteryPowerSources.Battery;
                case ACLineStatus.Online: return BatteryPowerSources.AC;
                // Unknown (255) and any other byte map to Unknown.
                default: return BatteryPowerSources.Unknown;
            }
        }

        private EnergySaverStates GetEnergySaverStatus(PowerState state)
        {
            switch (state.SystemStatusFlag)
            {
                case SystemStatusFlag.Off: return EnergySaverStates.Off;
                case SystemStatusFlag.On: return EnergySaverStates.On;
                // Any value other than 0 or 1 maps to Unknown.
                default: return EnergySaverStates.Unknown;
            }
        }

        /// <summary>
        /// Field order and sizes form the native layout the call fills, so reordering or retyping a
        /// field would shift every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class PowerState
        {
            public DesktopWinBatteryTracker.ACLineStatus ACLineStatus;
            public DesktopWinBatteryTracker.BatteryFlag BatteryFlag;
            public byte BatteryLifePercent;
            public DesktopWinBatteryTracker.SystemStatusFlag SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        private enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 255,
        }

        /// <summary>
        /// Each named value is a single bit except Unknown, which sets all eight. For example, High
        /// plus Charging reads as 9.
        /// </summary>
        private enum BatteryFlag : byte
        {
            High = 1,
            Low = 2,
            Critical = 4,
            Charging = 8,
            NoSystemBattery = 128,
            Unknown = 255,
        }

        private enum SystemStatusFlag : byte
        {
            Off = 0,
            On = 1
        }
    }
}
