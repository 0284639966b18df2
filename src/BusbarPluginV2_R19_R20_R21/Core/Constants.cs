namespace BusbarPluginV2_R19_R20_R21.Core
{
    // =========================================================================
    // THEMES
    // =========================================================================

    /// <summary>
    /// UI teması seçimi.
    /// </summary>
    public enum UiTheme { Light, Dark }

    /// <summary>
    /// Revit yerleşik kategori ID'leri (built-in categories).
    /// ElementId.IntegerValue ile eşleştirilir.
    /// </summary>
    public enum RevitCategoryIds
    {
        /// <summary>
        /// Values are Revit's built-in category integers, which are negative like every built-in
        /// category. They must stay identical, or matching against ElementId.IntegerValue silently
        /// finds nothing.
        /// </summary>
        Ducts = -2008000,
        /// <summary>
        /// No member is zero, so default(RevitCategoryIds) or an unset field matches no category at
        /// all.
        /// </summary>
        DuctFittings = -2008010,
        DuctAccessories = -2008016,
        DuctSystems = -2008015,
        DuctTags = -2008003,
        DuctFittingTags = -2008061,
        FlexDucts = -2008020,
        /// <summary>
        /// Every value is explicit, so member order carries no meaning. Entries can be regrouped or
        /// inserted anywhere without shifting any other value.
        /// </summary>
        Pipes = -2008044,
        PipeFittings = -2008049,
        /// <summary>
        /// Casting an arbitrary category id to this enum never throws. An unlisted id yields an
        /// unnamed value, so check Enum.IsDefined before relying on a member name.
        /// </summary>
        CableTrays = -2008130,
        Conduits = -2008132,
        MechanicalEquipment = -2001140,
        ElectricalEquipment = -2001040,
        /// <summary>
        /// Each value must stay unique. Two members sharing a number become aliases, and ToString
        /// may then report the other name.
        /// </summary>
        GenericModels = -2000151,
        StructuralFraming = -2001320,
        Walls = -2000011,
        Floors = -2000032,
        Ceilings = -2000038,
        Columns = -2000100,
        Doors = -2000023,
        Windows = -2000014,
        /// <summary>
        /// Rooms, Levels and Grids are spatial and datum categories rather than built elements.
        /// Filtering by them matches reference objects, not placed parts.
        /// </summary>
        Rooms = -2000160,
        Levels = -2000240,
        Grids = -2000220,
    }

    /// <summary>
    /// Revit parametre sabitleri — Olabilecek tüm Revit parametre isimleri.
    /// Tek kaynak: tüm parametre isimleri buradan referans alınır.
    /// ApiName attribute'u ile tüm Revit desteklenmiş paraemetre isimlendirmelerini içerirler.
    /// </summary>
    public enum BusbarParameter
    {
        /// <summary> Line Reference Number </summary>
        [ApiName("Ref")]
        Ref,

        /// <summary> Parça/Marka Numarası </summary>
        [ApiName("G_Mark")]
        GMark,

        /// <summary> Ürün Grubu </summary>
        [ApiName("G_ProductGroup")]
        GProductGroup,

        /// <summary> Ürün Adı </summary>
        [ApiName("G_ProductName")]
        GProductName,

        /// <summary> Ürün Tipi Kodu </summary>
        [ApiName("G_ProductTypeId")]
        GProductTypeId,

        /// <summary> Spart/Besteilnumber </summary>
        [ApiName("Spart")]
        Spart,

        /// <summary> VELVEREN PCN Değeri </summary>
        [ApiName("VELVEREN_PCN")]
        VelverenPcn,

        /// <summary> VELVEREN Arama Değeri </summary>
        [ApiName("VELVEREN_Lookup")]
        VelverenLookup,

        /// <summary> Referans Numarası </summary>
        [ApiName("Reference Number")]
        ReferenceNumber,

        /// <summary> Pozisyon </summary>
        [ApiName("Position")]
        Position,

        /// <summary> Hat Kimlik Numarası </summary>
        [ApiName("LineId")]
        LineId,

        /// <summary> Hat Adı </summary>
        [ApiName("Line Name")]
        LineName,

        /// <summary> İçeriden nötr </summary>
        [ApiName("Neutral inside")]
        NeutralInside,

        /// <summary> Akım Yönü </summary>
        [ApiName("Electric current direction")]
        ElectricCurrentDirection,

        /// <summary> Dirsek akım yönü </summary>
        [ApiName("Elbow current direction")]
        ElbowCurrentDirection,

        /// <summary> Özel Sipariş Edition A </summary>
        [ApiName("Special edition A")]
        SpecialEditionA,

        /// <summary> Özel Sipariş Edition O </summary>
        [ApiName("Special edition O")]
        SpecialEditionO,

        /// <summary> Özel Sipariş Edition C </summary>
        [ApiName("Special edition C")]
        SpecialEditionC,

        /// <summary> Özel Sipariş Edition AO </summary>
        [ApiName("Special edition AO")]
        SpecialEditionAO,

        /// <summary> Özel Sipariş Edition AC </summary>
        [ApiName("Special edition AC")]
        SpecialEditionAC,

        /// <summary> Düz Mesafe </summary>
        [ApiName("Straight")]
        Straight,

        /// <summary> Mesafe </summary>
        [ApiName("S")]
        S,

        /// <summary> Elektrik Nominal Akımı </summary>
        [ApiName("EL_NominalCurrent")]
        ElNominalCurrent,

        /// <summary> Elektrik Nominal Akım Kodu </summary>
        [ApiName("EL_NominalCurrentCode")]
        ElNominalCurrentCode,

        /// <summary> Bara Sayısı </summary>
        [ApiName("EL_BarCount")]
        ElBarCount,

        /// <summary> Bara Malzemesi </summary>
        [ApiName("EL_BusbarMaterial")]
        ElBusbarMaterial,

        /// <summary> IP Sınıfı </summary>
        [ApiName("EL_IPRate")]
        ElIpRate,

        /// <summary> Dekoratif Genişlik </summary>
        [ApiName("D_Width")]
        DWidth,

        /// <summary> Dekoratif Yükseklik </summary>
        [ApiName("D_Height")]
        DHeight,

        /// <summary> Kutu Genişliği </summary>
        [ApiName("Busduct_Width")]
        BusductWidth,

        /// <summary> Kutu Yüksekliği </summary>
        [ApiName("Busduct_Height")]
        BusductHeight,

        /// <summary> Genişlik </summary>
        [ApiName("Width")]
        Width,

        /// <summary> Yükseklik </summary>
        [ApiName("Height")]
        Height,

        /// <summary> A </summary>
        [ApiName("A")]
        A,

        /// <summary> A1 </summary>
        [ApiName("A1")]
        A1,

        /// <summary> B </summary>
        [ApiName("B")]
        B,

        /// <summary> B1 </summary>
        [ApiName("B1")]
        B1,

        /// <summary> C </summary>
        [ApiName("C")]
        C,

        /// <summary> H </summary>
        [ApiName("H")]
        H,

        /// <summary> AO (Aşağı-Önde) </summary>
        [ApiName("AO")]
        AO,

        /// <summary> AC (Yukarı-Arkada) </summary>
        [ApiName("AC")]
        AC,

        /// <summary> A Özel Ölçü </summary>
        [ApiName("A custom")]
        ACustom,

        /// <summary> O Özel Ölçü </summary>
        [ApiName("O custom")]
        OCustom,

        /// <summary> C Özel Ölçü </summary>
        [ApiName("C custom")]
        CCustom,

        /// <summary> AO Özel Ölçü </summary>
        [ApiName("AO custom")]
        AOCustom,

        /// <summary> AC Özel Ölçü </summary>
        [ApiName("AC custom")]
        ACCustom,

        /// <summary> Açı 1 Özel </summary>
        [ApiName("Angle 1_custom")]
        Angle1Custom,

        /// <summary> Açı 2 Özel </summary>
        [ApiName("Angle 2_custom")]
        Angle2Custom,

        /// <summary> O Boyutu </summary>
        [ApiName("O_Dimen")]
        ODimen,

        /// <summary> C Boyutu </summary>
        [ApiName("C_Dimen")]
        CDimen,

        /// <summary> O </summary>
        [ApiName("O_Dim")]
        ODim,

        /// <summary> C </summary>
        [ApiName("C_Dim")]
        CDim,

        /// <summary> Dönüş Açısı </summary>
        [ApiName("D_RotationAngle")]
        DRotationAngle,

        /// <summary> Ölçüler </summary>
        [ApiName("Dimension")]
        Dimension
    }
}
