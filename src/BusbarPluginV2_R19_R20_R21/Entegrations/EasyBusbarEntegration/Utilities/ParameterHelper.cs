/*
 * Writes a value into a named Revit parameter, first coercing it to the parameter's storage type
 * and scaling real numbers by a unit factor. SetParameterValue converts the value with
 * ConvertValueToTargetType, forces an integer for BarCount and then hands off to a setter for the
 * storage type. Missing or read-only parameters are skipped silently, and failures are logged
 * rather than thrown. The Convert helpers accept a value already of the right type or parse its
 * text, and they throw InvalidCastException otherwise.
 */
using System;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Utilities
{
    public static class ParameterHelper
    {
        public static void SetParameterValue(Element element, string parameterName, object value, double unitFactor)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            // Returns here without regenerating the document.
            if (parameter == null || parameter.IsReadOnly)
            {
                return;
            }

            try
            {
                // When conversion fails the original value comes back. The setters below may then
                // get a type they ignore, and nothing is written.
                value = ConvertValueToTargetType(parameter.StorageType, value);

                // Special case for Adet_Bar - always use integer
                if (parameterName == ParameterNames.BarCount)
                {
                    // Text such as "3.5" throws here, jumps to the catch and skips the write. For
                    // a parameter stored as double, the int then takes the unscaled path in
                    // SetDoubleParameter.
                    value = ConvertToInteger(value);
                }

                // Handle different storage types correctly
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        SetIntegerParameter(parameter, value, unitFactor);
                        break;
                    case StorageType.Double:
                        SetDoubleParameter(parameter, value, unitFactor);
                        break;
                    case StorageType.String:
                        string stringValue = value as string;
                        if (stringValue != null)
                        {
                            parameter.Set(stringValue);
                        }
                        break;
                    case StorageType.ElementId:
                        ElementId idValue = value as ElementId;
                        if (idValue != null)
                        {
                            parameter.Set(idValue);
                        }
                        else if (value is int)
                        {
                            int intValue = (int)value;
                            parameter.Set(new ElementId(intValue));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Log detailed error information without showing it to user
                ErrorLogger.LogError(ErrorCode.ParameterValueSetFailed,
                    "Failed to set parameter value",
                    $"Parameter: {parameterName}, Value: {value}",
                    ex);
            }

            // Runs after a successful write and after a logged failure alike, so every call on a
            // writable parameter costs one regeneration.
            element.Document.Regenerate();
        }

        public static object ConvertValueToTargetType(StorageType storageType, object value)
        {
            try
            {
                switch (storageType)
                {
                    case StorageType.Integer:
                        return ConvertToInteger(value);
                    case StorageType.Double:
                        return ConvertToDouble(value);
                    case StorageType.String:
                        // A null value throws here and is caught, so null is returned.
                        return value.ToString();
                    case StorageType.ElementId:
                        return ConvertToElementId(value);
                    default:
                        // For unknown types, try to convert to double first
                        return ConvertToDouble(value);
                }
            }
            catch (Exception ex)
            {
                // Log conversion error without showing it to user
                ErrorLogger.LogError(ErrorCode.ParameterValueSetFailed,
                    "Failed to convert value to target type",
                    $"Value: {value}, Target type: {storageType}",
                    ex);

                return value; // Return original value as fallback
            }
        }

        /// <summary>
        /// Parses with the current culture, so a text like "1,5" can read differently from one
        /// locale to another. An int goes through its text, so 3 becomes 3.0.
        /// </summary>
        public static double ConvertToDouble(object value)
        {
            if (value is double)
                return (double)value;

            double result;
            if (double.TryParse(value.ToString(), out result))
                return result;

            throw new InvalidCastException($"Cannot convert {value} to double.");
        }

        /// <summary>
        /// Accepts whole-number text only: "12" parses and "12.0" throws.
        /// </summary>
        public static int ConvertToInteger(object value)
        {
            if (value is int)
                return (int)value;

            int result;
            if (int.TryParse(value.ToString(), out result))
                return result;

            throw new InvalidCastException($"Cannot convert {value} to integer.");
        }

        public static ElementId ConvertToElementId(object value)
        {
            ElementId existingId = value as ElementId;
            if (existingId != null)
                return existingId;

            int numericId;
            if (int.TryParse(value.ToString(), out numericId))
                return new ElementId(numericId);

            throw new InvalidCastException($"Cannot convert {value} to ElementId.");
        }

        /// <summary>
        /// A double is divided by the unit factor, so 457.2 with a factor of 304.8 stores 1.5.
        /// After conversion, an int reaches this method only through BarCount, and it is stored
        /// without division.
        /// </summary>
        public static void SetDoubleParameter(Parameter parameter, object value, double unitFactor)
        {
            // Double values are converted by the unit factor
            if (value is double)
            {
                double doubleValue = (double)value;
                parameter.Set(doubleValue / unitFactor);
                return;
            }

            // If double parameter but got integer value, convert properly
            if (value is int)
            {
                int intValue = (int)value;
                parameter.Set((double)intValue);
            }
        }

        /// <summary>
        /// After conversion, a double reaches this method only when its text is not a whole number.
        /// For example, 12.5 with a factor of 10 stores 1, because the cast truncates toward zero.
        /// </summary>
        public static void SetIntegerParameter(Parameter parameter, object value, double unitFactor)
        {
            // Special case - if this is an Integer parameter, always set as int without division
            if (value is int)
            {
                int intValue = (int)value;
                parameter.Set(intValue);
                return;
            }

            // If integer parameter but got double value, convert properly
            if (value is double)
            {
                double doubleValue = (double)value;
                parameter.Set((int)(doubleValue / unitFactor));
            }
        }
    }
}
