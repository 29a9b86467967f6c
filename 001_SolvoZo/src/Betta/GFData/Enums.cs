using System;

// The kinds and options that the instrument's settings and trigger chunks store. The files of the
// several instruments and screens name some values differently (e.g. FiveMin, FiveMinute,
// FiveMinutes); such names are one member each, all with the same value, so every screen reads and
// writes the same setting.
namespace SolvoZo.Betta.GFData
{
	/// <summary>
	/// The data a trigger rule watches. The trigger screens take the group from the name (ANY,
	/// names ending in EQ, OCT_ octave bands from OCT_MIN, OCT3_ third-octave bands from OCT3_MIN,
	/// LAE, else SPL) and the band from the offset to OCT_MIN / OCT3_MIN, so the members keep these
	/// names and the bands run in order; no value has two names (the names are written to the
	/// template files).
	/// </summary>
	public enum RuleData : ushort
	{
		LAF, LCF, LZF, LAS, LCS, LZS, LAI, LCI, LZI,
		LAEQ, LCEQ, LZEQ,
		LAE,
		ANY,
		NONE,
		Dose,
		NormalRange,
		FullLeqA10MS,
		_LEVEL,
		_TONE,
		OCTALL,
		OCT_MIN, OCT_63Hz, OCT_125Hz, OCT_250Hz, OCT_500Hz, OCT_1KHz, OCT_2KHz, OCT_4KHz, OCT_8KHz, OCT_16KHz,
		OCT3_MIN, OCT3_8Hz, OCT3_10Hz, OCT3_12_5Hz, OCT3_16Hz, OCT3_20Hz, OCT3_25Hz, OCT3_31_5Hz, OCT3_40Hz, OCT3_50Hz,
		OCT3_63Hz, OCT3_80Hz, OCT3_100Hz, OCT3_125Hz, OCT3_160Hz, OCT3_200Hz, OCT3_250Hz, OCT3_315Hz, OCT3_400Hz,
		OCT3_500Hz, OCT3_630Hz, OCT3_800Hz, OCT3_1KHz, OCT3_1_25KHz, OCT3_1_6KHz, OCT3_2KHz, OCT3_2_5KHz, OCT3_3_15KHz,
		OCT3_4KHz, OCT3_5KHz, OCT3_6_3KHz, OCT3_8KHz, OCT3_10KHz, OCT3_12_5KHz, OCT3_16KHz, OCT3_20KHz,
		OTHER_LAeq, OTHER_LCeq, OTHER_LZeq,
		OTHER_LAFMax, OTHER_LASMax, OTHER_LAIMax, OTHER_LCFMax, OTHER_LCSMax, OTHER_LCIMax, OTHER_LZFMax, OTHER_LZSMax, OTHER_LZIMax,
		OTHER_LAE,
	}

	/// <summary>
	/// How a level is compared with a rule's threshold.
	/// </summary>
	public enum ThresholdCondition : byte
	{
		NONE = 0,
		Unused = NONE,
		/// <summary>Level above the threshold.</summary>
		ABOVE = 1,
		abThres = ABOVE,
		AbsoluteGreaterThan = ABOVE,
		GreaterThan = ABOVE,
		HIGHER = ABOVE,
		Over = ABOVE,
		// A rate-of-change rule's rise over its period (dB) at or above the threshold.
		AbsoluteIncreaseThan = ABOVE,
		/// <summary>Level below the threshold.</summary>
		BELOW = 2,
		bTreshold = BELOW,
		AbsoluteLessThan = BELOW,
		/// <summary>Level going from below to above the threshold.</summary>
		PASSING_UP = 3,
		goesAbThr = PASSING_UP,
		RisingAbove = PASSING_UP,
		/// <summary>Level going from above to below the threshold.</summary>
		PASSING_DOWN = 4,
		goesBTresh = PASSING_DOWN,
		/// <summary>Level within a range.</summary>
		INSIDE = 5,
		/// <summary>Level outside a range.</summary>
		Out = 6,
		/// <summary>Level at or above the threshold.</summary>
		GreaterThanOrEqual = 7,
		/// <summary>Rise over the period of at least the threshold, relative to the level.</summary>
		RelativeIncreaseThan = 9,
	}

	/// <summary>
	/// The kind of a trigger rule.
	/// </summary>
	public enum RuleType : byte
	{
		Level = 0,
		LevelBased = Level,
		LevelOverThreshold = Level,
		THRESHOLD = Level,
		Leq = 1,
		RoC = 2,
		Tone = 3,
		Dose = 4,
	}

	/// <summary>
	/// The kind of a trigger template.
	/// </summary>
	public enum TemplateType : byte
	{
		GateTrigger = 0,
		Dose = 1,
	}

	/// <summary>
	/// Frequency weighting or tone of a tone rule.
	/// </summary>
	public enum ToneWeighting : byte
	{
		AWeight = 0,
		A = AWeight,
		_A = AWeight,
		ZWeight = 1,
		Tone1kHz = 2,
		Tone3kHz = 3,
	}

	/// <summary>
	/// How tones are detected in the octave data.
	/// </summary>
	public enum ToneDetectionMethod : byte
	{
		OneThird = 0,
		Flat = OneThird,
		TONY = OneThird,
		Narrow = 1,
		Improved = 2,
		Iso1996Bs4142 = 3,
		AirConsoleDefault = 4,
		Custom1 = 5,
	}

	/// <summary>
	/// Interval of a timer or of repeated measurements.
	/// </summary>
	public enum TimerInterval : byte
	{
		Off = 0,
		once = 1,
		OneSecond = 2,
		TenSeconds = 4,
		OneMinute = 5,
		Minute = OneMinute,
		TwoMin = 6,
		FiveMinutes = 7,
		FiveMin = FiveMinutes,
		FiveMinute = FiveMinutes,
		fiveMin = FiveMinutes,
		TenMinute = 8,
		FifteenMinutes = 9,
		FifteenMin = FifteenMinutes,
		FifteenMinute = FifteenMinutes,
		fifteenMinutes = FifteenMinutes,
		ThirtyMinutes = 10,
		ThirtyMin = ThirtyMinutes,
		ThirtyMinute = ThirtyMinutes,
		thirtyMin = ThirtyMinutes,
		OneHour = 11,
		oneHour = OneHour,
		fourHours = 12,
		OneDay = 13,
		User = 14,
		USER = User,
		userDefined = User,
		// The names by which the CR:100 page's Load selects an index of its timer lists: each is
		// the interval Save writes at that index (index 0 OneMinute ... index 7 of a C chunk
		// TenSeconds), so Load selects the entry that was saved.
		Leq1Second = OneMinute,
		Leq5Seconds = OneSecond,
		Leq1minutes = FiveMinutes,
		Leq2minutes = TenMinute,
		Leq5minutes = FifteenMinutes,
		Leq10minutes = ThirtyMinutes,
		Leq15minutes = OneHour,
		Leq30minutes = User,
		Custom = TenSeconds,
	}

	/// <summary>
	/// Quality (sample rate and coding) of recorded audio.
	/// </summary>
	public enum AudioQuality : byte
	{
		Voice = 0,
		Low = Voice,
		Adpcm20f = Voice,
		Compressed = 1,
		Med = Compressed,
		Adpcm50f = Compressed,
		WB = Compressed,
		Standard = 2,
		High = Standard,
		HiFi = Standard,
		WaveHighQuality = Standard,
		Studio = 3,
		CD = Studio,
	}

	/// <summary>
	/// What the statistical (Ln) values are calculated from: time-weighted levels (DATA) or
	/// equivalent levels. One name per value, so ToString gives the names that the settings
	/// pages list and Enum.Parse reads back.
	/// </summary>
	public enum LNDataType : byte
	{
		DATA = 0,
		EQUIVALENT = 1,
	}

	/// <summary>
	/// Time display of the instrument.
	/// </summary>
	public enum TimeFormat : byte
	{
		TWENTYFOUR_24H_HH_MM_SS = 0,
		TWELVE_12H_HH_MM_SS = 1,
	}

	/// <summary>
	/// Date display of the instrument.
	/// </summary>
	public enum DateFormat : byte
	{
		DDMMYY_Stroke = 0,
		MMDDYY_Stroke = 1,
		YYMMDD_Hyphen = 2,
	}

	/// <summary>
	/// A preset of measurement settings (dose standards, regions, or the user's own).
	/// </summary>
	public enum QuickSetting : byte
	{
		Custom = 0,
		User = Custom,
		LEQ = 1,
		English_GreatBritain = 2,
		English_UnitedStates = 3,
		ItalianItaly = 4,
		OSHA82 = 5,
		MSHA_PEL = 6,
		ACGIH = 7,
		USER_C = 8,
		USER_D = 9,
	}

	/// <summary>
	/// Time weighting flags of an integrator.
	/// </summary>
	[Flags]
	public enum IntegratorTimeWeighting : byte
	{
		FLAG_LAEQ = 0x01,
		FLAG_LAF = 0x02,
		FLAG_LAS = 0x04,
	}

	/// <summary>
	/// The module fitted to the instrument's serial port.
	/// </summary>
	public enum SerialModule : byte
	{
		None = 0,
		Modem = 1,
		CirrusCellularModem = Modem,
		Cellular = 2,
		CDMA = 3,
		LTE = 4,
		Logger3G = 5,
		CirrusCellularModemEu = 6,
		GPS = 7,
		Gps = GPS,
		ModuleGPSStatic = 8,
		Ethernet = 9,
		Wifi = 10,
		WiFiAccessPoint = 11,
		Wireless2 = 12,
		CirrusSMS = 13,
		OOIc = 14,
	}

	/// <summary>
	/// Basic capabilities of the instrument (bits of the cap chunk).
	/// </summary>
	[Flags]
	public enum CapBasicModes : uint
	{
		SoundLevel = 0x0001,
		Integrating = 0x0002,
		cmbIntegrating = Integrating,
		IntegrationAveraging = Integrating,
		TimeIntegration = Integrating,
		LeqBroadband = Integrating,
		Storage = 0x0004,
		cmbStorage = Storage,
		storageControl = Storage,
		LoggerMode = Storage,
		TimeHistory = 0x0008,
		Audio = 0x0010,
		audio = Audio,
		cmbAudio = Audio,
		VoiceTag = 0x0020,
		cmbVoiceTag = VoiceTag,
		voiceTagging = VoiceTag,
		cmbPause = 0x0040,
		singleTimer = 0x0080,
		cmbSingleTimer = singleTimer,
		ABINAUDIT = 0x0100,
		ASPREVIEW = 0x0200,
		/// <summary>Bits 16-19: number of frequency weightings.</summary>
		n_frequencyweightings = 0x000F0000,
		/// <summary>Bits 20-23: number of time weightings.</summary>
		n_timeweightings = 0x00F00000,
	}

	/// <summary>
	/// Advanced capabilities of the instrument (bits of the cap chunk).
	/// </summary>
	[Flags]
	public enum CapAdvancedModes : uint
	{
		Logging = 0x0001,
		Statistics = 0x0002,
		LeqBroadbandStatistics = Statistics,
		cmbLns = Statistics,
		LNControl = Statistics,
		cmbLn2 = 0x0004,
		LNControl2 = cmbLn2,
		MovingAverage = 0x0008,
		cmbMovingAverage = MovingAverage,
		Timer = 0x0010,
		repeatTimer = Timer,
		cmbRepeatTimer = Timer,
		triggers = 0x0020,
		cmbTriggers = triggers,
		TEN4024TriggerCompatibility = 0x0040,
		Modem = 0x0080,
		modem = Modem,
		cmbModem = Modem,
		gps = 0x0100,
		cmbGps = gps,
		print = 0x0200,
		cmbPrint = print,
		cmbHasBluetooth = 0x0400,
		cmbHasWindFarmMode = 0x0800,
	}

	/// <summary>
	/// Frequency analysis capabilities of the instrument (bits of the cap chunk).
	/// </summary>
	[Flags]
	public enum CapOctaveModes : uint
	{
		Octave = 0x01,
		octave = Octave,
		cmbOctave = Octave,
		ThirdOctave = 0x02,
		thirdOctave = ThirdOctave,
		cmbThirdOctave = ThirdOctave,
		Band3 = ThirdOctave,
		ToneDetection = 0x04,
		Tones = ToneDetection,
		cmbHasToneDetection = ToneDetection,
	}

	/// <summary>
	/// Special builds of the instrument (bits of the cap chunk).
	/// </summary>
	[Flags]
	public enum CapSpecialInstruments : uint
	{
		Nuisance = 0x01,
		NoiseNuisance = Nuisance,
		TrojanLite = 0x02,
	}

	/// <summary>
	/// How the instrument's timer starts measurements (tmr chunk).
	/// </summary>
	public enum TimerMode : byte
	{
		Off = 0,
		/// <summary>One measurement at a set time.</summary>
		Single = 1,
		/// <summary>Measurements repeated at an interval.</summary>
		Repeat = 2,
		/// <summary>Measurements following a calendar of slots.</summary>
		Calendar = 3,
		/// <summary>Day, evening and night periods.</summary>
		DayEveNight = 4,
	}

	/// <summary>
	/// Language of the instrument's display (the names are the culture codes). Not named Language:
	/// the files that use this namespace also use the program's Language string classes.
	/// </summary>
	public enum InstrumentLanguage : byte
	{
		en_gb = 0,
		en_us = 1,
		fr_fr = 2,
		de_de = 3,
		es_es = 4,
	}
}
