/*
 * Tests SECG_SDK with xunit, one feature per test, mostly by connecting with InitSECG, setting
 * values and reading them back. Callback tests hand native code function pointers made by Keep,
 * which holds each delegate in the kept list for the test's lifetime. Collect registers a
 * time/amplitude callback, waits for a number of ticks and registers IntPtr.Zero again. Dispose
 * runs after each test, closes the device and clears the connect, frequency and main-function
 * callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace FenvoVio
{
    // One test a job, through SECG_SDK and the stand-in. The device is one per process, so every test is in
    // this one class, which xunit runs one test at a time.
    public class SECG_SDKTests : IDisposable
    {
        /// <summary>
        /// Each delegate mirrors the two-argument or one-argument shape of a native callback; cdecl
        /// sets how the native side calls the pointer.
        /// </summary>
        [UnmanagedFunctionPointer ( CallingConvention.Cdecl )]
        delegate void ConnectCallback ( bool connected );

        [UnmanagedFunctionPointer ( CallingConvention.Cdecl )]
        delegate void MainFuncCallback ( OutputFunction func );

        [UnmanagedFunctionPointer ( CallingConvention.Cdecl )]
        delegate void FreqCallback ( double freq );

        [UnmanagedFunctionPointer ( CallingConvention.Cdecl )]
        delegate void TimeAmpCallback ( double time, double amp );

        /// <summary>
        /// xunit builds a new instance for each test, so these references keep that test's
        /// delegates from being collected while their pointers are registered.
        /// </summary>
        readonly List<Delegate> kept = new List<Delegate> ( );

        IntPtr Keep ( Delegate callback )
        {
            kept.Add ( callback );
            return Marshal.GetFunctionPointerForDelegate ( callback );
        }

        /// <summary>
        /// Time/amplitude and pacing callbacks are cleared inside Collect, so only these three are
        /// cleared here.
        /// </summary>
        public void Dispose ( )
        {
            SECG_SDK.CloseSECG ( );
            SECG_SDK.RegistConnectCB ( IntPtr.Zero );
            SECG_SDK.RegisterSyncFreqCB ( IntPtr.Zero );
            SECG_SDK.RegisterSyncMainFuncCB ( IntPtr.Zero );
        }

        // The ticks that a time/amplitude callback registered through register gets, with GetAD at each.
        (double Time, double Amp, int AD)[ ] Collect ( Action<IntPtr> register, int count )
        {
            // The callback enqueues while the test thread polls Count, so the queue must accept
            // concurrent use.
            var ticks = new ConcurrentQueue<(double, double, int)> ( );
            // GetAD is read inside the callback, so each tick carries the AD value current at that
            // moment; StreamsLiveOutput compares the two.
            register ( Keep ( new TimeAmpCallback ( ( time, amp ) => ticks.Enqueue ( ( time, amp, SECG_SDK.GetAD ( ) ) ) ) ) );
            // Fails if fewer than count ticks arrive within 5000 ms; more may arrive before
            // unregistering, so the array can be longer than count.
            Assert.True ( SpinWait.SpinUntil ( ( ) => ticks.Count >= count, 5000 ) );
            register ( IntPtr.Zero );
            return ticks.ToArray ( );
        }

        [Fact]
        public void ConnectsAndDisconnects ( )
        {
            var states = new ConcurrentQueue<bool> ( );
            // The queue's Enqueue method is the callback itself, so states records each connect
            // flag in order.
            SECG_SDK.RegistConnectCB ( Keep ( new ConnectCallback ( states.Enqueue ) ) );
            SECG_SDK.SpecifyCOMPort ( 5 );
            Assert.True ( SECG_SDK.InitSECG ( ) );
            Assert.True ( SECG_SDK.IsConnected ( ) && SECG_SDK.TriggerDeviceChanged ( ) );
            Assert.Equal ( "COM5", Marshal.PtrToStringAnsi ( SECG_SDK.GetUSBPort ( ) ) );
            Assert.NotEmpty ( SECG_SDK.GetSDKVersion ( ) );
            // ResetSECG_AllLeadOff turns lead V6 off, and ResetSECG turns it back on.
            SECG_SDK.ResetSECG_AllLeadOff ( );
            Assert.False ( SECG_SDK.GetOutputLead ( OutputLead_E.Lead_V6 ) );
            SECG_SDK.ResetSECG ( );
            Assert.True ( SECG_SDK.GetOutputLead ( OutputLead_E.Lead_V6 ) );
            SECG_SDK.CloseSECG ( );
            Assert.False ( SECG_SDK.IsConnected ( ) || SECG_SDK.TriggerDeviceChanged ( ) );
            // Exactly one true from InitSECG and one false from CloseSECG are expected.
            Assert.Equal ( new[ ] { true, false }, states );
        }

        [Fact]
        public void ReportsDeviceIdentity ( )
        {
            Assert.True ( SECG_SDK.InitSECG ( ) );
            Assert.NotEmpty ( SECG_SDK.GetSerialNo ( ) );
            foreach ( var text in new[ ] { SECG_SDK.GetHWInfo ( ), SECG_SDK.GetFWVersion ( ), SECG_SDK.GetHWVersion ( ), SECG_SDK.GetHardwareID ( ) } )
            {
                Assert.NotEmpty ( Marshal.PtrToStringAnsi ( text ) );
            }
        }

        [Fact]
        public void StoresTheKeyButRefusesTheLicence ( )
        {
            byte[ ] key = { 1, 2, 3, 4 };
            // Four bytes are written at offset 8, and are read back from the GetLicenseKey pointer
            // plus 8: bytes 8 to 11 must be 1, 2, 3, 4.
            SECG_SDK.WriteLicenseKey ( ref key, 4, 8 );
            var stored = new byte[ 4 ];
            Marshal.Copy ( SECG_SDK.GetLicenseKey ( ) + 8, stored, 0, 4 );
            Assert.Equal ( new byte[ ] { 1, 2, 3, 4 }, stored );
            // Activation is refused, and all three features stay unavailable after the refusal.
            Assert.False ( SECG_SDK.ActiveLicenseKey ( "0123-4567-89AB" ) );
            Assert.False ( SECG_SDK.CheckoutLicenseFeature1 ( ) || SECG_SDK.CheckoutLicenseFeature2 ( ) || SECG_SDK.CheckoutLicenseFeature3 ( ) );
        }

        [Fact]
        public void ShapesTheMainOutput ( )
        {
            // Before InitSECG a setter returns -1.
            Assert.Equal ( -1, SECG_SDK.SetAmplitude ( 2.0 ) );
            Assert.True ( SECG_SDK.InitSECG ( ) );
            Assert.Equal ( OutputFunction.Output_Off, SECG_SDK.GetOutputFunc ( ) );
            // After connecting, each getter matches the Default constant exposed by SECG_SDK.
            Assert.Equal ( new[ ] { SECG_SDK.DefaultAmplitude, SECG_SDK.DefaultFrequency, SECG_SDK.DefaultDCOffset, SECG_SDK.DefaultPulseWidth, SECG_SDK.DefaultQRSDuration, SECG_SDK.DefaultTWave },
                new[ ] { SECG_SDK.GetAmplitude ( ), SECG_SDK.GetFrequency ( ), SECG_SDK.GetDCOffset ( ), SECG_SDK.GetPulseWidth ( ), SECG_SDK.GetQRSDuration ( ), SECG_SDK.GetTWave ( ) } );
            Assert.False ( SECG_SDK.GetDCOffsetVariableMode ( ) || SECG_SDK.GetDCOffsetCommonMode ( ) || SECG_SDK.GetInputImpedanceMode ( ) );

            // Each Set* returns 0 once connected: their sum is 0.
            Assert.Equal ( 0, SECG_SDK.SetOutputFunc ( OutputFunction.Output_Square ) + SECG_SDK.SetAmplitude ( 2.5 ) + SECG_SDK.SetFrequency ( 10.0 )
                + SECG_SDK.SetDCOffset ( 300 ) + SECG_SDK.SetDCOffsetVariableMode ( true ) + SECG_SDK.SetPulseWidth ( 40.0 )
                + SECG_SDK.SetInputImpedanceMode ( true ) + SECG_SDK.SetQRSDuration ( 120.0 ) + SECG_SDK.SetTWave ( 0.5 ) );
            Assert.Equal ( OutputFunction.Output_Square, SECG_SDK.GetOutputFunc ( ) );
            // Mixing 300 with doubles makes the array double[], so the integer offset compares as
            // 300.0.
            Assert.Equal ( new[ ] { 2.5, 10.0, 300, 40.0, 120.0, 0.5 },
                new[ ] { SECG_SDK.GetAmplitude ( ), SECG_SDK.GetFrequency ( ), SECG_SDK.GetDCOffset ( ), SECG_SDK.GetPulseWidth ( ), SECG_SDK.GetQRSDuration ( ), SECG_SDK.GetTWave ( ) } );
            Assert.True ( SECG_SDK.GetDCOffsetVariableMode ( ) && SECG_SDK.GetInputImpedanceMode ( ) );

            // One setting under two spellings.
            Assert.Equal ( 0, SECG_SDK.SetDCOffsetCommoneMode ( true ) );
            Assert.True ( SECG_SDK.GetDCOffsetCommonMode ( ) );
            Assert.Equal ( 0, SECG_SDK.SetDCOffsetCommonMode ( false ) );
            Assert.False ( SECG_SDK.GetDCOffsetCommoneMode ( ) );
        }

        [Fact]
        public void SelectsSpecialWaveforms ( )
        {
            Assert.True ( SECG_SDK.InitSECG ( ) );
            // Both setters are expected to return 0, as in ShapesTheMainOutput.
            Assert.Equal ( 0, SECG_SDK.SetSpecialWave227 ( SpecialWave227.IEC227W_4B_B2d2 ) + SECG_SDK.SetSpecialWave251 ( SpecialWave251.CAL40000 ) );
            Assert.Equal ( SpecialWave227.IEC227W_4B_B2d2, SECG_SDK.GetSpecialWave227 ( ) );
            Assert.Equal ( SpecialWave251.CAL40000, SECG_SDK.GetSpecialWave251 ( ) );
        }

        [Fact]
        public void PacesWithDoublePulses ( )
        {
            Assert.True ( SECG_SDK.InitSECG ( ) );
            Assert.Equal ( 0, SECG_SDK.SetOvershootTimeConstant ( 20 ) + SECG_SDK.SetPacingOvershootAmp ( 0.5 ) + SECG_SDK.SetPacingDuration ( 1.0 )
                + SECG_SDK.SetPacingPulseMode ( PacingPulse_E.DoublePulse_150ms ) + SECG_SDK.SetPacingRate ( 120 ) + SECG_SDK.SetPacingAmplitude ( 5.0 ) );
            // As above, the ints 20 and 120 become doubles in the inferred double[].
            Assert.Equal ( new[ ] { 20, 0.5, 1.0, 120, 5.0 }, new[ ] { SECG_SDK.GetOvershootTimeConstant ( ), SECG_SDK.GetPacingOvershootAmp ( ),
                SECG_SDK.GetPacingDuration ( ), SECG_SDK.GetPacingRate ( ), SECG_SDK.GetPacingAmplitude ( ) } );
            Assert.Equal ( PacingPulse_E.DoublePulse_150ms, SECG_SDK.GetPacingPulseMode ( ) );

            // At 120 BPM a beat lasts 0.5 s: its first pulse at 0, the second 150 ms on, none later in the beat.
            var ticks = Collect ( cb => SECG_SDK.RegisterPacingTimeAmpCB ( cb ), 200 );
            // Pacing ticks carry either 0 or the 5.0 amplitude set above.
            Assert.All ( ticks, tick => Assert.Contains ( tick.Amp, new[ ] { 0.0, 5.0 } ) );
            // Time modulo 0.5 gives the position within the beat: a tick at 1.62 s has phase 0.12,
            // inside the first pulse's window.
            var phases = ticks.Where ( tick => tick.Amp != 0 ).Select ( tick => tick.Time % 0.5 ).ToList ( );
            Assert.Contains ( phases, phase => phase < 0.15 );
            Assert.Contains ( phases, phase => phase >= 0.15 && phase < 0.3 );
            // The gap from 0.3 to 0.35 is tolerated; anything later would be a pulse beyond the
            // second.
            Assert.DoesNotContain ( phases, phase => phase >= 0.35 );
        }

        [Fact]
        public void SwitchesEveryOutputLead ( )
        {
            Assert.True ( SECG_SDK.InitSECG ( ) );
            // Every lead starts on after InitSECG, and each one is then switched off.
            foreach ( OutputLead_E lead in Enum.GetValues ( typeof ( OutputLead_E ) ) )
            {
                Assert.True ( SECG_SDK.GetOutputLead ( lead ) );
                Assert.Equal ( 0, SECG_SDK.SetOutputLead ( lead, false ) );
                Assert.False ( SECG_SDK.GetOutputLead ( lead ) );
            }
        }

        [Fact]
        public void RunsTestSignals ( )
        {
            var freqs = new ConcurrentQueue<double> ( );
            // Registered before InitSECG so the callback catches the frequency change.
            SECG_SDK.RegisterSyncFreqCB ( Keep ( new FreqCallback ( freqs.Enqueue ) ) );
            Assert.True ( SECG_SDK.InitSECG ( ) );
            Assert.Equal ( 0, SECG_SDK.SetBaselineResetTest ( BaselineReset_E.Baseline_80Hz ) );
            Assert.Equal ( BaselineReset_E.Baseline_80Hz, SECG_SDK.GetBaselineResetTest ( ) );
            // Choosing the 80 Hz baseline test gives exactly one frequency callback of 80 and sets
            // the main frequency to 80.
            Assert.Equal ( new[ ] { 80.0 }, freqs );
            Assert.Equal ( 80.0, SECG_SDK.GetFrequency ( ) );

            Assert.Equal ( 0, SECG_SDK.SetECG2_27_Noise ( ECG2_27_NoiseFreq_E.Noise_60Hz, 0.3 ) + SECG_SDK.SetECG2_27_AAMIDriftTest ( true )
                + SECG_SDK.SetDynamicRangeTest ( true, 2.0, 10.0 ) );
            Assert.Equal ( ECG2_27_NoiseFreq_E.Noise_60Hz, SECG_SDK.GetECG2_27_NoiseFreq ( ) );
            Assert.Equal ( new[ ] { 0.3, 2.0, 10.0 }, new[ ] { SECG_SDK.GetECG2_27_NoiseAmp ( ), SECG_SDK.GetDynamicRangeTestAmp ( ), SECG_SDK.GetDynamicRangeTestFreq ( ) } );
            // GetDynamicRangeTest takes a bool argument; true is passed here.
            Assert.True ( SECG_SDK.GetECG2_27_AAMIDriftTest ( ) && SECG_SDK.GetDynamicRangeTest ( true ) );
        }

        [Fact]
        public void ScansFrequencies ( )
        {
            var funcs = new ConcurrentQueue<OutputFunction> ( );
            var freqs = new ConcurrentQueue<double> ( );
            SECG_SDK.RegisterSyncMainFuncCB ( Keep ( new MainFuncCallback ( funcs.Enqueue ) ) );
            SECG_SDK.RegisterSyncFreqCB ( Keep ( new FreqCallback ( freqs.Enqueue ) ) );
            Assert.True ( SECG_SDK.InitSECG ( ) );
            // Starts a sine sweep from 1 to 100 Hz, with 2 as its duration.
            Assert.Equal ( 0, SECG_SDK.SetFreqScanSine ( true, 1.0, 100.0, 2 ) );
            Assert.True ( SECG_SDK.GetFreqScanSine ( ) );
            Assert.Equal ( new[ ] { 1.0, 100.0, 2 }, new[ ] { SECG_SDK.GetFreqScanSineStartFreq ( ), SECG_SDK.GetFreqScanSineStopFreq ( ), SECG_SDK.GetFreqScanSineDuration ( ) } );
            Assert.True ( SpinWait.SpinUntil ( ( ) => freqs.Count >= 20, 5000 ) );
            Assert.Equal ( 0, SECG_SDK.SetFreqScanSine ( false, 1.0, 100.0, 2 ) );
            var swept = freqs.ToArray ( );
            Assert.All ( swept, freq => Assert.InRange ( freq, 1.0, 100.0 ) );
            // Twenty callbacks must show the sweep rising: the twentieth frequency is above the
            // first.
            Assert.True ( swept[ 19 ] > swept[ 0 ] );
            Assert.Equal ( 0, SECG_SDK.SetFreqScanECG ( true ) );
            Assert.True ( SECG_SDK.GetFreqScanECG ( ) );
            Assert.Equal ( 0, SECG_SDK.SetFreqScanECG ( false ) );
            // Each scan start reports its output function and each stop reports Output_Off, in
            // call order.
            Assert.Equal ( new[ ] { OutputFunction.Output_Sine, OutputFunction.Output_Off, OutputFunction.Output_ECG2_27, OutputFunction.Output_Off }, funcs );
        }

        [Fact]
        public void PlaysEcgFiles ( )
        {
            Assert.True ( SECG_SDK.InitSECG ( ) );
            // Both temporary files are deleted in the finally block.
            string text = Path.GetTempFileName ( ), binary = Path.GetTempFileName ( );
            File.WriteAllText ( text, "100\n0.75\n-1.5\n" );
            File.WriteAllBytes ( binary, new byte[ ] { 250, 0, 0, 0, 0xF4, 0x01, 0x06, 0xFF, 0xB0, 0x04 } );
            try
            {
                Assert.Equal ( -1, SECG_SDK.LoadECGtxt ( text + ".missing" ) );
                // The binary file loads as 3 samples, and file playback emits only their
                // amplitudes.
                Assert.Equal ( 3, SECG_SDK.LoadECGbin ( binary ) );
                Assert.Equal ( 0, SECG_SDK.SetOutputFunc ( OutputFunction.Output_ECG_File ) );
                Assert.All ( Collect ( cb => SECG_SDK.RegisterTimeAmpCB ( cb ), 10 ), tick => Assert.Contains ( tick.Amp, new[ ] { 0.5, -0.25, 1.2 } ) );
                // Three text lines load as 2 samples, so the first line is not counted; this load
                // replaces what plays.
                Assert.Equal ( 2, SECG_SDK.LoadECGtxt ( text ) );
                Assert.All ( Collect ( cb => SECG_SDK.RegisterTimeAmpCB ( cb ), 10 ), tick => Assert.Contains ( tick.Amp, new[ ] { 0.75, -1.5 } ) );
                File.WriteAllText ( text, "100\n" );
                // A file holding only the first line gives -2.
                Assert.Equal ( -2, SECG_SDK.LoadECGtxt ( text ) );
            }
            finally
            {
                File.Delete ( text );
                File.Delete ( binary );
            }
        }

        [Fact]
        public void StreamsLiveOutput ( )
        {
            Assert.True ( SECG_SDK.InitSECG ( ) );
            Assert.Equal ( 0, SECG_SDK.SetOutputFunc ( OutputFunction.Output_Sine ) + SECG_SDK.SetAmplitude ( 2.0 ) + SECG_SDK.SetFrequency ( 5.0 ) );
            var ticks = Collect ( cb => SECG_SDK.RegisterTimeAmpCB ( cb ), 20 );
            Assert.All ( ticks, tick => Assert.InRange ( tick.Amp, -2.0, 2.0 ) );
            // AD is the amplitude in thousandths, rounded away from zero: 1.2345 becomes 1234.5,
            // then 1235.
            Assert.All ( ticks, tick => Assert.Equal ( ( int ) Math.Round ( tick.Amp * 1000, MidpointRounding.AwayFromZero ), tick.AD ) );
            Assert.Contains ( ticks, tick => Math.Abs ( tick.Amp ) > 0.1 );
            // Skip(1).Zip pairs each tick with the one before it, so times must strictly increase.
            Assert.All ( ticks.Skip ( 1 ).Zip ( ticks ), pair => Assert.True ( pair.First.Time > pair.Second.Time ) );
        }
    }
}
