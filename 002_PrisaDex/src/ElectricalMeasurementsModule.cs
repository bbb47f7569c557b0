/*
 * Plugs the electrical measurement nodes into the sequence platform when Prism initializes the
 * module. OnInitialized first registers four node types as serializer known types, each paired
 * with both ProfileSequence and NodeList. It then records the module with the app-pack module
 * registry, and finally adds one palette entry per node type to the generated node registry it
 * resolves from the container. Nothing is put into the container itself, and the module keeps no
 * state between calls.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.Models;
using PrisaDex.ViewModels;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Controls;
using PrisaDex.MCSPlatform.Models;
using Prism.Ioc;
using Prism.Modularity;
using IModule = Prism.Modularity.IModule;

namespace PrisaDex
{
    /// <summary>
    /// Prism loads and initializes the modules named here before this one.
    /// </summary>
    [ModuleDependency("SequenceModule")]
    [ModuleDependency("ScriptingModule")]
    public sealed class ElectricalMeasurementsModule : IModule
    {
        /// <summary>
        /// IModule asks for this method; the module has nothing to register in the container.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Each node type takes two calls, one for ProfileSequence and one for NodeList, and
            // any node type added to this module needs the same pair.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(DCElectricalMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(DCElectricalMeasurementNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(DiscreteElectricalSourceLoopNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(DiscreteElectricalSourceLoopNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(ResistanceMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(ResistanceMeasurementNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(GoToElectricalSourceValueNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(GoToElectricalSourceValueNode));

            ModuleRegistration(ref containerProvider);

            // Resolve goes through the Prism container, and this module registers nothing there,
            // so the node registry has to be registered elsewhere.
            var nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);
        }

        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            // Each entry pairs a node type with a category, display name, description, group label
            // and image, and all four entries use the group label Electrical; this image is read
            // from the MCSPlatform.Sequence assembly, not from this one.
            var measureImage = ImageResourceLoader.LoadImageFromAssembly($"MCSPlatform.Sequence", $"MeasurementNode.png");
            var measureDescription = "Take instantaneous measurements using any multimeter instrument.";
            var measureStepNodeInfo = new StepNodeInfo(typeof(DCElectricalMeasurementNode), NodeCategory.Measurement, "DC Electrical Measurement", measureDescription,
                "Electrical", null, measureImage);
            nodeRegistry.Register(measureStepNodeInfo);

            var sourceLoopImage = ImageResourceLoader.LoadImageFromAssembly($"MCSPlatform.Sequence", $"LoopNode.png");
            var sourceLoopStepNodeInfo = new StepNodeInfo(typeof(DiscreteElectricalSourceLoopNode), NodeCategory.Loop, "Discrete Electrical Source Loop", "Sweep over parameters using any electrical source instrument.",
                    "Electrical", null, sourceLoopImage);
            nodeRegistry.Register(sourceLoopStepNodeInfo);


            // Loads the same MeasurementNode.png as the DC measurement entry, so both measurement
            // nodes share an icon.
            var resistanceMeasureImage = ImageResourceLoader.LoadImageFromAssembly($"MCSPlatform.Sequence", $"MeasurementNode.png");
            var resistanceMeasureDescription = "Take resistance measurements using both a source and a meter instrument.";
            var resistanceMeasureStepNodeInfo = new StepNodeInfo(typeof(ResistanceMeasurementNode), NodeCategory.Measurement, "DC Resistance Measurement", resistanceMeasureDescription,
                "Electrical", null, resistanceMeasureImage);
            nodeRegistry.Register(resistanceMeasureStepNodeInfo);

            // Unlike the other three icons, this one is loaded from the calling assembly instead
            // of MCSPlatform.Sequence.
            var gotoImage = ImageResourceLoader.LoadCallingAssemblyImage("GoToElectricalOutput.png");
            var gotoDescription = "Set the output of an electrical source";
            var gotoStepNodeInfo = new StepNodeInfo(typeof(GoToElectricalSourceValueNode), NodeCategory.InstructionAndControl, "Go To Electrical Source Value", gotoDescription,
                "Electrical", null, gotoImage);
            nodeRegistry.Register(gotoStepNodeInfo);
        }

        private void ModuleRegistration(ref IContainerProvider containerProvider)
        {
            // The version is the FileVersion resource of the file that the assembly holding this
            // module type was loaded from.
            var fullVersion = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(GetType()).Location).FileVersion;
            // Registered under the fixed name ElectricalMeasurementsModule with the Measurement
            // driver category and this module's own type.
            var appPackModuleInfo = new AppPackModuleInfo("ElectricalMeasurementsModule", fullVersion,
                "Electrical measurements", GetType(), MCSPlatformCommon.Drivers.DriverCategory.Measurement);
            var appPackModuleRegistry = containerProvider.Resolve<IAppPackModuleRegistry>();
            appPackModuleRegistry.RegisterModule(appPackModuleInfo);
        }
    }
}
