/*
 * Plugs the M81 instrument into a Prism host: it registers three settings views for navigation by
 * name, marks eleven sequence node types as serializer known types, registers the instrument
 * driver, and adds a palette group with thirteen node entries. Prism calls RegisterTypes before
 * OnInitialized, so the views are registered first. OnInitialized stores the container before it
 * registers the driver, because the driver factory resolves each driver from that field. Every
 * palette entry is filed under the same group name, which RegisterNodes adds before registering
 * any entry.
 */
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Modularity;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MeasurementSteps;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MLInfrastructure;
using PrisaDex.ViewModels;
using PrisaDex.Views;

namespace PrisaDex
{
	/// <summary>
	/// Prism initializes the two named modules before this one, so what they register can be
	/// resolved in OnInitialized.
	/// </summary>
	[ModuleDependency("SequenceModule")]
	[ModuleDependency("ScriptingModule")]
	public sealed class M81SourceMeasureSystemModule : IModule
	{
		/// <summary>
		/// Passed to AddGroup and to every StepNodeInfo, so a change here moves the group and all
		/// its entries together.
		/// </summary>
		public const string M81GroupName = "M81 Synchronous Source Measure System";
		/// <summary>
		/// Null until OnInitialized assigns it; the driver factory dereferences it, so the factory
		/// must not run before that.
		/// </summary>
		private IContainerProvider container;

		/// <summary>
		/// The system driver's constructor needs only host services, so this registers just the
		/// settings views that are navigated to by name.
		/// </summary>
		public void RegisterTypes(IContainerRegistry containerRegistry)
		{
			RegisterViews(containerRegistry);
		}

		/// <summary>
		/// Kept apart because the views are WPF: registering them loads WPF, which only Windows has.
		/// </summary>
		private static void RegisterViews(IContainerRegistry containerRegistry)
		{
			// The string keys are the navigation targets; ShowProperties in
			// M81SourceMeasureSystemSettings requests "M81SourceMeasureSystemGeneralSettingsView",
			// so the key and that call must match.
			containerRegistry.RegisterForNavigation<M81SourceMeasureSystemGeneralSettingsView, M81SourceMeasureSystemGeneralSettingsViewModel>("M81SourceMeasureSystemGeneralSettingsView");
			containerRegistry.RegisterForNavigation<M81HostedSettingsView, M81HostedSettingsViewModel>("M81HostedSettingsView");
			containerRegistry.RegisterForNavigation<M81SourceMeasureUnitHostedSettingsView, M81SourceMeasureUnitHostedSettingsViewModel>("M81SourceMeasureUnitHostedSettingsView");
		}

		/// <summary>
		/// Registers known types, then the driver, then the nodes; the container must be stored
		/// before the driver step.
		/// </summary>
		public void OnInitialized(IContainerProvider containerProvider)
		{
			// Each of the eleven node types gets two lines, one for ProfileSequence and one for
			// NodeList, so that a node held by either container can be serialized and read back; a
			// new node type needs both lines.
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81StreamMeasurementNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81StreamMeasurementNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81SynchronousMeasurementNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81SynchronousMeasurementNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81VmConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81VmConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81CmConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81CmConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81VsConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81VsConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81BcsConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81BcsConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81BncSourceConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81BncSourceConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81BncMeasureConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81BncMeasureConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81SourceMeasureUnitConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81SourceMeasureUnitConfigurationNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81SignalAnalysisNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81SignalAnalysisNode));
			SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M81AcResistanceNode));
			SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M81AcResistanceNode));

			// Must come before RegisterM81SourceMeasureSystemDriver, which calls the factory at
			// once, and the factory reads this field.
			container = containerProvider;
			var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
			RegisterM81SourceMeasureSystemDriver(driverRegistry);

			var sequenceNodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
			RegisterNodes(sequenceNodeRegistry);
		}

		/// <summary>
		/// Adds the group first, then thirteen entries for eleven node types; the stream node
		/// accounts for three entries.
		/// </summary>
		private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
		{
			var groupImage = ImageResourceLoader.LoadCallingAssemblyImage("M81Group.png");
			nodeRegistry.AddGroup(M81GroupName, groupImage);

			// sweep stream in measurement stream mode
			var sweepStreamImage = ImageResourceLoader.LoadCallingAssemblyImage("M81SynchronousMeasurement.png");
			// The display name of each stream entry comes from GetDescription on its mode value,
			// while its tooltip comes from MeasurementStepResources.
			var sweepStreamMeasurementStreamtTooltip = MeasurementStepResources.Tooltip_SweepStream_MeasurementStream;
			// The same node type is registered three times, each with a different
			// SweepStreamStepMode node parameter, giving three palette entries that share
			// one serializable type.
			var streamMeasurementNode = new StepNodeInfo(typeof(M81StreamMeasurementNode), new object[] { SweepStreamStepMode.MeasurementStream }, NodeCategory.MeasuringAndSourcing, SweepStreamStepMode.MeasurementStream.GetDescription(), sweepStreamMeasurementStreamtTooltip, "Electrical", M81GroupName, sweepStreamImage);
			nodeRegistry.Register(streamMeasurementNode);

			// sweep stream in source sweep mode
			sweepStreamImage = ImageResourceLoader.LoadCallingAssemblyImage("M81SynchronousMeasurement.png");
			var sweepStreamSourceSweepTooltip = MeasurementStepResources.Tooltip_SweepStream_SourceSweep;
			streamMeasurementNode = new StepNodeInfo(typeof(M81StreamMeasurementNode), new object[] { SweepStreamStepMode.SourceSweep }, NodeCategory.MeasuringAndSourcing, SweepStreamStepMode.SourceSweep.GetDescription(), sweepStreamSourceSweepTooltip, "Electrical", M81GroupName, sweepStreamImage);
			nodeRegistry.Register(streamMeasurementNode);

			// sweep stream in swept measurement stream mode
			sweepStreamImage = ImageResourceLoader.LoadCallingAssemblyImage("M81SynchronousMeasurement.png");
			var sweepStreamSweptMeasurementStreamTooltip = MeasurementStepResources.Tooltip_SweepStream_SweptMeasurementStream;
			streamMeasurementNode = new StepNodeInfo(typeof(M81StreamMeasurementNode), new object[] { SweepStreamStepMode.SweptMeasurementStream }, NodeCategory.MeasuringAndSourcing, SweepStreamStepMode.SweptMeasurementStream.GetDescription(), sweepStreamSweptMeasurementStreamTooltip, "Electrical", M81GroupName, sweepStreamImage);
			nodeRegistry.Register(streamMeasurementNode);

			// synchronous measurement
			sweepStreamImage = ImageResourceLoader.LoadCallingAssemblyImage("M81SynchronousMeasurement.png");
			var tooltip = "M81 Synchronous measurement";
			// Unlike the stream entries, this overload passes no node parameter array, so one
			// entry stands for the type.
			var synchronousMeasurementNode = new StepNodeInfo(typeof(M81SynchronousMeasurementNode), NodeCategory.MeasuringAndSourcing, "M81 Synchronous Measurement", tooltip, "Electrical", M81GroupName, sweepStreamImage);
			nodeRegistry.Register(synchronousMeasurementNode);

			// BCS
			var image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 BCS module";
			var node = new StepNodeInfo(typeof(M81BcsConfigurationNode), NodeCategory.Configuration, "M81 Balanced Current Source Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// BNC Measure
			image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 BNC Adapter voltage meter";
			node = new StepNodeInfo(typeof(M81BncMeasureConfigurationNode), NodeCategory.Configuration, "M81 BNC Adapter Measure Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// BNC Source
			image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 BNC Adapter voltage source";
			node = new StepNodeInfo(typeof(M81BncSourceConfigurationNode), NodeCategory.Configuration, "M81 BNC Adapter Source Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// CM
			image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 CM module";
			node = new StepNodeInfo(typeof(M81CmConfigurationNode), NodeCategory.Configuration, "M81 Current Measure Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// VM
			image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 VM module";
			node = new StepNodeInfo(typeof(M81VmConfigurationNode), NodeCategory.Configuration, "M81 Voltage Measure Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// VS
			image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 VS module";
			node = new StepNodeInfo(typeof(M81VsConfigurationNode), NodeCategory.Configuration, "M81 Voltage Source Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// SMU
			image = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
			tooltip = "Changes the settings on an M81 SMU module";
			node = new StepNodeInfo(typeof(M81SourceMeasureUnitConfigurationNode), NodeCategory.Configuration, "M81 Source Measure Unit Configuration", tooltip, "Electrical", M81GroupName, image);
			nodeRegistry.Register(node);

			// Signal analysis
			var signalAnalysisImage = ImageResourceLoader.LoadCallingAssemblyImage("M81SignalAnalysisNode.png");
			tooltip = "M81 Signal analysis measurement";
			var signalAnalysisNode = new StepNodeInfo(typeof(M81SignalAnalysisNode), NodeCategory.MeasuringAndSourcing, "M81 Signal Analysis Measurement", tooltip, "Electrical", M81GroupName, signalAnalysisImage);
			nodeRegistry.Register(signalAnalysisNode);

			// AC Resistance
			var acResistanceImage = ImageResourceLoader.LoadCallingAssemblyImage("M81SignalAnalysisNode.png");
			tooltip = "M81 AC Resistance measurement";
			var acResistanceNode = new StepNodeInfo(typeof(M81AcResistanceNode), NodeCategory.MeasuringAndSourcing, "M81 AC Resistance Measurement", tooltip, "Electrical", M81GroupName, acResistanceImage);
			nodeRegistry.Register(acResistanceNode);
		}

		/// <summary>
		/// Builds one driver with null settings and hands it to the registry together with the
		/// factory method, which the registry can call later with real settings.
		/// </summary>
		private void RegisterM81SourceMeasureSystemDriver(IDriverRegistry registry)
		{
			// M81SourceMeasureSystem
			var driver = M81SourceMeasureSystemDriverFactory(null);
			registry.Register(driver, M81SourceMeasureSystemDriverFactory);
		}

		/// <summary>
		/// Resolves a driver from the stored container and sets its Settings to the argument, which
		/// is null for the instance built at registration.
		/// </summary>
		private M81SourceMeasureSystemDriver M81SourceMeasureSystemDriverFactory(DeviceSettings? settings)
		{
			var driver = container.Resolve<M81SourceMeasureSystemDriver>();
			driver.Settings = settings;
			return driver;
		}
	}
}
