/*
 * Turns SAP-style field data from a JSON import into Revit parameter writes on busbar family
 * instances, and resolves family names from composite keys. The constructor fills two lookup
 * tables from PluginDataStore mapping rows, expanding parenthesised alternatives in family
 * patterns, and builds a list of per-field rule objects whose lambdas hold the module-specific
 * logic. A caller passes each field to ApplyRules, which finds the rule by field key and runs it.
 * Most rules end in SetParameterValue, which converts the value to the parameter's storage type,
 * scales doubles by unitFactor and regenerates the document. Module-code rules dispatch on lists
 * of codes to helpers that set direction and neutral flags or, for elbows, swap width and height
 * until the element's Ref matches. Every write changes the Revit document, so calls need an open
 * transaction on the element's document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services;
using System.Drawing;
using ColorTranslator = System.Drawing.ColorTranslator;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    /// <summary>
    /// Holds the mapping tables and rule list for one import session. Each instance reads the data
    /// store once, in its constructor, so mapping rows changed later are not seen until a new
    /// instance is built.
    /// </summary>
    public class ParameterMapping
    {
        /// <summary>
        /// SAP key to Revit name. Expanded family patterns and parameter-name keys share this one
        /// table, so a parameter key equal to any expanded family key makes the constructor throw.
        /// Keys use the default ordinal, case-sensitive comparer.
        /// </summary>
        private Dictionary<string, string> sapToRevitMapping;
        /// <summary>
        /// Reverse table keyed by Revit name. Writes use the indexer, so when several SAP keys map
        /// to the same Revit name only the last one written survives, and GetSapName returns that
        /// last key.
        /// </summary>
        private Dictionary<string, string> revitToSapMapping;
        /// <summary>
        /// Rule objects built once in InitializeParameterConfigs; ApplyRules and GetActionForField
        /// both search this list through ParameterConfig.FindForField.
        /// </summary>
        private List<ParameterConfig> parameterConfigs;
        /// <summary>
        /// Helper that the BASLANGIC, phase-gap, BITIS, throat, axis and leg-length rules delegate
        /// to, passing the root item along with the value.
        /// </summary>
        private ParameterConfiguration parameterConfiguration; 

        /// <summary>
        /// True when at least one family mapping row was loaded from the data store.
        /// </summary>
        public bool HasFamilyMappings { get; private set; } = false;

        /// <summary>
        /// Throws InvalidOperationException when a parameter-name row collides with an existing
        /// key, so a bad mapping row stops construction rather than being skipped.
        /// </summary>
        public ParameterMapping()
        {
            // Created before the rule list; the rule lambdas read this field when they run, not
            // when they are built, so it only has to exist before the first ApplyRules call.
            parameterConfiguration = new ParameterConfiguration(); 

            // The rule list and the lookup tables do not depend on each other, but both must be
            // filled before ApplyRules, GetRevitName or GetSapName is called.
            InitializeParameterConfigs();
            InitializeMappings();
        }

        /// <summary>
        /// Build the SAP→Revit lookup tables from the mapping rows in
        /// <see cref="PluginDataStore.IntegrationMappings"/>.
        /// Family rows are expanded via <see cref="AddMapping"/>; parameter-name
        /// rows are added as direct SAP-key → Revit-parameter lookups.
        /// </summary>
        private void InitializeMappings()
        {
            // Fresh tables on every call, so running this again would not merge with earlier
            // contents.
            sapToRevitMapping = new Dictionary<string, string>();
            revitToSapMapping = new Dictionary<string, string>();

            List<IntegrationFamilyMapping> familyRows =
                PluginDataStore.IntegrationMappings.GetFamilyMappings();

            foreach (IntegrationFamilyMapping row in familyRows)
            {
                // Each family row may expand into several keys, all pointing to the same family
                // name.
                AddMapping(row.MatchPattern, row.FamilyName);
            }
            // Counts rows, not expanded keys: one row whose pattern has two groups of two
            // alternatives still counts once, although it adds four keys.
            HasFamilyMappings = familyRows.Count > 0;

            List<IntegrationParameterMapping> parameterRows =
                PluginDataStore.IntegrationMappings.GetSnapshot(
                    IntegrationMappingKind.ParameterName);

            // Parameter rows are processed after all family rows, so the collision check below
            // sees every expanded family key.
            foreach (IntegrationParameterMapping row in parameterRows)
            {
                // The snapshot is requested for parameter-name rows; this check skips any row of
                // another kind that it still returns.
                if (row.MappingKind != IntegrationMappingKind.ParameterName)
                    continue;

                // Key choice example: RuleKey "Mapping.AKIM_TANIMI" gives "AKIM_TANIMI"; a RuleKey
                // without the prefix falls back to the row's ExternalParameterName. The prefix
                // test is ordinal and case-sensitive, so "mapping.X" takes the fallback.
                string externalKey = row.RuleKey.StartsWith("Mapping.", StringComparison.Ordinal)
                    ? row.RuleKey.Substring("Mapping.".Length)
                    : row.ExternalParameterName;
                // Any key already present, whether from a family expansion or from an earlier
                // parameter row, throws, which also aborts the constructor.
                if (sapToRevitMapping.ContainsKey(externalKey))
                {
                    throw new InvalidOperationException(
                        "Parameter mapping conflicts with a family key: "
                        + externalKey);
                }
                // Add rather than the indexer; the check above has already proved the key is new.
                sapToRevitMapping.Add(externalKey, row.RevitParameterName);
                // revitToSapMapping is keyed by Revit parameter name so the
                // export path's GetSapName(revitName) reads O(1).
                revitToSapMapping[row.RevitParameterName] = externalKey;
            }
        }

        /// <summary>
        /// Expands a pattern such as "G-(Al|Cu)-(U|D)" into every combination and stores each one
        /// against revitValue. A group is a pair of parentheses with no ')' inside, and its
        /// alternatives are split on '|'. A pattern without any group is stored unchanged.
        /// </summary>
        private void AddMapping(string pattern, string revitValue)
        {
            // Collects all groups up front; the loop below consumes them left to right, one group
            // per pass.
            var matches = Regex.Matches(pattern, @"\(([^)]+)\)");
            if (matches.Count > 0)
            {
                // Starts from the raw pattern; each pass replaces the first remaining group in
                // every partial pattern, so after as many passes as there are groups no group is
                // left.
                var patterns = new List<string> { pattern };

                foreach (Match match in matches)
                {
                    // Worked example for "G-(Al|Cu)-(U|D)": pass one gives "G-Al-(U|D)" and
                    // "G-Cu-(U|D)"; pass two gives "G-Al-U", "G-Cu-U", "G-Al-D", "G-Cu-D", four
                    // keys in option-major order.
                    string[] options = match.Groups[1].Value.Split('|');
                    var newPatterns = new List<string>();

                    foreach (string option in options)
                    {
                        foreach (string basePattern in patterns)
                        {
                            // Picks the leftmost group still left in basePattern; after the
                            // earlier passes have replaced their groups, that is the group this
                            // pass is expanding.
                            Match m = Regex.Match(basePattern, @"\([^)]+\)");
                            if (m.Success)
                            {
                                // Splices the option in place of the whole "(...)" text,
                                // parentheses included.
                                string newPattern = basePattern.Substring(0, m.Index) + option +
                                                    basePattern.Substring(m.Index + m.Length);
                                newPatterns.Add(newPattern);
                            }
                        }
                    }

                    // Replaces the working list; its size multiplies by the option count of each
                    // group, here 2 × 2 = 4.
                    patterns = newPatterns;
                }

                foreach (string finalPattern in patterns)
                {
                    // Indexer writes, so a key produced by two different rows keeps the later
                    // row's family name without any error.
                    sapToRevitMapping[finalPattern] = revitValue;
                    // The reverse entry ends up holding the last expanded key, "G-Cu-D" in the
                    // example above.
                    revitToSapMapping[revitValue] = finalPattern;
                }
            }
            else
            {
                // Without groups the pattern is used literally, stored the same way as expanded
                // keys.
                sapToRevitMapping[pattern] = revitValue;
                revitToSapMapping[revitValue] = pattern;
            }
        }

        /// <summary>
        /// Defines specific actions for mapped parameters.
        /// Each action handles module-specific logic, value conversions, and parameter assignments.
        /// </summary>
        /// <remarks>
        /// This method sets up ParameterConfig objects with Action lambdas that encapsulate parameter-specific processing.
        /// Actions include geometric adjustments, conditional logic, and multi-parameter updates.
        /// Called during ParameterMapping initialization.
        /// </remarks>
        private void InitializeParameterConfigs()
        {
            // Each entry ties one or more SAP rule keys to a Revit parameter name and a lambda
            // taking element, value, unitFactor, rootItem and doc. The lambdas call back into this
            // instance's helpers. Many entries follow one pattern: write the custom value, then
            // set the matching Special Edition flag to 1.
            parameterConfigs = new List<ParameterConfig>()
        {
            #region PBD-1.4
            new ParameterConfig
            {
                // UZUNLUK passes the raw value through; SetParameterValue converts it to the
                // parameter's storage type and divides doubles by unitFactor.
                MappingRuleKeys = new[] { "Mapping.UZUNLUK" },
                ParameterName = ParameterNames.ACustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.ACustom, value, unitFactor);
                    // The flag 1 goes through the same conversion: an Integer parameter stores 1,
                    // while a Double parameter would get 1.0 divided by unitFactor.
                    SetParameterValue(element, ParameterNames.SpecialEditionA, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.ACI" },
                ParameterName = ParameterNames.RotationAngle,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // These casts unbox, so value must already be a boxed double; a boxed int or a
                    // string throws InvalidCastException, which ApplyRules logs before returning
                    // false.
                    double val0 = (double)value;
                    double val1 = (double)value;

                    // Folds 90–180 onto 0–90: 135 becomes 45 and 180 becomes 0, while 90 and
                    // values above 180 are left as they are. Only val0 is folded; val1 keeps the
                    // original.
                    if ((val0 > 90) && (val0 <= 180))
                    {
                        val0 = 180 - val0;
                    }

                    // For an input of 135 this gives about 0.785 rad from the folded 45, and radi1
                    // about 2.356 rad from the unfolded 135.
                    double radi = (val0 * Math.PI) / 180.0;
                    double radi1 = (val1 * Math.PI) / 180.0;

                    // Modules outside U, D, L and R get the unfolded angle in both custom angle
                    // parameters; those four elbow codes get the folded angle in RotationAngle.
                    if (!ElbowModules.Contains(rootItem.MODUL_KODU))
                    {
                        // unitFactor 1 leaves the radian value unscaled in SetDoubleParameter.
                        SetParameterValue(element, ParameterNames.Angle1Custom, radi1, 1);
                        SetParameterValue(element, ParameterNames.Angle2Custom, radi1, 1);
                    }
                    else
                    {
                        SetParameterValue(element, ParameterNames.RotationAngle, radi, 1);
                    }
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.FAZ_SIRASI" },
                ParameterName = ParameterNames.PhaseOrder,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    PhaseOrderControl(element, rootItem, unitFactor, value);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.BASLANGIC" },
                ParameterName = ParameterNames.GetStartCustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Delegated with the whole root item, so the helper can combine value with
                    // other fields of the item.
                    parameterConfiguration.SetStartCustom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.L1_N"  },
                ParameterName = ParameterNames.GetL1NCustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Like BASLANGIC, the gap rules L1_N through PE_L3 hand value and root item to
                    // ParameterConfiguration, and what gets written is decided there.
                    parameterConfiguration.SetL1NCustom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.L2_L1" },
                ParameterName = ParameterNames.GetL2L1CustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    parameterConfiguration.SetL2L1Custom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.L3_L2"  },
                ParameterName = ParameterNames.GetL3L2CustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    parameterConfiguration.SetL3L2Custom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.PE_L3" },
                ParameterName = ParameterNames.GetPEL3CustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    parameterConfiguration.SetPEL3Custom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.BITIS" },
                ParameterName = ParameterNames.GetFinishCustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    parameterConfiguration.SetFinishCustom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.BOGAZ_BOYU" },
                ParameterName = ParameterNames.GetThroatLengthCustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    parameterConfiguration.SetThroatLengthCustom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.EKSEN_OLCUSU" },
                ParameterName = ParameterNames.GetAxisDimensionCustomBase(),
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    parameterConfiguration.SetAxisDimensionCustom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.A_B" },
                ParameterName = ParameterNames.ABCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.ABCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionAB, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.B_C" },
                ParameterName = ParameterNames.BCCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.BCCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionBC, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.C_D" },
                ParameterName = ParameterNames.CDCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.CDCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionCD, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.D_E" },
                ParameterName = ParameterNames.DECustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.DECustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionDE, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.MODUL_KODU" },
                ParameterName = ParameterNames.Ref,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Dispatches on rootItem.MODUL_KODU, not on value. The lists are checked in
                    // this order and the first one holding the code wins; no code appears in two
                    // of these lists, so the order only matters if the lists are edited.
                    if (TModulesTypes.Contains(rootItem.MODUL_KODU))
                    {
                        TModuleProcess(element, rootItem.MODUL_KODU);
                    }
                    else if (HeightWidthSwapModules.Contains(rootItem.MODUL_KODU) || WidthHeightSwapModules.Contains(rootItem.MODUL_KODU))
                    {
                        // Codes from either swap list go to ElbowsProcess, which decides the
                        // direction of the swap itself.
                        ElbowsProcess(element, rootItem, unitFactor);
                    }
                    else if (PanelConPModulesTypes.Contains(rootItem.MODUL_KODU))
                    {
                        KXP10P11Process(element, rootItem.MODUL_KODU);
                    }
                    else if (PanelConPLPRModulesTypes.Contains(rootItem.MODUL_KODU))
                    {
                        KXPL30PL31PR30PR31Process(element, rootItem.MODUL_KODU);
                    }
                    else if (PanelConPUPDModulesTypes.Contains(rootItem.MODUL_KODU))
                    {
                        KXPUPD2021Process(element, rootItem.MODUL_KODU);
                    }
                    else if (PanelConP40P41.Contains(rootItem.MODUL_KODU))
                    {
                        KXP40P41Process(element, rootItem.MODUL_KODU);
                    }
                    else if (TrafoTUTDModulesTypes.Contains(rootItem.MODUL_KODU))
                    {
                        KXTUTDProcess(element, rootItem.MODUL_KODU);
                    }
                    else if (TrafoTRTLModulesTypes.Contains(rootItem.MODUL_KODU))
                    {
                        KXTRTLPTRTProcess(element, rootItem.MODUL_KODU);
                    }
                    else if (StraightXTypes.Contains(rootItem.MODUL_KODU))
                    {
                        StraightXProcess(element, rootItem, unitFactor);
                    }
                    else if (RModules.Contains(rootItem.MODUL_KODU))
                    {
                        // RModules holds "R02" through "R70": Enumerable.Range(2, 69) yields 2 to
                        // 70, formatted with two digits.
                        RModuleProcess(element, rootItem, value, unitFactor);
                    }
                    else if (EndCloserTypes.Contains(rootItem.MODUL_KODU))
                    {
                        EndCloserProcess(element, value, unitFactor);
                    }
                    else
                    {
                        // A code in no list writes value itself into Ref.
                        SetParameterValue(element, ParameterNames.Ref, value, unitFactor);
                    }
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.ILETKEN_CINSI" },
                ParameterName = ParameterNames.BusbarMaterial,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Case-sensitive substring test: "Al" or "Al 99" give 1, while "AL", "Cu" or
                    // anything else give 2. A null value throws on ToString.
                    int busbarMaterialValue = value.ToString().Contains("Al") ? 1 : 2;
                    SetParameterValue(element, ParameterNames.BusbarMaterial, busbarMaterialValue, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.KORUMA_SINIFI" },
                ParameterName = ParameterNames.IPRate,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Compared as text: "5" gives 55 and "8" gives 68; anything else, such as
                    // "54", is written unchanged and converted by storage type.
                    if (value.ToString() == "5")
                    {
                        SetParameterValue(element, ParameterNames.IPRate, 55, unitFactor);
                    }
                    else if(value.ToString() == "8")
                    {
                        SetParameterValue(element, ParameterNames.IPRate, 68, unitFactor);
                    }
                    else
                    {
                        SetParameterValue(element, ParameterNames.IPRate, value, unitFactor);
                    }
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.AKIM_TANIMI" },
                ParameterName = ParameterNames.NominalCurrent,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Only string values are handled; a number is ignored and nothing is written.
                    // Example: "1600 A" splits to "1600", which SetParameterValue then converts by
                    // storage type. Split always returns at least one element, so the length test
                    // always passes; an empty string yields "".
                    if (value is string strValue)
                    {
                        string[] nominalCurrents = strValue.Split(' ');
                        if (nominalCurrents.Length > 0)
                        {
                            SetParameterValue(element, ParameterNames.NominalCurrent, nominalCurrents[0], unitFactor);
                        }
                    }
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.OFFSET" },
                ParameterName = ParameterNames.HCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.HCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionH, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.YUVARLAK" },
                ParameterName = ParameterNames.AOCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.AOCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionAO, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.AY" },
                ParameterName = ParameterNames.ACCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.ACCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionAC, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.lineName" },
                ParameterName = ParameterNames.LineName,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.LineName, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.color" },
                ParameterName = ParameterNames.Color,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // The value must parse as an HTML colour; ColorTranslator.FromHtml throws
                    // otherwise and ApplyRules logs it.
                    ChangeElementColor(doc, element.Id, value.ToString());
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.BAYRAK_OLCUSU" },
                ParameterName = ParameterNames.Flag,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // FlagControl decides whether the flag value lands in ACCustom or AOCustom,
                    // and may also write YUVARLAK or AY into the other one.
                    FlagControl(rootItem, element, unitFactor, value);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.FLANS_BOYU" },
                ParameterName = ParameterNames.FlangeHeight,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.FlangeHeight, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionFlangeHeight, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.FLANS_ENI" },
                ParameterName = ParameterNames.FlangeWidth,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.FlangeWidth, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionFlangeWidth, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.BACAK_BOYU" },
                ParameterName = ParameterNames.LegLength,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Leg length goes through ParameterConfiguration; the leg spacing rule below
                    // writes its value directly.
                    parameterConfiguration.SetLegLengthCustom(element, rootItem, value, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.BACAK_ARASI" },
                ParameterName = ParameterNames.LegBetween,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.LegBetween, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionLegBetweenLength, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.A_OLCUSU" },
                ParameterName = ParameterNames.ATCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.ATCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionAT, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.B_OLCUSU" },
                ParameterName = ParameterNames.BTCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.BTCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionBT, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.C_OLCUSU" },
                ParameterName = ParameterNames.CTCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.CTCustom, Convert.ToDouble(value), unitFactor);
                    SetParameterValue(element, ParameterNames.SpecialEditionCT, 1, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.PENCERE_OLCUSU_A" },
                ParameterName = ParameterNames.PACustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // The window rules ignore value and read front or back sizes from rootItem
                    // according to KX_YON.
                    SetPluginWindowParameter(element, rootItem, "A", unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.PENCERE_OLCUSU_B" },
                ParameterName = ParameterNames.PBCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetPluginWindowParameter(element, rootItem, "B", unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.PENCERE_OLCUSU_C" },
                ParameterName = ParameterNames.PCCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetPluginWindowParameter(element, rootItem, "C", unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.PENCERE_OLCUSU_D" },
                ParameterName = ParameterNames.PDCustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetPluginWindowParameter(element, rootItem, "D", unitFactor);
                }
            },
            new ParameterConfig
            {
                ParameterName = ParameterNames.PECustom,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // This entry has no MappingRuleKeys, so which field key reaches it is decided
                    // by ParameterConfig.FindForField.
                    SetPluginWindowParameter(element, rootItem, "E", unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.PENCERE_SAYISI_ARKA", "Mapping.PENCERE_SAYISI" },
                ParameterName = ParameterNames.PluginWindowCount,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    // Either window-count field triggers the same recount, which reads both count
                    // fields from rootItem rather than using value.
                    SetPluginWindowCount(element, rootItem, unitFactor);
                }
            },
            new ParameterConfig
            {
                MappingRuleKeys = new[] { "Mapping.YANGIN_BAR_BASLANGIC" },
                ParameterName = ParameterNames.FireBarrierStart,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.FireBarrierStart, Convert.ToDouble(value), unitFactor);
                }
            },
            new ParameterConfig
            {
                ParameterName = ParameterNames.FireBarrier850_1100,
                Action = (element, value, unitFactor, rootItem, doc) =>
                {
                    SetParameterValue(element, ParameterNames.FireBarrier850_1100,Convert.ToDouble(value), unitFactor);
                }
            },
            new ParameterConfig
             {
                 MappingRuleKeys = new[] { "Mapping.YANGIN_BAR_YON" },
                 ParameterName = ParameterNames.FireBarrierSideCresent,
                 Action = (element, value, unitFactor, rootItem, doc) =>
                 {
                    // Exact match only: "AY" gives 1, and any other text, including "ay", gives 0.
                    if (value.ToString() == "AY")
                    {
                        SetParameterValue(element, ParameterNames.FireBarrierSideCresent, 1, unitFactor);
                    }
                    else
                    {
                        SetParameterValue(element, ParameterNames.FireBarrierSideCresent, 0, unitFactor);
                    }
                 }
             },
             new ParameterConfig
             {
                 MappingRuleKeys = new[] { "Mapping.B11" },
                 ParameterName = ParameterNames.B11Revit,
                 Action = (element, value, unitFactor, rootItem, doc) =>
                 {
                     // The B11 and B10 rules ignore value and write ElectricCurrentDirection
                     // instead of their own ParameterName: B11 sets 0 and B10 sets 1.
                     SetParameterValue(element, ParameterNames.ElectricCurrentDirection, 0, unitFactor);
                 }
             },
             new ParameterConfig
             {
                 MappingRuleKeys = new[] { "Mapping.B10" },
                 ParameterName = ParameterNames.B10Revit,
                 Action = (element, value, unitFactor, rootItem, doc) =>
                 {
                     SetParameterValue(element, ParameterNames.ElectricCurrentDirection, 1, unitFactor);
                 }
             }
             #endregion
        };
        }

        /// <summary>
        /// Writes one window dimension, A to E, according to the plug-in direction in KX_YON, then
        /// refreshes the three window flags. With KX_YON null it returns before anything, including
        /// the window count.
        /// </summary>
        private void SetPluginWindowParameter(Element element, ElementJsonDatas rootItem, string windowType, double unitFactor)
        {
            if (rootItem.KX_YON == null)
                return;

            // KX_YON is an int cast to PluginType; a number with no named member matches none of
            // the cases, so no dimension is written but the count still is.
            var pluginType = (PluginType)rootItem.KX_YON.Value; 

            // For windowType "A" the names are "PA custom", "Special Edition PA", "PA Back custom"
            // and "Special Edition PA Back"; if the family lacks one, SetParameterValue returns
            // silently for it.
            string customParam = $"P{windowType} custom";
            string specialParam = $"Special Edition P{windowType}";
            string backCustomParam = $"P{windowType} Back custom";
            string backSpecialParam = $"Special Edition P{windowType} Back";

            switch (pluginType)
            {
                case PluginType.OneWay_NotrLeft:
                    var front = GetWindowValue(rootItem, windowType, false);
                    // A null size leaves both parameters untouched rather than writing zero.
                    if (front.HasValue)
                    {
                        SetParameterValue(element, customParam, front.Value, unitFactor);
                        SetParameterValue(element, specialParam, 1, unitFactor);
                    }
                    break;

                // One-way right reads the back (_ARKA) size but writes it into the front parameter
                // pair.
                case PluginType.OneWay_NotrRight:
                    var back = GetWindowValue(rootItem, windowType, true);
                    if (back.HasValue)
                    {
                        SetParameterValue(element, customParam, back.Value, unitFactor);
                        SetParameterValue(element, specialParam, 1, unitFactor);
                    }
                    break;

                // Symmetric uses the front size only; the back parameters are left untouched.
                case PluginType.TwoWay_Symmetric:
                    var sym = GetWindowValue(rootItem, windowType, false);
                    if (sym.HasValue)
                    {
                        SetParameterValue(element, customParam, sym.Value, unitFactor);
                        SetParameterValue(element, specialParam, 1, unitFactor);
                    }
                    break;

                // Asymmetric writes the front and back pairs independently; a side with a null
                // size is skipped.
                case PluginType.TwoWay_Asymmetric:
                    var frontAsym = GetWindowValue(rootItem, windowType, false);
                    if (frontAsym.HasValue)
                    {
                        SetParameterValue(element, customParam, frontAsym.Value, unitFactor);
                        SetParameterValue(element, specialParam, 1, unitFactor);
                    }

                    var backAsym = GetWindowValue(rootItem, windowType, true);
                    if (backAsym.HasValue)
                    {
                        SetParameterValue(element, backCustomParam, backAsym.Value, unitFactor);
                        SetParameterValue(element, backSpecialParam, 1, unitFactor);
                    }
                    break;
            }

            // Runs after the dimensions, so every window-size rule also rewrites Window1 to
            // Window3.
            SetPluginWindowCount(element, rootItem, unitFactor);
        }

        /// <summary>
        /// Turns a window count into three on/off flags. PENCERE_SAYISI wins when above zero,
        /// otherwise PENCERE_SAYISI_ARKA when above zero, otherwise 1; a null count compares as not
        /// above zero.
        /// </summary>
        private void SetPluginWindowCount(Element element, ElementJsonDatas rootItem, double unitFactor)
        {
            // Default to 1 if missing
            int windowCount = rootItem?.PENCERE_SAYISI > 0 ? rootItem.PENCERE_SAYISI.Value :
                              (rootItem?.PENCERE_SAYISI_ARKA > 0 ? rootItem.PENCERE_SAYISI_ARKA.Value : 1);

            // Example: PENCERE_SAYISI null and PENCERE_SAYISI_ARKA 2 give a count of 2, so Window1
            // = 1, Window2 = 1, Window3 = 0. A count of 5 sets all three to 1.
            SetParameterValue(element, ParameterNames.Window1, windowCount >= 1 ? 1 : 0, unitFactor);
            SetParameterValue(element, ParameterNames.Window2, windowCount >= 2 ? 1 : 0, unitFactor);
            SetParameterValue(element, ParameterNames.Window3, windowCount >= 3 ? 1 : 0, unitFactor);
        }

        /// <summary>
        /// Maps a letter to the front or back size field. ToUpper makes "a" and "A" the same, and
        /// any other letter returns null, so the caller writes nothing.
        /// </summary>
        private double? GetWindowValue(ElementJsonDatas rootItem, string windowType, bool useArka)
        {
            switch (windowType.ToUpper())
            {
                case "A":
                    return useArka ? rootItem.PENCERE_OLCUSU_A_ARKA : rootItem.PENCERE_OLCUSU_A;
                case "B":
                    return useArka ? rootItem.PENCERE_OLCUSU_B_ARKA : rootItem.PENCERE_OLCUSU_B;
                case "C":
                    return useArka ? rootItem.PENCERE_OLCUSU_C_ARKA : rootItem.PENCERE_OLCUSU_C;
                case "D":
                    return useArka ? rootItem.PENCERE_OLCUSU_D_ARKA : rootItem.PENCERE_OLCUSU_D;
                case "E":
                    return useArka ? rootItem.PENCERE_OLCUSU_E_ARKA : rootItem.PENCERE_OLCUSU_E;
                default:
                    return null;
            }
        }

        /// <summary>
        /// End closer: sets the S parameter
        /// </summary>
        private void EndCloserProcess(Element element, object value, double unitFactor)
        {
            // Sets S to 1 whatever the value is.
            SetParameterValue(element, ParameterNames.S, 1, unitFactor);
        }

        /// <summary>
        /// Special phase order column match point
        /// </summary>
        private void PhaseOrderControl(Element element, ElementJsonDatas rootItem, double unitFactor, object value)
        {
            // Only the five listed codes are handled; every other module leaves NeutralInside
            // untouched.
            if (IsPhaseOrderTrafoModuleNames.Contains(rootItem.MODUL_KODU))
            {
                // Substring test: "L3-L2-L1" contains "L2-L1" and gives 0 plus the Comments
                // marker, while "L1-L2-L3" gives 1.
                if (value.ToString().Contains("L2-L1"))
                {
                    SetParameterValue(element, ParameterNames.NeutralInside, 0, unitFactor);
                    // Comments is only written on this branch, so the other branch leaves any
                    // earlier text in Comments as it was.
                    SetParameterValue(element, ParameterNames.Comments, "RotationAdjusted", unitFactor);
                }
                else
                {
                    SetParameterValue(element, ParameterNames.NeutralInside, 1, unitFactor);
                }
            }
        }

        /// <summary>
        /// If there is no field length data, 
        /// the default length value should be set to 1000.
        /// </summary>
        private void StraightXProcess(Element element, ElementJsonDatas rootItem, double unitFactor)
        {
            // Only fills a default; when UZUNLUK is present the UZUNLUK rule writes the length
            // instead. On a Double parameter the 1000 is divided by unitFactor like any other
            // value.
            if (rootItem.UZUNLUK == null)
            {
                SetParameterValue(element, ParameterNames.ACustom, 1000, unitFactor);
                SetParameterValue(element, ParameterNames.SpecialEditionA, 1, unitFactor);
            }
        }

        private void FlagControl(ElementJsonDatas root, Element element, double unitFactor, object value)
        {
            if (root.BAYRAK_OLCUSU != null)
            {
                // A code ending in "1", such as "P41", sends the flag value to ACCustom and the
                // other dimension to AOCustom; otherwise the roles are reversed. MODUL_KODU must
                // not be null here.
                bool is300 = root.MODUL_KODU.ToString().EndsWith("1");

                // Four cases: neither set writes only the flag; only AY writes the flag plus AY in
                // the other slot; only YUVARLAK writes the flag plus YUVARLAK in the other slot;
                // both set writes nothing. The YUVARLAK and AY rules also write these parameters,
                // so the value left depends on which rule runs last.
                if (root.YUVARLAK is null && root.AY is null)
                {
                    SetFlagParameter(element, is300 ? ParameterNames.ACCustom : ParameterNames.AOCustom, value, unitFactor);
                }
                else if (root.YUVARLAK is null && root.AY != null)
                {
                    SetFlagParameter(element, is300 ? ParameterNames.ACCustom : ParameterNames.AOCustom, value, unitFactor);
                    SetFlagParameter(element, is300 ? ParameterNames.AOCustom : ParameterNames.ACCustom, root.AY, unitFactor);
                }
                else if (root.YUVARLAK != null && root.AY is null)
                {
                    SetFlagParameter(element, is300 ? ParameterNames.ACCustom : ParameterNames.AOCustom, value, unitFactor);
                    SetFlagParameter(element, is300 ? ParameterNames.AOCustom : ParameterNames.ACCustom, root.YUVARLAK, unitFactor);
                }
            }
        }

        /// <summary>
        /// ConvertToDouble throws on an unparsable value, which ApplyRules catches. Any name other
        /// than ACCustom gets the AO Special Edition flag.
        /// </summary>
        private void SetFlagParameter(Element element, string parameterName, object value, double unitFactor)
        {
            SetParameterValue(element, parameterName, ConvertToDouble(value), unitFactor);
            string specialEditionParameterName = parameterName == ParameterNames.ACCustom ? ParameterNames.SpecialEditionAC : ParameterNames.SpecialEditionAO;
            SetParameterValue(element, specialEditionParameterName, 1, unitFactor);
        }

        /// <summary>
        /// Copies four output fields when present; each null field is skipped, so a partly filled
        /// item writes only what it has.
        /// </summary>
        private void RModuleProcess(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            if (rootItem.ANMA_AKIMI_RD != null)
            {
                SetParameterValue(element, ParameterNames.NominalCurrentCodeOutput, rootItem.ANMA_AKIMI_RD, unitFactor);
            }

            if (rootItem.AKIM_TANIMI_RD != null)
            {
                SetParameterValue(element, ParameterNames.NominalCurrentOutput, rootItem.AKIM_TANIMI_RD, unitFactor);
            }

            if (rootItem.BUSBAR_GENISLIK_RD != null)
            {
                SetParameterValue(element, ParameterNames.Width, rootItem.BUSBAR_GENISLIK_RD, unitFactor);
            }

            if (rootItem.BUSBAR_YUKSEKLIK_RD != null)
            {
                SetParameterValue(element, ParameterNames.Height, rootItem.BUSBAR_YUKSEKLIK_RD, unitFactor);
            }
        }

        /// <summary>
        /// Writes straight to the parameter, with no unit scaling and no Regenerate. If the family
        /// lacks ElectricCurrentDirection, Set throws on the null parameter and ApplyRules logs it.
        /// TR51 gives 0, TL51 gives 1, anything else 0.
        /// </summary>
        private void KXTRTLPTRTProcess(Element element, string modulKodu)
        {
            Parameter electricCurrentDirectionParameter = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
            switch (modulKodu)
            {
                case "TR51":
                    electricCurrentDirectionParameter.Set(0);
                    break;

                case "TL51":
                    electricCurrentDirectionParameter.Set(1);
                    break;

                default:
                    electricCurrentDirectionParameter.Set(0);
                    break;
            }
        }

        /// <summary>
        /// Same direct-write rule for NeutralInside: TU21 gives 0, TD21 gives 1, anything else 0.
        /// </summary>
        private void KXTUTDProcess(Element element, string modulKodu)
        {
            Parameter ParameterNeutralInside = element.LookupParameter(ParameterNames.NeutralInside);
            switch (modulKodu)
            {
                case "TU21":
                    ParameterNeutralInside.Set(0);
                    break;

                case "TD21":
                    ParameterNeutralInside.Set(1);
                    break;

                default:
                    ParameterNeutralInside.Set(0);
                    break;
            }
        }

        /// <summary>
        /// P40 gives direction 1, P41 and anything else give 0.
        /// </summary>
        private void KXP40P41Process(Element element, string modulKodu)
        {
            Parameter electricCurrentDirectionParameter = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
            switch (modulKodu)
            {
                case "P40":
                    electricCurrentDirectionParameter.Set(1);
                    break;

                case "P41":
                    electricCurrentDirectionParameter.Set(0);
                    break;

                default:
                    electricCurrentDirectionParameter.Set(0);
                    break;
            }
        }

        /// <summary>
        /// Direction/neutral per code: PD20 1/1, PD21 0/1, PU20 1/0, PU21 0/0; an unknown code
        /// writes nothing. Both parameters are looked up before the switch, so each must exist for
        /// its Set to succeed.
        /// </summary>
        private void KXPUPD2021Process(Element element, string modulKodu)
        {
            Parameter electricCurrentDirectionParameter = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
            Parameter neutralInsideParameter = element.LookupParameter(ParameterNames.NeutralInside);
            switch (modulKodu)
            {
                case "PD20":
                    electricCurrentDirectionParameter.Set(1);
                    neutralInsideParameter.Set(1);
                    break;

                case "PD21":
                    electricCurrentDirectionParameter.Set(0);
                    neutralInsideParameter.Set(1);
                    break;

                case "PU20":
                    electricCurrentDirectionParameter.Set(1);
                    neutralInsideParameter.Set(0);
                    break;

                case "PU21":
                    electricCurrentDirectionParameter.Set(0);
                    neutralInsideParameter.Set(0);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Direction/neutral per code: PL30 1/0, PL31 0/1, PR30 1/1, PR31 0/0; an unknown code
        /// writes nothing.
        /// </summary>
        private void KXPL30PL31PR30PR31Process(Element element, string modulKodu)
        {
            Parameter electricCurrentDirectionParameter = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
            Parameter neutralInsideParameter = element.LookupParameter(ParameterNames.NeutralInside);
            switch (modulKodu)
            {
                case "PL30":
                    electricCurrentDirectionParameter.Set(1);
                    neutralInsideParameter.Set(0);
                    break;

                case "PL31":
                    electricCurrentDirectionParameter.Set(0);
                    neutralInsideParameter.Set(1);
                    break;

                case "PR30":
                    electricCurrentDirectionParameter.Set(1);
                    neutralInsideParameter.Set(1);
                    break;

                case "PR31":
                    electricCurrentDirectionParameter.Set(0);
                    neutralInsideParameter.Set(0);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// P10 gives direction 1, P11 and anything else give 0.
        /// </summary>
        private void KXP10P11Process(Element element, string modulKodu)
        {
            Parameter parameterInput = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
            switch (modulKodu)
            {
                case "P10":
                    parameterInput.Set(1);
                    break;
                case "P11":
                    parameterInput.Set(0);
                    break;

                default:
                    parameterInput.Set(0);
                    break;
            }
        }

        /// <summary>
        /// TO sets direction 0 and elbow direction 1, TYR sets 1 and 0, and TYL or any other code
        /// sets both to 0.
        /// </summary>
        private void TModuleProcess(Element element, string modulKodu)
        {
            Parameter parameterInput = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
            Parameter parameterShelbowCurrentDirection = element.LookupParameter(ParameterNames.ElbowCurrentDirection);
            switch (modulKodu)
            {
                case "TO":
                    parameterInput.Set(0);
                    parameterShelbowCurrentDirection.Set(1);
                    break;

                case "TYR":
                    parameterInput.Set(1);
                    parameterShelbowCurrentDirection.Set(0);
                    break;

                default:
                    parameterInput.Set(0);
                    parameterShelbowCurrentDirection.Set(0);
                    break;
            }
        }

        /// <summary>
        /// Sets width and height for elbow modules, swapping them according to the module group
        /// </summary>
        private void ElbowsProcess(Element element, ElementJsonDatas rootItem, double unitFactor)
        {
            // The Revit names come from the mapping table, so without mappings for
            // BUSBAR_YUKSEKLIK and BUSBAR_GENISLIK the method returns without writing.
            string heightParameterName = GetRevitName("BUSBAR_YUKSEKLIK");
            string widthParameterName = GetRevitName("BUSBAR_GENISLIK");
            UIDocument uiDocument = new UIDocument(element.Document);

            // HeightWidthSwap codes write the SAP width into the height parameter and the SAP
            // height into the width parameter; WidthHeightSwap codes write them straight across.
            if (HeightWidthSwapModules.Contains(rootItem.MODUL_KODU))
            {
                if (string.IsNullOrEmpty(heightParameterName) || string.IsNullOrEmpty(widthParameterName))
                    return;

                // .Value throws InvalidOperationException when either field is null; ApplyRules
                // catches it and the rest of this method does not run.
                SetParameterValue(element, heightParameterName, rootItem.BUSBAR_GENISLIK.Value, unitFactor);
                SetParameterValue(element, widthParameterName, rootItem.BUSBAR_YUKSEKLIK.Value, unitFactor);
                uiDocument.RefreshActiveView();
            }
            else
            {
                // Checks membership again, so a code in neither list returns here with no change.
                if (!WidthHeightSwapModules.Contains(rootItem.MODUL_KODU) || string.IsNullOrEmpty(heightParameterName) || string.IsNullOrEmpty(widthParameterName))
                    return;

                SetParameterValue(element, heightParameterName, rootItem.BUSBAR_YUKSEKLIK.Value, unitFactor);
                SetParameterValue(element, widthParameterName, rootItem.BUSBAR_GENISLIK.Value, unitFactor);
            }

            // Once the sizes are written and the view refreshed, ElbowFixer checks Ref and
            // corrects the orientation if needed.
            uiDocument.RefreshActiveView();
            ElbowFixer(element, rootItem, unitFactor);
            uiDocument.RefreshActiveView();
        }

        /// <summary>
        /// Tries swapping width/height and toggling neutral inside until the element's reference matches the module code
        /// </summary>
        private void ElbowFixer(Element element, ElementJsonDatas rootItem, double unitFactor)
        {
            // Tries up to three changes, checking after each whether Ref equals MODUL_KODU: swap
            // width and height, then toggle NeutralInside, then swap back. If none matches, the
            // element keeps the toggled NeutralInside with the sizes in their original order.
            UIDocument uiDocument = new UIDocument(element.Document);
            Parameter refParameter = element.LookupParameter(ParameterNames.Ref);
            if (refParameter == null)
                return;

            // Already matching: nothing changes.
            if (refParameter.AsString() == rootItem.MODUL_KODU)
                return;

            string heightParameterName = GetRevitName("BUSBAR_YUKSEKLIK");
            string widthParameterName = GetRevitName("BUSBAR_GENISLIK");
            if (string.IsNullOrEmpty(heightParameterName) || string.IsNullOrEmpty(widthParameterName))
                return;

            Parameter neutralInsideParameter = element.LookupParameter(ParameterNames.NeutralInside);
            // -1 marks a missing NeutralInside; in that case only the first swap is tried.
            int neutralInside = -1;
            if (neutralInsideParameter != null)
            {
                neutralInside = neutralInsideParameter.AsInteger();
            }

            // SwapWidthHeight regenerates the document, so the Ref read next reflects the swapped
            // sizes.
            SwapWidthHeight(element, widthParameterName, heightParameterName, unitFactor, rootItem);

            // Stops at the first state whose Ref matches, leaving that state in place.
            if (refParameter.AsString() == rootItem.MODUL_KODU)
                return;

            if (neutralInsideParameter != null)
            {
                // Any value other than 0 becomes 0, so 1 becomes 0 and 0 becomes 1.
                int toggledNeutralInside = neutralInside == 0 ? 1 : 0;
                neutralInsideParameter.Set(toggledNeutralInside);
                element.Document.Regenerate();
                uiDocument.RefreshActiveView();

                if (refParameter.AsString() == rootItem.MODUL_KODU)
                    return;

                // The second swap restores the original width and height order, now combined with
                // the toggled neutral.
                SwapWidthHeight(element, widthParameterName, heightParameterName, unitFactor, rootItem);
            }

            uiDocument.RefreshActiveView();
        }

        /// <summary>
        /// Exchanges two double parameters by reading and writing internal values directly, so
        /// unitFactor is not applied. Returns without change when either name is empty or either
        /// parameter is missing.
        /// </summary>
        private void SwapWidthHeight(Element element, string d_width, string d_height, double unitFactor, ElementJsonDatas rootItem)
        {
            UIDocument uiDocument = new UIDocument(element.Document);
            if (string.IsNullOrEmpty(d_height) || string.IsNullOrEmpty(d_width))
                return;

            Parameter widthParameter = element.LookupParameter(d_width);
            Parameter heightParameter = element.LookupParameter(d_height);
            if (widthParameter == null || heightParameter == null)
                return;

            // Both values are read before any write, so the second Set uses the original width.
            double width = widthParameter.AsDouble();
            double height = heightParameter.AsDouble();

            // Regenerates after each write, so the document is updated before the next write and
            // before the caller reads Ref.
            widthParameter.Set(height);
            element.Document.Regenerate();
            heightParameter.Set(width);
            element.Document.Regenerate();
            uiDocument.RefreshActiveView();
        }

        /// <summary>
        /// Used by the ACI rule to choose between RotationAngle and the two custom angle
        /// parameters.
        /// </summary>
        private readonly List<string> ElbowModules = new List<string>() { "U", "D", "L", "R" };

        /// <summary>
        /// Height Width Swap Modules
        /// </summary>
        private readonly List<string> HeightWidthSwapModules = new List<string>() { "U", "D", "KDR", "KUR", "KUL", "KDL", "UV", "DV" };

        /// <summary>
        /// Width Height Swap Modules
        /// </summary>
        private readonly List<string> WidthHeightSwapModules = new List<string>() { "L", "R", "KRD", "KRU", "KLU", "KLD", "LH", "RH" };

        /// <summary>
        /// T KX Module Types
        /// </summary>
        private readonly List<string> TModulesTypes = new List<string>() { "TO", "TYR", "TYL" };

        /// <summary>
        /// Elbow :  U,L,R, D,            
        /// </summary>
        private readonly List<string> ElbowModulesTypes = new List<string>() { "L", "R", "U", "D" };

        /// <summary>
        /// P10, P11
        /// </summary>
        private readonly List<string> PanelConPModulesTypes = new List<string>() { "P10", "P11" };

        /// <summary>
        /// PR30, PL30, PL31, PR31       
        /// </summary>
        private readonly List<string> PanelConPLPRModulesTypes = new List<string>() { "PR30", "PL30", "PL31", "PR31" };

        /// <summary>
        /// PU/PD panel connectors
        /// </summary>
        private readonly List<string> PanelConPUPDModulesTypes = new List<string>() { "PD20", "PU20", "PD21", "PU21" };

        /// <summary>
        /// P41 also appears in IsPhaseOrderTrafoModuleNames, so a P41 element gets both direction
        /// handling here and phase-order handling.
        /// </summary>
        private readonly List<string> PanelConP40P41 = new List<string>() { "P40", "P41" };

        /// <summary>
        /// Transformer kX modules
        /// </summary>
        private readonly List<string> TrafoTUTDModulesTypes = new List<string>() { "TU21", "TD21" };

        /// <summary>
        /// Transformer kX modules
        /// </summary>
        private readonly List<string> TrafoTRTLModulesTypes = new List<string>() { "TR51", "TL51" };

        /// <summary>
        /// X modules
        /// </summary>
        private readonly List<string> StraightXTypes = new List<string>() { "X" };

        /// <summary>
        /// End closer types
        /// </summary>
        private readonly List<string> EndCloserTypes = new List<string>() { "S10" };

        /// <summary>
        /// Phase order trafo names
        /// </summary>
        private readonly List<string> IsPhaseOrderTrafoModuleNames = new List<string>() { "TR31", "TR41", "TR61", "TR71", "P41" };

        /// <summary>
        /// other modules
        /// </summary>
        private readonly List<string> RModules = Enumerable.Range(2, 69).Select(i => $"R{i:00}").ToList();

        /// <summary>
        /// Gets the Revit parameter name corresponding to a SAP parameter name
        /// </summary>
        /// <param name="sapName">SAP parameter name</param>
        /// <returns>Revit parameter name or null if not found</returns>
        public string GetRevitName(string sapName)
        {
            // TryGetValue leaves revitName null when the key is missing, so callers get null
            // rather than an exception; a null sapName throws ArgumentNullException.
            sapToRevitMapping.TryGetValue(sapName, out string revitName);
            return revitName;
        }

        /// <summary>
        /// Looks up the Revit family name for a key built from root and element data plus plugin type suffix
        /// </summary>
        /// <param name="rootElementData">Root element data from JSON</param>
        /// <param name="elementData">Element data from JSON</param>
        /// <returns>Mapped Revit name or null if not found</returns>
        public string GetRevitName(ElementJsonDatas rootElementData, ElementJsonDatas elementData)
        {
            // Builds "group-material-module" plus an optional suffix. Example: ANA_URUN_GRUBU "G",
            // ILETKEN_CINSI "Al", MODUL_KODU "P10", EK_TIPI "P", KX_YON TwoWay_Symmetric and
            // PENCERE_SAYISI_ARKA 2 give "G-Al-P10-2-Symmetric".
            string constructedName = string.Empty;

            if (!string.IsNullOrEmpty(rootElementData.ANA_URUN_GRUBU))
                constructedName += rootElementData.ANA_URUN_GRUBU;

            // An empty group leaves the key starting with "-", so such keys only match patterns
            // written that way.
            if (!string.IsNullOrEmpty(rootElementData.ILETKEN_CINSI))
                constructedName += $"-{rootElementData.ILETKEN_CINSI}";

            if (!string.IsNullOrEmpty(elementData.MODUL_KODU))
                constructedName += $"-{elementData.MODUL_KODU}";

            // A non-null YANGIN_BARIYER adds "-Fire" and skips the plug-in suffix entirely.
            if (elementData.YANGIN_BARIYER != null)
            {
                constructedName += "-Fire";
            }
            else if (!string.IsNullOrEmpty(elementData.EK_TIPI) && elementData.EK_TIPI == "P")
            {
                // The suffix needs both KX_YON and PENCERE_SAYISI_ARKA; if either is null, no
                // suffix is added and the plain key is looked up.
                if (elementData.KX_YON.HasValue)
                {
                    if (elementData.PENCERE_SAYISI_ARKA.HasValue)
                    {
                        string pluginTypeSuffix = GetPluginTypeSuffix(elementData.KX_YON.Value, elementData.PENCERE_SAYISI_ARKA.Value);
                        constructedName += pluginTypeSuffix;
                    }
                }
            }

            // The key must match an expanded family pattern exactly, case included.
            sapToRevitMapping.TryGetValue(constructedName, out string revitName);
            return revitName;
        }

        /// <summary>
        /// Gets the plugin type suffix based on plugin direction and window count
        /// </summary>
        /// <param name="kxYon">PluginType enum value</param>
        /// <param name="windowCount">Number of windows</param>
        /// <returns>Plugin type suffix string</returns>
        private string GetPluginTypeSuffix(int kxYon, int windowCount)
        {
            // Only the symmetric form carries the count: 2 gives "-2-Symmetric". A direction value
            // with no named member falls back to the symmetric form.
            switch ((PluginType)kxYon)
            {
                case PluginType.OneWay_NotrLeft:
                    return "-OneWay_NotrLeft";
                case PluginType.TwoWay_Symmetric:
                    return $"-{windowCount}-Symmetric";
                case PluginType.OneWay_NotrRight:
                    return "-OneWay_NotrRight";
                case PluginType.TwoWay_Asymmetric:
                    return "-TwoWay_Asymmetric";
                default:
                    return $"-{windowCount}-Symmetric";
            }
        }

        /// <summary>
        /// Gets the SAP parameter name corresponding to a Revit parameter name
        /// </summary>
        /// <param name="revitName">Revit parameter name</param>
        /// <returns>SAP parameter name or null if not found</returns>
        public string GetSapName(string revitName)
        {
            // For a family name this returns the last expanded key written for it.
            revitToSapMapping.TryGetValue(revitName, out string sapName);
            return sapName;
        }

        /// <summary>
        /// Returns the <see cref="ParameterConfig"/> for the supplied field key
        /// without invoking its action.
        /// </summary>
        internal ParameterConfig GetActionForField(string fieldKey)
        {
            // Lets a caller inspect a rule, such as its ParameterName, without touching the
            // element.
            return ParameterConfig.FindForField(parameterConfigs, fieldKey);
        }

        /// <summary>
        /// Execute the parameter mapping rule for a specific field value
        /// </summary>
        public bool ApplyRules(Element element, string fieldKey, object value, double unitFactor, ElementJsonDatas rootItem, Document doc)
        {
            // Returns true only when a rule was found and ran without throwing; false for no rule
            // or any failure.
            try
            {
                ParameterConfig config = ParameterConfig.FindForField(parameterConfigs, fieldKey);
                if (config == null)
                {
                    // No rule: nothing is written and nothing is logged.
                    return false;
                }

                // A rule may write several parameters; if it throws part way, writes already made
                // stay in the document.
                config.Action(element, value, unitFactor, rootItem, doc);
                return true;
            }
            catch (Exception ex)
            {
                // rootItem is passed for both item arguments of the logger.
                ErrorLogger.LogElementError(
                    ErrorCode.ParameterValueSetFailed,
                    $"Parameter rule application failed: {fieldKey}",
                    rootItem,
                    rootItem,
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Sets parameter values on Revit element with type conversion and unit conversion
        /// </summary>
        /// <param name="element">Revit element to modify</param>
        /// <param name="parameterName">Target parameter name</param>
        /// <param name="value">Value to set</param>
        /// <param name="unitFactor">Unit conversion factor</param>
        public void SetParameterValue(Element element, string parameterName, object value, double unitFactor)
        {
            Parameter parameter = element.LookupParameter(parameterName);

            // A missing or read-only parameter returns at once, with no log and no Regenerate.
            if (parameter == null || parameter.IsReadOnly)
                return;

            // A conversion failure inside ConvertValueToTargetType is logged there, and the
            // original value flows on, so the switch below may see an unconverted type and write
            // nothing.
            try
            {
                // Convert value to appropriate type
                value = ConvertValueToTargetType(parameter.StorageType, value);

                // BarCount is forced to int after conversion. On a Double parameter this takes
                // SetDoubleParameter's int path, which stores the number without dividing by
                // unitFactor; a non-integer value throws and is logged below.
                if (parameterName == ParameterNames.BarCount)
                {
                    value = ConvertToInteger(value);
                }

                // Set the parameter value based on storage type
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        SetIntegerParameter(parameter, value, unitFactor);
                        break;
                    case StorageType.Double:
                        SetDoubleParameter(parameter, value, unitFactor);
                        break;
                    case StorageType.String:
                        // After conversion the value is a string unless conversion failed, for
                        // example on a null value; then nothing is written.
                        if (value is string strValue)
                        {
                            parameter.Set(strValue);
                        }
                        break;
                    // Accepts an ElementId or an int; conversion has already turned numeric
                    // strings into an ElementId.
                    case StorageType.ElementId:
                        if (value is ElementId idValue)
                        {
                            parameter.Set(idValue);
                        }
                        else if (value is int intValue)
                        {
                            ElementId elementId = new ElementId(intValue);
                            parameter.Set(elementId);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Log conversion error but don't throw to prevent crashing the entire import process
                ErrorLogger.LogError(
                    ErrorCode.ParameterValueSetFailed,
                    "Failed to set parameter value",
                    $"Parameter: {parameterName}, Value: {value}",
                    ex);
            }

            // Regenerates after every write attempt, even a failed one, so a rule writing two
            // parameters regenerates twice.
            element.Document.Regenerate();
        }

        /// <summary>
        /// Convert value to appropriate type based on parameter storage type
        /// </summary>
        /// <param name="storageType">Target storage type</param>
        /// <param name="value">Value to convert</param>
        /// <returns>Converted value</returns>
        private object ConvertValueToTargetType(StorageType storageType, object value)
        {
            try
            {
                // The default branch covers any other StorageType member, such as None, by trying
                // a double.
                switch (storageType)
                {
                    case StorageType.Integer:
                        return ConvertToInteger(value);
                    case StorageType.Double:
                        return ConvertToDouble(value);
                    case StorageType.String:
                        // A null value throws NullReferenceException here, which is caught below.
                        return value.ToString();
                    case StorageType.ElementId:
                        return ConvertToElementId(value);
                    default:
                        return ConvertToDouble(value);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(
                    ErrorCode.ParameterValueSetFailed,
                    "Failed to convert value to target type",
                    $"Value: {value}, Target type: {storageType}",
                    ex);
                // Returns the input unchanged, so the caller's type checks decide what happens
                // next.
                return value;
            }
        }

        /// <summary>
        /// Convert value to double with error handling
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Converted double value</returns>
        private double ConvertToDouble(object value)
        {
            // Example: "12.5" becomes 12.5 and the int 3 becomes 3.0 through its text "3".
            // double.TryParse uses the current culture, so the accepted decimal separator depends
            // on the thread's culture.
            if (value is double d)
                return d;

            if (double.TryParse(value.ToString(), out double result))
                return result;

            throw new InvalidCastException($"Cannot convert {value} to double.");
        }

        /// <summary>
        /// Convert value to integer with error handling
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Converted integer value</returns>
        private int ConvertToInteger(object value)
        {
            // A double 2.0 has the text "2" and parses to 2; 2.5 fails and throws.
            if (value is int intValue)
                return intValue;

            if (int.TryParse(value.ToString(), out int result))
                return result;

            throw new InvalidCastException($"Cannot convert {value} to integer.");
        }

        /// <summary>
        /// Convert value to ElementId with error handling
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Converted ElementId</returns>
        private ElementId ConvertToElementId(object value)
        {
            if (value is ElementId elementId)
                return elementId;

            // Numeric text becomes an id through the int ElementId constructor.
            if (int.TryParse(value.ToString(), out int result))
                return new ElementId(result);

            throw new InvalidCastException($"Cannot convert {value} to ElementId.");
        }

        private void SetDoubleParameter(Parameter parameter, object value, double unitFactor)
        {
            // Example: 2500.0 with unitFactor 1000 becomes 2.5; the int path stores the number
            // unscaled.
            if (value is double dValue)
            {
                parameter.Set(dValue / unitFactor);
            }
            else if (value is int iValue)  // Handle int to double conversion if needed
            {
                parameter.Set((double)iValue);
            }
        }

        private void SetIntegerParameter(Parameter parameter, object value, double unitFactor)
        {
            if (value is int intValue)
            {
                parameter.Set(intValue);
            }
            else if (value is double dValue)
            {
                // Reached when int conversion failed on a double: 2.5 with unitFactor 1 stores 2,
                // as the cast truncates toward zero.
                parameter.Set((int)(dValue / unitFactor));  // Convert to integer by cutting off decimals
            }
        }

        private void ChangeElementColor(Document doc, ElementId id, string hexColor)
        {
            // FromHtml accepts "#RRGGBB" and known colour names; only the red, green and blue
            // parts are used.
            System.Drawing.Color networkColor = ColorTranslator.FromHtml(hexColor);
            Autodesk.Revit.DB.Color revitColor = new Autodesk.Revit.DB.Color(networkColor.R, networkColor.G, networkColor.B);

            // A fresh settings object carries only the line colour, and SetElementOverrides
            // replaces the element's overrides in that view with it.
            OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings();
            overrideGraphicSettings.SetProjectionLineColor(revitColor);

            // Applies to doc.ActiveView only; other views keep the element's normal graphics.
            doc.ActiveView.SetElementOverrides(id, overrideGraphicSettings);
        }
    }
}
