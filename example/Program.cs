/*
 * Runs one session against the device through SECG_SDK, with Main driving it from start to end.
 * Main selects a port, connects, prints identity strings, sets a sine output and reads the
 * settings back, then calls Listen. When a path is given and samples load, Main switches to file
 * playback and calls Listen again. Listen and the Print callback share the printed counter and the
 * static callback field.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenvoVio
{
    // The short example of the binding: connects, prints the device's identity, sets a sine output and reads
    // it back, prints a few live samples and, given an ECG text file, loads and plays it.
    static class Program
    {
        [UnmanagedFunctionPointer ( CallingConvention.Cdecl )]
        delegate void TimeAmpCallback ( double time, double amp );

        /// <summary>
        /// Held in a static field so the delegate stays reachable while native code holds the
        /// function pointer made from it; a collected delegate would leave that pointer dangling.
        /// </summary>
        static readonly TimeAmpCallback callback = Print;
        static int printed;

        static void Print ( double time, double amp )
        {
            // The counter keeps rising past five, and only the first five calls of each Listen
            // print: the sixth call sees 6 and prints nothing.
            if ( Interlocked.Increment ( ref printed ) <= 5 )
            {
                Console.WriteLine ( $"  t = {time:F3} s: {amp:F3} mV" );
            }
        }

        // Prints the first samples that the device plays from now on.
        static void Listen ( )
        {
            // Reset before registering so each Listen prints up to five samples.
            printed = 0;
            SECG_SDK.RegisterTimeAmpCB ( Marshal.GetFunctionPointerForDelegate ( callback ) );
            Thread.Sleep ( 100 );
            // IntPtr.Zero replaces the callback once the 100 ms window ends.
            SECG_SDK.RegisterTimeAmpCB ( IntPtr.Zero );
        }

        static int Main ( string[ ] args )
        {
            // Set before InitSECG; the tests show that port 5 is then reported as "COM5".
            SECG_SDK.SpecifyCOMPort ( 3 );
            if ( !SECG_SDK.InitSECG ( ) )
            {
                Console.WriteLine ( "No device found." );
                return 1;
            }
            Console.WriteLine ( $"SDK {SECG_SDK.GetSDKVersion ( )}, device on {Marshal.PtrToStringAnsi ( SECG_SDK.GetUSBPort ( ) )}" );
            Console.WriteLine ( $"Serial number {SECG_SDK.GetSerialNo ( )}, firmware {Marshal.PtrToStringAnsi ( SECG_SDK.GetFWVersion ( ) )}, hardware {Marshal.PtrToStringAnsi ( SECG_SDK.GetHWVersion ( ) )}" );

            SECG_SDK.SetOutputFunc ( OutputFunction.Output_Sine );
            SECG_SDK.SetAmplitude ( 2.0 );
            SECG_SDK.SetFrequency ( 5.0 );
            Console.WriteLine ( $"Output {SECG_SDK.GetOutputFunc ( )}, amplitude {SECG_SDK.GetAmplitude ( )} mV, frequency {SECG_SDK.GetFrequency ( )} Hz" );
            Listen ( );

            if ( args.Length > 0 )
            {
                // A negative count means the load failed: the tests expect -1 for a missing file
                // and -2 for a one-line file. So playback starts only when samples were loaded.
                int count = SECG_SDK.LoadECGtxt ( args[ 0 ] );
                Console.WriteLine ( $"Loaded {count} samples from {args[ 0 ]}" );
                if ( count > 0 )
                {
                    SECG_SDK.SetOutputFunc ( OutputFunction.Output_ECG_File );
                    Listen ( );
                }
            }

            SECG_SDK.CloseSECG ( );
            return 0;
        }
    }
}
