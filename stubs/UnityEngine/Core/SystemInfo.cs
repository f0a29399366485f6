// Stand-in for the Unity engine: SystemInfo; the machine facts come from .NET, the graphics device is a null device.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public static class SystemInfo
	{
		public static string operatingSystem => RuntimeInformation.OSDescription;
		public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
		public static int processorCount => Environment.ProcessorCount;
		public static string deviceModel => "PC";
		public static string graphicsDeviceName => "Null Device";
		public static string graphicsDeviceVendor => "n/a";
		public static string graphicsDeviceVersion => "NULL 1.0";
		public static int graphicsMemorySize => 0;
	}
}
