/*
 * Converts the display-mode enum to and from its command mnemonics. ToScpi emits the full
 * mnemonic, while FromScpi matches only the first three characters of a reply, so TRMS, RRMS and
 * RECT are recognised by their first three letters.
 */
using System;

namespace PrisaDex;

public static class M81MeasureDisplayModeExtensions
{
    public static string ToScpi(this M81MeasureDisplayMode mode)
    {
        switch (mode)
        {
            case M81MeasureDisplayMode.Default: return "DEF";
            case M81MeasureDisplayMode.DC: return "DC";
            case M81MeasureDisplayMode.RelativeDC: return "RDC";
            case M81MeasureDisplayMode.Resistance: return "RES";
            case M81MeasureDisplayMode.PeakToPeak: return "PTP";
            case M81MeasureDisplayMode.TotalRMS: return "TRMS";
            case M81MeasureDisplayMode.RelativeRMS: return "RRMS";
            case M81MeasureDisplayMode.Polar: return "POL";
            case M81MeasureDisplayMode.Rectangular: return "RECT";
            // Unlisted enum values throw rather than send an unknown mnemonic.
            default: throw new NotImplementedException("Missing Display Mode");
        }
    }

    public static M81MeasureDisplayMode FromScpi(string scpiResponse)
    {
        // Pads the reply to at least three characters, keeps exactly three, upper-cases them, then
        // drops the padding: "trms\n" becomes "TRM", and "dc" becomes "DC " and then "DC". A null
        // reply throws here.
        var trimmedResponse = scpiResponse
            .PadRight(3)
            .Substring(0, 3)
            .ToUpperInvariant()
            .TrimEnd();

        switch (trimmedResponse)
        {
            case "DEF": return M81MeasureDisplayMode.Default;
            case "DC": return M81MeasureDisplayMode.DC;
            case "RDC": return M81MeasureDisplayMode.RelativeDC;
            case "RES": return M81MeasureDisplayMode.Resistance;
            case "PTP": return M81MeasureDisplayMode.PeakToPeak;
            case "TRM": return M81MeasureDisplayMode.TotalRMS;
            case "RRM": return M81MeasureDisplayMode.RelativeRMS;
            case "POL": return M81MeasureDisplayMode.Polar;
            case "REC": return M81MeasureDisplayMode.Rectangular;
            default: throw new NotImplementedException("Missing Display Mode");
        }
    }
}
