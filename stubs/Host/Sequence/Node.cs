// Stand-in for the host's sequence model (PrisaDex.MCSPlatform.Models, MCSPlatformCommon.Models): steps, the
// devices they name, and the sequence that is saved with the DataContract serializer.
namespace MCSPlatformCommon.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using MCSPlatformCommon.Drivers;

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
    using MCSPlatformCommon.Models;
    using PrisaDex.MLInfrastructure.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using Prism.Mvvm;

    /// <summary>A step of a sequence: it validates itself and writes its part of the script.</summary>
    [DataContract(Namespace = "")]
    public abstract class Node : ModelBase
    {
        private string name;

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

        public virtual string Title => this.Name;

        public object Icon { get; set; }

        public bool IsBranchNode { get; set; }

        /// <summary>The step's place in the sequence, e.g. 1.2.</summary>
        public string CurrentAddress { get; set; } = "1";

        public string ScriptFriendlyAddress => this.CurrentAddress.Replace('.', '_');

        public virtual bool CanDelete => true;

        public abstract Node CopyNode();

        public virtual bool Equals(Node model) => model != null && model.GetType() == this.GetType() && model.Name == this.Name;

        public abstract void BuildScript(IScriptBuilder scriptBuilder);
    }
}
