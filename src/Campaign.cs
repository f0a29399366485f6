// Values index LocalizationConfig.campaignLanguages and the profile's [campaign][general] skill layout.
public enum Campaign
{
    German,
    Axis = German,
    Allied,
    Soviet,
    DunkirkGerman,
    DunkirkAllied,
    DunkirkBritish = DunkirkAllied,
    PacificJapan,
    PacificUs,
    PacificUS = PacificUs,
    FinlandFinn,
    FinlandSoviet,
    FinnishGerman = FinlandSoviet,
    AfricaAxis,
    AfricaAllied,
    AfricaUS = AfricaAllied
}
