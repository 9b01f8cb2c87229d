/*
 * Declares the managed entry points of a native library that drives an ECG signal generator, so C#
 * code can call it through platform invoke. Each extern method maps one-to-one onto an export of
 * the same name in the DLL and uses the cdecl convention, so the caller clears the stack after
 * each call. Setting up the device, reading and writing licence data, choosing waveforms and
 * tuning signal parameters all go straight to native code; the class keeps no state of its own.
 * The Default constants give starting values whose types match the matching Set methods.
 */
using System;
using System.Runtime.InteropServices;

namespace FenvoVio
{
    /// <summary>
    /// Has no access modifier, so it is internal to the assembly. The library is located and loaded
    /// on the first call to any of these methods, not when the class is loaded. A missing DLL
    /// raises DllNotFoundException at that first call, and a missing export raises
    /// EntryPointNotFoundException.
    /// </summary>
    class SECG_SDK
    {
        #region Constants

        /// <summary>
        /// Every DllImport below uses this bare file name, so the library is found through the
        /// normal Windows DLL search path rather than a fixed folder.
        /// </summary>
        const string DllFilePath = "SECG40x86.dll";

        /// <summary>
        /// The Default values are typed to match the Set method they pair with, so they can be
        /// passed without casts; for example SetAmplitude takes a double, and so does
        /// DefaultAmplitude.
        /// </summary>
        public const double DefaultAmplitude = 1.0;
        public const double DefaultFrequency = 1.0;
        /// <summary>
        /// An int, matching the int parameter of SetDCOffset and the int returned by GetDCOffset.
        /// </summary>
        public const int DefaultDCOffset = 0;
        public const double DefaultPulseWidth = 100.0;
        public const double DefaultQRSDuration = 100.0;
        public const double DefaultTWave = 0.2;
        public const double DefaultPacingAmplitude = 0.0;
        public const double DefaultPacingDuration = 2.0;
        /// <summary>
        /// Declared as int while SetPacingRate takes a uint. C# converts a non-negative constant
        /// such as 60 to uint implicitly, so no cast is needed.
        /// </summary>
        public const int DefaultPacingRate = 60;
        /// <summary>
        /// Already a uint, which matches SetOvershootTimeConstant and GetOvershootTimeConstant.
        /// </summary>
        public const uint DefaultOvershootTimeConstant = 0;
        public const double DefaultPacingOvershootAmp = 0.0;
        /// <summary>
        /// Passed as the amp argument of SetECG2_27_Noise, together with one of the
        /// ECG2_27_NoiseFreq_E values.
        /// </summary>
        public const double DefaultECG2_27_NoiseAmp = 0.1;
        /// <summary>
        /// Paired with the next constant as the amp and freq arguments of SetDynamicRangeTest.
        /// </summary>
        public const double DefaultDynamicRangeTestAmp = 1.0;
        public const double DefaultDynamicRangeTestFreq = 40.0;
        /// <summary>
        /// These three fill the startFreq, stopFreq and duration arguments of SetFreqScanSine in
        /// that order, for example SetFreqScanSine(true, 0.67, 150.0, 30).
        /// </summary>
        public const double DefaultScanSineStartFreq = 0.67;
        public const double DefaultScanSineStopFreq = 150.0;
        public const int DefaultScanSineDuration = 30;

        #endregion
        #region Methods

        // Support Func
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.LPStr )]
        public static extern string GetSDKVersion ( );

        /// <summary>
        /// Takes a raw function pointer, for example from Marshal.GetFunctionPointerForDelegate.
        /// The delegate behind it must stay referenced for as long as the native side may call it,
        /// or the garbage collector can reclaim it.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void RegistConnectCB ( IntPtr cb );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void SpecifyCOMPort ( int portNum );

        /// <summary>
        /// Return values marked I1 are read as a single byte, where zero means false. Without this
        /// attribute, bool returns would be marshalled as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool InitSECG ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void ResetSECG ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void ResetSECG_AllLeadOff ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void CloseSECG ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool IsConnected ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool TriggerDeviceChanged ( );

        /// <summary>
        /// This and the other IntPtr getters hand back the native pointer unchanged. The marshaler
        /// neither copies nor frees what it points to, so the caller reads it with a Marshal method
        /// such as PtrToStringAnsi.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern IntPtr GetUSBPort ( );

        /// <summary>
        /// Unlike the IntPtr getters, the LPStr return is turned into a managed string by the
        /// marshaler, which reads the native text as a null-terminated ANSI string.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.LPStr )]
        public static extern string GetSerialNo ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern IntPtr GetHWInfo ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern IntPtr GetFWVersion ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern IntPtr GetHWVersion ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern IntPtr GetLicenseKey ( );

        /// <summary>
        /// The key array goes by ref, and len and offset are passed next to it as plain ints, so
        /// the managed side does no range check on them.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void WriteLicenseKey ( ref byte[ ] key, int len, int offset );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool CheckoutLicenseFeature1 ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool CheckoutLicenseFeature2 ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool CheckoutLicenseFeature3 ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern IntPtr GetHardwareID ( );

        /// <summary>
        /// With no CharSet given, the key string goes out as a null-terminated ANSI copy.
        /// LoadECGtxt and LoadECGbin at the end send wide strings instead.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool ActiveLicenseKey ( string key );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int GetAD ( );

        /// <summary>
        /// Registered the same way as RegistConnectCB: a pointer obtained from a delegate, which
        /// must be kept referenced while it is in use.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void RegisterTimeAmpCB ( IntPtr cb );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void RegisterPacingTimeAmpCB ( IntPtr cb );

        // ECG2_0 Function

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetSpecialWave227 ( SpecialWave227 spec );

        /// <summary>
        /// The struct is returned by value, so its managed layout must match the native definition
        /// field for field, or the values read back will be shifted.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern SpecialWave227 GetSpecialWave227 ( );

        /// <summary>
        /// The struct is passed by value, so its fields are copied onto the native stack for this
        /// call only.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetSpecialWave251 ( SpecialWave251 spec );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern SpecialWave251 GetSpecialWave251 ( );

        /// <summary>
        /// The enum crosses the boundary as its underlying integer, so its numeric values must
        /// match the native constants.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetOutputFunc ( OutputFunction func );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern OutputFunction GetOutputFunc ( );

        /// <summary>
        /// The Set methods return an int status whose meaning is set by the native library; this
        /// class passes it back unchecked.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetAmplitude ( double amp );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetAmplitude ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetFrequency ( double freq );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetFrequency ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetDCOffset ( int setting );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int GetDCOffset ( );

        /// <summary>
        /// The bool parameter has no MarshalAs, so it is sent as a four-byte Win32 BOOL. The
        /// matching getter reads a one-byte result.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetDCOffsetVariableMode ( bool OnOff );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetDCOffsetVariableMode ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetDCOffsetCommonMode ( bool OnOff );

        /// <summary>
        /// Both spellings are bound as separate exports with the same signature; each resolves on
        /// its own when first called.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetDCOffsetCommoneMode ( bool OnOff );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetDCOffsetCommonMode ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetDCOffsetCommoneMode ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetPulseWidth ( double width );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetPulseWidth ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetInputImpedanceMode ( bool OnOff );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetInputImpedanceMode ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetPacingPulseMode ( PacingPulse_E mode );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern PacingPulse_E GetPacingPulseMode ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetQRSDuration ( double time );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetQRSDuration ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetTWave ( double amp );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetTWave ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetPacingAmplitude ( double amp );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetPacingAmplitude ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetPacingDuration ( double time );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetPacingDuration ( );

        /// <summary>
        /// Takes a uint, so a negative rate cannot be passed without an explicit cast.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetPacingRate ( uint BPM );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern uint GetPacingRate ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetOvershootTimeConstant ( uint time );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern uint GetOvershootTimeConstant ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetPacingOvershootAmp ( double amp );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetPacingOvershootAmp ( );

        /// <summary>
        /// Sets a single lead per call: the enum picks the lead and OnOff turns it on or off.
        /// GetOutputLead queries one lead the same way.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetOutputLead ( OutputLead_E lead, bool OnOff );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetOutputLead ( OutputLead_E lead );

        /// <summary>
        /// Another callback registration; the same rule on keeping the delegate referenced applies.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void RegisterSyncFreqCB ( IntPtr cb );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetBaselineResetTest ( BaselineReset_E mode );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern BaselineReset_E GetBaselineResetTest ( );

        /// <summary>
        /// Frequency and amplitude are set in one call, but there are two getters to read them back
        /// separately.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetECG2_27_Noise ( ECG2_27_NoiseFreq_E freq, double amp );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern ECG2_27_NoiseFreq_E GetECG2_27_NoiseFreq ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetECG2_27_NoiseAmp ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetECG2_27_AAMIDriftTest ( bool enableDriftTest );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetECG2_27_AAMIDriftTest ( );

        /// <summary>
        /// Turns the test on or off and sets its amplitude and frequency together;
        /// DefaultDynamicRangeTestAmp and DefaultDynamicRangeTestFreq fit the last two arguments.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetDynamicRangeTest ( bool OnOff, double amp, double freq );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetDynamicRangeTest ( bool OnOff );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetDynamicRangeTestAmp ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetDynamicRangeTestFreq ( );

        // ECG2_1 Function

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern void RegisterSyncMainFuncCB ( IntPtr cb );

        /// <summary>
        /// Sets the switch, the start and stop frequencies and the duration in one call, while each
        /// has its own getter below.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetFreqScanSine ( bool OnOff, double startFreq, double stopFreq, int duration );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetFreqScanSine ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetFreqScanSineStartFreq ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern double GetFreqScanSineStopFreq ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int GetFreqScanSineDuration ( );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        public static extern int SetFreqScanECG ( bool OnOff );

        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs ( UnmanagedType.I1 )]
        public static extern bool GetFreqScanECG ( );

        /// <summary>
        /// CharSet.Unicode sends the file path as a UTF-16 string, so paths with characters outside
        /// the ANSI code page get through unchanged.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode )]
        public static extern int LoadECGtxt ( string file );

        /// <summary>
        /// Uses the same wide-string marshalling as LoadECGtxt and returns the library's int status
        /// unchanged.
        /// </summary>
        [DllImport ( DllFilePath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode )]
        public static extern int LoadECGbin ( string file );


        #endregion
    }
}
