namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    //////////////////
    ///////ENUMS//////
    ////////////////
    #region PluginEnums

    /// <summary>
    /// Plugin modes matching MainPageCommandBar.SelectedMode indices.
    /// </summary>
    public enum PluginType
    {
        /// <summary>
        /// Numbering starts at 1, so default(PluginType) is 0 and is not a named mode.
        /// </summary>
        OneWay_NotrLeft = 1,
        TwoWay_Symmetric = 2,
        OneWay_NotrRight = 3,
        TwoWay_Asymmetric = 4
    }

    /// <summary>
    /// Controls which mirrored variant is loaded when building the family name.
    /// Numeric backing — never persists by name change.
    /// </summary>
    public enum PluginFeederType
    {
        /// <summary>
        /// Members match PluginType value for value, so an integer cast between the two maps each
        /// layout onto its feeder variant.
        /// </summary>
        NeutralLeft = 1,
        Symmetrical = 2,
        NeutralRight = 3,
        NotSymmetrical = 4
    }
    #endregion

    #region JsonEnums
    /// <summary>
    /// JSON export type selection — matches MainPageCommandBar.SelectedJsonOption
    /// </summary>
    public enum JsonType
    {
        /// <summary>
        /// Starts at 0, so an unset JsonType means Project.
        /// </summary>
        Project = 0,
        Line = 1,
        Diffrerent = 2
    }
    #endregion
}
