/*
 * Writes values into Revit element parameters by name and, for several dimension kinds, also
 * raises a matching special-edition flag. SetParameterValue is the shared writer: it picks a
 * conversion from the parameter's storage type, regenerates the document and swallows any failure.
 * Each Set...Custom method resolves the dimension parameter's name through ParameterNames from the
 * root item's MODUL_KODU, plus ANA_URUN_GRUBU except for the axis dimension. It writes the value,
 * then writes 1 to the flag parameter. These writes must run inside an open Revit transaction.
 */
using Autodesk.Revit.DB;
using System;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class ParameterConfiguration
    {
        /// <summary>
        /// Missing or read-only parameters are skipped silently, as are values whose type doesn't
        /// fit the storage type, such as a string for a Double parameter. Any exception from Set or
        /// Regenerate is swallowed, so the caller gets no sign of failure.
        /// </summary>
        public static void SetParameterValue(Element element, string parameterName, object value, double unitFactor)
        {
            Parameter param = element.LookupParameter(parameterName);
            if (param == null || param.IsReadOnly)
                return;

            try
            {
                switch (param.StorageType)
                {
                    case StorageType.Integer:
                        if (value is int intValue)
                        {
                            param.Set(intValue);
                        }
                        else if (value is double doubleValue)
                        {
                            // Divides, then truncates toward zero: 2.9 with unitFactor 1 gives 2,
                            // and 150.0 with unitFactor 304.8 gives 0.
                            param.Set((int)(doubleValue / unitFactor));
                        }
                        break;

                    case StorageType.Double:
                        if (value is double doubleValue2)
                        {
                            // Only doubles are divided by unitFactor; an int is written unchanged,
                            // which is how the flag writes below store 1 on Double parameters.
                            param.Set(doubleValue2 / unitFactor);
                        }
                        else if (value is int intValue2)
                        {
                            param.Set(intValue2);
                        }
                        break;

                    case StorageType.String:
                        if (value is string stringValue)
                        {
                            param.Set(stringValue);
                        }
                        break;

                    // Other storage types, such as None, fall through without a write, but
                    // Regenerate below still runs.
                    case StorageType.ElementId:
                        if (value is int elementIdValue)
                        {
                            param.Set(new ElementId(elementIdValue));
                        }
                        break;
                }

                // Parametre değişikliklerinin Revit'e yansıması için regenerate
                element.Document.Regenerate();
            }
            catch (Exception)
            {
            }
        }

        public void SetStartCustom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetStartCustomParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.StartSpecialEdition, 1, unitFactor);
        }

        /// <summary>
        /// Same sequence as SetStartCustom, applied to the L1N parameter and its special-edition
        /// flag.
        /// </summary>
        public void SetL1NCustom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetL1NCustomParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionL1N, 1, unitFactor);
        }

        public void SetL2L1Custom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetL2L1CustomParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionL2L1, 1, unitFactor);
        }

        public void SetL3L2Custom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetL3L2CustomParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionL3L2, 1, unitFactor);
        }

        public void SetPEL3Custom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetPEL3CustomParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionPEL3, 1, unitFactor);
        }

        public void SetFinishCustom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetFinishCustomParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.FinishSpecialEdition, 1, unitFactor);
        }

        /// <summary>
        /// Same sequence as SetStartCustom; the parameter name comes from GetLegLengthParameter,
        /// and the flag is SpecialEditionLegLength.
        /// </summary>
        public void SetLegLengthCustom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetLegLengthParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionLegLength, 1, unitFactor);
        }

        public void SetThroatLengthCustom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetThroatLengthParameter(rootItem.MODUL_KODU, rootItem.ANA_URUN_GRUBU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionThroatLength, 1, unitFactor);
        }

        /// <summary>
        /// Unlike the other setters, this one resolves the parameter name from MODUL_KODU alone, so
        /// ANA_URUN_GRUBU has no effect here.
        /// </summary>
        public void SetAxisDimensionCustom(Element element, ElementJsonDatas rootItem, object value, double unitFactor)
        {
            var customParameter = ParameterNames.GetAxisDimensionParameter(rootItem.MODUL_KODU);

            SetParameterValue(element, customParameter, Convert.ToDouble(value), unitFactor);
            SetParameterValue(element, ParameterNames.SpecialEditionAxisDimension, 1, unitFactor);
        }
    }
}
