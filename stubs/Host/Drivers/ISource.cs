// Stand-in for the host's source contract (MCSPlatformCommon.Drivers): what the general steps need of any source.
namespace MCSPlatformCommon.Drivers
{
    using System.Collections.Generic;

    public interface ISource
    {
        string Name { get; }

        bool Connected { get; set; }

        bool IsAcSupported { get; }

        bool IsCurrentSource { get; }

        bool IsVoltageSource { get; }

        List<SourceShape> AvailableSourceShapes { get; }

        SourceMode SourceMode { get; set; }

        SourceShape Shape { get; set; }

        AcValueMode AcValueMode { get; set; }

        double CurrentAmplitude { get; set; }

        double VoltageAmplitude { get; set; }

        double CurrentDcOffset { get; set; }

        double VoltageDcOffset { get; set; }

        double Frequency { get; set; }

        double Phase { get; set; }

        bool OutputEnabled { get; set; }

        double MaxCurrent { get; }

        double MaxVoltage { get; }

        double MinFrequency { get; }

        double MaxFrequency { get; }

        bool InCompliance { get; }

        double ComplianceLimit { get; set; }

        bool DisableOnCompliance { get; set; }

        // The output methods have default implementations: a source that can't output a form need not implement it.

        /// <summary>Outputs a DC current.</summary>
        void Current(double currentInAmps) => throw new System.NotSupportedException($"{this.Name} can't output a DC current.");

        /// <summary>Outputs an AC current.</summary>
        void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees) => throw new System.NotSupportedException($"{this.Name} can't output an AC current.");

        /// <summary>Outputs a DC voltage.</summary>
        void Voltage(double voltageInVolts) => throw new System.NotSupportedException($"{this.Name} can't output a DC voltage.");

        /// <summary>Outputs an AC voltage.</summary>
        void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees) => throw new System.NotSupportedException($"{this.Name} can't output an AC voltage.");
    }
}
