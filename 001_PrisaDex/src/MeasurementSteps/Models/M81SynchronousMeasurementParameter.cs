using System;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;
using PrisaDex.Sources;

namespace PrisaDex.MeasurementSteps.Models
{
    /// <summary>
    /// Describes measurement parameters that M81 Source Measurement System driver module would save during swept measurement.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81SynchronousMeasurementParameter : ModelBase
    {
        private M81SynchronousMeasurementParameterValidator validator;
        private string channel;
        private string mnemonic;
        private string caption;
        private bool isMeasureChannel;
        private readonly int hashCode = UniqueIdService.GetNextId("M81SynchronousMeasurementParameter");

        /// <summary>
        /// Initializes a new instance of the <see cref="M81SynchronousMeasurementParameter"/> class.
        /// </summary>
        public M81SynchronousMeasurementParameter() : this("SAM", SourceChannel.S1.ToString())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="M81SynchronousMeasurementParameter"/> class with specified mnemonic and channel
        /// </summary>
        public M81SynchronousMeasurementParameter(string mnemonic, string channel)
        {
            validator = new M81SynchronousMeasurementParameterValidator();
            // Channel is set before Mnemonic so IsMeasureChannel is derived before validation sees
            // the mnemonic.
            Channel = channel;
            Mnemonic = mnemonic;
        }

        /// <summary>
        /// M81 channel
        /// </summary>
        [DataMember]
        public string Channel
        {
            get => channel;
            set
            {
                if (SetProperty(ref channel, value))
                {
                    // Any channel whose name begins with "M" counts as a measure channel; all
                    // others are treated as source channels. Channel must not be null here, or
                    // StartsWith throws.
                    IsMeasureChannel = Channel.StartsWith("M");
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Value mnemonic
        /// </summary>
        [DataMember]
        public string Mnemonic
        {
            get => mnemonic;
            set
            {
                if (SetProperty(ref mnemonic, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Value caption displayed on the saving file headers
        /// </summary>
        [DataMember]
        public string Caption
        {
            get => caption;
            set
            {
                if (SetProperty(ref caption, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Indicates if the <see cref="Channel"/> property is Measurement or Source channel
        /// </summary>
        public bool IsMeasureChannel
        {
            get => isMeasureChannel;
            set
            {
                if (SetProperty(ref isMeasureChannel, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Maps the viewmodel to M81 stream data item
        /// </summary>
        /// <returns>Stream data item</returns>
        /// <exception cref="ArgumentException">Thrown if <see cref="Channel"/> is not supported</exception>
        public StreamDataItem ToStreamDataItem()
        {
            // Only the second character is used as the channel number, e.g. "S1" gives 1. A
            // channel shorter than two characters throws ArgumentOutOfRangeException from
            // Substring, outside the try block.
            var channelNumber = Channel.Substring(1, 1);
            try
            {
                // A non-numeric second character raises FormatException, rethrown below as
                // ArgumentException with the original kept as inner exception.
                return new StreamDataItem(Mnemonic, ushort.Parse(channelNumber)) { Caption = Caption };
            }
            catch (FormatException e)
            {
                throw new ArgumentException($"Channel {Channel} not supported", e);
            }
        }

        /// <summary>
        /// Checks for equality with another M81SynchronousMeasurementParameter object
        /// </summary>
        /// <param name="other">The other object to compare with.</param>
        /// <returns>true if equal, false if not equal</returns>
        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other.GetType() != GetType())
            {
                return false;
            }

            var otherParameter = (M81SynchronousMeasurementParameter)other;
            // IsMeasureChannel is left out because it is derived from Channel.
            return Channel == otherParameter.Channel && Mnemonic == otherParameter .Mnemonic && Caption == otherParameter.Caption;
        }

        /// <summary>
        /// Checks for equality with another M81SynchronousMeasurementParameter object
        /// </summary>
        /// <param name="other">The other object to compare with.</param>
        /// <returns>true if equal, false if not equal</returns>
        public bool Equals(M81SynchronousMeasurementParameter other)
        {
            return Equals(other as object);
        }

        /// <summary>
        /// Override GetHashCode, so the class can be used in the hash-driven dictionaries
        /// </summary>
        /// <returns>Hash</returns>
        public override int GetHashCode()
        {
            // A fixed per-instance id, so equal parameters do not share a hash code.
            return hashCode;
        }

        /// <summary>
        /// Performs model validation by M81SynchronousMeasurementParameterValidator validator.
        /// </summary>
        /// <returns>ValidationResult object.</returns>
        protected override ValidationResult Validate()
        {
            return validator?.Validate(this) ?? new ValidationResult();
        }

        /// <summary>
        /// Loading runs no constructor, so the validator is created once the loaded members are set; while they are
        /// set the channel may still be missing, which the validator's rules do not allow for.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            validator = new M81SynchronousMeasurementParameterValidator();
        }
    }
}
