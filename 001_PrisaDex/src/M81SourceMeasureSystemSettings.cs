/*
 * Holds the saved settings of an M81 device. The constructor fills in defaults: the logger name,
 * the instrument signature, four M81 options, and a list of supported interfaces made of serial,
 * TCP socket and GPIB, with native wrappers for the serial and TCP settings. Equals and Copy add
 * the four M81 options to the base class's handling. After deserialization, a hook fills a missing
 * interface name and locks the termination and serial settings again. ShowProperties opens the
 * general settings view that the module registers by name.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Prism.Regions;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Ivi.Visa;

namespace PrisaDex
{
	/// <summary>
	/// An empty namespace means the data contract is written without an XML namespace.
	/// </summary>
	[DataContract(Namespace = "")]
	public class M81SourceMeasureSystemSettings : DeviceSettings
	{
		/// <summary>
		/// Assigned to Name in the constructor.
		/// </summary>
		public const string DriverName = "M81";

		public M81SourceMeasureSystemSettings()
		{
			Name = DriverName;
			CommunicationLoggerName = "M81CommunicationLogger";
			InstrumentSignature = "PrisaDex,M81";
			// The option to apply the multiple read timeout starts off, but the timeout still has
			// a default of 60 seconds.
			ApplyMultipleReadTimeoutInSeconds = false;
			MultipleReadTimeoutInSeconds = 60;
			ResetStreamAtFinish = true;
			AbortSweepAtFinish = true;
			var tcpipSocket = new TcpipSocketSettings
				{
					Port = 7777,
					CommunicationLoggerName = CommunicationLoggerName,
				};
			// Each real interface gets a timeout of 15000 ms, which is 15 s.
			tcpipSocket.TimeoutInMilliseconds = 15000;
			var serial = new SerialSettings
				{
					Port = "ASRL3",
					BaudRate = 921600,
					Parity = SerialParity.None,
					FlowControl = SerialFlowControlModes.RtsCts, // hardware flow control
					DisableSerialSettingsChanges = true,
					DisableTerminationSettingsChanges = true,
					CommunicationLoggerName = CommunicationLoggerName,
					RecoveryTimeInMilliseconds = 20,
					MaximumQueryStringLength = 2048,
				};
			serial.TimeoutInMilliseconds = 15000;
			var gpib = new GpibSettings
			{
				Address = 12,
				CommunicationLoggerName = CommunicationLoggerName,
			};
			gpib.TimeoutInMilliseconds = 15000;
			// The native wrappers are built from the serial and TCP settings objects, then added
			// to the list ahead of them, and GPIB is added last.
			var driverNativeIviSerial = new NativeSerialSettings(serial);
			var driverNativeIviTcpip = new NativeTcpipSocketSettings(tcpipSocket);
			SupportedInterfaces.Add(driverNativeIviSerial);
			SupportedInterfaces.Add(driverNativeIviTcpip);
			SupportedInterfaces.Add(serial);
			SupportedInterfaces.Add(tcpipSocket);
			SupportedInterfaces.Add(gpib);
			// The first interface in the list is the default: the host's simulator interface, which
			// DeviceSettings puts first, so a new device starts simulated.
			CurrentInterface = SupportedInterfaces.First().Name;
		}

        public override MCSPlatformCommon.Drivers.DriverCategory DriverCategory => MCSPlatformCommon.Drivers.DriverCategory.SourceMeasure;

        [DataMember]
		public bool ApplyMultipleReadTimeoutInSeconds { get; set; }

		[DataMember]
		public double MultipleReadTimeoutInSeconds { get; set; }

		[DataMember]
		public bool ResetStreamAtFinish { get; set; }

		[DataMember]
		public bool AbortSweepAtFinish { get; set; }

		public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
		{
			var parameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
			regionManager.RequestNavigate("DeviceGeneralTabRegion", "M81SourceMeasureSystemGeneralSettingsView", NavigationUtility.Callback, parameters);
		}

		/// <summary>
		/// Returns false for null or for any other type. The timeout is compared with
		/// MathHelper.AreEqual, not ==, because it is a double.
		/// </summary>
		public override bool Equals(object? other)
		{
			var discreteDevice = other as M81SourceMeasureSystemSettings;
			if (discreteDevice is null)
			{
				return false;
			}

			return base.Equals(other)
				   && (ApplyMultipleReadTimeoutInSeconds == discreteDevice.ApplyMultipleReadTimeoutInSeconds)
				   && MathHelper.AreEqual(MultipleReadTimeoutInSeconds, discreteDevice.MultipleReadTimeoutInSeconds)
				   && (ResetStreamAtFinish == discreteDevice.ResetStreamAtFinish)
				   && (AbortSweepAtFinish == discreteDevice.AbortSweepAtFinish);
		}

		/// <summary>
		/// The cast relies on base.Copy producing an M81SourceMeasureSystemSettings, which
		/// CreateNewSettings supplies. The four M81 options are then copied by hand, so a new
		/// DataMember must be added both here and in Equals.
		/// </summary>
		public override DeviceSettings Copy()
		{
			var newSettings = (M81SourceMeasureSystemSettings)base.Copy();
			newSettings.ApplyMultipleReadTimeoutInSeconds = ApplyMultipleReadTimeoutInSeconds;
			newSettings.MultipleReadTimeoutInSeconds = MultipleReadTimeoutInSeconds;
			newSettings.ResetStreamAtFinish = ResetStreamAtFinish;
			newSettings.AbortSweepAtFinish = AbortSweepAtFinish;
			return newSettings;
		}

		/// <summary>
		/// The four M81 options are left out of the hash. Objects that Equals treats as equal also
		/// pass base.Equals, so this stays consistent as long as the base hash is.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		protected override DeviceSettings CreateNewSettings()
		{
			return new M81SourceMeasureSystemSettings();
		}

		/// <summary>
		/// Data contract deserialization does not run the constructor, so a null interface name is
		/// set to "Simulator" here.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext c)
		{
			if (CurrentInterface == null)
			{
				CurrentInterface = "Simulator";
			}

			// The locks are applied again after every load, so loaded interfaces end up as locked
			// as those the constructor builds.
			UpdateInterfaceSettingsPermissions();
		}

		private void UpdateInterfaceSettingsPermissions()
		{
			foreach (var interfaceSettings in SupportedInterfaces)
			{
				// The checks are independent ifs, not else-ifs, so one object can match more than
				// one type and have each lock applied.
				if (interfaceSettings is RealInterfaceSettings realInterfaceSettings)
				{
					realInterfaceSettings.DisableTerminationSettingsChanges = true;
				}

				if (interfaceSettings is SerialSettings serialSettings)
				{
					serialSettings.DisableSerialSettingsChanges = true;
				}

				if (interfaceSettings is NativeSerialSettings nativeSerialSettings)
				{
					nativeSerialSettings.DisableSerialSettingsChanges = true;
				}
			}
		}
	}
}
