/*
 * Maps every logical busbar parameter to its actual parameter name by looking it up in the
 * plugin's integration mappings. Each lookup key is "ParameterNames." followed by the member's own
 * name. Every property is an expression-bodied getter that calls Resolve on each read and keeps no
 * copy, so the text it returns always reflects the mappings as they are at that moment. The
 * Get...Parameter methods choose between a shared base name and a module-specific name. The choice
 * depends on a module code ("TR31", "TR41", "TR61") and on whether the product group is exactly
 * "CCR". The Get...Base methods are the public way to reach the private base names.
 */
namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    /// <summary>
    /// EasyBusbar projelerindeki parametre isimleri
    /// </summary>
    public static class ParameterNames
    {
        /// <summary>
        /// Resolve runs on every access, not once per class load. With key "ParameterNames.Ref", a
        /// caller that reads Ref twice after the mappings change gets the new text the second time.
        /// Callers that need a stable name within one operation should read it once into a local.
        /// </summary>
        public static string Ref => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Ref");
        public static string ProductCode => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ProductCode");
        public static string Color => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Color");
        public static string LineName => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LineName");
        public static string BusbarMaterial => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.BusbarMaterial");
        public static string IPRate => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.IPRate");
        public static string BarCount => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.BarCount");
        public static string NominalCurrent => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NominalCurrent");
        /// <summary>
        /// NominalCurrentCode and NominalCurrent have separate "...Output" counterparts further
        /// down, each with its own key, so reading and writing can use different mapped names.
        /// </summary>
        public static string NominalCurrentCode => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NominalCurrentCode");
        public static string Width => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Width");
        public static string Height => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Height");
        
        // TR31/TR41/TR61/TR32 parametreleri
        public static string ACustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ACustom");
        /// <summary>
        /// The members from here to PhaseOrder are read directly by callers. None of the module or
        /// product-group selectors below return them.
        /// </summary>
        public static string SpecialEditionA => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionA");
        public static string HCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.HCustom");
        public static string SpecialEditionH => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionH");
        
        // UGD parametreleri
        public static string AOCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.AOCustom");
        public static string SpecialEditionAO => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionAO");
        public static string ACCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ACCustom");
        public static string SpecialEditionAC => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionAC");
        /// <summary>
        /// RotationAngle, Angle1Custom and Angle2Custom are resolved the same way as the length
        /// names; nothing here treats them as angles or converts units.
        /// </summary>
        public static string RotationAngle => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.RotationAngle");
        public static string Angle1Custom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Angle1Custom");
        public static string Angle2Custom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Angle2Custom");
        public static string PhaseOrder => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PhaseOrder");
        
        // Marka parametreleri - Temel isimler
        private static string StartCustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.StartCustomBase");
        private static string L1NCustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L1NCustomBase");
        private static string L2L1CustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L2L1CustomBase");
        private static string L3L2CustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L3L2CustomBase");
        private static string PEL3CustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PEL3CustomBase");
        private static string FinishCustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FinishCustomBase");
        /// <summary>
        /// ThroatLengthCustomBase is the result of GetThroatLengthParameter for any non-empty
        /// module code other than "TR61" when the product group is not "CCR".
        /// </summary>
        private static string ThroatLengthCustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ThroatLengthCustomBase");
        /// <summary>
        /// AxisDimensionCustomBase is the only result GetAxisDimensionParameter can give, whatever
        /// module code is passed.
        /// </summary>
        private static string AxisDimensionCustomBase => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.AxisDimensionCustomBase");
        /// <summary>
        /// Unlike the ...CustomBase members above, the ...SpecialEdition names are public and no
        /// selector method picks between them, so callers use them directly.
        /// </summary>
        public static string StartSpecialEdition => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.StartSpecialEdition");
        public static string SpecialEditionL1N => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionL1N");
        public static string SpecialEditionL2L1 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionL2L1");
        public static string SpecialEditionL3L2 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionL3L2");
        public static string SpecialEditionPEL3 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPEL3");
        public static string FinishSpecialEdition => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FinishSpecialEdition");
        public static string SpecialEditionThroatLength => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionThroatLength");
        public static string SpecialEditionAxisDimension => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionAxisDimension");
        
        // TR31 Marka parametreleri
        public static string StartCustomTR31 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.StartCustomTR31");
        public static string L1NCustomTR31 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L1NCustomTR31");
        public static string L2L1CustomTR31 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L2L1CustomTR31");
        public static string L3L2CustomTR31 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L3L2CustomTR31");
        public static string PEL3CustomTR31 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PEL3CustomTR31");
        public static string FinishCustomTR31 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FinishCustomTR31");
        
        // TR41 Marka parametreleri
        public static string StartCustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.StartCustomTR41");
        public static string L1NCustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L1NCustomTR41");
        public static string L2L1CustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L2L1CustomTR41");
        public static string L3L2CustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L3L2CustomTR41");
        public static string PEL3CustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PEL3CustomTR41");
        public static string FinishCustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FinishCustomTR41");
        /// <summary>
        /// Chosen by GetLegLengthParameter when moduleCode is "TR41" and productGroup is not "CCR".
        /// </summary>
        public static string LegLengthCustomTR41 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LegLengthCustomTR41");
        
        // TR61 Marka parametreleri
        public static string StartCustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.StartCustomTR61");
        public static string L1NCustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L1NCustomTR61");
        public static string L2L1CustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L2L1CustomTR61");
        public static string L3L2CustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.L3L2CustomTR61");
        public static string PEL3CustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PEL3CustomTR61");
        public static string FinishCustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FinishCustomTR61");
        /// <summary>
        /// Chosen by GetThroatLengthParameter only for moduleCode "TR61" with a product group other
        /// than "CCR".
        /// </summary>
        public static string ThroatLengthCustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ThroatLengthCustomTR61");
        public static string LegLengthCustomTR61 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LegLengthCustomTR61");
        
        // TR61 CCR Marka parametreleri
        public static string ThroatLengthCustomTR61CCR => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ThroatLengthCustomTR61CCR");
        /// <summary>
        /// Because the CCR check comes first, ("TR41", "CCR") yields this name, not
        /// LegLengthCustomTR41.
        /// </summary>
        public static string LegLengthCustomTR61CCR => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LegLengthCustomTR61CCR");
        
        // UGD parametreleri
        public static string ABCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ABCustom");
        public static string BCCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.BCCustom");
        public static string CDCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.CDCustom");
        public static string DECustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.DECustom");
        public static string SpecialEditionAB => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionAB");
        public static string SpecialEditionBC => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionBC");
        public static string SpecialEditionCD => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionCD");
        public static string SpecialEditionDE => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionDE");
        
        // Diğer parametreler
        public static string FlangeHeight => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FlangeHeight");
        public static string FlangeWidth => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FlangeWidth");
        /// <summary>
        /// LegLength has no private ...Base twin. It serves as the default branch of
        /// GetLegLengthParameter, used for "TR31" and any unlisted code, and is also what
        /// GetLegLengthBase returns.
        /// </summary>
        public static string LegLength => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LegLength");
        public static string LegBetween => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LegBetween");
        public static string Flag => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Flag");
        public static string SpecialEditionFlangeHeight => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionFlangeHeight");
        public static string SpecialEditionFlangeWidth => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionFlangeWidth");
        public static string SpecialEditionLegLength => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionLegLength");
        public static string SpecialEditionLegBetweenLength => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionLegBetweenLength");
        
        // TR32 parametreleri
        public static string ATCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ATCustom");
        public static string BTCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.BTCustom");
        public static string CTCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.CTCustom");
        public static string SpecialEditionAT => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionAT");
        public static string SpecialEditionBT => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionBT");
        public static string SpecialEditionCT => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionCT");
        
        // TR32 Back parametreleri
        public static string PACustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PACustom");
        public static string PBCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PBCustom");
        public static string PCCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PCCustom");
        public static string PDCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PDCustom");
        public static string PECustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PECustom");
        
        /// <summary>
        /// Each back name has its own mapping key and is resolved independently of its front
        /// counterpart.
        /// </summary>
        public static string PABackCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PABackCustom");
        public static string PBBackCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PBBackCustom");
        public static string PCBackCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PCBackCustom");
        public static string PDBackCustom => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PDBackCustom");
        
        /// <summary>
        /// Each special-edition name resolves under its own key, independent of the matching
        /// ...Custom name.
        /// </summary>
        public static string SpecialEditionPA => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPA");
        public static string SpecialEditionPB => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPB");
        public static string SpecialEditionPC => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPC");
        public static string SpecialEditionPD => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPD");
        public static string SpecialEditionPE => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPE");
        
        public static string SpecialEditionPABack => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPABack");
        public static string SpecialEditionPBBack => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPBBack");
        public static string SpecialEditionPCBack => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPCBack");
        public static string SpecialEditionPDBack => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPDBack");
        public static string SpecialEditionPEBack => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.SpecialEditionPEBack");
        
        // Plugin özel parametreleri
        public static string PluginType => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PluginType");
        /// <summary>
        /// PluginWindowCount, NumberOfWindow and NumberOfWindowBack are separate keys. Nothing in
        /// this class relates their values to Window1 to Window3.
        /// </summary>
        public static string PluginWindowCount => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.PluginWindowCount");
        public static string NumberOfWindow => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NumberOfWindow");
        public static string NumberOfWindowBack => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NumberOfWindowBack");
        public static string Window1 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Window1");
        public static string Window2 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Window2");
        public static string Window3 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Window3");
        public static string KXDirection => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.KXDirection");
        
        // Fire Barrier Revit Parametreleri
        public static string FireBarrierStart => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FireBarrierStart");
        public static string FireBarrier850 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FireBarrier850");
        public static string FireBarrier850_1100 => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FireBarrier850_1100");
        public static string FireBarrierSideCresent => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FireBarrierSideCresent");
        public static string FireBarrierDim => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FireBarrierDim");
        public static string FireBarrier850mm => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.FireBarrier850mm");
        
        // Akım Yönü Revit Parametreleri
        public static string B11Revit => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.B11Revit");
        public static string B10Revit => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.B10Revit");
        public static string ElectricCurrentDirection => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ElectricCurrentDirection");
        public static string NeutralInside => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NeutralInside");
        public static string ElbowCurrentDirection => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ElbowCurrentDirection");
        
        // Yorum Parametresi
        public static string Comments => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Comments");
        
        // Spool Part Parametreleri
        public static string S => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.S");
        /// <summary>
        /// Resolved under "ParameterNames.GMarkParameter". Like the other names in this group, it
        /// is a direct lookup with no selection logic.
        /// </summary>
        public static string GMarkParameter => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.GMarkParameter");
        public static string LineId => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.LineId");
        public static string Spart => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Spart");
        public static string Straight => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Straight");
        
        // Quantity / Miktar Parametreleri
        public static string Quantity => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Quantity");
        public static string Count => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.Count");
        
        // Ürün Grup / Seri Tipi Parametreleri
        public static string ProductGroup => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.ProductGroup");

        /// <summary>
        /// NominalCurrentCodeOutput and NominalCurrentOutput have their own keys, separate from
        /// NominalCurrentCode and NominalCurrent.
        /// </summary>
        public static string NominalCurrentCodeOutput => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NominalCurrentCodeOutput");
        public static string NominalCurrentOutput => Data.PluginDataStore.IntegrationMappings.Resolve("ParameterNames.NominalCurrentOutput");
        
        // Helper metodlar - ProductGroup'a göre doğru parametre ismini döndür
        public static string GetStartCustomBase() => StartCustomBase;
        /// <summary>
        /// Each Get...Base method reads its private property anew, so it has the same per-call
        /// resolution as the public properties.
        /// </summary>
        public static string GetL1NCustomBase() => L1NCustomBase;
        public static string GetL2L1CustomBase() => L2L1CustomBase;
        public static string GetL3L2CustomBase() => L3L2CustomBase;
        public static string GetPEL3CustomBase() => PEL3CustomBase;
        public static string GetFinishCustomBase() => FinishCustomBase;
        public static string GetThroatLengthCustomBase() => ThroatLengthCustomBase;
        public static string GetAxisDimensionCustomBase() => AxisDimensionCustomBase;
        /// <summary>
        /// No private base exists for leg length. This method returns the public LegLength, the
        /// same name the default branch of GetLegLengthParameter gives.
        /// </summary>
        public static string GetLegLengthBase() => LegLength; // LegLength zaten Base isim
        
        /// <summary>
        /// The order of checks decides the result. First, a null or empty moduleCode, or
        /// productGroup equal to "CCR", returns the base name. Only then is the module code
        /// examined. Examples: ("TR41") gives StartCustomTR41; ("TR41", "CCR") gives
        /// StartCustomBase; (null, "X") gives StartCustomBase; ("TR32") gives StartCustomBase
        /// through default.
        /// </summary>
        public static string GetStartCustomParameter(string moduleCode, string productGroup = null)
        {
            // CCR için her zaman base kullan
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return StartCustomBase;
            
            // Switch on a string compares ordinally and case-sensitively. "tr31" or "TR31 " with a
            // trailing space does not match and returns the base name.
            switch (moduleCode)
            {
                case "TR31": return StartCustomTR31;
                case "TR41": return StartCustomTR41;
                case "TR61": return StartCustomTR61;
                default: return StartCustomBase;
            }
        }
        
        /// <summary>
        /// Same selection rule as GetStartCustomParameter, applied to the L1-N names. For example,
        /// ("TR61", "ABC") gives L1NCustomTR61, and ("", "ABC") gives L1NCustomBase.
        /// </summary>
        public static string GetL1NCustomParameter(string moduleCode, string productGroup = null)
        {
            // CCR için her zaman base kullan
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return L1NCustomBase;
            
            switch (moduleCode)
            {
                case "TR31": return L1NCustomTR31;
                case "TR41": return L1NCustomTR41;
                case "TR61": return L1NCustomTR61;
                default: return L1NCustomBase;
            }
        }
        
        /// <summary>
        /// Follows the same rule for the L2-L1 names. ("TR31") gives L2L1CustomTR31, and ("TR31",
        /// "CCR") gives L2L1CustomBase.
        /// </summary>
        public static string GetL2L1CustomParameter(string moduleCode, string productGroup = null)
        {
            // CCR için her zaman base kullan
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return L2L1CustomBase;
            
            switch (moduleCode)
            {
                case "TR31": return L2L1CustomTR31;
                case "TR41": return L2L1CustomTR41;
                case "TR61": return L2L1CustomTR61;
                default: return L2L1CustomBase;
            }
        }
        
        /// <summary>
        /// Follows the same rule for the L3-L2 names. Any code outside the three listed returns
        /// L3L2CustomBase.
        /// </summary>
        public static string GetL3L2CustomParameter(string moduleCode, string productGroup = null)
        {
            // CCR için her zaman base kullan
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return L3L2CustomBase;
            
            switch (moduleCode)
            {
                case "TR31": return L3L2CustomTR31;
                case "TR41": return L3L2CustomTR41;
                case "TR61": return L3L2CustomTR61;
                default: return L3L2CustomBase;
            }
        }
        
        /// <summary>
        /// Follows the same rule for the PE-L3 names. The default productGroup of null never
        /// matches "CCR", so a one-argument call is decided by moduleCode alone.
        /// </summary>
        public static string GetPEL3CustomParameter(string moduleCode, string productGroup = null)
        {
            // CCR için her zaman base kullan
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return PEL3CustomBase;
            
            switch (moduleCode)
            {
                case "TR31": return PEL3CustomTR31;
                case "TR41": return PEL3CustomTR41;
                case "TR61": return PEL3CustomTR61;
                default: return PEL3CustomBase;
            }
        }
        
        /// <summary>
        /// Follows the same rule for the finish names. ("TR41") gives FinishCustomTR41, and
        /// ("TR41", "CCR") gives FinishCustomBase.
        /// </summary>
        public static string GetFinishCustomParameter(string moduleCode, string productGroup = null)
        {
            // CCR için her zaman base kullan
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return FinishCustomBase;
            
            switch (moduleCode)
            {
                case "TR31": return FinishCustomTR31;
                case "TR41": return FinishCustomTR41;
                case "TR61": return FinishCustomTR61;
                default: return FinishCustomBase;
            }
        }
        
        /// <summary>
        /// Unlike the other selectors, the early branch returns a CCR-specific name rather than a
        /// base. Examples: (null) gives LegLengthCustomTR61CCR; ("TR61") gives LegLengthCustomTR61;
        /// ("TR61", "CCR") gives LegLengthCustomTR61CCR; ("TR31") gives LegLength.
        /// </summary>
        public static string GetLegLengthParameter(string moduleCode, string productGroup = null)
        {
            // CCR için özel parametre
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return LegLengthCustomTR61CCR;
            
            // Only "TR41" and "TR61" have their own leg-length names. Every other non-empty code,
            // "TR31" included, reaches the default and gets LegLength.
            switch (moduleCode)
            {
                case "TR41": return LegLengthCustomTR41;
                case "TR61": return LegLengthCustomTR61;
                default: return LegLength;
            }
        }
        
        /// <summary>
        /// Three outcomes are possible. A "CCR" group or an empty code gives
        /// ThroatLengthCustomTR61CCR; exactly "TR61" gives ThroatLengthCustomTR61; anything else,
        /// such as "TR41", gives ThroatLengthCustomBase.
        /// </summary>
        public static string GetThroatLengthParameter(string moduleCode, string productGroup = null)
        {
            // CCR için özel parametre
            if (string.IsNullOrEmpty(moduleCode) || productGroup == "CCR")
                return ThroatLengthCustomTR61CCR;
            
            // Uses ordinal, case-sensitive string equality, matching the switch statements in the
            // other selectors.
            if (moduleCode == "TR61")
                return ThroatLengthCustomTR61;
            return ThroatLengthCustomBase;
        }
        
        /// <summary>
        /// moduleCode is accepted but not read, and there is no productGroup parameter. The result
        /// equals GetAxisDimensionCustomBase() for every input, null included.
        /// </summary>
        public static string GetAxisDimensionParameter(string moduleCode)
        {
            // Her zaman base kullan
            return AxisDimensionCustomBase;
        }
    }
}
