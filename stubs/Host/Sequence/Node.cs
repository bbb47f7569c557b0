// Stand-in for the host's sequence model (PrisaDex.MCSPlatform.Models, MCSPlatformCommon.Models): steps, the
// devices they name, and the sequence that is saved with the DataContract serializer.
namespace MCSPlatformCommon.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;

    /// <summary>A device a step names: its name, and the driver while that device is present.</summary>
    [DataContract(Namespace = "")]
    public class DeviceInfo
    {
        public DeviceInfo()
        {
        }

        public DeviceInfo(IDriver device)
        {
            this.Device = device;
            this.Name = device.Name;
            this.DriverName = device.DriverName;
            this.DeviceSettings = device.Settings;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DriverName { get; set; }

        [IgnoreDataMember]
        public IDriver Device { get; set; }

        /// <summary>The settings of the named device in the active configuration.</summary>
        [IgnoreDataMember]
        public DeviceSettings DeviceSettings { get; set; }

        /// <summary>The named device is not present.</summary>
        public bool Invalid => this.Device == null;

        public bool Matches(DeviceInfo other) => other != null && other.Name == this.Name && other.DriverName == this.DriverName;

        public DeviceInfo Copy() => (DeviceInfo)this.MemberwiseClone();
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
    using PrisaDex.MLInfrastructure.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using Prism.Mvvm;

    /// <summary>A step of a sequence: it validates itself and writes its part of the script.</summary>
    [DataContract(Namespace = "")]
    public abstract class Node : ModelBase
    {
        private string name;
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

        [DataMember]
        public bool Pinned { get; set; }

        /// <summary>The palette entry's arguments for this step, set when the step is created.</summary>
        public virtual object[] NodeParameters { get; set; }

        /// <summary>The group of steps whose script and results the step belongs to.</summary>
        public Guid ScriptGroupId { get; set; }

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

        public abstract Node CopyNode();

        public override IEnumerable<ValidationFailure> GetAllErrors() => base.GetAllErrors().Concat(this.ChildModels.SelectMany(c => c.GetAllErrors()));

        /// <summary>The title shows the step's settings; a setting that appears in it calls this.</summary>
        protected void UpdateTitle() => this.RaisePropertyChanged(nameof(this.Title));

        /// <summary>The step's devices, and any other device the step uses.</summary>
        protected virtual DeviceMetadataCollection GetAggregatedDeviceMetadata()
        {
            var devices = new DeviceMetadataCollection();
            devices.AddRange(this.DeviceMetadata);
            return devices;
        }

        /// <summary>Copies what every step shares: identity, name and pin.</summary>
        protected virtual void CopyHelper(Node copy)
        {
            copy.Id = this.Id;
            copy.Name = this.Name;
            copy.Pinned = this.Pinned;
        }

        public virtual bool Equals(Node model) => model != null && model.GetType() == this.GetType() && model.Name == this.Name;

        public abstract void BuildScript(IScriptBuilder scriptBuilder);
    }
}
