namespace SolvoZo.Betta
{
    /// <summary>
    /// The noise system (application, market or standard) an instrument works to; it decides
    /// which values an instrument shows, downloads and stores.
    /// </summary>
    public enum NoiseSystem
    {
        A,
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
        Class2,
        Peak,
        LeqPeak,
        BettaCRM,
        CheckSystem,
        FireSystem,
        Frequency,
        Noise,
        X,
        Unknown,
    }
}
