// Stand-in for the device's Microsoft.WindowsMobile.Status assembly (Windows Mobile): the system
// state as a device on this machine reports it - one network connection, no phone radio, no
// Wi-Fi hardware, on AC power.
namespace Microsoft.WindowsMobile.Status
{
	public enum BatteryState { Normal = 0, Charging = 8 }

	public enum BatteryLevel { VeryLow = 0, Low = 21, Medium = 41, High = 61, VeryHigh = 81 }

	public static class SystemState
	{
		public static int ConnectionsCellularCount { get { return 0; } }
		public static int ConnectionsNetworkCount { get { return 1; } }
		public static int ConnectionsDesktopCount { get { return 0; } }
		public static bool PhoneRadioPresent { get { return false; } }
		public static bool PhoneRadioOff { get { return true; } }
		public static bool PhoneGprsCoverage { get { return false; } }
		public static bool Phone1xRttCoverage { get { return false; } }
		public static bool WiFiStateHardwarePresent { get { return false; } }
		public static bool WiFiStatePowerOn { get { return false; } }
		public static BatteryState PowerBatteryState { get { return BatteryState.Charging; } }
		public static BatteryLevel PowerBatteryStrength { get { return BatteryLevel.VeryHigh; } }
	}
}
