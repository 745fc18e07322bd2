/*
 * Supplies the data-model path strings that the wheel-speed output plug-in uses to address its
 * parameters, function signals and their configuration values, plus helpers that read and write
 * those values. Each path is built on every property read by joining a base path and a key, and
 * the per-value structs append a fixed suffix to FunctionSignalPath. Helper reads block
 * configuration enums, finds function signals by a dotted access name, fills variable export
 * descriptions, formats numbers in the invariant culture, and writes absolute ranges, truncated to
 * nine decimals, into either the working or the consistent data model. None of these types keeps
 * static state.
 */
using System;
using System.Collections.Generic;
using torneTec.HostCoreServer;
using System.Diagnostics.CodeAnalysis;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.SignalChainGenerator;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut
{
    #region plugin parameters 
    /// <summary>
    /// Struct containing all plug-in parameter names. 
    /// Reserved for future versions. Is used within the datamodel automation.
    /// </summary>
    internal struct PluginParam
    {
        /// <summary>
        /// Every plug-in parameter key is PluginSection, a backslash and the key name, so
        /// NoiseEnable gives "&lt;PluginSection&gt;\NoiseEnable"; it is rebuilt on each read, so
        /// keys follow the current value of DataModelStrings.PluginSection.
        /// </summary>
        private static string BasePath
        {
            get
            {
                return DataModelStrings.PluginSection + "\\";
            }
        }

        #region block parameter
        internal static string NoiseEnable 
        { 
            get
            {
              return BasePath + "NoiseEnable";   
            }
        }

        internal static string Imax
        {
            get
            {
                return BasePath + "Imax";
            }
        }

        internal static string Umax
        {
            get
            {
                return BasePath + "Umax";
            }
        }

        internal static string VoltagePolarity
        {
            get
            {
                return BasePath + "VoltagePolarity";
            }
        }

        internal static string PulseWidthSpeed
        {
            get
            {
                return BasePath + "PulseWidthSpeed";
            }
        }

        internal static string PulseWidthData
        {
            get
            {
                return BasePath + "PulseWidthData";
            }
        }

        internal static string StandstillDetectionSpeed
        {
            get
            {
                return BasePath + "StandstillDetectionSpeed";
            }
        }
        
        /// <summary>
        /// The returned key is spelled "StandstillBehavior" while the property is spelled
        /// StandstillBehaviour, so searching for the property name's text will not find the stored
        /// key.
        /// </summary>
        internal static string StandstillBehaviour
        {
            get
            {
                return BasePath + "StandstillBehavior";
            }
        }

        internal static string QuiescentCurrent
        {
            get
            {
                return BasePath + "QuiescentCurrent";
            }
        }

        internal static string DataPulseCurrent
        {
            get
            {
                return BasePath + "DataPulseCurrent";
            }
        }

        internal static string SpeedPulseCurrent
        {
            get
            {
                return BasePath + "SpeedPulseCurrent";
            }
        }

        #endregion
    }
    #endregion


    #region block and port config parameter

    /// <summary>
    /// Struct containing all plugin config parameter names (block and ports)
    /// Reserved for future versions. Is used within the datamodel automation.
    /// </summary>
    internal struct ConfigParam
    {
        /// <summary>
        /// Config keys sit one level deeper than plug-in parameter keys, under
        /// "ConfigParameters\&lt;PluginSection&gt;\".
        /// </summary>
        private static string BasePath
        {
            get
            {
                return "ConfigParameters\\" + DataModelStrings.PluginSection + "\\";
            }
        }

        #region block config parameter
        /// <summary>
        /// Unlike the other keys in this struct, this one is prefixed with
        /// FunctionPath.WheelspeedOut, giving
        /// "Functions\WheelspeedOut\ConfigParameters\&lt;PluginSection&gt;\NoiseEnable", while its
        /// siblings start at "ConfigParameters".
        /// </summary>
        internal static string NoiseEnable
        {
            get
            {
                return FunctionPath.WheelspeedOut + "\\" + BasePath + "NoiseEnable";
            }
        }

        internal static string Imax
        {
            get
            {
                return BasePath + "Imax";
            }
        }

        internal static string Umax
        {
            get
            {
                return BasePath + "Umax";
            }
        }

        internal static string VoltagePolarity
        {
            get
            {
                return BasePath + "VoltagePolarity";
            }
        }

        internal static string PulseWidthSpeed
        {
            get
            {
                return BasePath + "PulseWidthSpeed";
            }
        }

        internal static string PulseWidthData
        {
            get
            {
                return BasePath + "PulseWidthData";
            }
        }

        internal static string StandstillDetectionSpeed
        {
            get
            {
                return BasePath + "StandstillDetectionSpeed";
            }
        }

        internal static string StandstillBehaviour
        {
            get
            {
                return BasePath + "StandstillBehavior";
            }
        }

        internal static string QuiescentCurrent
        {
            get
            {
                return BasePath + "QuiescentCurrent";
            }
        }

        internal static string DataPulseCurrent
        {
            get
            {
                return BasePath + "DataPulseCurrent";
            }
        }

        internal static string SpeedPulseCurrent
        {
            get
            {
                return BasePath + "SpeedPulseCurrent";
            }
        }

        #endregion
    }
    #endregion


    #region basic strings

    /// <summary>
    /// struct containing function names.
    /// Reserved for future versions. Is used within the datamodel automation.
    /// </summary>
    internal struct FunctionName
    {
        /// <summary>
        /// Bare function name; FunctionPath builds on it.
        /// </summary>
        internal static string WheelspeedOut
        {
            get
            {
                return "WheelspeedOut";
            }
        }
    }

    /// <summary>
    /// struct containing complete function path
    /// example: FunctionPath.WheelspeedOut -> "Functions\WheelspeedOut"
    /// </summary>
    internal struct FunctionPath
    {
        private static string BasePath
        {
            get
            {
                return "Functions\\";
            }
        }

        internal static string WheelspeedOut
        {
            get
            {
                return BasePath + FunctionName.WheelspeedOut;
            }
        }
    }

    /// <summary>
    /// struct containing the function signal names
    /// example:FunctionSignalName.Speed
    /// </summary>
    internal struct FunctionSignalName
    {
        internal static string Speed 
        { 
            get 
            { 
                return "Speed"; 
            }
        }

        internal static string Data
        {
            get
            {
                return "Data";
            }
        }

        internal static string NoiseAmplitude
        {
            get 
            {
                return "NoiseAmplitude";
            }
        }
    }

    /// <summary>
    /// struct containing complete function signal path
    /// example: FunctionSignalPath.Speed -> "Functions\WheelspeedOut\InnerPorts\Speed"
    /// </summary>
    internal struct FunctionSignalPath
    {
        private static string BasePath
        {
            get
            {
                // This prefix is written out as text and equals FunctionPath.WheelspeedOut plus
                // "\InnerPorts\", so changing FunctionName.WheelspeedOut does not change the
                // signal paths built here.
                return "Functions\\WheelspeedOut\\InnerPorts\\";
            }
        }

        internal static string Speed
        {
            get
            {
                return BasePath + FunctionSignalName.Speed;
            }
        }
        
        internal static string Data
        {
            get
            {
                return BasePath + FunctionSignalName.Data;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return BasePath + FunctionSignalName.NoiseAmplitude;
            }
        }
    }

    internal struct FunctionSignalInitialValuePath
    {
        /// <summary>
        /// The suffix starts with a backslash because FunctionSignalPath values have no trailing
        /// one; Speed gives
        /// "Functions\WheelspeedOut\InnerPorts\Speed\ConfigParameters\InitialValue".
        /// </summary>
        private static string ValueName
        {
            get
            {
                return "\\ConfigParameters\\InitialValue";
            }
        }
        internal static string Speed
        {
            get
            {
                return FunctionSignalPath.Speed + ValueName;
            }
        }

        internal static string Data
        {
            get
            {
                return FunctionSignalPath.Data + ValueName;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return FunctionSignalPath.NoiseAmplitude + ValueName;
            }
        }
    }

    /// <summary>
    /// Same pattern as the initial value paths, with the suffix
    /// "\ConfigParameters\TerminationValue" after each signal path.
    /// </summary>
    internal struct FunctionSignalTerminationValuePath
    {
        private static string ValueName
        {
            get
            {
                return "\\ConfigParameters\\TerminationValue";
            }
        }
        internal static string Speed
        {
            get
            {
                return FunctionSignalPath.Speed + ValueName;
            }
        }

        internal static string Data
        {
            get
            {
                return FunctionSignalPath.Data + ValueName;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return FunctionSignalPath.NoiseAmplitude + ValueName;
            }
        }
    }

    /// <summary>
    /// The user range values nest one level deeper; Data gives
    /// "Functions\WheelspeedOut\InnerPorts\Data\ConfigParameters\UserRange\UserMinimumValue".
    /// </summary>
    internal struct FunctionSignalUserMinValuePath
    {
        private static string ValueName
        {
            get
            {
                return "\\ConfigParameters\\UserRange\\UserMinimumValue";
            }
        }
        internal static string Speed
        {
            get
            {
                return FunctionSignalPath.Speed + ValueName;
            }
        }
        
        internal static string Data
        {
            get
            {
                return FunctionSignalPath.Data + ValueName;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return FunctionSignalPath.NoiseAmplitude + ValueName;
            }
        }
    }

    internal struct FunctionSignalUserMaxValuePath
    {
        private static string ValueName
        {
            get
            {
                return "\\ConfigParameters\\UserRange\\UserMaximumValue";
            }
        }
        internal static string Speed
        {
            get
            {
                return FunctionSignalPath.Speed + ValueName;
            }
        }

        internal static string Data
        {
            get
            {
                return FunctionSignalPath.Data + ValueName;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return FunctionSignalPath.NoiseAmplitude + ValueName;
            }
        }
    }

    /// <summary>
    /// Absolute limits sit directly under ConfigParameters, e.g.
    /// "Functions\WheelspeedOut\InnerPorts\Speed\ConfigParameters\AbsoluteMin".
    /// </summary>
    internal struct FunctionSignalAbsoluteMinPath
    {
        private static string ValueName
        {
            get
            {
                return "\\ConfigParameters\\AbsoluteMin";
            }
        }
        internal static string Speed
        {
            get
            {
                return FunctionSignalPath.Speed + ValueName;
            }
        }

        internal static string Data
        {
            get
            {
                return FunctionSignalPath.Data + ValueName;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return FunctionSignalPath.NoiseAmplitude + ValueName;
            }
        }
    }

    internal struct FunctionSignalAbsoluteMaxPath
    {
        private static string ValueName
        {
            get
            {
                return "\\ConfigParameters\\AbsoluteMax";
            }
        }
        internal static string Speed
        {
            get
            {
                return FunctionSignalPath.Speed + ValueName;
            }
        }

        internal static string Data
        {
            get
            {
                return FunctionSignalPath.Data + ValueName;
            }
        }

        internal static string NoiseAmplitude
        {
            get
            {
                return FunctionSignalPath.NoiseAmplitude + ValueName;
            }
        }
    }
    #endregion

    /// <summary>
    /// Helper functions
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Gets the enum value of the specified block configuration parameter
        /// </summary>
        /// <typeparam name="T">Enum type</typeparam>
        /// <param name="block">Given block</param>
        /// <param name="blockConfigParamName">Name of the configuration parameter</param>
        /// <returns>Enum value</returns>
        internal static T GetBlockConfigParameterValue<T>(IPluginFunctionBlock block, string blockConfigParamName)
        {
            // The configured value is turned into text first; if it is null, ToString throws
            // NullReferenceException.
            string valueString = block.GetConfigParameterValue(blockConfigParamName).ToString();
            // Enum.Parse accepts a member name or a numeric string, so "Quiescent" and "2" both
            // give StandstillBehaviour.Quiescent; it throws ArgumentException when T is not an
            // enum or the text matches no member, and the boxed result is then unboxed to T.
            return (T)Enum.Parse(typeof(T), valueString);
        }

        /// <summary>
        ///    returns the functionsignal of the given blockstructureelement and funcionname.
        /// Example: GetFunctionSignal(parentBlock, FunctionSignalName.Speed, FunctionName.WheelspeedOut);
        /// </summary>
        /// <param name="parentBlock"></param>
        /// <param name="functionSignalName"></param>
        /// <param name="functionName"></param>
        /// <returns></returns>
        internal static IPluginFunctionSignal GetFunctionSignal(IPluginFunctionBlock parentBlock, string functionSignalName, string functionName)
        {
            // The access name is the parent's type name, the block name and the function name
            // joined by dots with a trailing dot; with type name "T", block "B", function
            // "WheelspeedOut" and signal "Speed" the lookup key becomes "T.B.WheelspeedOut.Speed".
            string functionSignalAccessString = parentBlock.Parent.Id.typeName + "." + parentBlock.Name + "." + functionName + ".";
            // The "as" cast yields null instead of throwing when the port is missing or is not an
            // IPluginFunctionSignal, so callers must check the result.
            return parentBlock.GetFunctionPort(functionSignalAccessString + functionSignalName) as IPluginFunctionSignal;
        }

        /// <summary>
        /// InitializeValueExportDescription: sets the translatable entity, the initial value
        /// and the range of the variable export description from the given value.
        /// </summary>
        /// <param name="ved"></param>
        /// <param name="val"></param>
        internal static void InitVED(IVariableExportDescription ved, IConsistentValue val)
        {
            // The description keeps the value itself as its translatable entity; the initial value
            // and the range below are derived from the same value.
            ved.TranslatableEntity = val;
            double varValue = Convert.ToDouble(val.Value.ToString());
            // The list holds exactly one element, so the export gets a single initial value.
            IEnumerable<IConvertible> initialValues = new List<IConvertible>(1) { varValue };

            ved.InitialValues = initialValues;
            // A new Range is built from the value's limits; the explicit cast throws
            // InvalidCastException when val.Range is not a MinMaxRange<double>.
            ved.Range = new Range<double>(((MinMaxRange<double>)(val.Range)).MinValue, ((MinMaxRange<double>)(val.Range)).MaxValue);
        }

        /// <summary>
        /// converts a number to string without any float format issues
        /// </summary>
        /// <param name="number">double</param>
        /// <returns>without format issues, a locale independet double string</returns>
        internal static string ConvertNumberToString(object number)
        {
            // With the invariant culture, 1.5 becomes "1.5" even where the current culture would
            // write "1,5"; a null argument formats as an empty string.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", number);
        }

        /// <summary>
        /// Returns a string representation of a given encapsulated value with an invariant culture
        /// </summary>
        /// <param name="value">An encapsulated value</param>
        /// <returns>String representation of a given encapsulated value with an invariant culture</returns>
        internal static string ToCode(this IConvertible value)
        {
            // Extension method, so a value can be written as x.ToCode(); it gives the same
            // invariant formatting as ConvertNumberToString but only for IConvertible values.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes the last character of the string which necessarily is a space. 
        /// An Example: converts 'Value_label_1 ' to 'Value_label_1'
        /// </summary>
        /// <param name="binarySwitchStr">Source string</param>
        /// <returns>Modified string</returns>
        internal static string ConvertBinarySwitchValue(string binarySwitchStr)
        {
            // The last character is dropped without checking that it is a space; for an empty
            // string the length becomes -1 and Substring throws ArgumentOutOfRangeException, and a
            // null string throws NullReferenceException.
            return binarySwitchStr.Substring(0, binarySwitchStr.Length - 1);
        }


        /// <summary>
        /// Writes the absolute minimum and maximum of the port at basePath in the working model,
        /// each addressed as basePath, a backslash and the BaseStrings suffix.
        /// </summary>
        internal static void SetRange(IWorkingNode root, string basePath, RangeMinMaxValues range)
        {
            const int precision = 9;
            // Truncates toward zero at nine decimals: 0.1234567899 times 1e9 is 123456789.9,
            // Truncate gives 123456789, and dividing back yields 0.123456789; -0.1234567899
            // becomes -0.123456789. The result is the nearest double, not an exact decimal.
            double rangeMin = Math.Truncate(range.rangeMin * Math.Pow(10, precision)) / Math.Pow(10, precision);
            double rangeMax = Math.Truncate(range.rangeMax * Math.Pow(10, precision)) / Math.Pow(10, precision);

            IWorkingValue _workingWheelSpeedAbsoluteMin = root.GetValue(basePath + @"\" + 
                BaseStrings.FunctionPortAbsoluteMinValuePath);

            IWorkingValue _workingWheelSpeedAbsoluteMax = root.GetValue(basePath + @"\" + 
                BaseStrings.FunctionPortAbsoluteMaxValuePath);

            // The minimum is written before the maximum, and nothing checks that the minimum does
            // not exceed the maximum.
            _workingWheelSpeedAbsoluteMin.Value = rangeMin;
            _workingWheelSpeedAbsoluteMax.Value = rangeMax;
        }

        /// <summary>
        /// Consistent-model overload with the same truncation; it writes through
        /// IConsistentValueInternal.SetValue, and the casts throw InvalidCastException when a value
        /// does not implement that interface.
        /// </summary>
        internal static void SetRange(IConsistentNode root, string basePath, RangeMinMaxValues range)
        {
            const int precision = 9;
            double rangeMin = Math.Truncate(range.rangeMin * Math.Pow(10, precision)) / Math.Pow(10, precision);
            double rangeMax = Math.Truncate(range.rangeMax * Math.Pow(10, precision)) / Math.Pow(10, precision);

            IConsistentValueInternal _consistentWheelSpeedAbsoluteMin = (IConsistentValueInternal)root.GetValue(basePath + @"\" + 
                BaseStrings.FunctionPortAbsoluteMinValuePath);

            IConsistentValueInternal _consistentWheelSpeedAbsoluteMax = (IConsistentValueInternal)root.GetValue(basePath + @"\" +
                BaseStrings.FunctionPortAbsoluteMaxValuePath);

            _consistentWheelSpeedAbsoluteMin.SetValue(rangeMin);
            _consistentWheelSpeedAbsoluteMax.SetValue(rangeMax);
        }

        /// <summary>
        /// Working-model check: a path that TryGetValue cannot resolve gives false instead of
        /// throwing.
        /// </summary>
        internal static bool IsDataModelNodeEnabled(IWorkingNode root, string dmPath)
        {
            IWorkingValue workingValue;
            if (root.TryGetValue(dmPath, out workingValue))
            {
                // The comparison is on text against the name of BinarySwitch.On, so a stored enum
                // and a stored string "On" both count, while any other text, including different
                // letter case, gives false.
                if (workingValue.Value.ToString() == ((BinarySwitch)(BinarySwitch.On)).ToString())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Consistent-model overload; it calls GetValue directly, so unlike the working-model
        /// overload it has no fallback to false for a path that cannot be found.
        /// </summary>
        internal static bool IsDataModelNodeEnabled(IConsistentNode root, string dmPath)
        {
            IConsistentValue consistentValue = root.GetValue(dmPath);
            return (consistentValue.Value.ToString() == ((BinarySwitch)(BinarySwitch.On)).ToString());
        }
    }

    /// <summary>
    /// Plain mutable holder for a minimum and a maximum passed to SetRange; the constructor does
    /// not check their order.
    /// </summary>
    internal class RangeMinMaxValues
    {
        internal double rangeMin;
        internal double rangeMax;

        public RangeMinMaxValues(double rangeMin, double rangeMax)
        {
            this.rangeMin = rangeMin;
            this.rangeMax = rangeMax;
        }
    }
}
