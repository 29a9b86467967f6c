/*
 * Drives a sound level meter over a text command protocol. Send writes each command one character
 * at a time. Replies arrive on the connection's DataReceived event, where ProcessData splits them,
 * ProcessData2 unwraps them and ProcessResponse dispatches them by their two-letter prefix.
 * Blocking calls such as GetClock, ReadMemory and WriteMemory send a command and then poll a field
 * that the reply handler fills in on another thread. A download runs as a chain: LA replies are
 * parsed by ProcessOverall, their end triggers PR, and the end of the PR header list completes the
 * download; a later time-history download sends one LG command per selected header. A background
 * thread started in Connect watches long replies and sends ESC or repeats the last command when
 * the instrument goes quiet.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunicationException = SolvoZo.Betta.Communication.CommunicationException;
using Math = System.Math;

namespace SolvoZo.Betta.Instrument
{

    /// <summary>
    /// Nearly all state lives in instance fields that are shared between the caller's thread, the
    /// connection's receive callback, a thread-pool worker in the time-history download and the
    /// watchdog thread. Those fields are guarded only by the sendingCommand flag and by a lock on
    /// timeHistoryBlocks. Every path through Send reads ModelNumber, so no command may be sent
    /// until a ^G reply has set name; GetConfiguration keeps that order by using EscCommand first.
    /// </summary>
    public class CR800C : SLM
    {
        private const int TIMEHISTORY_BLOCKSIZE = 254;
        /// <summary>
        /// The octave and third-octave parsers use this same value as a literal: a band or
        /// broadband level of 200 or more is flagged as overload and then has 200 subtracted.
        /// </summary>
        public const int OVERALL_OVERLOAD_INDICATOR_VALUE = 200;
        /// <summary>
        /// Holds the result names of the ten octave bands, indexed in step with the SPL and Count
        /// arrays built from an LA02 record; OctTime holds the matching duration names at the same
        /// indices.
        /// </summary>
        private static readonly string[] OctName = new string[] { "31.5Hz", "63Hz", "125Hz", "250Hz", "500Hz", "1KHz", "2KHz", "4KHz", "8KHz", "16KHz" };
        private static readonly string[] OctTime = new string[] { "31.5Time", "63Time", "125Time", "250Time", "500Time", "1KTime", "2KTime", "4KTime", "8KTime", "16KTime" };
        /// <summary>
        /// Holds the result names of the 31 third-octave bands, indexed in step with the SPL and
        /// Count arrays of an LA03 record; ThirdOctTime is its parallel list of duration names.
        /// </summary>
        private static readonly string[] ThirdOctName = { "20Hz3", "25Hz3", "31.5Hz3", "40Hz3", "50Hz3", "63Hz3", "80Hz3", "100Hz3", "125Hz3", "160Hz3", "200Hz3", "250Hz3", "315Hz3", "400Hz3",  "500Hz3", "630Hz3", "800Hz3", "1KHz3", "1.25KHz3", "1.6KHz3", "2KHz3", "2.5KHz3", "3.15KHz3", "4KHz3",  "5KHz3", "6.3KHz3", "8KHz3", "10KHz3", "12.5KHz3", "16KHz3", "20KHz3"  };
        private static readonly string[] ThirdOctTime = { "20Time3", "25Time3", "31.5Time3", "40Time3", "50Time3", "63Time3", "80Time3", "100Time3", "125Time3", "160Time3", "200Time3", "250Time3", "315Time3", "400Time3", "500Time3", "630Time3", "800Time3", "1kTime3", "1.25kTime3", "1.6kTime3", "2kTime3", "2.5kTime3", "3.15kTime3", "4kTime3", "5kTime3", "6.3kTime3", "8kTime3", "10kTime3", "12.5kTime3", "16kTime3", "20kTime3" };
        /// <summary>
        /// Serves as the set of keys into both EEPROMAddresses tables; GetEEPROMAddress turns a key
        /// into an address for the connected model, and this class reads only RECAL_DUE that way.
        /// </summary>
        public enum EEPROM
        {
            RANGE,
            MODE,
            FREQW,
            TIMEW,
            RUNDUR,
            AUTO,
            AUTONUMBER,
            SYNC,
            USERMETRIC,
            USERTIME,
            LNS,
            RECAL_DUE
        };
        /// <summary>
        /// Holds two address tables, each with an entry for every EEPROM key, so a lookup through
        /// GetEEPROMAddress cannot miss whichever table is chosen.
        /// </summary>
        struct EEPROMAddresses
        {
            // From EEPROM Map for Instruments Rev 3 22/07/11

            public static readonly Dictionary<EEPROM, int> _800C = new()
            {
                { EEPROM.RANGE, 61427 },
                { EEPROM.MODE, 61372 },
                { EEPROM.FREQW, 61377 },
                { EEPROM.TIMEW, 61376 },
                { EEPROM.RUNDUR, 61381 },
                { EEPROM.AUTO, 61384 },
                { EEPROM.AUTONUMBER, 61428 },
                { EEPROM.SYNC, 61386 },
                { EEPROM.USERMETRIC, 61383 },
                { EEPROM.USERTIME, 61419 },
                { EEPROM.LNS, 61407 },
                { EEPROM.RECAL_DUE, 61398 }
            };

            /// <summary>
            /// This table is chosen when ModelNumber starts with "CR:26" or "Model 8"; every other
            /// model uses _800C.
            /// </summary>
            public static readonly Dictionary<EEPROM, int> _260A = new()
            {
                { EEPROM.RANGE, 28659 },
                { EEPROM.MODE, 28604 },
                { EEPROM.FREQW, 28609 },
                { EEPROM.TIMEW, 28608 },
                { EEPROM.RUNDUR, 28613 },
                { EEPROM.AUTO, 28616 },
                { EEPROM.AUTONUMBER, 28660 },
                { EEPROM.SYNC, 28618 },
                { EEPROM.USERMETRIC, 28615 },
                { EEPROM.USERTIME, 28651 },
                { EEPROM.LNS, 28639 },
                { EEPROM.RECAL_DUE, 28630 }
            };
        }
        /// <summary>
        /// Describes one time-history block reported by a PR reply. Because this is a struct used
        /// as a Dictionary key, two headers with identical field values count as the same key, and
        /// adding the second one throws ArgumentException.
        /// </summary>
        struct TimeHistoryHeader
        {
            /// <summary>
            /// Holds the block's start, built from a packed day/month/year word plus hour, minute
            /// and second bytes; MatchTHHeaderWithMeas pairs headers with measurements by exact
            /// equality on this value.
            /// </summary>
            public DateTime dateTime;
            /// <summary>
            /// Counts the block's samples; each sample occupies two address units, which is why the
            /// address arithmetic and the LG request both use leqCount and leqCount * 2.
            /// </summary>
            public int leqCount;
            public int headerOffset;
            /// <summary>
            /// Gives the gap before the samples in two-unit steps; it is doubled and added to the
            /// running address to give THStartAddress.
            /// </summary>
            public int dataOffset;
            /// <summary>
            /// Holds the absolute start address of the samples, written as eight hex digits into
            /// the LG command that fetches this block.
            /// </summary>
            public int THStartAddress;
        }

        /// <summary>
        /// Describes an LA01 record for models not matched by the "Model 8" test, as offsets and
        /// widths into the record's hex text after the LA01 prefix is removed. Each entry starts
        /// where the previous one ends, so inserting or resizing an entry shifts every later one.
        /// ProcessOverall reads entries by position, with 18 and 19 holding the two flag words.
        /// </summary>
        private readonly InformationElement[] BROADBAND_STRUCTURE =
        // 0		Timestamp (44/06/07 12:34:35	
        // 2		Measurement Time	0.025										
        // 4		LAeq	0.025	-11.875	1516.96875	dB	12	Range 10 - 80	
        // 6		LAFMax	        0.025	-11.875	1516.96875	dB
        // 8		L(cAF)*Peak	    0.025	-11.875	1516.96875	dB
        // 10	    LAFMin	        0.025	-11.875	1516.96875	dB
        // 12		Sound Exposure	          0.1			                                                    Pas2.8
        // 14		SEL (60 Seconds)	0.025	-11.875	1516.96875	dB
        // 16		Max SEL	           0.1			                                                         dB
        // 18		L(cAF)* Hold	0.025	-11.875	1516.96875	dB
        // 20		Max L(cAF)* Hold	    0.1			                                                     dB
        // 22		L(cAF)* Hold (60 Seconds)	0.025	-11.875	1516.96875	dB
        // 24		Max L(cAF)* Hold (60 Seconds)	0.1			                                             dB
        // 26		L(cAF)* Hold (30 Minutes)	0.025	-11.875	1516.96875	dB
        // 28		Max L(cAF)* Hold (30 Minutes)	0.1			                                                 dB
        // 30		LAeq+4dB	                0.025	-11.875	1516.96875	dB
        // 32		LAFMax+4dB	                0.025	-11.875	1516.96875	dB
        // 34		L(cAF)* Peak+4dB	        0.025	-11.875	1516.96875	dB
        // 36		LAFMin+4dB	        0.025	-11.875	1516.96875	dB
        // 38		CRC
        // 40		Footer
        {
            new InformationElement(0, 14, 0f, 0f, InformationElement.Type.String),
            new InformationElement(14, 6),
            new InformationElement(20, 4, 0.025f),
            new InformationElement(24, 4, 0.025f),
            new InformationElement(28, 4, 0.025f),
            new InformationElement(32, 4, 0.1f),
            new InformationElement(36, 4, 0.025f),
            new InformationElement(40, 4, 0.1f),
            new InformationElement(44, 4, 0.025f),
            new InformationElement(48, 4, 0.1f),
            new InformationElement(52, 4, 0.025f),
            new InformationElement(56, 4, 0.1f),
            new InformationElement(60, 4, 0.025f),
            new InformationElement(64, 4, 0.1f),
            new InformationElement(68, 4, 0.025f),
            new InformationElement(72, 4, 0.025f),
            new InformationElement(76, 4, 0.025f),
            new InformationElement(80, 4, 0.025f),
            new InformationElement(84, 2),
            new InformationElement(86, 2),
        };

        /// <summary>
        /// This variant is used for LA01 records when ModelNumber starts with "Model 8"; its
        /// entries 8 and 9 are the flag words, so it is shorter than BROADBAND_STRUCTURE and its
        /// indices do not line up with it.
        /// </summary>
        private readonly InformationElement[] BROADBAND_STRUCTURE_ASSESSOR =
        // 0		Timestamp (44/06/07 12:34:35	
        // 2		Measurement Time	0.025										
        // 4		LAeq	0.025		1516.96875	dB	12	Range 10 - 80	
        // 6		LAFMax	        0.025		1516.96875	dB
        // 8		L(cAF)*Peak	    0.025		1516.96875	dB
        // 10	    LAFMin	        0.025		1516.96875	dB
        // 12		Sound Exposure	          0.1			                                                    Pas2.8	
        // 14		LAF, 10 Seconds	0.025		1516.96875	dB
        // 16		LAF, 60 Seconds	        0.025		1516.96875	dB
        // 	18		LAF, 5-Second exceeded	0.025		1516.96875	dB
        // 20		LAF, 15-Second exceeded	  0.025		1516.96875	dB
        // 22		LAF, 30-Second exceeded	  0.025		1516.96875	dB
        // 24		LAF, 60-Second exceeded	  0.025		1516.96875	dB
        // 26		L(cAF)*, a- ms exceeded	  0.025		1516.96875	dB
        // 28		CRC
        // 30		Footer
        {
        new InformationElement(0, 14, 0f, 0f, InformationElement.Type.String),
        new InformationElement(14, 6),
        new InformationElement(20, 4, 0.025f),
        new InformationElement(24, 4, 0.025f),
        new InformationElement(28, 4, 0.025f),
        new InformationElement(32, 4, 0.025f),
        new InformationElement(36, 4, 0.025f),
        new InformationElement(40, 4, 0.025f),
        new InformationElement(44, 2),
        new InformationElement(46, 2),
    };



        /// <summary>
        /// Lists the timestamp at index 0, then a level and count pair for each of ten bands at
        /// indices 1 + 2i and 2 + 2i. Three broadband level and duration pairs follow at 21 to 26,
        /// and the cut-off byte sits at index 27, which ProcessOverall reads as (13 * 2) + 1.
        /// </summary>
        private readonly InformationElement[] OCTAVE_STRUCTURE =
        // 0		Timestamp	
        // 2		Measurement Time	L-Level	F-Level	Metric Range
        // 4		31.5Hz SPL		        0.025																											
        // 6		31.5Hz counts								
        // 8		63Hz SPL		        0.025																											
        // 10		63Hz counts								
        // 12		125Hz SPL		        0.025																											
        // 14		125Hz counts								
        // 16		250Hz SPL		        0.025																											
        // 18		250Hz counts								
        // 20		500Hz SPL		        0.025																											
        // 22		500Hz counts								
        // 24		1KHz SPL		        0.025																											
        // 26		1KHz counts								
        // 28		2KHz SPL		        0.025																											
        // 30		2KHz counts								
        // 32		4KHz SPL		        0.025																											
        // 34		4KHz counts								
        // 36		8KHz SPL		        0.025																											
        // 38		8KHz counts								
        // 40		16KHz SPL		        0.025																											
        // 42		16KHz counts							
        // 44		LAeq		0.025		1516.96875	dB			Time-weighting - F									
        // 46		LZeq		0.025		1516.96875	dB			Time-weighting - S									
        // 48		LCeq		0.025		1516.96875	dB			Time-weighting - I									
        // 50		Cut off Summation								
        // 52		CRC															
        // 54		Footer															
        {
        new InformationElement(0, 14, 0f, 0f, InformationElement.Type.String),
        new InformationElement(14, 4, 0.025f),
        new InformationElement(18, 6),
        new InformationElement(24, 4, 0.025f),
        new InformationElement(28, 6),
        new InformationElement(34, 4, 0.025f),
        new InformationElement(38, 6),
        new InformationElement(44, 4, 0.025f),
        new InformationElement(48, 6),
        new InformationElement(54, 4, 0.025f),
        new InformationElement(58, 6),
        new InformationElement(64, 4, 0.025f),
        new InformationElement(68, 6),
        new InformationElement(74, 4, 0.025f),
        new InformationElement(78, 6),
        new InformationElement(84, 4, 0.025f),
        new InformationElement(88, 6),
        new InformationElement(94, 4, 0.025f),
        new InformationElement(98, 6),
        new InformationElement(104, 4, 0.025f),
        new InformationElement(108, 6),
        new InformationElement(114, 4, 0.025f),
        new InformationElement(118, 6),
        new InformationElement(124, 4, 0.025f),
        new InformationElement(128, 6),
        new InformationElement(134, 4, 0.025f),
        new InformationElement(138, 6),
        new InformationElement(144, 2),
    };

        /// <summary>
        /// Uses the same layout as OCTAVE_STRUCTURE with 31 band pairs at indices 1 to 62. The
        /// three broadband pairs follow at 63 to 68 and the cut-off sits at index 69, reached in
        /// ProcessOverall as (34 * 2) + 1.
        /// </summary>
        private readonly InformationElement[] THIRDOCTAVE_STRUCTURE =
        // 0		Timestamp	
        // 2		Measurement Time	L-Level	F-Level	Metric Range
        // 4		20Hz SPL		        0.025																											
        // 6		20Hz counts								
        // 8		25Hz SPL		        0.025																											
        // 10		25Hz counts								
        // 12		31.5Hz SPL		        0.025																											
        // 14		31.5Hz counts								
        // 16		40Hz SPL		        0.025																											
        // 18		40Hz counts								
        // 20		50Hz SPL		        0.025																											
        // 22		50Hz counts								
        // 24		63Hz SPL		        0.025																											
        // 26		63Hz counts								
        // 28		80Hz SPL		        0.025																											
        // 30		80Hz counts								
        // 32		100Hz SPL		        0.025																											
        // 34		100Hz counts								
        // 36		125Hz SPL		        0.025																											
        // 38		125Hz counts								
        // 40		160Hz SPL		        0.025																											
        // 42		160Hz counts								
        // 44		200Hz SPL		        0.025																											
        // 46		200Hz counts								
        // 48		250Hz SPL		        0.025																											
        // 50		250Hz counts								
        // 52		315Hz SPL		        0.025																											
        // 54		315Hz counts								
        // 56		400Hz SPL		        0.025																											
        // 58		400Hz counts								
        // 60		500Hz SPL		        0.025																											
        // 62		500Hz counts								
        // 64		630Hz SPL		        0.025																											
        // 66		630Hz counts								
        // 68		800Hz SPL		        0.025																											
        // 70		800Hz counts								
        // 72		1KHz SPL		        0.025																											
        // 74		1KHz counts								
        // 76		1.25KHz SPL		        0.025																											
        // 78		1.25KHz counts								
        // 80		1.6KHz SPL		        0.025																											
        // 82		1.6KHz counts								
        // 84		2KHz SPL		        0.025																											
        // 86		2KHz counts								
        // 88		2.5KHz SPL		        0.025																											
        // 90		2.5KHz counts								
        // 92		3.15KHz SPL		        0.025																											
        // 94		3.15KHz counts								
        // 96		4KHz SPL		        0.025																											
        // 98		4KHz counts								
        // 100		5KHz SPL		        0.025																											
        // 102		5KHz counts								
        // 104		6.3KHz SPL		        0.025																											
        // 106		6.3KHz counts								
        // 108		8KHz SPL		        0.025																											
        // 110		8KHz counts								
        // 112		10KHz SPL		        0.025																											
        // 114		10KHz counts								
        // 116		12.5KHz SPL		        0.025																											
        // 118		12.5KHz counts								
        // 120		16KHz SPL		        0.025																											
        // 122		16KHz counts								
        // 124		20KHz SPL		        0.025																											
        // 126		20KHz counts								
        // 128		LAeq		0.025			1516.96875	dB			Time-weighting - F									
        // 130		LZeq		0.025			1516.96875	dB			Time-weighting - S									
        // 132		LCeq		0.025			1516.96875	dB			Time-weighting - I									
        // 134		Cut off Summation									
        {
        new InformationElement(0, 14, 0f, 0f, InformationElement.Type.String),
        new InformationElement(14, 4, 0.025f),
        new InformationElement(18, 6),
        new InformationElement(24, 4, 0.025f),
        new InformationElement(28, 6),
        new InformationElement(34, 4, 0.025f),
        new InformationElement(38, 6),
        new InformationElement(44, 4, 0.025f),
        new InformationElement(48, 6),
        new InformationElement(54, 4, 0.025f),
        new InformationElement(58, 6),
        new InformationElement(64, 4, 0.025f),
        new InformationElement(68, 6),
        new InformationElement(74, 4, 0.025f),
        new InformationElement(78, 6),
        new InformationElement(84, 4, 0.025f),
        new InformationElement(88, 6),
        new InformationElement(94, 4, 0.025f),
        new InformationElement(98, 6),
        new InformationElement(104, 4, 0.025f),
        new InformationElement(108, 6),
        new InformationElement(114, 4, 0.025f),
        new InformationElement(118, 6),
        new InformationElement(124, 4, 0.025f),
        new InformationElement(128, 6),
        new InformationElement(134, 4, 0.025f),
        new InformationElement(138, 6),
        new InformationElement(144, 4, 0.025f),
        new InformationElement(148, 6),
        new InformationElement(154, 4, 0.025f),
        new InformationElement(158, 6),
        new InformationElement(164, 4, 0.025f),
        new InformationElement(168, 6),
        new InformationElement(174, 4, 0.025f),
        new InformationElement(178, 6),
        new InformationElement(184, 4, 0.025f),
        new InformationElement(188, 6),
        new InformationElement(194, 4, 0.025f),
        new InformationElement(198, 6),
        new InformationElement(204, 4, 0.025f),
        new InformationElement(208, 6),
        new InformationElement(214, 4, 0.025f),
        new InformationElement(218, 6),
        new InformationElement(224, 4, 0.025f),
        new InformationElement(228, 6),
        new InformationElement(234, 4, 0.025f),
        new InformationElement(238, 6),
        new InformationElement(244, 4, 0.025f),
        new InformationElement(248, 6),
        new InformationElement(254, 4, 0.025f),
        new InformationElement(258, 6),
        new InformationElement(264, 4, 0.025f),
        new InformationElement(268, 6),
        new InformationElement(274, 4, 0.025f),
        new InformationElement(278, 6),
        new InformationElement(284, 4, 0.025f),
        new InformationElement(288, 6),
        new InformationElement(294, 4, 0.025f),
        new InformationElement(298, 6),
        new InformationElement(304, 4, 0.025f),
        new InformationElement(308, 6),
        new InformationElement(314, 4, 0.025f),
        new InformationElement(318, 6),
        new InformationElement(324, 4, 0.025f),
        new InformationElement(328, 6),
        new InformationElement(334, 4, 0.025f),
        new InformationElement(338, 6),
        new InformationElement(344, 4, 0.025f),
        new InformationElement(348, 6),
        new InformationElement(354, 2),
    };


        /// <summary>
        /// Describes an LA09 record. The third entry is read as four hex characters and converted
        /// with Convert.ToInt16 base 16, so "0014" gives 20 and an offset of 0.5 dB, while "FFEC"
        /// gives -20 and -0.5 dB.
        /// </summary>
        private readonly InformationElement[] CALIBRATION_STRUCTURE =
        // 0		Date/Time	
        // 4		Level	0.025	-11.875	1516.96875	dB	Level during calibration check				
        // 6		Duration - stored as uchar			s	Duration of calibration check									
        // 8		See note									Note indicates whether calibration adjust was performed					
        {
        new InformationElement(0, 14, 0f, 0f, InformationElement.Type.String),
        new InformationElement(14, 4, 0.025f),
        new InformationElement(18, 4, 0f, 0f, InformationElement.Type.String),
    };

        /// <summary>
        /// Holds a status key, not display text; progress values are appended after a semicolon, as
        /// in "DownloadingTimeHistoryPercent;25".
        /// </summary>
        private string statusMessage = "";
        /// <summary>
        /// Stores the last command exactly as sent, including any "[000" prefix but without the CR
        /// LF. ProcessData strips it as an echo from incoming text, and CheckConnection resends it.
        /// </summary>
        private string lastCommand = "";
        /// <summary>
        /// Send refreshes this after every character, so the watchdog cannot treat a slow,
        /// character-by-character send as silence.
        /// </summary>
        private DateTime lastCommandTime = DateTime.MinValue;
        /// <summary>
        /// ProcessResponse sets this for every reply it dispatches, including ones it otherwise
        /// ignores, so any traffic resets the watchdog's five-second test.
        /// </summary>
        private DateTime lastResponseTime = DateTime.MinValue;

        public EEPROM Instr_EEPROM;

        /// <summary>
        /// Holds the row ID from StoreInstrument or from the UniqueIdentifier setter; desktop
        /// records carry it as InstrumentID so they can be linked to this instrument.
        /// </summary>
        private int instrumentDatabaseID;
        /// <summary>
        /// Stays null until a ^G reply arrives; ModelNumber returns it, and the many prefix tests
        /// on ModelNumber throw while it is null.
        /// </summary>
        private string name;
        /// <summary>
        /// GetConfiguration treats a null here, after two ESC attempts, as a failure to reach the
        /// instrument.
        /// </summary>
        private string serial;
        /// <summary>
        /// DateTime.MinValue is the "no reply yet" marker that GetClock polls against.
        /// </summary>
        private DateTime time;
        private string fwVersion;
        /// <summary>
        /// Holds six characters read from EEPROM with slashes inserted after the second and fourth;
        /// RecalDue parses it.
        /// </summary>
        private string recalDue;
        /// <summary>
        /// GetStatus rewrites this and isPaused from the status byte of SM01 and SM0F replies;
        /// nothing else sets either field.
        /// </summary>
        private bool isRecording;
        private bool isPaused;
        private float batteryVoltage;
        /// <summary>
        /// Download results: measurementList gathers LA01 to LA03 records, calibrationList gathers
        /// LA09 records until they are merged in, and timeHistoryMeasList gathers the results of LG
        /// replies.
        /// </summary>
        private List<Measurement> measurementList, timeHistoryMeasList, calibrationList;
        private List<TimeHistoryHeader> timeHistoryHeadersList;
        /// <summary>
        /// measWithTH pairs every header with its measurement at the end of a measurement download;
        /// downloadMeasurements is the subset chosen for the current time-history download.
        /// </summary>
        private Dictionary<TimeHistoryHeader, Measurement> measWithTH, downloadMeasurements;
        /// <summary>
        /// Numbers measurements for Name and SequenceNum; LA09 records also advance it, so sequence
        /// numbers skip the positions taken by calibrations.
        /// </summary>
        private int currentMeasNum;
        /// <summary>
        /// Indexes downloadMeasurements in mobile mode and timeHistoryHeadersList otherwise; it
        /// moves on only when an LG reply ends.
        /// </summary>
        private int currentTimeHistoryRecord;
        /// <summary>
        /// Serves as a running address that each PR header advances by twice its dataOffset plus
        /// twice its leqCount, so a header's address depends on every header before it.
        /// </summary>
        private int timeHistoryStartAddress;
        /// <summary>
        /// Collects the hex chunks of one LG reply until "Download Ended"; access is locked because
        /// the reply thread appends to it.
        /// </summary>
        private List<string> timeHistoryBlocks;
        /// <summary>
        /// Grows by half the hex characters of each LG chunk; downloadLength is the sum of leqCount
        /// over all headers, and their ratio drives the desktop progress figure.
        /// </summary>
        private int downloadProgress;
        private int downloadLength;
        /// <summary>
        /// ProcessMemoryDownload fills memoryBlock and raises this flag, ReadMemory polls it, and
        /// CleanUp clears both.
        /// </summary>
        private bool memoryDownloadComplete;
        private string memoryBlock;
        private string currentDownloadType;
        /// <summary>
        /// Set by an AS "OK" reply or by any SM0F live-data reply, and cleared by an AQ "OK" reply.
        /// </summary>
        private bool liveDataEnabled;
        /// <summary>
        /// Records the live-data state at the start of a download so that live data can be
        /// restarted when that download finishes.
        /// </summary>
        private bool wasLiveDataEnabled;
        /// <summary>
        /// Uses three states: null while a write is pending, true for an EE reply containing "OK",
        /// and false for other EE replies or "E0$$".
        /// </summary>
        private bool? writeMemoryComplete;
        private List<AcousticValue> livedata = new List<AcousticValue>();
        /// <summary>
        /// Lists the live value names that an SM0F reply is turned into, in order; StartLiveData
        /// replaces it, and it starts as just "LAF".
        /// </summary>
        private IList<string> currentLiveDataTypes = new string[] { "LAF" };
        private PowerStatus battery = new PowerStatus();

        private Thread checkConnectionThread;
        private bool checkConnection;
        /// <summary>
        /// Marks that a command is being written. Send waits on it for up to two seconds but has no
        /// lock, so two threads may still send at once.
        /// </summary>
        private bool sendingCommand;
        private bool cancelDownload;
        /// <summary>
        /// While true, the watchdog in CheckConnection may send ESC or repeat the last command; it
        /// is set during LA, PR and LG replies and cleared when they end.
        /// </summary>
        private bool receivingLongResponse;
        /// <summary>
        /// Counts ESC nudges since the last resend; on the fourth stall the watchdog resends the
        /// last command and resets the count.
        /// </summary>
        private int noResponseCount;

        /// <summary>
        /// Builds an instance with no connection or core; Create and ListInstruments can be called
        /// on it to build connected instances.
        /// </summary>
        public CR800C()
            : this(null, null)
        {
        }

        /// <summary>
        /// Sets the type string and the measurement and connection types that the base class
        /// advertises for this instrument.
        /// </summary>
        public CR800C(Connection conn, Core core)
            : base(conn, core)
        {
            type = "CR:800C";
            supportedMeasurementTypes = new string[]
            {
                "Measurement", "TimeHistory"
            };
            supportedConnectionTypes = new string[]
            {
                "USB-FTDI", "Modem"
            };
        }

        public override InstrumentBase Create(Connection conn, Core core)
        {
            return new CR800C(conn, core);
        }

        /// <summary>
        /// The DataReceived handler must be attached before GetConfiguration, because that method
        /// sleeps and then checks fields that only the handler fills in. If GetConfiguration
        /// throws, the watchdog thread is never started.
        /// </summary>
        public override void Connect()
        {
            base.Connect();

            connection.DataReceived += ProcessData;
            GetConfiguration();

            checkConnectionThread = new Thread(CheckConnection);
            checkConnectionThread.Name = "CR800C check connection thread";
            checkConnection = true;
            checkConnectionThread.Start();
        }

        /// <summary>
        /// StopLiveData runs first so that its AQ command still reaches the instrument; clearing
        /// checkConnection lets the watchdog loop end after its current one-second sleep.
        /// </summary>
        public override void Disconnect()
        {
            StopLiveData();
            base.Disconnect();

            connection.DataReceived -= ProcessData;
            checkConnection = false;
        }

        public override void ForceReset()
        {
        }

        /// <summary>
        /// Parses the text after character 14 of the ID reply, so the Version constructor throws if
        /// no ID reply has arrived or the text is not a version string.
        /// </summary>
        public override Version FirmwareVersion
        {
            get
            {
                return new Version(fwVersion);
            }
        }

        public override bool FirstRun
        {
            get { return false; }
        }

        /// <summary>
        /// Resets time to the marker value, sends CR and checks every 100 ms while msElapsed stays
        /// at or below 4000, which is about 4.1 seconds. A reply that cannot be parsed sets time to
        /// the PC clock, so the caller gets that instead of a timeout; a BUSY reply leaves the
        /// marker in place and ends in TimeoutException.
        /// </summary>
        public override DateTime GetClock()
        {
            time = DateTime.MinValue;
            Send("CR");
            int msElapsed = 0;
            do
            {
                if (time != DateTime.MinValue)
                {
                    return time;
                }

                Thread.Sleep(100);
                msElapsed += 100;
            } while (msElapsed <= 4000);

            throw new TimeoutException("Timed out waiting for response");
        }

        /// <summary>
        /// Sends the time as HHmmssddMMyy, so 13:45:30 becomes "CS134530" followed by two-digit
        /// day, month and year. The argument is returned at once, and CS replies are not checked.
        /// </summary>
        public override DateTime SetClock(DateTime time)
        {
            Send("CS" + time.ToString("HHmmssddMMyy"));
            return time;
        }

        /// <summary>
        /// Only starts the download; from and to are not used. Results arrive later through
        /// ProcessOverall and ProcessTimeHistoryHeaders, and completion is signalled from the end
        /// of the PR header list.
        /// </summary>
        public override void GetMeasurements(DateTime from, DateTime to, string type)
        {
            if (IsBusy)
            {
                throw new BusyException();
            }

            currentDownloadType = type;
            if (type == "Measurement")
            {
                // busy is set to 30 here and again on each LA, PR, LG and DM reply; CleanUp sets
                // it back to 0.
                busy = 30;

                // Live data and an auto measurement are both stopped so that their replies do not
                // mix with the download stream.
                wasLiveDataEnabled = liveDataEnabled;
                if (liveDataEnabled)
                {
                    StopLiveData();
                }
                if (IsRecordingData)
                {
                    StopMeasurement();
                }

                measurementList = new List<Measurement>();
                calibrationList = new List<Measurement>();
                currentMeasNum = 0;
                statusMessage = "FetchingMeasurementList_";
                InvokeDownloadProgress(type, DownloadStatus.Downloading);

                try
                {
                    Send("LA");
                }
                catch (CommunicationException)
                {
                }
            }
            else if (type == "TimeHistory")
            {
                // Time histories are fetched only by measurement number through the other
                // overload; here busy is set before the exception is thrown.
                busy = 30;
                throw new NotSupportedException();
            }
            else
            {
                // Clears the download type so that no later reply is reported under an unsupported
                // type.
                currentDownloadType = null;

                throw new ArgumentException("Measurement type not supported");
            }
        }

        /// <summary>
        /// Needs a completed "Measurement" download first, because it reads measWithTH and
        /// timeHistoryHeadersList, which only ProcessTimeHistoryHeaders fills. The work runs on a
        /// thread-pool thread, so the method returns before any LG command is sent.
        /// </summary>
        public override void GetMeasurements(int[] measurementNumbers, string type)
        {
            if (IsBusy)
            {
                throw new BusyException();
            }
            if (type != "TimeHistory")
            {
                throw new ArgumentException("Measurement type not supported");
            }
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                currentDownloadType = type;
                if (type == "TimeHistory")
                {
                    busy = 30;
                    wasLiveDataEnabled = liveDataEnabled;
                    if (liveDataEnabled)
                    {
                        StopLiveData();
                    }
                    if (IsRecordingData)
                    {
                        StopMeasurement();
                    }

                    downloadMeasurements = new Dictionary<TimeHistoryHeader, Measurement>();
                    timeHistoryMeasList = new List<Measurement>();
                    // Picks every header whose matched measurement has a SequenceNum in
                    // measurementNumbers; numbers with no match are skipped, and listing the same
                    // number twice makes the second Add throw.
                    foreach (int i in measurementNumbers)
                    {
                        foreach (KeyValuePair<TimeHistoryHeader, Measurement> kvp in measWithTH)
                        {
                            if ((int)((BasicMeasurement)kvp.Value).Get<BasicValue>("SequenceNum").Value == i)
                            {
                                downloadMeasurements.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }

                    // With no headers or no matches, the mobile app stores fake data and the
                    // desktop reports an empty result. Both finish here.
                    if (timeHistoryHeadersList.Count == 0 || downloadMeasurements.Count == 0)
                    {
                        // No time histories exist in the instrument -- add some fake data

                        if (CurrentNoiseSystem == NoiseSystem.MobileApp)
                        {
                            // only fake data in the mobile app, not the desktop app
                            core.StoreFakeTimeHistory();

                            // In the mobile branch no download-completed event is raised; live
                            // data is restarted and the shared state cleared before returning.
                            if (wasLiveDataEnabled)
                            {
                                StartLiveData(currentLiveDataTypes);
                            }
                            CleanUp();
                            return;
                        }

                        // The desktop finishes with an empty result list, so listeners still
                        // receive a completion.
                        statusMessage = "Done";
                        InvokeDownloadCompleted(currentDownloadType, true, timeHistoryMeasList);
                        if (wasLiveDataEnabled)
                        {
                            StartLiveData(currentLiveDataTypes);
                        }
                        CleanUp();
                    }
                    else
                    {
                        // Sums leqCount over all headers, not only the selected ones, to give the
                        // denominator of desktop progress.
                        downloadLength = 0;

                        foreach (TimeHistoryHeader header in timeHistoryHeadersList)
                        {
                            downloadLength += header.leqCount;
                        }

                        downloadProgress = 0;
                        statusMessage = "DownloadingTimeHistoryPercent;0";
                        InvokeDownloadProgress(type, DownloadStatus.Downloading, 0);
                        timeHistoryBlocks = new List<string>();
                        currentTimeHistoryRecord = 0;

                        // Set before the first LG so that the watchdog can resend it if the
                        // instrument stalls.
                        receivingLongResponse = true;

                        // The LG command carries the start address and the sample count as eight
                        // hex digits each; an address of 500 with 3600 samples gives
                        // "LG000001F400000E10".
                        TimeHistoryHeader header2 = GetNextTimeHistoryHeader();
                        Send("LG" + header2.THStartAddress.ToString("X8") + header2.leqCount.ToString("X8"));
                    }
                }
                else
                {
                    currentDownloadType = null;

                    throw new ArgumentException("Measurement type not supported");
                }
            }
            );
        }

        /// <summary>
        /// Compares every header with every measurement and pairs them when a measurement's
        /// StartTime equals the header's dateTime. Calibration records have no StartTime and are
        /// skipped, and headers without a match are left out. A header that equals two start times
        /// throws on the second Add; the exception is then swallowed in ProcessData2, so the
        /// completion after it never runs.
        /// </summary>
        private Dictionary<TimeHistoryHeader, Measurement> MatchTHHeaderWithMeas(List<Measurement> measList, List<TimeHistoryHeader> headList)
        {
            Dictionary<TimeHistoryHeader, Measurement> kvl = new Dictionary<TimeHistoryHeader, Measurement>();
            foreach (var head in headList)
            {
                // Each element is cast to BasicMeasurement by the foreach, so measList must hold
                // only that type.
                foreach (BasicMeasurement meas in measList)
                {
                    BasicValue time = meas.Get<BasicValue>("StartTime");
                    if (time != null && (DateTime)time.Value == head.dateTime)
                    {
                        kvl.Add(head, meas);
                    }
                }
            }
            return kvl;
        }

        public override string[] GetCurrentAlarms()
        {
            throw new NotSupportedException();
        }

        public override void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType)
        {
        }

        /// <summary>
        /// Returns at once for models whose name starts with "Model 8". Otherwise it pre-fills
        /// livedata with zero readings, so LiveData has one entry per requested type before the
        /// first SM0F reply. liveDataEnabled becomes true only when an AS reply containing "OK"
        /// arrives; the 500 ms sleep leaves time for that reply.
        /// </summary>
        public override void StartLiveData(IList<string> types)
        {
            if (ModelNumber.StartsWith("Model 8"))
            {
                return;
            }
            statusMessage = "Enabling Live Data";
            InvokeStatusChanged(this);
            currentLiveDataTypes = types;

            livedata.Clear();
            foreach (string s in types)
            {
                livedata.Add(new AcousticValue(s, 0, "dB"));
            }

            try
            {
                Send("AS");
                Thread.Sleep(500);
            }
            catch (CommunicationException)
            {
            }
        }

        public override void StartFastLiveData(IList<string> types)
        {
        }

        public override void GetLiveDataNow(IList<string> types)
        {
        }

        /// <summary>
        /// Mirrors StartLiveData: nothing is sent for "Model 8" models, and liveDataEnabled is
        /// cleared only when an AQ "OK" reply arrives.
        /// </summary>
        public override void StopLiveData()
        {
            if (ModelNumber.StartsWith("Model 8"))
            {
                return;
            }
            statusMessage = "Disabling Live Data";
            InvokeStatusChanged(this);

            try
            {
                Send("AQ");
                Thread.Sleep(500);
            }
            catch (CommunicationException)
            {
            }
        }

        public override void StopFastLiveData()
        {
        }

        public override void EnableLiveAudio(bool enabled)
        {
            throw new NotSupportedException();
        }

        public override byte[] GetLiveAudio()
        {
            throw new NotSupportedException();
        }

        public override void Reset()
        {
        }

        public override void Restart()
        {
        }

        /// <summary>
        /// Returns null for every name, and unknown names send nothing; replies to LO and KY are
        /// dispatched but ignored, so the caller gets no confirmation.
        /// </summary>
        public override object CustomCommand(string name, params object[] arg)
        {
            if (name == "ReloadSettings")
            {
                Send("LO");
                Thread.Sleep(500);
            }
            else if (name == "ChangeRange")
            {
                // Disable Auto
                Send("KY06");
                // The 500 ms gap separates the two key commands so that the instrument handles
                // them one after the other.
                Thread.Sleep(500);

                // Try to change range
                Send("KY0B");
            }

            return null;
        }

        /// <summary>
        /// Builds "DM" with a six-hex-digit address and a four-hex-digit length, so address 4096
        /// with length 6 gives "DM0010000006". It then polls for up to about 12.1 seconds for the
        /// end marker.
        /// </summary>
        public override string ReadMemory(int startAddress, int length)
        {
            string command = "DM";
            command += startAddress.ToString("X6");
            command += length.ToString("X4");

            Send(command);

            int msElapsed = 0;
            do
            {
                if (memoryDownloadComplete)
                {
                    string result = memoryBlock;
                    // CleanUp here also nulls calibrationList and timeHistoryBlocks and zeroes the
                    // download counters, so a ReadMemory that finishes during a download resets
                    // that download's state.
                    CleanUp();
                    return result;
                }

                Thread.Sleep(100);
                msElapsed += 100;
            } while (msElapsed <= 12000);

            throw new TimeoutException("Timed out waiting for response");
        }

        /// <summary>
        /// Sends "EE", a six-hex-digit address and the caller's data unchanged, so the caller must
        /// format the data. The method then waits for the reply handler to set writeMemoryComplete.
        /// </summary>
        public override bool WriteMemory(int startAddress, string data)
        {
            writeMemoryComplete = null;
            string command = "EE";
            command += startAddress.ToString("X6");
            command += data;

            Send(command);

            int msElapsed = 0;
            // The counter is raised before each sleep, so the loop ends at 5100 ms; from then on
            // the method returns false even if a reply has arrived.
            while (!writeMemoryComplete.HasValue)
            {
                if (msElapsed > 5000)
                {
                    break;
                }

                msElapsed += 100;
                Thread.Sleep(100);
            }

            if (msElapsed > 5000)
            {
                return false;
            }
            else
            {
                return writeMemoryComplete.Value;
            }
        }

        /// <summary>
        /// Maps a few names to cached values and returns an empty string for any other name. The
        /// last factory calibration is reported as exactly one year before the recalibration due
        /// date.
        /// </summary>
        public override string GetSettings(string name)
        {
            if (name == "Type")
            {
                return this.name;
            }
            else if (name == "Firmware")
            {
                return fwVersion;
            }
            else if (name == "RecalDue")
            {
                if (RecalDue == DateTime.MinValue)
                {
                    return "";
                }
                return RecalDue.ToShortDateString();
            }
            else if (name == "LastFactoryCalibration")
            {
                if (RecalDue == DateTime.MinValue)
                {
                    return "";
                }
                return RecalDue.AddYears(-1).ToShortDateString();
            }
            else
            {
                return "";
            }
        }

        public override void SetSettings(string name, string settings)
        {
        }

        /// <summary>
        /// Parses the cached text with the internal culture and gives DateTime.MinValue for text it
        /// cannot parse. Only FormatException is caught, so recalDue must have been set by
        /// GetConfiguration first.
        /// </summary>
        private DateTime RecalDue
        {
            get
            {
                try
                {
                    return DateTime.Parse(recalDue, Extra.Converter.INTERNAL_CULTURE);
                }
                catch (FormatException)
                {
                    return DateTime.MinValue;
                }
            }
        }

        public override string SerialNumber
        {
            get
            {
                return serial;
            }
        }

        public override string StatusMessage
        {
            get
            {
                return statusMessage;
            }
        }

        /// <summary>
        /// Combines serial and model, for example "X99, Model 21"; StoreInstrument stores this text
        /// in the Name column.
        /// </summary>
        public override string Name
        {
            get
            {
                return SerialNumber + ", " + ModelNumber;
            }
        }
        public override Tuple<string, string> LastUserCalibration
        {
            get
            {
                return new Tuple<string, string>(Language.NotApplicable, Language.NotApplicable);
            }
        }

        public override Tuple<string, string> PreamplifierDetails
        {
            get
            {
                return new Tuple<string, string>(Language.NotApplicable, Language.NotApplicable);
            }
        }

        public override Tuple<string, string> MicrophoneDetails
        {
            get
            {
                return new Tuple<string, string>(Language.NotApplicable, Language.NotApplicable);
            }
        }

        public override string ModelNumber
        {
            get
            {
                return name;
            }
        }

        public override int UniqueIdentifier
        {
            get
            {
                return instrumentDatabaseID;
            }
            set
            {
                instrumentDatabaseID = value;
            }
        }

        public override string DefaultLiveDataType
        {
            get
            {
                return "LAF";
            }
        }

        /// <summary>
        /// Returns the same list object that each SM0F reply clears and refills, so a caller
        /// holding it sees its contents change between events.
        /// </summary>
        public override IList<AcousticValue> LiveData
        {
            get
            {
                return livedata;
            }
        }

        public override IList<AcousticValue> FastLiveData
        {
            get
            {
                return new AcousticValue[0];
            }
        }

        /// <summary>
        /// The setter only sends commands; the getter changes only after an SM01 or SM0F reply has
        /// been passed through GetStatus.
        /// </summary>
        public override bool IsRecordingData
        {
            get
            {
                return isRecording;
            }
            set
            {
                if (value)
                {
                    StartMeasurement();
                }
                else
                {
                    StopMeasurement();
                }
            }
        }

        public override bool IsMeasurementPaused
        {
            get
            {
                return isPaused;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override bool IsRecordingAudio
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public override bool IsCalibrationSupported
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// After the key command, SM01 asks for status, so the reply refreshes isRecording through
        /// GetStatus. The 500 ms gap lets the key press take effect first.
        /// </summary>
        public override void StartMeasurement()
        {
            // Enable auto
            if (ModelNumber.StartsWith("Model 8"))
            {
                Send("KY0E");
            }
            else
            {
                Send("KY05");
            }

            Thread.Sleep(500);
            Send("SM01");
        }

        /// <summary>
        /// Uses the same sequence as StartMeasurement with the other key code for each model
        /// family, followed by an SM01 status request.
        /// </summary>
        public override void StopMeasurement()
        {
            // Disable auto
            if (ModelNumber.StartsWith("Model 8"))
            {
                Send("KY0A");
            }
            else
            {
                Send("KY01");
            }

            Thread.Sleep(500);
            Send("SM01");
        }

        /// <summary>
        /// These are the four names that ProcessSendMeasurement maps to values; any other requested
        /// name is reported as 0.
        /// </summary>
        public override IList<string> SupportedLiveDataTypes
        {
            get
            {
                return new string[] { "LAF", "LAeq", "LAeqT", "LCPeak" };
            }
        }

        /// <summary>
        /// Accepts an instrument only when its identity reply contains "CR:832C".
        /// </summary>
        public override bool Compatible(string response)
        {
            if (response.IndexOf("CR:832C") >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Waits up to 20 × 100 ms for another Send to finish, then goes ahead regardless. Models
        /// whose name starts with "Model 8" get a "[000" prefix unless the command already has one,
        /// which stops a resent lastCommand from being prefixed twice. The text plus CR LF is
        /// written one character per call with a 1 ms pause, so "[000SM01\r\n" is ten writes.
        /// </summary>
        private void Send(string command)
        {
            int watchdog = 0;
            while (sendingCommand)
            {
                Thread.Sleep(100);
                watchdog++;

                if (watchdog >= 20)
                {
                    break;
                }
            }

            if (ModelNumber.StartsWith("Model 8"))
            {
                if (!command.StartsWith("[000"))
                {
                    command = "[000" + command;
                }
            }

            sendingCommand = true;

            // Stored before CR LF is appended, so the echo test in ProcessData and the resend in
            // CheckConnection both work on the bare command.
            lastCommand = command;
            command += "\r\n";
            lastCommandTime = DateTime.Now;

            foreach (char c in command.ToCharArray())
            {
                connection.Send(c.ToString());
                lastCommandTime = DateTime.Now;
                Thread.Sleep(1);
            }

            sendingCommand = false;
        }

        /// <summary>
        /// Reads everything buffered and trims it, then removes a leading echo of lastCommand. If a
        /// '[' appears after position 0, the text is split at the last one, and the character just
        /// before that '[' is dropped along with surrounding spaces. "[000ABC] [000XYZ]" becomes
        /// "[000ABC]" and "[000XYZ]". Only the last '[' is used, so a chunk holding three replies
        /// passes its first two on as one string.
        /// </summary>
        private void ProcessData(Connection sender)
        {
            if (!connection.HasData)
            {
                return;
            }

            string data = connection.GetData().Trim();

            // Ignore the echo of the command
            if (data.StartsWith(lastCommand))
            {
                data = data.Substring(lastCommand.Length, data.Length - lastCommand.Length);
            }

            if (data.LastIndexOf('[') > 0)
            {
                string firstPart = data.Substring(0, data.LastIndexOf('[') - 1).Trim();
                string secondPart = data.Substring(data.LastIndexOf('['), data.Length - data.LastIndexOf('[')).Trim();

                ProcessData2(firstPart);
                ProcessData2(secondPart);
            }
            else
            {
                ProcessData2(data);
            }
        }

        /// <summary>
        /// Only text starting with '[' is handled, and its first five characters are removed before
        /// dispatch. ArgumentException is caught, which also covers ArgumentOutOfRangeException
        /// from Substring and duplicate Dictionary keys. A short reply, or any such failure in a
        /// handler, is therefore dropped without notice.
        /// </summary>
        private void ProcessData2(string data)
        {
            if (data.StartsWith("["))
            {
                try
                {
                    ProcessResponse(data.Substring(5, data.Length - 5));
                }
                catch (ArgumentException)
                {
                }
            }
        }

        /// <summary>
        /// Dispatches on the reply's prefix; several prefixes are recognised only so that they are
        /// consumed. Every reply that reaches this method refreshes lastResponseTime, whatever its
        /// type.
        /// </summary>
        private void ProcessResponse(string data)
        {
            lastResponseTime = DateTime.Now;
            if (data.StartsWith("^G"))
            {
                // Takes the model from the text between ^G and the first space and the serial from
                // the rest, so "^GPM:21 S1" gives model "Model 21" and serial "S1". A reply with
                // no space makes Substring throw, which ProcessData2 swallows, leaving name and
                // serial unset.
                int spaceIndex = data.IndexOf(" ");
                name = data.Substring(2, spaceIndex - 2).Trim();
                serial = data.Substring(spaceIndex + 1).Trim();
                if (name.StartsWith("PM:"))
                {
                    name = "Model " + name.Substring(3);
                }
            }
            else if (data.StartsWith("SM"))
            {
                ProcessSendMeasurement(data);
            }
            else if (data.StartsWith("ID"))
            {
                fwVersion = data.Substring(14);
            }
            else if (data.StartsWith("ST"))
            {
            }
            else if (data.StartsWith("EE"))
            {
                // Any EE reply without "OK" counts as a failed write.
                writeMemoryComplete = data.IndexOf("OK") >= 0;
            }
            else if (data == "E0$$")
            {
                writeMemoryComplete = false;
            }
            else if (data.StartsWith("PR"))
            {
                // Long replies refresh busy each time, so the busy state lasts as long as the
                // instrument keeps streaming.
                busy = 30;
                ProcessTimeHistoryHeaders(data);
            }
            else if (data.StartsWith("LG"))
            {
                busy = 30;
                ProcessTimeHistory(data);
            }
            else if (data.StartsWith("LA"))
            {
                busy = 30;
                ProcessOverall(data);
            }
            else if (data.StartsWith("CM"))
            {
            }
            else if (data.StartsWith("CS"))
            {
                if (data.IndexOf("BUSY") >= 0)
                {
                }
                else if (data.IndexOf("OK") >= 0)
                {
                }
            }
            else if (data.StartsWith("CR"))
            {
                if (data.IndexOf("BUSY") >= 0)
                {
                }
                else
                {
                    try
                    {
                        // A parse failure falls back to the PC's current time, so GetClock returns
                        // that time instead of timing out.
                        time = DateTime.ParseExact(data.Substring(2), "HHmmssddMMyy", Extra.Converter.INTERNAL_CULTURE);
                    }
                    catch (FormatException)
                    {
                        time = DateTime.Now;
                    }
                }
            }
            else if (data.StartsWith("DM"))
            {
                busy = 30;
                ProcessMemoryDownload(data);
            }
            else if (data.StartsWith("LO"))
            {
            }
            else if (data.StartsWith("KY"))
            {
            }
            else if (data.StartsWith("AQ"))
            {
                if (data.IndexOf("OK") >= 0)
                {
                    liveDataEnabled = false;
                }
            }
            else if (data.StartsWith("AS"))
            {
                if (data.IndexOf("OK") >= 0)
                {
                    liveDataEnabled = true;
                }
            }
        }

        /// <summary>
        /// The end marker only raises the flag; all other lines are appended. memoryBlock is null
        /// until CleanUp first runs, and C# concatenation treats null as empty, so the first block
        /// still appends correctly. A six-byte request should gather twelve hex characters here.
        /// </summary>
        private void ProcessMemoryDownload(string data)
        {
            // [DM Memory Block Download Ended 000000000000]

            if (data.IndexOf("Download Ended") >= 0)
            {
                memoryDownloadComplete = true;
            }
            else
            {
                // First 8 characters are address and rest of it is memory content
                memoryBlock += data.Substring(8, data.Length - 8);
            }
        }

        /// <summary>
        /// Handles one header per PR line. At the end marker it finishes the whole measurement
        /// download that GetMeasurements began. Numeric fields are stored low byte first, so their
        /// hex pairs are reversed before parsing: "100E0000" becomes "00000E10", which is 3600.
        /// </summary>
        private void ProcessTimeHistoryHeaders(string data)
        {
            receivingLongResponse = true;
            if (data.Contains("Download Ended"))
            {
                receivingLongResponse = false;
                // Gives each measurement the latest calibration time that is at or before its
                // StartTime; a measurement with no earlier calibration gets no CalibrationBefore
                // value.
                foreach (BasicMeasurement meas in measurementList)
                {
                    DateTime calDate = DateTime.MinValue;
                    foreach (Measurement meas2 in calibrationList)
                    {
                        DateTime calibTime = (DateTime)((BasicMeasurement)meas2).Get<BasicValue>("Time").Value;
                        DateTime measTime = (DateTime)meas.Get<BasicValue>("StartTime").Value;

                        if (calibTime > calDate && calibTime <= measTime)
                        {
                            calDate = calibTime;
                        }
                    }

                    if (calDate != DateTime.MinValue)
                    {
                        meas.Add(new BasicValue("CalibrationBefore", calDate));
                    }
                }
                // Calibrations are appended only after the matching above, so they are reported
                // alongside the measurements but are never treated as candidates for
                // CalibrationBefore.
                foreach (Measurement meas2 in calibrationList)
                {
                    measurementList.Add(meas2);
                }

                // This is the only place measWithTH is built, so the time-history overload of
                // GetMeasurements works only after this line has run.
                measWithTH = MatchTHHeaderWithMeas(measurementList, timeHistoryHeadersList);
                statusMessage = "Done";
                // This is where a "Measurement" download reports completion, not when the LA
                // stream ends.
                InvokeDownloadCompleted(currentDownloadType, true, measurementList);

                if (wasLiveDataEnabled)
                {
                    StartLiveData(currentLiveDataTypes);
                }

                CleanUp();
            }
            else
            {
                // After the first six characters are removed, every field below is located by
                // character offset within the remaining hex.
                data = data.Substring(6, data.Length - 6);

                // Leq Count, 4 bytes, 32-bit intel format
                string leqCountString = data.Substring(6, 2) + data.Substring(4, 2) + data.Substring(2, 2) + data.Substring(0, 2);

                // Start Time, 3 bytes, seconds, minute, hour
                string second = data.Substring(10, 2);
                string minute = data.Substring(12, 2);
                string hour = data.Substring(14, 2);

                // Start Date, 2 bytes, day and month
                string dayMonthYear = data.Substring(18, 2) + data.Substring(16, 2);

                // Header Offset, 4 bytes, 32-bit intel format
                string headerOffsetString = data.Substring(26, 2) + data.Substring(24, 2) + data.Substring(22, 2) + data.Substring(20, 2);

                // Data Offset, 2 bytes
                string dataOffsetString = data.Substring(30, 2) + data.Substring(28, 2);

                string calibrationString = data.Substring(46, 2);

                TimeHistoryHeader timeHistHead = new();

                // HexToNumber parses the reversed string, so the low-byte-first bytes become an
                // ordinary integer.
                timeHistHead.leqCount = Converter.HexToNumber(leqCountString);

                TimeSpan startTime = new(Converter.HexToNumber(hour), Converter.HexToNumber(minute), Converter.HexToNumber(second));

                // For example, 0x2A2F splits into a year field of 21, a month field of 1 and a day
                // field of 15. A month or day field of 0 makes the DateTime constructor throw, and
                // ProcessData2 swallows it, so the header is dropped and the running address is
                // not advanced.
                int startDay = Converter.HexToNumber(dayMonthYear);
                // BBBB BBBC CCCD DDDD
                // B = Year - offset by +20 for storage. Therfore you need to remove 20 to get the actual year. eg. 0000 0000 101 = 2011. Then add +20 to make range from 2020 to 2115. 
                // C = Month (1 = Jan, 12 = Dec)
                // D = Day
                timeHistHead.dateTime = new DateTime(((startDay & 0xFE00) / 512) - 20 + 2000, (startDay & 0x1E0) / 32, startDay & 0x1F);
                timeHistHead.dateTime = timeHistHead.dateTime.Add(startTime);

                timeHistHead.headerOffset = Converter.HexToNumber(headerOffsetString);
                timeHistHead.dataOffset = Converter.HexToNumber(dataOffsetString);

                // With a running address of 0, a dataOffset of 8 and a leqCount of 3600, this
                // header starts at 16 and the next one at 16 + 7200 = 7216.
                timeHistHead.THStartAddress = (timeHistoryStartAddress) + (timeHistHead.dataOffset * 2);

                timeHistoryHeadersList.Add(timeHistHead);

                timeHistoryStartAddress += timeHistHead.dataOffset * 2 + timeHistHead.leqCount * 2;
            }
        }

        /// <summary>
        /// Each LG chunk is saved and progress reported until the "Download Ended" line. That line
        /// turns the saved chunks into one time-history record plus overload and pause markers,
        /// then either requests the next header or finishes.
        /// </summary>
        private void ProcessTimeHistory(string data)
        {
            receivingLongResponse = true;

            data = data.Substring(2);

            if (data == "Download Ended")
            {
                lock (timeHistoryBlocks)
                {
                    if (timeHistoryBlocks.Count > 0)
                    {
                        // The block goes to the header that GetNextTimeHistoryHeader gives for the
                        // current position.
                        var currentKVP = CurrentNoiseSystem == NoiseSystem.MobileApp ? downloadMeasurements.ElementAt(currentTimeHistoryRecord) : default(KeyValuePair<TimeHistoryHeader, Measurement>);
                        // currentTimeHistoryRecord has not been advanced yet, so this is the same
                        // header the LG request was sent for.
                        TimeHistoryHeader currentTimeHistoryHeader = GetNextTimeHistoryHeader();
                        string stringList = "";
                        foreach (string hex in timeHistoryBlocks)
                        {
                            stringList += hex;
                        }
                        List<bool> ol;
                        List<bool> ul;
                        // The extension method also returns one overload flag and one pause flag
                        // per sample in ol and ul, which the marker loop below reads.
                        byte[] data2 = TimeHistoryToBytes(stringList.LeqStringToFloatArray(out ol, out ul));
                        // Stays -1 on the desktop, so marker records there carry -1 as their
                        // Measurement value.
                        int seq = -1;

                        BasicMeasurement timeHis = new();
                        timeHis.TypeName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.MobileApp)
                        {
                            seq = (int)((BasicMeasurement)currentKVP.Value).Get<BasicValue>("SequenceNum").Value;
                            // For field app we need to set measurement to determine it's relationship to the time history
                            timeHis.Add(new BasicValue("Measurement", seq));
                        }
                        else
                        { // Desktop App
                            // We must set the InstrumentID here to associate on the Desktop side
                            timeHis.InstrumentID = instrumentDatabaseID;

                        }
                        timeHis.Add(new BasicValue("StartTime", currentTimeHistoryHeader.dateTime));
                        // Two bytes per sample, so 3600 samples give 7200 bytes and an end time
                        // 3600 seconds after the start.
                        timeHis.Add(new BasicValue("EndTime", currentTimeHistoryHeader.dateTime.AddSeconds(data2.Length / 2)));
                        timeHis.Add(new BasicValue("Data", data2));
                        timeHis.Add(new BasicValue("StorageRate", 1000));
                        timeHis.Add(new BasicValue("Name", "LAeq"));
                        timeHis.Add(new BasicValue("Units", "dB"));

                        // Tags the data encoding used by TimeHistoryToBytes: each level is stored
                        // times 100 as an unsigned 16-bit value.
                        timeHis.ParameterData = "ushort*100";
                        timeHistoryMeasList.Add(timeHis);

                        timeHistoryBlocks.Clear();

                        // Markers

                        List<Marker> markers = new List<Marker>();

                        Marker ovlMarker = null, pauseMarker = null;
                        // Forms runs of flagged samples. A marker opens at the first flagged
                        // sample and closes at the next unflagged one. With overload flags
                        // F,T,T,F, one overload marker spans start + 1 s to start + 3 s.
                        for (int i = 0; i < ol.Count; i++)
                        {
                            if (ol[i] && ovlMarker == null)
                            {
                                ovlMarker = new Marker(currentTimeHistoryHeader.dateTime.AddSeconds(i), default(DateTime), "Overload", Marker.Type.MISC, Marker.SubType.MISC_OVERLOAD);
                            }
                            if (ul[i] && pauseMarker == null)
                            {
                                pauseMarker = new Marker(currentTimeHistoryHeader.dateTime.AddSeconds(i), default(DateTime), "Pause", Marker.Type.MISC, Marker.SubType.MISC_PAUSE);
                            }
                            if (!ol[i])
                            {
                                AddMarker(currentTimeHistoryHeader.dateTime.AddSeconds(i), markers, ref ovlMarker);
                            }
                            if (!ul[i])
                            {
                                AddMarker(currentTimeHistoryHeader.dateTime.AddSeconds(i), markers, ref pauseMarker);
                            }
                        }
                        // Add any unclosed markers
                        AddMarker(currentTimeHistoryHeader.dateTime.AddSeconds(data2.Length / 2), markers, ref ovlMarker);
                        AddMarker(currentTimeHistoryHeader.dateTime.AddSeconds(data2.Length / 2), markers, ref pauseMarker);

                        foreach (Marker marker in markers)
                        {
                            timeHis = new BasicMeasurement();
                            timeHis.TypeName = "THAudioMarker";
                            timeHis.Add(new BasicValue("Measurement", seq));
                            timeHis.Add(new BasicValue("StartTime", marker.Start));
                            timeHis.Add(new BasicValue("EndTime", marker.End));
                            timeHis.Add(new BasicValue("Type", marker.StoredTypeString));
                            timeHis.Add(new BasicValue("Name", marker.Name));
                            timeHis.Add(new BasicValue("Exclude", marker.Exclude));
                            timeHistoryMeasList.Add(timeHis);
                        }
                    }
                }

                // Because && binds tighter than ||, cancelDownload alone is enough to finish; the
                // mobile count test applies only in mobile mode.
                currentTimeHistoryRecord++;
                if (currentTimeHistoryRecord >= timeHistoryHeadersList.Count || (CurrentNoiseSystem == NoiseSystem.MobileApp && currentTimeHistoryRecord >= downloadMeasurements.Count || cancelDownload))
                {
                    statusMessage = "Done";

                    InvokeDownloadCompleted(currentDownloadType, true, timeHistoryMeasList);
                    if (wasLiveDataEnabled)
                    {
                        StartLiveData(currentLiveDataTypes);
                    }

                    receivingLongResponse = false;
                    CleanUp();
                    return;
                }
                // Workaround for CR800C-430 The CR800C always oscilates between sending LG response and ESC messages.
                Thread.Sleep(100);
                // Only one LG is outstanding at a time; the next one is sent only after the
                // current reply's end marker.
                TimeHistoryHeader hd = GetNextTimeHistoryHeader();
                Send("LG" + hd.THStartAddress.ToString("X8") + hd.leqCount.ToString("X8"));
            }
            else
            {
                lock (timeHistoryBlocks)
                {
                    timeHistoryBlocks.Add(data);
                }

                // downloadProgress grows by half the chunk's hex length, one unit per two hex
                // characters.
                downloadProgress += data.Length / 2;

                if (CurrentNoiseSystem == NoiseSystem.MobileApp)
                {
                    // In mobile mode progress counts headers, not bytes: record 0 of 4 shows 25
                    // and record 3 of 4 shows 100.
                    statusMessage = "DownloadingTimeHistoryPercent;" + Math.Round(((float)(currentTimeHistoryRecord + 1) / (float)(downloadMeasurements.Count)) * 100, 1).ToString();
                    InvokeDownloadProgress(currentDownloadType, DownloadStatus.Downloading, ((float)(currentTimeHistoryRecord + 1) / (float)(downloadMeasurements.Count)) * 100);
                }
                else
                {
                    statusMessage = "DownloadingTimeHistoryPercent;" + Math.Round(((float)(downloadProgress / (float)(downloadLength)) * 100), 1).ToString();
                    InvokeDownloadProgress(currentDownloadType, DownloadStatus.Downloading, ((float)downloadProgress / (float)(downloadLength)) * 100);
                }
            }
        }

        /// <summary>
        /// Closes an open marker at the given time, adds it to the list and clears the reference so
        /// that a later flagged sample opens a new marker. A null reference does nothing.
        /// </summary>
        private static void AddMarker(DateTime end, List<Marker> markers, ref Marker marker)
        {
            if (marker != null)
            {
                marker.End = end;
                markers.Add(marker);
                marker = null;
            }
        }

        /// <summary>
        /// Multiplies each level by 100 and truncates it to ushort, using BitConverter's byte
        /// order, so 65.5 becomes 6550 = 0x1996, stored as 0x96 then 0x19.
        /// </summary>
        private static byte[] TimeHistoryToBytes(List<float> data)
        {
            byte[] ret = new byte[data.Count * 2];

            for (int i = 0; i < data.Count; i++)
            {
                byte[] b = BitConverter.GetBytes((ushort)(data[i] * 100));
                ret[i * 2] = b[0];
                ret[i * 2 + 1] = b[1];
            }

            return ret;
        }

        /// <summary>
        /// In mobile mode returns the header at the current index of the selected pairs, copying
        /// the dictionary to a list on each call. On the desktop it walks all headers in PR order
        /// and ignores downloadMeasurements.
        /// </summary>
        private TimeHistoryHeader GetNextTimeHistoryHeader()
        {
            if (CurrentNoiseSystem == NoiseSystem.MobileApp)
            {
                return downloadMeasurements.ToList()[currentTimeHistoryRecord].Key;
            }
            else
            {
                return timeHistoryHeadersList[currentTimeHistoryRecord];
            }
        }

        /// <summary>
        /// Handles LA01 broadband, LA02 octave, LA03 third-octave and LA09 calibration records,
        /// adding each to the lists for the current download. The end marker starts the PR header
        /// stream by clearing the header list and running address before sending PR. A
        /// ConversionException drops only the current record.
        /// </summary>
        private void ProcessOverall(string data)
        {
            receivingLongResponse = true;
            if (data.Contains("Download Ended"))
            {
                // Now fetch time history
                receivingLongResponse = false;
                timeHistoryHeadersList = new List<TimeHistoryHeader>();
                timeHistoryMeasList = new List<Measurement>();

                timeHistoryStartAddress = 0;
                statusMessage = "FetchingTimeHistoryList";
                InvokeDownloadProgress("TimeHistory", DownloadStatus.Starting);

                Thread.Sleep(100);
                Send("PR");
            }
            else
            {
                try
                {
                    if (data.StartsWith("LA01"))
                    {
                        data = data.Substring(4, data.Length - 4);

                        if (ModelNumber.StartsWith("Model 8"))
                        {
                            // Two characters are removed at position 6 of the timestamp text
                            // before it is converted.
                            DateTime fromDateTime = Converter.Timestamp2ToDateTime(((string)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 0, data)).Remove(6, 2));
                            int measurementTime = (int)(float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 1, data);
                            float LAeq = (float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 2, data);
                            float LAFMax = (float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 3, data);
                            float LAPeak = (float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 4, data);
                            float LAFMin = (float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 5, data);
                            float LAeqE = (float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 7, data);
                            // The flags word encodes the result names. Bits 0-1 give the time
                            // weighting, bits 2-3 the frequency weighting, bit 4 overload, and
                            // bits 6-7 which integrated value is added. For 0x4A this yields "S",
                            // "C" and 0x40, so the names are LCeq, LCSMax, LCSMin and LCE.
                            int flags7 = (int)(float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 8, data);
                            int flags8 = (int)(float)ExtractValue(BROADBAND_STRUCTURE_ASSESSOR, 9, data);

                            // A field value of 0 leaves the default, so F and A are also used when
                            // those bits are clear.
                            string overallF = "F";
                            int weight = flags7 & 0x3;
                            if (weight == 0x1)
                            {
                                overallF = "F";
                            }
                            else if (weight == 0x2)
                            {
                                overallF = "S";
                            }
                            else if (weight == 0x3)
                            {
                                overallF = "I";
                            }

                            string overallW = "A";
                            if ((flags7 & 0xC) == 0x04)
                            {
                                overallW = "A";
                            }
                            else if ((flags7 & 0xC) == 0x08)
                            {
                                overallW = "C";
                            }
                            else if ((flags7 & 0xC) == 0x0C)
                            {
                                overallW = "Z";
                            }

                            BasicMeasurement broadband = new();

                            broadband.TypeName = "Measurement";

                            // Only mobile mode numbers measurements; the desktop relies on
                            // InstrumentID and StartTime instead.
                            if (CurrentNoiseSystem == NoiseSystem.MobileApp)
                            {
                                // Field App Params
                                currentMeasNum++;
                                broadband.Add(new BasicValue("Name", currentMeasNum));
                                broadband.Add(new BasicValue("SequenceNum", currentMeasNum));
                                broadband.Add(new BasicValue("Type", "Basic"));
                                broadband.Add(new BasicValue("Instrument", SerialNumber));
                                broadband.Add(new BasicValue("LastFactoryCal", RecalDue.AddYears(-1)));
                            }
                            else
                            {
                                // We must set the InstrumentID here to associate on the Desktop side
                                broadband.InstrumentID = instrumentDatabaseID;
                                broadband.Add(new BasicValue("Class", 1));
                            }

                            broadband.Add(new BasicValue("StartTime", fromDateTime));
                            broadband.Add(new BasicValue("EndTime", fromDateTime.AddSeconds(measurementTime)));

                            broadband.Add(new AcousticValue("L" + overallW + "eq", Math.Round(LAeq, 1), "dB", 1));
                            broadband.Add(new AcousticValue("LCPeak", Math.Round(LAPeak, 1), "dB", 1));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + "Max", Math.Round(LAFMax, 1), "dB", 2));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + "Min", Math.Round(LAFMin, 1), "dB", 2));

                            // Builds the text in the order "NoOL", then ";Overload" if bit 4 is
                            // set, then ";DLFinalised".
                            broadband.ParameterData = "NoOL";

                            if ((flags7 & 0x10) == 0x10)
                            {
                                broadband.ParameterData += ";Overload";
                            }

                            broadband.ParameterData += ";DLFinalised";

                            int integration = flags7 & 0xc0;
                            if (integration == 0x40)
                            {
                                broadband.Add(new AcousticValue("L" + overallW + "E", Math.Round(LAeqE, 1), "dB"));
                            }
                            else if (integration == 0x80)
                            {
                                broadband.Add(new AcousticValue("L" + overallW + "FTeq", Math.Round(LAeqE, 1), "dB"));
                            }
                            else if (integration == 0xC0)
                            {
                                broadband.Add(new AcousticValue("LIeqT", Math.Round(LAeqE, 1), "dB"));
                            }

                            // The second flags word carries the range in its low three bits; see
                            // GetRange.
                            GetRange(flags8, broadband);

                            measurementList.Add(broadband);
                        }
                        else
                        {
                            // Follows the same flag decoding and bookkeeping as the branch above,
                            // but reads its values from BROADBAND_STRUCTURE indices.
                            DateTime fromDateTime = Converter.Timestamp2ToDateTime(((string)ExtractValue(BROADBAND_STRUCTURE, 0, data)).Remove(6, 2));
                            int measurementTime = (int)(float)ExtractValue(BROADBAND_STRUCTURE, 1, data);
                            float LAeq = (float)ExtractValue(BROADBAND_STRUCTURE, 2, data);
                            float LAFMax = (float)ExtractValue(BROADBAND_STRUCTURE, 3, data);
                            float LAPeak = (float)ExtractValue(BROADBAND_STRUCTURE, 4, data);
                            float LAFMin = (float)ExtractValue(BROADBAND_STRUCTURE, 5, data);
                            float LAeqE = (float)ExtractValue(BROADBAND_STRUCTURE, 6, data);
                            float LASEL = (float)ExtractValue(BROADBAND_STRUCTURE, 7, data);
                            float LASELMax = (float)ExtractValue(BROADBAND_STRUCTURE, 8, data);
                            float LASHold = (float)ExtractValue(BROADBAND_STRUCTURE, 9, data);
                            float LASHoldMax = (float)ExtractValue(BROADBAND_STRUCTURE, 10, data);
                            float LASHold60 = (float)ExtractValue(BROADBAND_STRUCTURE, 11, data);
                            float LASHold60Max = (float)ExtractValue(BROADBAND_STRUCTURE, 12, data);
                            float LASHold30 = (float)ExtractValue(BROADBAND_STRUCTURE, 13, data);
                            float LASHold30Max = (float)ExtractValue(BROADBAND_STRUCTURE, 14, data);
                            float LAeq4 = (float)ExtractValue(BROADBAND_STRUCTURE, 15, data);
                            float LAFMax4 = (float)ExtractValue(BROADBAND_STRUCTURE, 17, data);

                            int flags7 = (int)(float)ExtractValue(BROADBAND_STRUCTURE, 18, data);
                            int flags8 = (int)(float)ExtractValue(BROADBAND_STRUCTURE, 19, data);

                            string overallF = "F";
                            int weight = flags7 & 0x3;
                            if (weight == 0x1)
                            {
                                overallF = "F";
                            }
                            else if (weight == 0x2)
                            {
                                overallF = "S";
                            }
                            else if (weight == 0x3)
                            {
                                overallF = "I";
                            }

                            string overallW = "A";
                            if ((flags7 & 0xC) == 0x04)
                            {
                                overallW = "A";
                            }
                            else if ((flags7 & 0xC) == 0x08)
                            {
                                overallW = "C";
                            }
                            else if ((flags7 & 0xC) == 0x0C)
                            {
                                overallW = "Z";
                            }

                            BasicMeasurement broadband = new();

                            broadband.TypeName = "Measurement";

                            if (CurrentNoiseSystem == NoiseSystem.MobileApp)
                            {
                                currentMeasNum++;
                                broadband.Add(new BasicValue("Name", currentMeasNum));
                                broadband.Add(new BasicValue("SequenceNum", currentMeasNum));
                                broadband.Add(new BasicValue("Type", "Basic"));
                                broadband.Add(new BasicValue("Instrument", SerialNumber));
                                broadband.Add(new BasicValue("LastFactoryCal", RecalDue.AddYears(-1)));
                            }
                            else
                            {
                                // We must set the InstrumentID here to associate on the Desktop side
                                broadband.InstrumentID = instrumentDatabaseID;
                                broadband.Add(new BasicValue("Class", 1));
                            }

                            broadband.Add(new BasicValue("StartTime", fromDateTime));
                            broadband.Add(new BasicValue("EndTime", fromDateTime.AddSeconds(measurementTime)));

                            broadband.Add(new AcousticValue("L" + overallW + "eq", Math.Round(LAeq, 1), "dB", 1));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + "Max", Math.Round(LAFMax, 1), "dB", 1));
                            broadband.Add(new AcousticValue("LCPeak", Math.Round(LAPeak, 1), "dB", 1));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + LAFMin.ToString(Extra.Converter.INTERNAL_CULTURE), Math.Round(LAeqE, 1), "dB", 2));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + LASEL.ToString(Extra.Converter.INTERNAL_CULTURE), Math.Round(LASELMax, 1), "dB", 2));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + LASHold.ToString(Extra.Converter.INTERNAL_CULTURE), Math.Round(LASHoldMax, 1), "dB", 2));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + LASHold60.ToString(Extra.Converter.INTERNAL_CULTURE), Math.Round(LASHold60Max, 1), "dB", 2));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + LASHold30.ToString(Extra.Converter.INTERNAL_CULTURE), Math.Round(LASHold30Max, 1), "dB", 2));
                            broadband.Add(new AcousticValue("L" + overallW + overallF + "Min", Math.Round(LAeq4, 1), "dB", 2));

                            broadband.ParameterData = "NoOL";

                            if ((flags7 & 0x10) == 0x10)
                            {
                                broadband.ParameterData += ";Overload";
                            }

                            broadband.ParameterData += ";DLFinalised";

                            int integration = flags7 & 0xc0;
                            if (integration == 0x40)
                            {
                                broadband.Add(new AcousticValue("L" + overallW + "E", Math.Round(LAFMax4, 1), "dB"));
                            }
                            else if (integration == 0x80)
                            {
                                broadband.Add(new AcousticValue("L" + overallW + "FTeq", Math.Round(LAFMax4, 1), "dB"));
                            }
                            else if (integration == 0xC0)
                            {
                                broadband.Add(new AcousticValue("LIeqT", Math.Round(LAFMax4, 1), "dB"));
                            }

                            GetRange(flags8, broadband);

                            measurementList.Add(broadband);
                        }
                    }
                    else if (data.StartsWith("LA02"))
                    {
                        if (CurrentNoiseSystem != NoiseSystem.MobileApp)
                        {
                            // Discard for Cirrus
                            return;
                        }
                        // The four-character record type is removed so that structure offsets
                        // count from the record body.
                        data = data.Substring(4, data.Length - 4);

                        DateTime fromDateTime = Converter.Timestamp2ToDateTime(((string)ExtractValue(OCTAVE_STRUCTURE, 0, data)).Remove(6, 2));

                        int durationTotal = 0;
                        float[] SPL = new float[10];
                        int[] Count = new int[10];

                        bool overload = false;

                        // Processes ten bands, each a level at index 1 + 2i and a count at 2 + 2i.
                        for (int i = 0; i <= 9; i++)
                        {
                            SPL[i] = (float)ExtractValue(OCTAVE_STRUCTURE, 1 + (i * 2), data);
                            Count[i] = (int)(float)ExtractValue(OCTAVE_STRUCTURE, 2 + (i * 2), data);

                            // 1638.375 is 65535 × 0.025 and 16777215 is 0xFFFFFF, the largest
                            // values that a four-digit and a six-digit hex field can hold. Bands
                            // showing either value are zeroed and then skipped when results are
                            // added.
                            if (SPL[i] == 1638.375 || Count[i] == 16777215)
                            {
                                SPL[i] = 0;
                                Count[i] = 0;
                            }

                            // A level of 200 or more marks overload; subtracting 200 restores the
                            // reading, so 265.0 is reported as 65.0 and the record is tagged
                            // Overload.
                            if (SPL[i] >= 200)
                            {
                                SPL[i] -= 200;
                                overload = true;
                            }

                            // EndTime is the start plus all band counts plus the valid broadband
                            // durations, so bands of 10 s and 20 s with one 30 s broadband
                            // duration give 60 s.
                            durationTotal += Count[i];
                        }

                        float broadbandLAeqF = (float)ExtractValue(OCTAVE_STRUCTURE, (10 * 2) + 1, data);
                        int broadbandLAeqFDuration = (int)(float)ExtractValue(OCTAVE_STRUCTURE, (10 * 2) + 2, data);
                        if (broadbandLAeqF >= 200)
                        {
                            broadbandLAeqF -= 200;
                            overload = true;
                        }
                        if (broadbandLAeqFDuration != 16777215)
                        {
                            durationTotal += broadbandLAeqFDuration;
                        }

                        float broadbandLCeqF = (float)ExtractValue(OCTAVE_STRUCTURE, (11 * 2) + 1, data);
                        int broadbandLCeqFDuration = (int)(float)ExtractValue(OCTAVE_STRUCTURE, (11 * 2) + 2, data);
                        if (broadbandLCeqF >= 200)
                        {
                            broadbandLCeqF -= 200;
                            overload = true;
                        }
                        if (broadbandLCeqFDuration != 16777215)
                        {
                            durationTotal += broadbandLCeqFDuration;
                        }

                        float broadbandLZeqF = (float)ExtractValue(OCTAVE_STRUCTURE, (12 * 2) + 1, data);
                        int broadbandLZeqFDuration = (int)(float)ExtractValue(OCTAVE_STRUCTURE, (12 * 2) + 2, data);
                        if (broadbandLZeqF >= 200)
                        {
                            broadbandLZeqF -= 200;
                            overload = true;
                        }
                        if (broadbandLZeqFDuration != 16777215)
                        {
                            durationTotal += broadbandLZeqFDuration;
                        }

                        int cutOff = (int)(float)ExtractValue(OCTAVE_STRUCTURE, (13 * 2) + 1, data);

                        // Shares the numbering with LA01 and LA09 records in arrival order.
                        currentMeasNum++;
                        BasicMeasurement oct = new();
                        oct.TypeName = "Measurement";

                        oct.Add(new BasicValue("Name", currentMeasNum));
                        oct.Add(new BasicValue("SequenceNum", currentMeasNum));
                        oct.Add(new BasicValue("Type", "Octave"));
                        oct.Add(new BasicValue("Instrument", SerialNumber));
                        oct.Add(new BasicValue("LastFactoryCal", RecalDue.AddYears(-1)));
                        oct.Add(new BasicValue("StartTime", fromDateTime));
                        oct.Add(new BasicValue("EndTime", fromDateTime.AddSeconds(durationTotal)));
                        oct.ParameterData = "NoOL;DLFinalised";

                        if (overload)
                        {
                            oct.ParameterData += ";Overload";
                        }

                        // A broadband pair is reported only when its duration is not the all-ones
                        // value.
                        if (broadbandLAeqFDuration != 16777215)
                        {
                            oct.Add(new AcousticValue("LAeq", Math.Round(broadbandLAeqF, 1), "dB", 1));
                            oct.Add(new AcousticValue("LAeqTime", broadbandLAeqFDuration, "s", 2));
                        }
                        if (broadbandLCeqFDuration != 16777215)
                        {
                            oct.Add(new AcousticValue("LCeq", Math.Round(broadbandLCeqF, 1), "dB", 1));
                            oct.Add(new AcousticValue("LCeqTime", broadbandLCeqFDuration, "s", 2));
                        }
                        if (broadbandLZeqFDuration != 16777215)
                        {
                            oct.Add(new AcousticValue("LZeq", Math.Round(broadbandLZeqF, 1), "dB", 1));
                            oct.Add(new AcousticValue("LZeqTime", broadbandLZeqFDuration, "s", 2));
                        }

                        // Only bands with a positive count are added, so bands zeroed above do not
                        // appear.
                        for (int i = 0; i < SPL.Length; i++)
                        {
                            if (Count[i] > 0)
                            {
                                oct.Add(new AcousticValue(OctName[i], Math.Round(SPL[i], 1), "dB", 3));
                                oct.Add(new AcousticValue(OctTime[i], Count[i], "s", 4));
                            }
                        }

                        GetRange(cutOff, oct);

                        measurementList.Add(oct);
                    }
                    else if (data.StartsWith("LA03"))
                    {
                        if (CurrentNoiseSystem != NoiseSystem.MobileApp)
                        {
                            // Discard for Cirrus
                            return;
                        }
                        data = data.Substring(4, data.Length - 4);

                        DateTime fromDateTime = Converter.Timestamp2ToDateTime(((string)ExtractValue(THIRDOCTAVE_STRUCTURE, 0, data)).Remove(6, 2));

                        int durationTotal = 0;
                        float[] SPL = new float[31];
                        int[] Count = new int[31];

                        bool overload = false;

                        // Uses the same decoding as the octave branch over 31 bands; the broadband
                        // pairs start at index 63 and the cut-off sits at 69.
                        for (int i = 0; i < SPL.Length; i++)
                        {
                            SPL[i] = (float)ExtractValue(THIRDOCTAVE_STRUCTURE, 1 + (2 * i), data);
                            Count[i] = (int)(float)ExtractValue(THIRDOCTAVE_STRUCTURE, 1 + (2 * i) + 1, data);

                            if (SPL[i] == 1638.375 || Count[i] == 16777215)
                            {
                                SPL[i] = 0;
                                Count[i] = 0;
                            }

                            if (SPL[i] >= 200)
                            {
                                SPL[i] -= 200;
                                overload = true;
                            }

                            durationTotal += Count[i];
                        }

                        float broadbandLAeqF = (float)ExtractValue(THIRDOCTAVE_STRUCTURE, (31 * 2) + 1, data);
                        int broadbandLAeqFDuration = (int)(float)ExtractValue(THIRDOCTAVE_STRUCTURE, (31 * 2) + 2, data);
                        if (broadbandLAeqF >= 200)
                        {
                            broadbandLAeqF -= 200;
                            overload = true;
                        }
                        if (broadbandLAeqFDuration != 16777215)
                        {
                            durationTotal += broadbandLAeqFDuration;
                        }

                        float broadbandLCeqF = (float)ExtractValue(THIRDOCTAVE_STRUCTURE, (32 * 2) + 1, data);
                        int broadbandLCeqFDuration = (int)(float)ExtractValue(THIRDOCTAVE_STRUCTURE, (32 * 2) + 2, data);
                        if (broadbandLCeqF >= 200)
                        {
                            broadbandLCeqF -= 200;
                            overload = true;
                        }
                        if (broadbandLCeqFDuration != 16777215)
                        {
                            durationTotal += broadbandLCeqFDuration;
                        }

                        float broadbandLZeqF = (float)ExtractValue(THIRDOCTAVE_STRUCTURE, (33 * 2) + 1, data);
                        int broadbandLZeqFDuration = (int)(float)ExtractValue(THIRDOCTAVE_STRUCTURE, (33 * 2) + 2, data);
                        if (broadbandLZeqF >= 200)
                        {
                            broadbandLZeqF -= 200;
                            overload = true;
                        }
                        if (broadbandLZeqFDuration != 16777215)
                        {
                            durationTotal += broadbandLZeqFDuration;
                        }

                        int cutOff = (int)(float)ExtractValue(THIRDOCTAVE_STRUCTURE, (34 * 2) + 1, data);

                        currentMeasNum++;
                        BasicMeasurement oct = new();
                        oct.TypeName = "Measurement";

                        oct.Add(new BasicValue("Name", currentMeasNum));
                        oct.Add(new BasicValue("SequenceNum", currentMeasNum));
                        oct.Add(new BasicValue("Type", "ThirdOctave"));
                        oct.Add(new BasicValue("Instrument", SerialNumber));
                        oct.Add(new BasicValue("LastFactoryCal", RecalDue.AddYears(-1)));
                        oct.Add(new BasicValue("StartTime", fromDateTime));
                        oct.Add(new BasicValue("EndTime", fromDateTime.AddSeconds(durationTotal)));
                        oct.ParameterData = "NoOL;DLFinalised";

                        if (overload)
                        {
                            oct.ParameterData += ";Overload";
                        }

                        if (broadbandLAeqFDuration != 16777215)
                        {
                            oct.Add(new AcousticValue("LAeq", Math.Round(broadbandLAeqF, 1), "dB", 1));
                            oct.Add(new AcousticValue("LAeqTime", broadbandLAeqFDuration, "s", 2));
                        }
                        if (broadbandLCeqFDuration != 16777215)
                        {
                            oct.Add(new AcousticValue("LCeq", Math.Round(broadbandLCeqF, 1), "dB", 1));
                            oct.Add(new AcousticValue("LCeqTime", broadbandLCeqFDuration, "s", 2));
                        }
                        if (broadbandLZeqFDuration != 16777215)
                        {
                            oct.Add(new AcousticValue("LZeq", Math.Round(broadbandLZeqF, 1), "dB", 1));
                            oct.Add(new AcousticValue("LZeqTime", broadbandLZeqFDuration, "s", 2));
                        }

                        for (int i = 0; i < SPL.Length; i++)
                        {
                            if (Count[i] > 0)
                            {
                                oct.Add(new AcousticValue(ThirdOctName[i], Math.Round(SPL[i], 1), "dB", 3));
                                oct.Add(new AcousticValue(ThirdOctTime[i], Count[i], "s", 4));
                            }
                        }

                        GetRange(cutOff, oct);

                        measurementList.Add(oct);
                    }
                    else if (data.StartsWith("LA09"))
                    {
                        // Calibration
                        currentMeasNum++;
                        data = data.Substring(4, data.Length - 4);

                        // LA09 records go to calibrationList and are merged into the results only
                        // when the PR header stream ends.
                        DateTime fromDateTime = Converter.Timestamp2ToDateTime(((string)ExtractValue(CALIBRATION_STRUCTURE, 0, data)).Remove(6, 2));
                        float level = (float)ExtractValue(CALIBRATION_STRUCTURE, 1, data);
                        string durationString = (string)ExtractValue(CALIBRATION_STRUCTURE, 2, data);
                        float offset = (0.025f * Convert.ToInt16(durationString, 16));

                        BasicMeasurement cali = new();
                        cali.TypeName = "Calibration";

                        if (CurrentNoiseSystem == NoiseSystem.MobileApp)
                        {
                            cali.Add(new BasicValue("Instrument", SerialNumber));
                            cali.Add(new BasicValue("LastFactoryCal", RecalDue.AddYears(-1)));
                        }
                        else
                        { // DeskTopApp
                            // We must set the InstrumentID here to associate on the Desktop side
                            cali.InstrumentID = instrumentDatabaseID;
                        }

                        cali.Add(new BasicValue("Time", fromDateTime));
                        cali.Add(new AcousticValue("Level", Math.Round(level, 1), "dB"));
                        cali.Add(new AcousticValue("Offset", Math.Round(offset, 1), "dB"));

                        // ProcessTimeHistoryHeaders reads each calibration's "Time" value to set
                        // CalibrationBefore on later measurements.
                        calibrationList.Add(cali);
                    }
                }
                catch (Extra.ConversionException ex)
                {
                    // Only this record is skipped; the stream goes on and later records are still
                    // parsed.
                    Logger.Warning(ex, "CR800C.Exception", "download error");
                }
            }
        }

        /// <summary>
        /// Maps the low three bits to a ten-decibel window, so flags 0x0B give 3 and "40-110"; the
        /// value 7 is reported as "Invalid".
        /// </summary>
        private static void GetRange(int flags3, BasicMeasurement meas)
        {
            string rangeString = "Invalid";
            int rangeValue = flags3 & 0x7;
            if (rangeValue == 0)
            {
                rangeString = "10-80";
            }
            else if (rangeValue == 1)
            {
                rangeString = "20-90";
            }
            else if (rangeValue == 2)
            {
                rangeString = "30-100";
            }
            else if (rangeValue == 3)
            {
                rangeString = "40-110";
            }
            else if (rangeValue == 4)
            {
                rangeString = "50-120";
            }
            else if (rangeValue == 5)
            {
                rangeString = "60-130";
            }
            else if (rangeValue == 6)
            {
                rangeString = "70-140";
            }

            meas.Add(new AcousticValue("Range", rangeString, "dB"));
        }

        /// <summary>
        /// Recording and paused are exclusive: bits 6-7 equal to 0x80 mean recording, 0x40 means
        /// paused, and 0x00 or 0xC0 clear both.
        /// </summary>
        private void GetStatus(int flags3)
        {
            isRecording = false;
            isPaused = false;
            int recordingvalue = flags3 & 0xc0;
            if (recordingvalue == 0x80)
            {
                isRecording = true;
            }
            else if (recordingvalue == 0x40)
            {
                isPaused = true;
            }
        }

        /// <summary>
        /// Only SM01 status, SM07 battery and SM0F live-data replies change state; every other SM
        /// reply is dispatched here and ignored.
        /// </summary>
        private void ProcessSendMeasurement(string data)
        {
            // [SM01 3401 8C879510C8C200]

            // [SM00 1000000000014C]

            // 00 - OK
            // 01 - No Data

            // 0000 - OK
            // 0100 - Invalid Page Number
            // 0800 - Connect Error

            // 000000 - OK
            // FF5555 - No Data

            if (data.IndexOf("ERROR") >= 0)
            {
            }
            else if (data.StartsWith("SM00"))
            {
            }
            else if (data.StartsWith("SM01"))
            {
                // Reads the status byte from characters 12-13 of the reply, counting the SM01
                // prefix.
                int flags3 = Converter.HexToNumber(data.Substring(12, 2));
                GetStatus(flags3);
            }
            else if (data.StartsWith("SM02"))
            {
            }
            else if (data.StartsWith("SM03"))
            {
            }
            else if (data.StartsWith("SM04"))
            {
            }
            else if (data.StartsWith("SM05"))
            {
            }
            else if (data.StartsWith("SM06"))
            {
            }
            else if (data.StartsWith("SM07"))
            {
                data = data.Substring(4, data.Length - 4);
                int batVolRaw = Converter.HexToNumber(data.Substring(0, 4));

                // Scales a raw reading of 0x0600 (1536) to about 2.995 V, which
                // GetPeripheralStatus then turns into a battery percentage.
                batteryVoltage = batVolRaw * 0.00195f;
            }
            else if (data.StartsWith("SM08"))
            {
            }
            else if (data.StartsWith("SM0F"))
            {
                // Any SM0F reply counts as proof that live data is on, even without an AS
                // acknowledgement.
                liveDataEnabled = true;

                data = data.Substring(4, data.Length - 4);

                // Four values follow one another, each four hex digits scaled by 0.025, so "0A28"
                // is 2600 and 65.0 dB. The first flags byte comes next, and two characters later
                // the status byte.
                float LAF = Converter.HexToNumber(data.Substring(0, 4)) * 0.025f;

                data = data.Substring(4, data.Length - 4);

                float LAeq = Converter.HexToNumber(data.Substring(0, 4)) * 0.025f;

                data = data.Substring(4, data.Length - 4);

                float LAeq4 = Converter.HexToNumber(data.Substring(0, 4)) * 0.025f;

                data = data.Substring(4, data.Length - 4);

                float LCPeak = Converter.HexToNumber(data.Substring(0, 4)) * 0.025f;

                data = data.Substring(4, data.Length - 4);

                int flags1 = Converter.HexToNumber(data.Substring(0, 2));

                int flags3 = Converter.HexToNumber(data.Substring(4, 2));

                string overloadString = "";

                if ((flags1 & 0x10) == 0x10)
                {
                    overloadString += "Overload";
                }

                GetStatus(flags3);

                // Only LAF is kept when LAeq reads zero or when the instrument is not recording;
                // the integrated values and the peak are reported as 0.
                if (LAeq == 0)
                {
                    LAeq4 = 0;
                    LCPeak = 0;
                }

                if (isRecording == false)
                {
                    LAeq = 0;
                    LAeq4 = 0;
                    LCPeak = 0;
                }

                // Rebuilds the shared list in the order of currentLiveDataTypes, so the entries
                // line up with the requested types and each value is also passed to
                // AddTimeHistory.
                livedata.Clear();

                foreach (string name in currentLiveDataTypes)
                {
                    float value = 0;

                    if (name == "LAF")
                    {
                        value = LAF;
                    }
                    else if (name == "LAeq")
                    {
                        value = LAeq;
                    }
                    else if (name == "LAeqT")
                    {
                        value = LAeq4;
                    }
                    else if (name == "LCPeak")
                    {
                        value = LCPeak;
                    }

                    if (string.IsNullOrEmpty(overloadString))
                    {
                        livedata.Add(new AcousticValue(name, value, "dB"));
                    }
                    else
                    {
                        livedata.Add(new AcousticValue(name, value, "dB", overloadString));
                    }

                    AddTimeHistory(name, value);
                }

                InvokeLiveDataReceived(DateTime.Now, LiveData);
            }
        }

        /// <summary>
        /// Runs during Connect in a fixed order. It waits, sends ESC so the ^G reply sets serial
        /// and model, and retries once. Then it asks for the firmware ID, registers the instrument,
        /// reads the recalibration date from EEPROM, requests status and, for the instrument
        /// system, starts live data. ESC goes out through EscCommand because Send needs
        /// ModelNumber, which only the ^G reply provides.
        /// </summary>
        private void GetConfiguration()
        {
            statusMessage = "CheckingInstrumentConfiguration";
            InvokeStatusChanged(this);

            Thread.Sleep(1000);

            EscCommand();
            Thread.Sleep(1000);

            if (SerialNumber == null)
            {
                EscCommand();
                Thread.Sleep(1000);

                if (SerialNumber == null)
                {
                    throw new CommunicationException("CannotLoadConfig");
                }
            }

            Send("ID");
            Thread.Sleep(1000);

            // The instrument system gets a database row and the mobile app a cache entry; any
            // other system does neither.
            if (CurrentNoiseSystem == NoiseSystem.Instrument)
            {
                try
                {
                    StoreInstrument();
                }
                catch (InstrumentException)
                {
                    throw new CommunicationException("CannotLoadConfig");
                }
            }
            else if (CurrentNoiseSystem == NoiseSystem.MobileApp)
            {
                AddInstrumentToCache();
            }

            try
            {
                // RecalDue, 6 bytes
                string memContent = ReadMemory(GetEEPROMAddress(EEPROM.RECAL_DUE), 6);
                // Turns each of the six hex pairs into one character, so "313233343536" becomes
                // "123456".
                string dateString = "";
                dateString += ((char)Converter.HexToNumber(memContent.Substring(0, 2))).ToString();
                dateString += ((char)Converter.HexToNumber(memContent.Substring(2, 2))).ToString();
                dateString += ((char)Converter.HexToNumber(memContent.Substring(4, 2))).ToString();
                dateString += ((char)Converter.HexToNumber(memContent.Substring(6, 2))).ToString();
                dateString += ((char)Converter.HexToNumber(memContent.Substring(8, 2))).ToString();
                dateString += ((char)Converter.HexToNumber(memContent.Substring(10, 2))).ToString();

                // Inserting at 2 and then at 5 accounts for the first slash, turning "123456" into
                // "12/34/56".
                recalDue = dateString.Insert(2, "/").Insert(5, "/");
            }
            catch (TimeoutException)
            {
                throw new CommunicationException("CannotLoadConfig");
            }

            // Requests status so that isRecording and isPaused are known before Connect returns.
            Send("SM01");
            Thread.Sleep(500);
            if (CurrentNoiseSystem == NoiseSystem.Instrument)
            {
                StartLiveData(currentLiveDataTypes);
            }

            statusMessage = "Done";
            InvokeStatusChanged(this);
        }

        /// <summary>
        /// Skips the cache when serial or model is missing or empty, which happens if the ^G reply
        /// was not parsed.
        /// </summary>
        private void AddInstrumentToCache()
        {
            if (SerialNumber == null || ModelNumber == null || SerialNumber == "" || ModelNumber == "")
            {
                return;
            }
            core.AddInstrument(SerialNumber, ModelNumber);
        }

        /// <summary>
        /// Looks the instrument up by serial and, if it is absent, inserts a row and reads back the
        /// identity generated on this connection. Both failure paths and any DBException surface as
        /// InstrumentException, which GetConfiguration turns into CommunicationException.
        /// </summary>
        private void StoreInstrument()
        {
            try
            {
                dbConnection.Open();

                DBCommand comm = new();
                comm.CommandText = "SELECT ID FROM Instrument WHERE Serial = @Serial";
                comm.AddParameter("@Serial", SerialNumber);
                DBReader reader = dbConnection.ExecuteReader(comm);
                if (reader.HasRows())
                {
                    reader.Read();
                    instrumentDatabaseID = reader.GetInt(0);
                    reader.Close();
                }
                else
                {
                    reader.Close();

                    comm = new();
                    comm.CommandText = "INSERT INTO Instrument (IDChar, Name, Type, Serial)";
                    comm.CommandText += " VALUES (@IDChar, @Name, @Type, @Serial)";
                    comm.AddParameter("@IDChar", "");
                    comm.AddParameter("@Name", Name);
                    comm.AddParameter("@Type", InstrumentTypeName);
                    comm.AddParameter("@Serial", SerialNumber);
                    if (dbConnection.Execute(comm) == 1)
                    {
                        comm = new();
                        comm.CommandText = "SELECT @@IDENTITY";
                        reader = dbConnection.ExecuteReader(comm);
                        if (reader.HasRows())
                        {
                            reader.Read();
                            instrumentDatabaseID = reader.GetInt(0);
                            reader.Close();
                        }
                        else
                        {
                            reader.Close();
                            reader.Dispose();
                            throw new InstrumentException("Cannot Store Instrument");
                        }
                    }
                    else
                    {
                        throw new InstrumentException("Cannot Store Instrument");
                    }
                }

                dbConnection.Close();
            }
            catch (DBException ex)
            {
                throw new InstrumentException("Cannot Store Instrument", ex);
            }
        }

        /// <summary>
        /// Resets per-download state and busy. measurementList, measWithTH and
        /// timeHistoryHeadersList are kept, which is what lets a later time-history download use
        /// the headers from the last measurement download.
        /// </summary>
        protected override void CleanUp()
        {
            busy = 0;
            memoryBlock = "";
            memoryDownloadComplete = false;
            calibrationList = null;
            timeHistoryBlocks = null;
            currentMeasNum = 0;
            currentTimeHistoryRecord = 0;
            timeHistoryStartAddress = 0;
            cancelDownload = false;
        }

        /// <summary>
        /// Picks 79200 baud when the device name contains the tested word and 38400 otherwise;
        /// ListInstruments applies this before creating each connection.
        /// </summary>
        public override ConnectionInfo CustomiseConnectionInfo(ConnectionInfo info)
        {
            if (info.DeviceName.Contains("Assessor"))
            {
                info.BaudRate = 79200;
            }
            else
            {
                info.BaudRate = 38400;
            }

            return info;
        }

        /// <summary>
        /// Checks once a second, and only for USB-FTDI links. A lost link is reported to core.
        /// During a long reply, if no command has been sent and no reply received for five seconds,
        /// it sends ESC on each of three checks and resends lastCommand on the fourth. EscCommand
        /// does not refresh lastCommandTime, so those ESCs go out a second apart.
        /// </summary>
        public void CheckConnection()
        {
            int secondsAgo = -5;

            while (checkConnection)
            {
                if (connection.Type == "USB-FTDI")
                {
                    if (!connection.IsConnected)
                    {
                        core.Disconnect(this, true);
                    }
                    else
                    {
                        if (receivingLongResponse)
                        {
                            if (lastCommandTime < DateTime.Now.AddSeconds(secondsAgo))
                            {
                                if (lastResponseTime < DateTime.Now.AddSeconds(secondsAgo))
                                {
                                    if (noResponseCount >= 3)
                                    {
                                        Console.WriteLine("**** NO RESPONSE ---- RESENDING LAST COMMAND ****");

                                        // lastCommand already carries any "[000" prefix, and Send
                                        // does not add it again; sending also refreshes
                                        // lastCommandTime and so restarts the five-second wait.
                                        Send(lastCommand.Trim());
                                        noResponseCount = 0;
                                    }
                                    else
                                    {
                                        Console.WriteLine("**** NO RESPONSE ---- SENDING ESC ****");
                                        EscCommand();
                                        noResponseCount++;
                                    }
                                }
                            }
                        }
                    }
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Only sets a flag, which is read when an LG reply ends; the block in progress still
        /// finishes first.
        /// </summary>
        public override void CancelCommand()
        {
            cancelDownload = true;
        }

        /// <summary>
        /// Writes byte 27 straight to the connection, bypassing Send, so it does not wait on
        /// sendingCommand and does not change lastCommand or lastCommandTime.
        /// </summary>
        public void EscCommand()
        {
            connection.Send(new byte[] { 27 });
        }

        /// <summary>
        /// Returns true as soon as CM is sent; the CM reply is dispatched but not checked.
        /// </summary>
        public override bool ClearMemory()
        {
            Send("CM");
            return true;
        }

        /// <summary>
        /// Scans only USB-FTDI connections and keeps devices whose name is in the list. Each device
        /// gets the baud rate from CustomiseConnectionInfo and its own instance; a connection that
        /// cannot list devices is skipped.
        /// </summary>
        public override IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins)
        {
            string[] instrumentTypeIDs = new string[] { "Pulsar 90 Sound Level Meter", "Assessor Sound Level Meter" };

            List<SLM> foundInstruments = new();
            foreach (Connection connection in connectionPlugins)
            {
                if (connection.Type == "USB-FTDI")
                {
                    try
                    {
                        foreach (ConnectionInfo info in connection.ListDevices())
                        {
                            if (info != null && instrumentTypeIDs.Contains(info.DeviceName))
                            {
                                foundInstruments.Add((SLM)Create(connection.Create(CustomiseConnectionInfo(info)), core));
                            }
                        }
                    }
                    catch (NotSupportedException)
                    {
                        // connection doesn't support listing devices
                    }
                }
            }

            return foundInstruments;
        }

        /// <summary>
        /// Only the mobile app lists measurements, by starting a full "Measurement" download; the
        /// two dates are placeholders, and that overload does not read them.
        /// </summary>
        public override void ListMeasurements()
        {
            if (CurrentNoiseSystem == NoiseSystem.MobileApp)
            {
                GetMeasurements(new DateTime(), new DateTime(), "Measurement");
            }
        }

        public override void ListMoreMeasurements()
        {
            throw new NotSupportedException();
        }

        public override void GetCurrentMeasurement()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Polls only when no long reply is streaming and the stored status says unsupported. It
        /// sends SM07 and waits one second for the reply to update batteryVoltage, so a slow reply
        /// leaves the previous reading in use.
        /// </summary>
        public override PeripheralStatus GetPeripheralStatus()
        {
            if (!receivingLongResponse && !battery.IsSupported)
            {
                Send("SM07");

                Thread.Sleep(1000);

                // Takes 3.0 V as full, so 2.995 V gives 100 after rounding. Anything above 100,
                // such as 3.3 V giving 110, is capped at 100 and marked as external power.
                int batteryPercentage = (int)Math.Round((batteryVoltage / 3.0f) * 100, 0);
                bool external = false;
                if (batteryPercentage > 100)
                {
                    batteryPercentage = 100;
                    external = true;
                }
                battery = new PowerStatus(false, external, false, batteryPercentage, 0.0f);
            }

            return new PeripheralStatus(battery);
        }

        public override string CachePath
        {
            get { return null; }
            set { }
        }

        public override bool SoftwareUpdateRequired
        {
            get { return false; }
        }

        public override float RunDuration
        {
            get { return 0; }
        }

        public override bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type)
        {
            throw new NotSupportedException();
        }

        public override void GetMeasurements(int measurementNumber, int[] subNumbers, string type)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uses the same prefix test as the "Model 8" branches elsewhere, plus "CR:26"; both tables
        /// hold every key, so the lookup cannot throw for a valid enum value.
        /// </summary>
        public int GetEEPROMAddress(EEPROM address)
        {
            if (ModelNumber.StartsWith("CR:26") || ModelNumber.StartsWith("Model 8"))
            {
                return EEPROMAddresses._260A[address];
            }

            return EEPROMAddresses._800C[address];
        }

        public override void GetPreviousMeasurement(string[] MeasurementValues)
        {
            throw new NotSupportedException();
        }
    }
}
