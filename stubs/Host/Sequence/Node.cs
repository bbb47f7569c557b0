// Stand-in for the host's sequence model (PrisaDex.MCSPlatform.Models, MCSPlatformCommon.Models): steps, the
// devices they name, and the sequence that is saved with the DataContract serializer.
namespace MCSPlatformCommon.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;
    using PrisaDex.MCSPlatform.Interfaces;
    using Prism.Ioc;

    /// <summary>A device a step names: its name, and the driver while that device is present.</summary>
    [DataContract(Namespace = "")]
    public partial class DeviceInfo
    {
        public DeviceInfo()
        {
        }

        public DeviceInfo(IDriver device)
        {
            this.Device = device;
            this.Name = device.Name;
            this.DriverName = device.DriverName;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DriverName { get; set; }

        [IgnoreDataMember]
        public IDriver Device { get; set; }

        /// <summary>The named device is not present.</summary>
        public bool Invalid => this.Device == null;

        public bool Matches(DeviceInfo other) => other != null && other.Name == this.Name && other.DriverName == this.DriverName;

        /// <summary>The same device (by name and driver), as the steps' Equals compare the devices they name, e.g. after a load.</summary>
        public override bool Equals(object obj) => obj is DeviceInfo other && this.Matches(other);

        public override int GetHashCode() => (this.Name, this.DriverName).GetHashCode();

        public DeviceInfo Copy() => (DeviceInfo)this.MemberwiseClone();

        /// <summary>A device named in a loaded sequence is the device of that name and driver in the active configuration, while there is one.</summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
            => this.Device = ContainerLocator.Container?.IsRegistered<ISystemConfigurationDataService>() == true
                ? ContainerLocator.Container.Resolve<ISystemConfigurationDataService>().ActiveConfiguration.Devices.FirstOrDefault(this.Matches)?.Device
                : null;
    }

    [CollectionDataContract(Namespace = "")]
    public class DeviceMetadataCollection : List<DeviceInfo>
    {
        public DeviceMetadataCollection Copy()
        {
            var copy = new DeviceMetadataCollection();
            copy.AddRange(this.Select(d => d.Copy()));
            return copy;
        }

        /// <summary>The same devices in the same order (by name and driver).</summary>
        public override bool Equals(object obj) => obj is DeviceMetadataCollection other && other.Count == this.Count && this.Zip(other, (a, b) => a.Matches(b)).All(m => m);

        public override int GetHashCode() => this.Count;
    }
}

namespace PrisaDex.MCSPlatform.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using FluentValidation.Results;
    using MCSPlatformCommon.Models;
    using MCSPlatformCommon.Interfaces;
    using PrisaDex.MLInfrastructure.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.Models;
    using Prism.Ioc;
    using Prism.Mvvm;

    /// <summary>A step of a sequence: it validates itself and writes its part of the script.</summary>
    [DataContract(Namespace = "")]
    public abstract class Node : ModelBase
    {
        private static readonly IUserPreferences DefaultUserPreferences = new PrisaDex.MCSPlatform.Host.UserPreferences();

        private string name;
        private bool pinned;
        private string statusData;
        private NodeList children;
        private int indexOfSelectedTab;
        private List<ModelBase> childModels;

        protected Node()
        {
            this.Id = Guid.NewGuid();
            this.DeviceMetadata = new DeviceMetadataCollection();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name
        {
            get => this.name;
            set => this.SetProperty(ref this.name, value);
        }

        [DataMember]
        public DeviceMetadataCollection DeviceMetadata { get; private set; }

        /// <summary>The palette entry's arguments for this step, set when the step is created.</summary>
        public virtual object[] NodeParameters { get; set; }

        /// <summary>The step may only stand at the top level of a sequence.</summary>
        public bool IsTopLevelOnly { get; set; }

        /// <summary>How many setup tabs the step's editor shows, and which one is selected.</summary>
        public int SetupTabsCount { get; set; }

        public int IndexOfSelectedTab
        {
            get => this.indexOfSelectedTab;
            set => this.SetProperty(ref this.indexOfSelectedTab, value);
        }

        /// <summary>The models inside the step whose errors are the step's errors too.</summary>
        public IList<ModelBase> ChildModels => this.childModels ?? (this.childModels = new List<ModelBase>());

        public virtual string Title => this.Name;

        public object Icon { get; set; }

        public bool IsBranchNode { get; set; }

        /// <summary>The step's place in the sequence, e.g. 1.2.</summary>
        public string CurrentAddress { get; set; } = "1";

        public string ScriptFriendlyAddress => this.CurrentAddress.Replace('.', '_');

        public virtual bool CanDelete => true;

        [DataMember]
        public bool Pinned
        {
            get => this.pinned;
            set => this.SetProperty(ref this.pinned, value);
        }

        /// <summary>The steps inside a branch step (a loop), in order.</summary>
        [DataMember]
        public NodeList Children
        {
            get => this.children ?? (this.children = new NodeList());
            private set => this.children = value;
        }

        /// <summary>What the running step reports (e.g. a loop's current value); shown in its title.</summary>
        public string StatusData
        {
            get => this.statusData;
            set
            {
                if (this.SetProperty(ref this.statusData, value))
                {
                    this.UpdateTitle();
                }
            }
        }

        /// <summary>The sequence (script group) the step belongs to; its results metadata is rebuilt per group.</summary>
        public Guid ScriptGroupId { get; set; }

        /// <summary>Set when a change alters how long the step runs; the host then estimates the time again.</summary>
        public bool TimeEstimateDirty { get; set; }

        /// <summary>Set by the host when the step is placed in a sequence.</summary>
        public virtual IMeasurementResultsMetadataService MeasurementResultsMetadataService { get; set; }

        /// <summary>The user's display preferences: the host's, else the defaults.</summary>
        public IUserPreferences UserPreferences => (ContainerLocator.Container != null && ContainerLocator.Container.IsRegistered<IUserPreferences>() ? ContainerLocator.Container.Resolve<IUserPreferences>() : null) ?? DefaultUserPreferences;

        public abstract Node CopyNode();

        /// <summary>A step being loaded has its (empty) device list from the start, as a new one has: its setters may read it.</summary>
        [OnDeserializing]
        private void OnNodeDeserializing(StreamingContext context) => this.DeviceMetadata = new DeviceMetadataCollection();

        public override IEnumerable<ValidationFailure> GetAllErrors() => base.GetAllErrors().Concat(this.ChildModels.SelectMany(c => c.GetAllErrors()));

        /// <summary>The step's devices, and any other device the step uses.</summary>
        protected virtual DeviceMetadataCollection GetAggregatedDeviceMetadata()
        {
            var devices = new DeviceMetadataCollection();
            devices.AddRange(this.DeviceMetadata);
            return devices;
        }

        /// <summary>Copies the base state (id, name, pin, branch flag, group, children) into a copy.</summary>
        protected virtual void CopyHelper(Node copy)
        {
            copy.Id = this.Id;
            copy.Name = this.Name;
            copy.Pinned = this.Pinned;
            copy.IsBranchNode = this.IsBranchNode;
            copy.ScriptGroupId = this.ScriptGroupId;
            this.CopyChildren(copy);
        }

        public virtual bool Equals(Node model) => model != null && model.GetType() == this.GetType() && model.Name == this.Name;

        public abstract void BuildScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds the results tables (and the loop, for a loop step) that the step's script fills; a step without results adds none.</summary>
        public virtual void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
        }

        public void UpdateTitle() => this.RaisePropertyChanged(nameof(this.Title));

        /// <summary>Copies this step's children into the copy.</summary>
        protected void CopyChildren(Node copy)
        {
            copy.Children.Clear();
            foreach (Node child in this.Children)
            {
                copy.Children.Add(child.CopyNode());
            }
        }
    }
}
