/*
 * Renames JSON property names between two naming schemes taken from an integration configuration,
 * and holds a fixed list of binding keys. IntegrationJsonNames builds its rename tables once in
 * the constructor, from the configuration's parameters and from those bindings whose key starts
 * with "EasyBusbar.Field.". ToInternal and ToExternal each walk a deep copy of a JSON tree and
 * rename object properties at every depth. Only property names change; values and names without a
 * table entry are kept as they are. The two tables are fixed after construction, so one instance
 * can translate any number of tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusbarPluginV2_R19_R20_R21.Models;
using Newtonsoft.Json.Linq;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Binding keys grouped by prefix: "ParameterNames.", "SapDataParameterNames.",
    /// "EasyBusbar.SpecialEdition." and "EasyBusbar.Field.". Only keys with the last prefix feed
    /// the JSON renaming in IntegrationJsonNames.
    /// </summary>
    internal static class IntegrationBindingKeys
    {
        /// <summary>
        /// A static readonly array, so the array reference cannot change, but its elements can
        /// still be overwritten by code in the same assembly.
        /// </summary>
        internal static readonly string[] Required = new string[] { "ParameterNames.Ref", "ParameterNames.ProductCode", "ParameterNames.Color", "ParameterNames.LineName", "ParameterNames.BusbarMaterial", "ParameterNames.IPRate", "ParameterNames.BarCount", "ParameterNames.NominalCurrent", "ParameterNames.NominalCurrentCode", "ParameterNames.Width", "ParameterNames.Height", "ParameterNames.ACustom", "ParameterNames.SpecialEditionA", "ParameterNames.HCustom", "ParameterNames.SpecialEditionH", "ParameterNames.AOCustom", "ParameterNames.SpecialEditionAO", "ParameterNames.ACCustom", "ParameterNames.SpecialEditionAC", "ParameterNames.RotationAngle", "ParameterNames.Angle1Custom", "ParameterNames.Angle2Custom", "ParameterNames.PhaseOrder", "ParameterNames.StartCustomBase", "ParameterNames.L1NCustomBase", "ParameterNames.L2L1CustomBase", "ParameterNames.L3L2CustomBase", "ParameterNames.PEL3CustomBase", "ParameterNames.FinishCustomBase", "ParameterNames.ThroatLengthCustomBase", "ParameterNames.AxisDimensionCustomBase", "ParameterNames.StartSpecialEdition", "ParameterNames.SpecialEditionL1N", "ParameterNames.SpecialEditionL2L1", "ParameterNames.SpecialEditionL3L2", "ParameterNames.SpecialEditionPEL3", "ParameterNames.FinishSpecialEdition", "ParameterNames.SpecialEditionThroatLength", "ParameterNames.SpecialEditionAxisDimension", "ParameterNames.StartCustomTR31", "ParameterNames.L1NCustomTR31", "ParameterNames.L2L1CustomTR31", "ParameterNames.L3L2CustomTR31", "ParameterNames.PEL3CustomTR31", "ParameterNames.FinishCustomTR31", "ParameterNames.StartCustomTR41", "ParameterNames.L1NCustomTR41", "ParameterNames.L2L1CustomTR41", "ParameterNames.L3L2CustomTR41", "ParameterNames.PEL3CustomTR41", "ParameterNames.FinishCustomTR41", "ParameterNames.LegLengthCustomTR41", "ParameterNames.StartCustomTR61", "ParameterNames.L1NCustomTR61", "ParameterNames.L2L1CustomTR61", "ParameterNames.L3L2CustomTR61", "ParameterNames.PEL3CustomTR61", "ParameterNames.FinishCustomTR61", "ParameterNames.ThroatLengthCustomTR61", "ParameterNames.LegLengthCustomTR61", "ParameterNames.ThroatLengthCustomTR61CCR", "ParameterNames.LegLengthCustomTR61CCR", "ParameterNames.ABCustom", "ParameterNames.BCCustom", "ParameterNames.CDCustom", "ParameterNames.DECustom", "ParameterNames.SpecialEditionAB", "ParameterNames.SpecialEditionBC", "ParameterNames.SpecialEditionCD", "ParameterNames.SpecialEditionDE", "ParameterNames.FlangeHeight", "ParameterNames.FlangeWidth", "ParameterNames.LegLength", "ParameterNames.LegBetween", "ParameterNames.Flag", "ParameterNames.SpecialEditionFlangeHeight", "ParameterNames.SpecialEditionFlangeWidth", "ParameterNames.SpecialEditionLegLength", "ParameterNames.SpecialEditionLegBetweenLength", "ParameterNames.ATCustom", "ParameterNames.BTCustom", "ParameterNames.CTCustom", "ParameterNames.SpecialEditionAT", "ParameterNames.SpecialEditionBT", "ParameterNames.SpecialEditionCT", "ParameterNames.PACustom", "ParameterNames.PBCustom", "ParameterNames.PCCustom", "ParameterNames.PDCustom", "ParameterNames.PECustom", "ParameterNames.PABackCustom", "ParameterNames.PBBackCustom", "ParameterNames.PCBackCustom", "ParameterNames.PDBackCustom", "ParameterNames.SpecialEditionPA", "ParameterNames.SpecialEditionPB", "ParameterNames.SpecialEditionPC", "ParameterNames.SpecialEditionPD", "ParameterNames.SpecialEditionPE", "ParameterNames.SpecialEditionPABack", "ParameterNames.SpecialEditionPBBack", "ParameterNames.SpecialEditionPCBack", "ParameterNames.SpecialEditionPDBack", "ParameterNames.SpecialEditionPEBack", "ParameterNames.PluginType", "ParameterNames.PluginWindowCount", "ParameterNames.NumberOfWindow", "ParameterNames.NumberOfWindowBack", "ParameterNames.Window1", "ParameterNames.Window2", "ParameterNames.Window3", "ParameterNames.KXDirection", "ParameterNames.FireBarrierStart", "ParameterNames.FireBarrier850", "ParameterNames.FireBarrier850_1100", "ParameterNames.FireBarrierSideCresent", "ParameterNames.FireBarrierDim", "ParameterNames.FireBarrier850mm", "ParameterNames.B11Revit", "ParameterNames.B10Revit", "ParameterNames.ElectricCurrentDirection", "ParameterNames.NeutralInside", "ParameterNames.ElbowCurrentDirection", "ParameterNames.Comments", "ParameterNames.S", "ParameterNames.GMarkParameter", "ParameterNames.LineId", "ParameterNames.Spart", "ParameterNames.Straight", "ParameterNames.Quantity", "ParameterNames.Count", "ParameterNames.ProductGroup", "ParameterNames.NominalCurrentCodeOutput", "ParameterNames.NominalCurrentOutput", "SapDataParameterNames.A", "SapDataParameterNames.H", "SapDataParameterNames.AO", "SapDataParameterNames.AC", "SapDataParameterNames.Angle1", "SapDataParameterNames.Start", "SapDataParameterNames.L1_N", "SapDataParameterNames.L2_L1", "SapDataParameterNames.L3_L2", "SapDataParameterNames.PE_L3", "SapDataParameterNames.Finish", "SapDataParameterNames.PhaseSequence", "SapDataParameterNames.ThroatLength", "SapDataParameterNames.AxisDimensionG", "SapDataParameterNames.AB_Length", "SapDataParameterNames.BC_Length", "SapDataParameterNames.CD_Length", "SapDataParameterNames.DE_Length", "SapDataParameterNames.FlangeHeight", "SapDataParameterNames.FlangeWidth", "SapDataParameterNames.LegLength", "SapDataParameterNames.LegBetween", "SapDataParameterNames.AT", "SapDataParameterNames.BT", "SapDataParameterNames.CT", "SapDataParameterNames.PA", "SapDataParameterNames.PB", "SapDataParameterNames.PC", "SapDataParameterNames.PD", "SapDataParameterNames.PE", "SapDataParameterNames.PA_Back", "SapDataParameterNames.PB_Back", "SapDataParameterNames.PC_Back", "SapDataParameterNames.PD_Back", "SapDataParameterNames.PE_Back", "SapDataParameterNames.KXDirection", "SapDataParameterNames.NumberOfWindow", "SapDataParameterNames.NumberOfWindow_Back", "SapDataParameterNames.FireBarrierStart", "SapDataParameterNames.FireBarrierDim", "SapDataParameterNames.FireBarrierSide", "EasyBusbar.SpecialEdition.UZUNLUK", "EasyBusbar.SpecialEdition.AY", "EasyBusbar.SpecialEdition.YUVARLAK", "EasyBusbar.SpecialEdition.OFFSET", "EasyBusbar.SpecialEdition.ACI", "EasyBusbar.SpecialEdition.BASLANGIC", "EasyBusbar.SpecialEdition.L1_N", "EasyBusbar.SpecialEdition.L2_L1", "EasyBusbar.SpecialEdition.L3_L2", "EasyBusbar.SpecialEdition.PE_L3", "EasyBusbar.SpecialEdition.BITIS", "EasyBusbar.SpecialEdition.BOGAZ_BOYU", "EasyBusbar.SpecialEdition.EKSEN_OLCUSU", "EasyBusbar.SpecialEdition.A_B", "EasyBusbar.SpecialEdition.B_C", "EasyBusbar.SpecialEdition.C_D", "EasyBusbar.SpecialEdition.D_E", "EasyBusbar.SpecialEdition.FLANS_BOYU", "EasyBusbar.SpecialEdition.FLANS_ENI", "EasyBusbar.SpecialEdition.BACAK_BOYU", "EasyBusbar.SpecialEdition.BACAK_ARASI", "EasyBusbar.SpecialEdition.BAYRAK_OLCUSU", "EasyBusbar.SpecialEdition.A_OLCUSU", "EasyBusbar.SpecialEdition.B_OLCUSU", "EasyBusbar.SpecialEdition.C_OLCUSU", "EasyBusbar.Field.type", "EasyBusbar.Field.owner", "EasyBusbar.Field.lineName", "EasyBusbar.Field.ANA_URUN_GRUBU", "EasyBusbar.Field.ALT_URUN_GRUBU", "EasyBusbar.Field.ILETKEN_CINSI", "EasyBusbar.Field.AKIM_TANIMI", "EasyBusbar.Field.ANMA_AKIMI", "EasyBusbar.Field.KORUMA_SINIFI", "EasyBusbar.Field.ILETKEN_SAYISI", "EasyBusbar.Field.BUSBAR_GENISLIK", "EasyBusbar.Field.BUSBAR_YUKSEKLIK", "EasyBusbar.Field.SAPCode", "EasyBusbar.Field.MODUL_KODU", "EasyBusbar.Field.BASLANGIC", "EasyBusbar.Field.L1_N", "EasyBusbar.Field.L2_L1", "EasyBusbar.Field.L3_L2", "EasyBusbar.Field.PE_L3", "EasyBusbar.Field.BITIS", "EasyBusbar.Field.A_B", "EasyBusbar.Field.B_C", "EasyBusbar.Field.C_D", "EasyBusbar.Field.D_E", "EasyBusbar.Field.BOGAZ_BOYU", "EasyBusbar.Field.EKSEN_OLCUSU", "EasyBusbar.Field.FAZ_SIRASI", "EasyBusbar.Field.EK_TIPI", "EasyBusbar.Field.YUVARLAK", "EasyBusbar.Field.OFFSET", "EasyBusbar.Field.AY", "EasyBusbar.Field.UZUNLUK", "EasyBusbar.Field.ACI", "EasyBusbar.Field.ProductName", "EasyBusbar.Field.color", "EasyBusbar.Field.FLANS_BOYU", "EasyBusbar.Field.FLANS_ENI", "EasyBusbar.Field.BACAK_BOYU", "EasyBusbar.Field.BACAK_ARASI", "EasyBusbar.Field.BAYRAK_OLCUSU", "EasyBusbar.Field.A_OLCUSU", "EasyBusbar.Field.B_OLCUSU", "EasyBusbar.Field.C_OLCUSU", "EasyBusbar.Field.rotationAxe", "EasyBusbar.Field.BUSBAR_GENISLIK_RD", "EasyBusbar.Field.BUSBAR_YUKSEKLIK_RD", "EasyBusbar.Field.AKIM_TANIMI_RD", "EasyBusbar.Field.ANMA_AKIMI_RD", "EasyBusbar.Field.YANGIN_BARIYER", "EasyBusbar.Field.PENCERE_SAYISI_ARKA", "EasyBusbar.Field.PENCERE_SAYISI", "EasyBusbar.Field.KX_YON", "EasyBusbar.Field.PENCERE_OLCUSU_A", "EasyBusbar.Field.PENCERE_OLCUSU_A_ARKA", "EasyBusbar.Field.PENCERE_OLCUSU_B", "EasyBusbar.Field.PENCERE_OLCUSU_B_ARKA", "EasyBusbar.Field.PENCERE_OLCUSU_C", "EasyBusbar.Field.PENCERE_OLCUSU_C_ARKA", "EasyBusbar.Field.PENCERE_OLCUSU_D", "EasyBusbar.Field.PENCERE_OLCUSU_D_ARKA", "EasyBusbar.Field.PENCERE_OLCUSU_E", "EasyBusbar.Field.PENCERE_OLCUSU_E_ARKA", "EasyBusbar.Field.YANGIN_BAR_UZUNLUK", "EasyBusbar.Field.YANGIN_BAR_BASLANGIC", "EasyBusbar.Field.YANGIN_BAR_YON", "EasyBusbar.Field.matrixWorld", "EasyBusbar.Field.children" };
    }

    public sealed class IntegrationJsonNames
    {
        /// <summary>
        /// Maps a configured parameter name back to its field suffix. It is the exact reverse of
        /// toExternal.
        /// </summary>
        private readonly Dictionary<string, string> toInternal;
        /// <summary>
        /// Maps a field suffix (the binding key without "EasyBusbar.Field.") to the name of the
        /// parameter it is bound to. For example, key "EasyBusbar.Field.lineName" bound to a
        /// parameter named "LineLabel" gives "lineName" → "LineLabel".
        /// </summary>
        private readonly Dictionary<string, string> toExternal;

        /// <summary>
        /// Construction throws if the configuration is inconsistent, so an instance only exists
        /// when both tables could be built.
        /// </summary>
        public IntegrationJsonNames(IntegrationConfiguration configuration)
        {
            // ToDictionary throws on a repeated parameter Id.
            var names = configuration.Parameters.ToDictionary(x => x.Id, x => x.ParameterName);
            // Matching on the prefix is ordinal and case-sensitive. The indexer
            // names[x.ParameterId] throws KeyNotFoundException when a field binding points to an
            // Id that is not among the parameters. Two bindings with the same suffix make
            // ToDictionary throw.
            toExternal = configuration.Bindings.Where(x => x.BindingKey.StartsWith("EasyBusbar.Field.", StringComparison.Ordinal))
                .ToDictionary(x => x.BindingKey.Substring("EasyBusbar.Field.".Length),
                              x => names[x.ParameterId],
                              StringComparer.Ordinal);
            // Inverting the table requires each bound parameter name to be unique. If two field
            // suffixes are bound to the same parameter, this call throws.
            toInternal = toExternal.ToDictionary(x => x.Value, x => x.Key, StringComparer.Ordinal);
        }

        /// <summary>
        /// Turns configured parameter names back into field suffixes. For example,
        /// {"LineLabel":"x"} becomes {"lineName":"x"}.
        /// </summary>
        public JToken ToInternal(JToken token) { return Translate(token, toInternal); }
        /// <summary>
        /// Turns field suffixes into configured parameter names. The input token is never modified;
        /// a renamed copy is returned.
        /// </summary>
        public JToken ToExternal(JToken token) { return Translate(token, toExternal); }

        /// <summary>
        /// Uses an explicit stack instead of recursion, so deep nesting does not add call-stack
        /// depth. The order in which nodes are visited does not matter, because each object is
        /// renamed on its own.
        /// </summary>
        private static JToken Translate(JToken token, Dictionary<string, string> names)
        {
            // The copy is what gets rewritten, so the caller's token stays unchanged.
            var clone = token.DeepClone();
            // Holds nodes still to visit. Primitive values are popped and skipped, since they have
            // no names to rename.
            var stack = new Stack<JToken>();
            stack.Push(clone);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current is JObject obj)
                {
                    // Lookup is ordinal and case-sensitive. Properties keep their original order,
                    // and names without an entry pass through unchanged.
                    var renamed = obj.Properties().Select(x => new { Name = names.TryGetValue(x.Name, out string n) ? n : x.Name, x.Value }).ToList();
                    // Conflicts are checked ignoring case, even though the lookup is
                    // case-sensitive. For example, if "type" maps to "Type" and the object already
                    // has an untranslated "Type", both end up as "Type" and this check throws.
                    if (renamed.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
                        throw new InvalidOperationException("Conflicting EasyBusbar JSON fields after catalog translation.");
                    // All properties are cleared and re-added under their new names, which keeps
                    // their original order.
                    obj.RemoveAll();
                    // The pushed token is read back from obj rather than taken from x.Value.
                    // Nested renaming therefore acts on the token actually stored in the returned
                    // tree.
                    foreach (var x in renamed) { obj.Add(x.Name, x.Value); stack.Push(obj[x.Name]); }
                }
                else if (current is JArray array) { foreach (var child in array) stack.Push(child); }
            }
            // Returns the rewritten copy; its shape and values match the input, and only property
            // names differ.
            return clone;
        }
    }
}
