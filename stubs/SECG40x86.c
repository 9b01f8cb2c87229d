/* Stand-in for SECG40x86.dll and the ECG simulator device it drives, neither of which can be had here.
   It exports the entry points that FenvoVio.SECG_SDK declares, keeps the device's settings in memory and,
   while connected, plays the output on a thread of its own about every 6 ms. Built by gcc as SECG40x86.dll.so. */
#include <math.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void ( *FlagCB ) ( int );
typedef void ( *FreqCB ) ( double );
typedef void ( *TimeAmpCB ) ( double, double );

enum { Off = 0, Sine, Triangle, Square, ECG2_27 = 7, ECG_File = 13 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t ticker;
static volatile int connected;
static int port = 1, ad, sampleCount;
static FlagCB connectCB, mainFuncCB;
static FreqCB freqCB;
static TimeAmpCB timeAmpCB, pacingCB;
static unsigned char licenseKey[ 256 ];
static double *samples, sampleRate, start, last, cycles;

static struct
{
    int func, wave227, wave251, dcOffset, dcVariable, dcCommon, impedance, pacingMode, baseline, noiseFreq, drift;
    int dynamicRange, scanSine, scanECG, scanDuration, leads[ 9 ];
    unsigned pacingRate, overshoot;
    double amp, freq, pulseWidth, qrs, tWave, pacingAmp, pacingDuration, overshootAmp, noiseAmp;
    double dynamicAmp, dynamicFreq, scanStart, scanStop;
} s;

static double now ( void )
{
    struct timespec ts;
    clock_gettime ( CLOCK_MONOTONIC, &ts );
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Changing the output function starts its time t again. */
static void setFunc ( int func )
{
    s.func = func;
    start = now ( );
    last = cycles = 0;
}

/* The values of SECG_SDK's Default* constants; every mode off. */
static void defaults ( int leads )
{
    pthread_mutex_lock ( &lock );
    memset ( &s, 0, sizeof s );
    s.amp = s.freq = s.dynamicAmp = 1.0;
    s.pulseWidth = s.qrs = 100.0;
    s.tWave = 0.2;
    s.pacingDuration = 2.0;
    s.pacingRate = 60;
    s.noiseAmp = 0.1;
    s.dynamicFreq = 40.0;
    s.scanStart = 0.67;
    s.scanStop = 150.0;
    s.scanDuration = 30;
    for ( int i = 0; i < 9; i++ )
        s.leads[ i ] = leads;
    setFunc ( Off );
    pthread_mutex_unlock ( &lock );
}

/* The pacing amplitude when a pulse began or lasted since the last tick, else 0. */
static double pacing ( double t )
{
    if ( s.pacingRate == 0 )
        return 0;
    double period = 60.0 / s.pacingRate, offsets[ ] = { 0, s.pacingMode == 1 ? 0.150 : 0.250 };
    for ( int i = 0; i < ( s.pacingMode ? 2 : 1 ); i++ )
    {
        double begin = floor ( ( t - offsets[ i ] ) / period ) * period + offsets[ i ];
        if ( begin >= 0 && begin + s.pacingDuration / 1000 > last )
            return s.pacingAmp;
    }
    return 0;
}

static void *tick ( void *unused )
{
    const struct timespec pause = { 0, 6000000 };
    while ( connected )
    {
        pthread_mutex_lock ( &lock );
        double t = now ( ) - start, value = 0, pulse = pacing ( t ), freq;
        int scanning = s.scanSine || s.scanECG, pacingOn = s.pacingAmp != 0;
        if ( scanning )
            s.freq = s.scanStart + ( s.scanStop - s.scanStart ) * fmin ( t / s.scanDuration, 1 );
        cycles += s.freq * ( t - last );
        last = t;
        double phase = cycles - floor ( cycles );
        if ( s.func == Sine )
            value = s.amp * sin ( 2 * M_PI * phase );
        else if ( s.func == Triangle )
            value = s.amp * ( 1 - 4 * fabs ( phase - 0.5 ) );
        else if ( s.func == Square )
            value = phase < 0.5 ? s.amp : -s.amp;
        else if ( s.func == ECG_File && sampleCount )
            value = samples[ ( long ) ( t * sampleRate ) % sampleCount ];
        ad = ( int ) lround ( value * 1000 );
        freq = s.freq;
        FreqCB onFreq = freqCB;
        TimeAmpCB onValue = timeAmpCB, onPulse = pacingCB;
        pthread_mutex_unlock ( &lock );
        if ( scanning && onFreq )
            onFreq ( freq );
        if ( onValue )
            onValue ( t, value );
        if ( pacingOn && onPulse )
            onPulse ( t, pulse );
        nanosleep ( &pause, NULL );
    }
    return NULL;
}

/* Connecting */

char *GetSDKVersion ( void ) { return strdup ( "1.0.0 (stand-in)" ); }
void RegistConnectCB ( FlagCB cb ) { connectCB = cb; }
void SpecifyCOMPort ( int portNum ) { port = portNum; }
void ResetSECG ( void ) { defaults ( 1 ); }
void ResetSECG_AllLeadOff ( void ) { defaults ( 0 ); }
bool IsConnected ( void ) { return connected; }
bool TriggerDeviceChanged ( void ) { return connected; }

bool InitSECG ( void )
{
    defaults ( 1 );
    if ( !connected )
    {
        connected = 1;
        pthread_create ( &ticker, NULL, tick, NULL );
    }
    if ( connectCB )
        connectCB ( 1 );
    return true;
}

void CloseSECG ( void )
{
    if ( connected )
    {
        connected = 0;
        pthread_join ( ticker, NULL );
    }
    if ( connectCB )
        connectCB ( 0 );
}

const char *GetUSBPort ( void )
{
    static char name[ 16 ];
    snprintf ( name, sizeof name, connected ? "COM%d" : "", port );
    return name;
}

/* Identity and licence: nothing here makes or accepts a key. */

char *GetSerialNo ( void ) { return strdup ( "SIM-000001" ); }
const char *GetHWInfo ( void ) { return "ECG simulator stand-in, 9 leads"; }
const char *GetFWVersion ( void ) { return "1.0.0"; }
const char *GetHWVersion ( void ) { return "1.0"; }
const char *GetHardwareID ( void ) { return "SIM-HW-000001"; }
unsigned char *GetLicenseKey ( void ) { return licenseKey; }
bool ActiveLicenseKey ( const char *key ) { return false; }
bool CheckoutLicenseFeature1 ( void ) { return false; }
bool CheckoutLicenseFeature2 ( void ) { return false; }
bool CheckoutLicenseFeature3 ( void ) { return false; }

void WriteLicenseKey ( unsigned char **key, int len, int offset )
{
    if ( offset >= 0 && len >= 0 && offset + len <= ( int ) sizeof licenseKey )
        memcpy ( licenseKey + offset, *key, len );
}

/* Settings: a Set* stores its value and returns 0, or -1 while the device is not connected. */

#define SETTER( name, type, field ) \
    int Set##name ( type v ) \
    { \
        if ( !connected ) \
            return -1; \
        pthread_mutex_lock ( &lock ); \
        s.field = v; \
        pthread_mutex_unlock ( &lock ); \
        return 0; \
    }
#define SETTING( name, type, field ) SETTER ( name, type, field ) type Get##name ( void ) { return s.field; }
#define FLAG( name, field ) SETTER ( name, int, field ) bool Get##name ( void ) { return s.field; }

SETTING ( SpecialWave227, int, wave227 )
SETTING ( SpecialWave251, int, wave251 )
SETTING ( Amplitude, double, amp )
SETTING ( Frequency, double, freq )
SETTING ( DCOffset, int, dcOffset )
FLAG ( DCOffsetVariableMode, dcVariable )
FLAG ( DCOffsetCommonMode, dcCommon )
FLAG ( DCOffsetCommoneMode, dcCommon )
SETTING ( PulseWidth, double, pulseWidth )
FLAG ( InputImpedanceMode, impedance )
SETTING ( PacingPulseMode, int, pacingMode )
SETTING ( QRSDuration, double, qrs )
SETTING ( TWave, double, tWave )
SETTING ( PacingAmplitude, double, pacingAmp )
SETTING ( PacingDuration, double, pacingDuration )
SETTING ( PacingRate, unsigned, pacingRate )
SETTING ( OvershootTimeConstant, unsigned, overshoot )
SETTING ( PacingOvershootAmp, double, overshootAmp )
FLAG ( ECG2_27_AAMIDriftTest, drift )

int GetOutputFunc ( void ) { return s.func; }
int GetBaselineResetTest ( void ) { return s.baseline; }
int GetECG2_27_NoiseFreq ( void ) { return s.noiseFreq; }
double GetECG2_27_NoiseAmp ( void ) { return s.noiseAmp; }
bool GetDynamicRangeTest ( int onOff ) { return s.dynamicRange; }
double GetDynamicRangeTestAmp ( void ) { return s.dynamicAmp; }
double GetDynamicRangeTestFreq ( void ) { return s.dynamicFreq; }
bool GetFreqScanSine ( void ) { return s.scanSine; }
double GetFreqScanSineStartFreq ( void ) { return s.scanStart; }
double GetFreqScanSineStopFreq ( void ) { return s.scanStop; }
int GetFreqScanSineDuration ( void ) { return s.scanDuration; }
bool GetFreqScanECG ( void ) { return s.scanECG; }

int SetOutputFunc ( int func )
{
    if ( !connected )
        return -1;
    pthread_mutex_lock ( &lock );
    setFunc ( func );
    pthread_mutex_unlock ( &lock );
    return 0;
}

int SetOutputLead ( int lead, int onOff )
{
    if ( !connected || lead < 0 || lead > 8 )
        return -1;
    s.leads[ lead ] = onOff;
    return 0;
}

bool GetOutputLead ( int lead ) { return lead >= 0 && lead <= 8 && s.leads[ lead ]; }

int SetECG2_27_Noise ( int freq, double amp )
{
    if ( !connected )
        return -1;
    s.noiseFreq = freq;
    s.noiseAmp = amp;
    return 0;
}

int SetDynamicRangeTest ( int onOff, double amp, double freq )
{
    if ( !connected )
        return -1;
    s.dynamicRange = onOff;
    s.dynamicAmp = amp;
    s.dynamicFreq = freq;
    return 0;
}

/* Tests and scans that change the device's frequency or function say so through the callbacks. */

void RegisterTimeAmpCB ( TimeAmpCB cb ) { timeAmpCB = cb; }
void RegisterPacingTimeAmpCB ( TimeAmpCB cb ) { pacingCB = cb; }
void RegisterSyncFreqCB ( FreqCB cb ) { freqCB = cb; }
void RegisterSyncMainFuncCB ( FlagCB cb ) { mainFuncCB = cb; }
int GetAD ( void ) { return ad; }

int SetBaselineResetTest ( int mode )
{
    static const double freqs[ ] = { 0, 50, 60, 80, 100 };
    if ( !connected )
        return -1;
    s.baseline = mode;
    if ( mode > 0 && mode < 5 )
    {
        s.freq = freqs[ mode ];
        if ( freqCB )
            freqCB ( s.freq );
    }
    return 0;
}

static int scan ( int *flag, int onOff, int func )
{
    if ( !connected )
        return -1;
    pthread_mutex_lock ( &lock );
    *flag = onOff;
    setFunc ( onOff ? func : Off );
    pthread_mutex_unlock ( &lock );
    if ( mainFuncCB )
        mainFuncCB ( s.func );
    return 0;
}

int SetFreqScanSine ( int onOff, double startFreq, double stopFreq, int duration )
{
    if ( connected )
    {
        s.scanStart = startFreq;
        s.scanStop = stopFreq;
        s.scanDuration = duration;
    }
    return scan ( &s.scanSine, onOff, Sine );
}

int SetFreqScanECG ( int onOff ) { return scan ( &s.scanECG, onOff, ECG2_27 ); }

/* ECG files: the path arrives as UTF-16. */

static char *utf8 ( const unsigned short *path )
{
    size_t n = 0;
    while ( path[ n ] )
        n++;
    char *name = malloc ( 4 * n + 1 ), *p = name;
    for ( size_t i = 0; i < n; i++ )
    {
        unsigned c = path[ i ];
        if ( c >= 0xD800 && c < 0xDC00 && i + 1 < n )
            c = 0x10000 + ( ( c - 0xD800 ) << 10 ) + ( path[ ++i ] - 0xDC00 );
        if ( c < 0x80 )
            *p++ = c;
        else
        {
            int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            *p++ = ( 0xFF00 >> ( more + 1 ) ) | ( c >> ( 6 * more ) );
            while ( more-- )
                *p++ = 0x80 | ( ( c >> ( 6 * more ) ) & 0x3F );
        }
    }
    *p = 0;
    return name;
}

/* Reads a little-endian integer of size bytes; false at the end of the file. */
static int readInt ( FILE *f, int size, long *value )
{
    unsigned char b[ 4 ];
    if ( fread ( b, 1, size, f ) != ( size_t ) size )
        return 0;
    unsigned long v = 0;
    for ( int i = size - 1; i >= 0; i-- )
        v = v << 8 | b[ i ];
    *value = size == 2 ? ( short ) v : ( int ) v;
    return 1;
}

/* Text: the sample rate in Hz, then a sample in mV a line. Binary: 32-bit rate, 16-bit samples in uV. */
static int load ( const unsigned short *path, int binary )
{
    char *name = utf8 ( path );
    FILE *f = fopen ( name, binary ? "rb" : "r" );
    free ( name );
    if ( !f )
        return -1;
    double rate, value, *data = NULL;
    long raw = 0;
    int count = 0, capacity = 0;
    int ok = binary ? readInt ( f, 4, &raw ) : fscanf ( f, "%lf", &rate ) == 1;
    if ( binary )
        rate = raw;
    while ( ok && ( binary ? readInt ( f, 2, &raw ) : fscanf ( f, "%lf", &value ) == 1 ) )
    {
        if ( count == capacity )
            data = realloc ( data, ( capacity = capacity ? 2 * capacity : 1024 ) * sizeof *data );
        data[ count++ ] = binary ? raw / 1000.0 : value;
    }
    fclose ( f );
    if ( count == 0 )
        return -2;
    pthread_mutex_lock ( &lock );
    free ( samples );
    samples = data;
    sampleCount = count;
    sampleRate = rate;
    pthread_mutex_unlock ( &lock );
    return count;
}

int LoadECGtxt ( const unsigned short *file ) { return load ( file, 0 ); }
int LoadECGbin ( const unsigned short *file ) { return load ( file, 1 ); }
