/*
 * Writes object values onto named Revit element parameters, converting them to the parameter's
 * storage type and scaling numbers by a factor the caller gives. SetParameterValue looks the
 * parameter up and passes the value through ConvertValueToTargetType. That method dispatches to
 * ConvertToInteger, ConvertToDouble or ConvertToElementId, and the result goes to the setter for
 * the storage type. Conversion and setting errors are logged, not thrown. The document is
 * regenerated after every call, so callers need an open transaction.
 */
using System;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Entegrations.Commands.Commands;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Utilities
{
    /// <summary>
    /// Provides utility methods for setting parameter values on Revit elements.
    /// Handles parameter type conversions and value setting operations.
    /// </summary>
    public static class ParameterHelper
    {
        /// <summary>
        /// Sets a parameter value on a Revit element with type conversion and unit scaling.
        /// </summary>
        /// <param name="element">The Revit element whose parameter will be set.</param>
        /// <param name="parameterName">The name of the parameter to set.</param>
        /// <param name="value">The value to set on the parameter.</param>
        /// <param name="unitFactor">The unit conversion factor to apply when setting double/integer parameters (typically FeetPerMillimeter).</param>
        /// <remarks>
        /// Does nothing if the parameter is missing or read-only.
        /// </remarks>
        public static void SetParameterValue(Element element, string parameterName, object value, double unitFactor)
        {
            // LookupParameter returns the first parameter with this name, so only one of several
            // same-named parameters gets set.
            Parameter parameter = element.LookupParameter(parameterName);

            if (parameter == null || parameter.IsReadOnly) 
                return; // Skip if parameter doesn't exist or is read-only

            try
            {
                // Convert value to match the parameter's storage type
                value = ConvertValueToTargetType(parameter.StorageType, value);
                
                // For BarCount parameter, ensure integer type is used
                if (parameterName == ParameterNames.BarCount)
                {
                    // BarCount is forced to an int after the storage conversion. On a Double
                    // parameter it therefore reaches the int branch of SetDoubleParameter and is
                    // stored unscaled: "3" becomes 3.0, then 3, then 3.0 with no division. A
                    // fractional value such as 2.5 fails int parsing, throws, and is logged
                    // instead of set.
                    value = ConvertToInteger(value);
                }
                // Set the parameter value based on its storage type
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        // Integer and Double parameters go through the typed setters, which apply
                        // unitFactor only to double values.
                        SetIntegerParameter(parameter, value, unitFactor);
                        break;
                        
                    case StorageType.Double:
                        SetDoubleParameter(parameter, value, unitFactor);
                        break;
                        
                    case StorageType.String:
                        // String and ElementId are set only when the converted value has the
                        // expected type; a value that failed conversion keeps its old type and is
                        // skipped.
                        if (value is string stringValue)
                        {
                            parameter.Set(stringValue);
                        }
                        break;
                        
                    case StorageType.ElementId:
                        if (value is ElementId elementIdValue)
                        {
                            parameter.Set(elementIdValue);
                        }
                        else if (value is int elementId)
                        {
                            parameter.Set(new ElementId((long)elementId));
                        }
                        break;
                        
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the regeneration below still runs.
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ParameterValueSetFailed,
                    "Failed to set parameter value",
                    $"Parameter: {parameterName}, Value: {value}", ex);
            }

            // Regeneration follows every call, even a failed one, so setting many parameters costs
            // one regeneration each.
            element.Document.Regenerate();
        }
        
        /// <summary>
        /// Converts a value to the appropriate type based on the Revit parameter storage type.
        /// </summary>
        /// <param name="storageType">The storage type of the target parameter.</param>
        /// <param name="value">The value to convert.</param>
        /// <returns>The converted value matching the storage type, or the original value if conversion fails.</returns>
        public static object ConvertValueToTargetType(StorageType storageType, object value)
        {
            try
            {
                // StorageType.None and any other type fall to the default branch and are converted
                // as doubles.
                switch (storageType)
                {
                    case StorageType.Integer:
                        return ConvertToInteger(value);
                    case StorageType.Double:
                        return ConvertToDouble(value);
                    case StorageType.String:
                        // A null value throws here, and the catch turns that into a logged error
                        // and a null return.
                        return value.ToString();
                    case StorageType.ElementId:
                        return ConvertToElementId(value);
                    default:
                        return ConvertToDouble(value);
                }
            }
            catch (Exception ex)
            {
                BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorLogger.LogError(
                    BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions.ErrorCode.ParameterValueSetFailed,
                    "Failed to convert value to target type",
                    $"Value: {value}, Target type: {storageType}", ex);
                // The unconverted value is returned, so the typed setters in SetParameterValue
                // find no usable type and skip it.
                return value; // Return original value if conversion fails
            }
        }
        
        /// <summary>
        /// Converts a value to double type.
        /// Supports double values and values whose text parses as a double.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>The converted double value.</returns>
        /// <exception cref="InvalidCastException">Thrown when value cannot be converted to double.</exception>
        public static double ConvertToDouble(object value)
        {
            if (value is double doubleValue)
                return doubleValue;
                
            // Parsing uses the current culture's number format, so "1,5" is read differently
            // depending on system settings. An int such as 4 becomes 4.0 through its text.
            if (double.TryParse(value.ToString(), out double result))
                return result;
                
            throw new InvalidCastException($"Cannot convert {value} to double.");
        }
        
        /// <summary>
        /// Converts a value to integer type.
        /// Supports int values and values whose text parses as an integer.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>The converted integer value.</returns>
        /// <exception cref="InvalidCastException">Thrown when value cannot be converted to integer.</exception>
        public static int ConvertToInteger(object value)
        {
            if (value is int intValue)
                return intValue;
                
            // A double converts only when its text is a whole number: 7.0 prints as "7" and yields
            // 7, while 7.5 throws.
            if (int.TryParse(value.ToString(), out int result))
                return result;
                
            throw new InvalidCastException($"Cannot convert {value} to integer.");
        }
        
        /// <summary>
        /// Converts a value to Revit ElementId type.
        /// </summary>
        /// <param name="value">The value to convert (ElementId or int).</param>
        /// <returns>The converted ElementId value.</returns>
        /// <exception cref="InvalidCastException">Thrown when value cannot be converted to ElementId.</exception>
        public static ElementId ConvertToElementId(object value)
        {
            if (value is ElementId elementIdValue)
                return elementIdValue;
                
            // Only text within the int range converts, and the number is widened to long for the
            // ElementId constructor.
            if (int.TryParse(value.ToString(), out int result))
                return new ElementId((long)result);
                
            throw new InvalidCastException($"Cannot convert {value} to ElementId.");
        }
        
        /// <summary>
        /// Sets a double parameter value; double values are divided by the unit factor.
        /// </summary>
        /// <param name="parameter">The Revit parameter to set.</param>
        /// <param name="value">The value to set (double or int).</param>
        /// <param name="unitFactor">The unit conversion factor to apply.</param>
        public static void SetDoubleParameter(Parameter parameter, object value, double unitFactor)
        {
            if (value is double doubleValue)
            {
                // Doubles are divided by unitFactor, so 500 with a factor of 304.8 stores about
                // 1.6404. Ints are stored as they are, with no scaling.
                parameter.Set(doubleValue / unitFactor);
            }
            else if (value is int intValue)
            {
                parameter.Set((double)intValue);
            }
        }
        
        /// <summary>
        /// Sets an integer parameter value; double values are divided by the unit factor.
        /// </summary>
        /// <param name="parameter">The Revit parameter to set.</param>
        /// <param name="value">The value to set (int or double).</param>
        /// <param name="unitFactor">The unit conversion factor to apply.</param>
        public static void SetIntegerParameter(Parameter parameter, object value, double unitFactor)
        {
            if (value is int intValue)
            {
                parameter.Set(intValue);
            }
            else if (value is double doubleValue)
            {
                // The cast truncates toward zero: with a factor of 1, 7.9 stores 7 and -2.5 stores
                // -2. Ints are stored unscaled.
                parameter.Set((int)(doubleValue / unitFactor));
            }
        }
    }
}
