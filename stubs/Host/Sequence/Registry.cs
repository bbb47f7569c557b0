// Stand-in for the host's step palette and sequence file (PrisaDex.MCSPlatform.Sequence.*): what modules register,
// and a sequence saved and loaded with the DataContract serializer and the registered known types.
namespace PrisaDex.MCSPlatform.Sequence.Enums
{
    public enum NodeCategory
    {
        Action,
        Configuration,
        Measurement,
        MeasuringAndSourcing,
        Loop,
        InstructionAndControl,
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml;
    using MCSPlatformCommon.Drivers;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Enums;
    using PrisaDex.MLInfrastructure;
    using Prism.Ioc;

    /// <summary>A palette entry: the step type and the parameters the palette hands the step it makes.</summary>
    public class StepNodeInfo
    {
        public StepNodeInfo(Type nodeType, NodeCategory category, string name, string description, string groupName = null, string subGroupName = null, object iconImage = null)
            : this(nodeType, null, category, name, description, groupName, subGroupName, iconImage)
        {
        }

        public StepNodeInfo(Type nodeType, object[] nodeParameters, NodeCategory category, string name, string description, string groupName = null, string subGroupName = null, object iconImage = null)
        {
            this.NodeType = nodeType;
            this.NodeParameters = nodeParameters;
            this.Name = name;
        }

        public Type NodeType { get; }

        public object[] NodeParameters { get; }

        public string Name { get; }

        /// <summary>Creates the step as the palette does: the step's parameterless constructor, then the entry's parameters.</summary>
        public Node CreateNode()
        {
            var node = (Node)Activator.CreateInstance(this.NodeType);
            node.NodeParameters = this.NodeParameters;
            return node;
        }
    }

    [CollectionDataContract(Namespace = "")]
    public class NodeList : List<Node>
    {
    }

    /// <summary>A saved sequence.</summary>
    [DataContract(Namespace = "")]
    public class ProfileSequence
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public NodeList Nodes { get; set; } = new NodeList();

        public void Save(Stream stream)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                CreateSerializer().WriteObject(writer, this);
            }
        }

        public static ProfileSequence Load(Stream stream) => (ProfileSequence)CreateSerializer().ReadObject(stream);

        private static DataContractSerializer CreateSerializer()
        {
            var known = new List<Type>(SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            known.AddRange(SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
            known.AddRange(DriverSettingsTypes());
            return new DataContractSerializer(typeof(ProfileSequence), known);
        }

        /// <summary>The registered drivers' settings and their interfaces' settings, which configuration steps hold.</summary>
        private static IEnumerable<Type> DriverSettingsTypes()
        {
            if (ContainerLocator.Container?.IsRegistered<IDriverRegistry>() != true)
            {
                return new Type[0];
            }

            return ContainerLocator.Container.Resolve<IDriverRegistry>().Drivers.Select(driver => driver.GetDefaultSettings())
                .SelectMany(settings => settings.SupportedInterfaces.Select(i => i.GetType()).Prepend(settings.GetType())).Distinct().ToList();
        }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    using System.Collections.Generic;
    using PrisaDex.MCSPlatform.Sequence.Models;

    public interface IGeneratedSequenceNodeRegistry
    {
        IReadOnlyDictionary<string, object> Groups { get; }

        IReadOnlyList<StepNodeInfo> Nodes { get; }

        void AddGroup(string groupName, object groupImage);

        void Register(StepNodeInfo nodeInfo);
    }
}
