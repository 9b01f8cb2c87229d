/*
 * Defines integer-backed enumerations for simulator output leads, waveform functions,
 * special-waveform configuration indexes, noise frequency, pacing pulse mode and baseline reset
 * settings; where no value is written, a member's number comes from its position, so declaration
 * order matters.
 */
namespace FenvoVio
{
    /// <summary>
    /// Leads take implicit values by position, Lead_RA = 0 through Lead_V6 = 8, so inserting or
    /// reordering members shifts every later number.
    /// </summary>
    public enum OutputLead_E : int
    {
        Lead_RA,
        Lead_LA,
        Lead_LL,
        Lead_V1,
        Lead_V2,
        Lead_V3,
        Lead_V4,
        Lead_V5,
        Lead_V6
    }

    /// <summary>
    /// OutputFunction
    /// </summary>
    public enum OutputFunction : int
    {
        /// <summary>
        /// Only Output_Off is pinned; the rest count up from it, for example Output_Sine = 1 and
        /// Output_InputDynamicRange = 14.
        /// </summary>
        Output_Off = 0,
        Output_Sine,
        Output_Triangle,
        Output_Square,
        Output_RectanglePulse,
        Output_TrianglePulse,
        Output_Exponential,
        Output_ECG2_27,
        Output_IEC227W,
        Output_IEC251W,
        Output_JJG1041,
        Output_JJG1041_HR,
        Output_JJG_Hysteresis,
        Output_ECG_File,
        Output_InputDynamicRange
    }

    /// <summary>
    /// Special waveform 227 configuration index define
    /// </summary>
    public enum SpecialWave227 : int
    {
        /// <summary>
        /// Values run 0 to 9 by position, and each x2 or d2 variant is its own index.
        /// </summary>
        IEC227W_3A_A1 = 0,
        IEC227W_3B_A2,
        IEC227W_3C_A3,
        IEC227W_3D_A4,
        IEC227W_4A_B1,
        IEC227W_4A_B1x2,
        IEC227W_4A_B1d2,
        IEC227W_4B_B2,
        IEC227W_4B_B2x2,
        IEC227W_4B_B2d2
    }

    /// <summary>
    /// Special waveform 251 configuration index define
    /// </summary>
    public enum SpecialWave251 : int
    {
        IEC251W_1 = 0,
        IEC251W_2,
        IEC251W_3,
        IEC251W_4,
        /// <summary>
        /// These are positional indexes, not the numbers in the names: IEC251W_6 is 4, IEC251W_10
        /// is 5 and CAL40000 is 15.
        /// </summary>
        IEC251W_6,
        IEC251W_10,
        CAL20002,
        CAL20100,
        CAL20110,
        CAL20160,
        CAL20200,
        CAL20210,
        CAL20260,
        CAL20500,
        CAL20502,
        CAL40000
    }

    /// <summary>
    /// This enum and the two after it give every member an explicit value, so their numbers stay
    /// fixed if members are reordered.
    /// </summary>
    public enum ECG2_27_NoiseFreq_E : int
    {
        Noise_None = 0,
        Noise_50Hz = 1,
        Noise_60Hz = 2
    }

    public enum PacingPulse_E : int
    {
        SinglePulse = 0,
        DoublePulse_150ms = 1,
        DoublePulse_250ms = 2
    }

    public enum BaselineReset_E : int
    {
        Baseline_Off = 0,
        Baseline_50Hz = 1,
        Baseline_60Hz = 2,
        Baseline_80Hz = 3,
        Baseline_100Hz = 4
    }
}
