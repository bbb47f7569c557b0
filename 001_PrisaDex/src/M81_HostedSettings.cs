using System;
using System.Collections.Generic;
using FluentValidation;
using FluentValidation.Results;
using Ivi.Visa;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Settings;

using System.Runtime.Serialization;
using System.Linq;

namespace PrisaDex
{
    /// <summary>
    /// Channel rules apply only when the module is picked by channel. The module-name rule applies
    /// only when it is referenced by name.
    /// </summary>
    public class M81HostedSettingsValidator : FluentValidator<M81HostedSettings>
    {
        public const string EmptyChannelMessage = "The channel must not be blank.";
        public const string EmptyModuleNameMessage = "The module name must not be blank.";
        public const string DuplicateChannelMessage = "More than one module is on the same channel.";

        public M81HostedSettingsValidator()
        {
            Include(new HostedSettingsValidator());

            RuleFor(hs => hs.SelectedChannelName)
                .NotEmpty()
                .When(hs => !hs.IsReferencedByModuleName)
                .WithMessage(EmptyChannelMessage);

            RuleFor(hs => hs.SelectedChannelName)
                .Custom((channelName, context) =>
                {
                    // HasDuplicates is set by CheckForSiblingConflicts, so this rule only reflects
                    // the most recent sibling check.
                    if (context.InstanceToValidate.HasDuplicates)
                    {
                        var message = new ValidationFailure("SelectedChannelName", DuplicateChannelMessage);
                        context.AddFailure(message);
                    }
                })
                .When(hs => !hs.IsReferencedByModuleName);

            RuleFor(hs => hs.ModuleName)
                .NotEmpty()
                .When(hs => hs.IsReferencedByModuleName)
                .WithMessage(EmptyModuleNameMessage);
        }
    }

    /// <summary>
    /// Namespace is empty so the serialized element names carry no contract namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81HostedSettings : HostedSettings
    {
        private readonly M81HostedSettingsValidator validator;
        private string selectedChannelName;
        private bool isReferencedByModuleName;
        private string moduleName;
        private ModuleType moduleType;

        public M81HostedSettings()
        {
            // Created before any property setter runs, so ValidateModel is never called with no
            // validator from these constructors.
            validator = new M81HostedSettingsValidator();
            Channels = new Dictionary<string, int>();

            Name = "Hosted";
            // ModuleType is not set here, so Channels stays empty until ModuleType is assigned.
            moduleName = "Module 1";
        }

        public M81HostedSettings(M81HostedSettings source) : base(source)
        {
            validator = new M81HostedSettingsValidator();
            Channels = new Dictionary<string, int>();

            // Runs after base(source), so the values copied here override whatever the base
            // constructor copied.
            Initialize(source);
        }

        public IEnumerable<string> ChannelNames => Channels.Keys.ToList();

        public int Channel
        {
            get
            {
                // Also throws when SelectedChannelName is null. Dictionary.ContainsKey rejects a
                // null key with ArgumentNullException.
                if (!Channels.ContainsKey(SelectedChannelName))
                {
                    throw new ArgumentException("SelectedChannelName is not a valid channel name.");
                }

                return Channels[selectedChannelName];
            }
        }

        [DataMember]
        public ModuleType ModuleType
        {
            get => moduleType;
            set
            {
                // InitializeChannels runs even when the value is unchanged. Any assignment,
                // including deserialization, resets SelectedChannelName to the first channel, so
                // set ModuleType before SelectedChannelName.
                if (SetProperty(ref moduleType, value)) ValidateModel();
                InitializeChannels();
            }
        }

        [DataMember]
        public string SelectedChannelName
        {
            get => selectedChannelName;
            set
            {
                if (SetProperty(ref selectedChannelName, value))
                {
                    // A channel change can create or clear a duplicate on other modules, so
                    // siblings are rechecked before this instance is validated.
                    CheckAllSiblingsForConflicts();
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Example: "Source 2" becomes host name + ":S2". This throws if SelectedChannelName is
        /// null.
        /// </summary>
        public override string FullHostName => HostDeviceName + ":" + SelectedChannelName.Replace("Source ", "S").Replace("Measure ", "M");

        [DataMember]
        public bool IsReferencedByModuleName
        {
            get => isReferencedByModuleName;
            set
            {
                if (SetProperty(ref isReferencedByModuleName, value)) ValidateModel();
            }
        }

        [DataMember]
        public string ModuleName
        {
            get => moduleName;
            set
            {
                if (SetProperty(ref moduleName, value)) ValidateModel();
            }
        }

        public override string SettingsViewName => "M81HostedSettingsView";

        public override string ConnectionString => string.Empty;

        protected Dictionary<string, int> Channels { get; private set; }

        public override void ConfigureSession(IMessageBasedSession session)
        {
            throw new NotSupportedException();
        }

        public override InterfaceSettings Copy() => new M81HostedSettings(this);

        public override bool Equals(object other)
        {
            // The cast assumes base.Equals already rejected objects that are not
            // M81HostedSettings. GetHashCode stays base-only, so equal objects still share a hash.
            return base.Equals(other) && Equals((M81HostedSettings)other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        protected override void CheckForSiblingConflicts()
        {
            if (Siblings == null)
            {
                HasDuplicates = false;
                return;
            }

            // The list of siblings includes this instance, which always conflicts with itself.
            // That is why the count must exceed one to mean a duplicate.
            var duplicateCount = Siblings.Count(hs => (hs is M81HostedSettings settings) 
                                                      && (settings.HasSiblingConflicts(this) || HasSiblingConflicts(settings)));

            // This will count the instance being tested.
            HasDuplicates = duplicateCount > 1;
        }

        protected virtual bool HasSiblingConflicts(M81HostedSettings other)
        {
            // Two modules conflict only on the same host device and the same channel name. Source
            // 1 and Measure 1 never conflict.
            return other.HostDeviceName == HostDeviceName &&
                   other.SelectedChannelName == SelectedChannelName;
        }

        protected override ValidationResult Validate()
        {
            // Returns an empty, valid result if validation runs before the validator field is set,
            // for example from base-class construction.
            return validator?.Validate(this) ?? new ValidationResult();
        }

        private bool Equals(M81HostedSettings other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return HostDeviceType == other.HostDeviceType &&
                   HostDeviceName == other.HostDeviceName &&
                   HostDeviceHashCode == other.HostDeviceHashCode &&
                   IsReferencedByModuleName == other.IsReferencedByModuleName &&
                   SelectedChannelName == other.SelectedChannelName &&
                   ModuleName == other.ModuleName &&
                   moduleType == other.moduleType;
        }

        private void InitializeChannels()
        {
            Channels.Clear();

            switch (ModuleType)
            {
                case ModuleType.Source:
                    Channels.Add("Source 1", 1);
                    Channels.Add("Source 2", 2);
                    Channels.Add("Source 3", 3);
                    break;
                case ModuleType.Measure:
                    Channels.Add("Measure 1", 1);
                    Channels.Add("Measure 2", 2);
                    Channels.Add("Measure 3", 3);
                    break;
                default:
                    // A ModuleType other than Source or Measure throws, and this happens from
                    // inside the ModuleType setter.
                    throw new ArgumentOutOfRangeException();
            }

            // Example: choosing Measure selects "Measure 1" and re-runs the sibling check through
            // the setter.
            SelectedChannelName = Channels.First().Key;
        }

        /// <summary>
        /// Loading runs no constructor but sets ModuleType, whose setter fills the channels.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) => Channels = new Dictionary<string, int>();

        private void Initialize(M81HostedSettings source)
        {
            Name = source.Name;
            // Assigned to the field so that InitializeChannels does not run and reset the channel
            // copied below.
            moduleType = source.moduleType;
            HostDeviceType = source.HostDeviceType;
            HostDeviceName = source.HostDeviceName;
            HostDeviceHashCode = source.HostDeviceHashCode;
            IsReferencedByModuleName = source.IsReferencedByModuleName;
            SelectedChannelName = source.SelectedChannelName;
            ModuleName = source.ModuleName;

            Channels.Clear();
            // Channels is copied last, replacing any entries, so Channel resolves the same names
            // as the source.
            foreach (var channel in source.Channels)
            {
                Channels.Add(channel.Key, channel.Value);
            }
        }
    }
}
