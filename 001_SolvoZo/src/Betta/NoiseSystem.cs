namespace SolvoZo.Betta
{
    /// <summary>
    /// The noise system (application, market or standard) an instrument works to; it decides
    /// which values an instrument shows, downloads and stores.
    /// </summary>
    public enum NoiseSystem
    {
        HC,
        Fusion,
        MobileApp,
        Instrument,
        SoundLevelMeter,
        NSM100,
        WHO,
        XEND,
        Acoustics,
        Community,
        Signature,
        NoiseTools,
        DataBase,
        BritishEnglish,
        BS5969,
        Traffic,
        Local,
        Blast,
        CR298100600Badge,
        Auscultate,
        Peak,
        LeqPeak,
        BettaCRM,
        CheckSystem,
        FireSystem,
        Frequency,
        Noise,
        X,
        Unknown,

        // This program's system as the core sets it (GoldfishPluginLoader and a remote instrument: A;
        // an instrument the search finds: Class2) is a sound-level meter's, as the instruments read it.
        A = SoundLevelMeter,
        Class2 = SoundLevelMeter,
    }
}
