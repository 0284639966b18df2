namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Yön düzenleme işleminin hangi amaçla çalıştığı.
    /// </summary>
    public enum DirectionModifyWorkingFor
    {
        /// <summary>
        /// All four enums here start at 0, so an unset field takes the first member.
        /// </summary>
        Split_Method = 0,
        Electrical_Direction = 1,
        Neutral_Direction = 2,
        Current_Direction = 3
    }

    /// <summary>
    /// Hat sonu kapama tipi.
    /// </summary>
    public enum EndCloserType
    {
        /// <summary>
        /// Default is None, meaning no end closer.
        /// </summary>
        None = 0,
        S10 = 1,
        S11 = 2
    }

    /// <summary>
    /// Hat ucundaki modül türü.
    /// </summary>
    public enum EndModuleKind
    {
        None = 0,
        Transformer = 1,
        Panel = 2,
        End = 3
    }

    /// <summary>
    /// Referans elemanın sınıflandırması.
    /// </summary>
    public enum RefElementKind
    {
        /// <summary>
        /// An unset value reads as StraightRun, not Unclassified.
        /// </summary>
        StraightRun = 0,
        Fitting = 1,
        Unclassified = 2
    }
}
