/*
 * Describes the SmartHil wheel-speed output function block type to the plugin host. TypePlugin
 * builds the block structure: a WheelspeedOut function with a Speed input, an 8-wide Data input
 * and default configuration values. It then attaches a BlockExtension and sets ranges, units and
 * change handlers on the configuration parameters. Every numeric limit comes from properties of
 * the hardware channel type, scaled by ChannelDoublingFactor and by the interface's current
 * enhancement factor. The handlers recompute these limits, or add and remove a NoiseAmplitude
 * port, when Imax, NoiseEnable or ChannelType passes its check. BaseStrings and Param hold the
 * data-model path fragments and parameter keys.
 */
using cd = torneTec.HostCoreServer.HwResourceManagement;
using el = torneTec.HostCoreServer.IOFunctionLibrary.HilSystem;

using ioh = torneTec.HostCoreServer.IOFunctionLibrary.HilSystem.HwLibAccess;
using pl = torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut
{
    using System.Collections.Generic;
    using System.Diagnostics;

    using torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut.Migration;
    using torneTec.HostCoreServer.PluginIOFunctionLibrary;
    using pl = PluginIOFunctionLibrary;

    /// <summary>
    /// The attribute ties the plugin to function block type TypeAWheelspeedOut on system SmartHil;
    /// the constructor reads it back through AssemblyLoader to fill the type id and resource list.
    /// </summary>
    [FuncLibPlugin(FunctionBlockType = new[] { "TypeAWheelspeedOut" }, System = new[] { "SmartHil" }, FunctionLibraryVersion = "1.1")]
    [DebuggerDisplay("TypePlugin: {TypeId.typeName} {TypeId.pluginVersion}")]
    public class TypePlugin : IFunctionBlockTypePlugin, IFunctionBlockMigrator
    {
        // Shared by every instance and multiplied into every current range below, so a change here
        // rescales the current limits of all blocks of this type.
        internal static double ChannelDoublingFactor = 1;

        // Resolves a channel type name to its hardware description; all the limit helpers below go
        // through this lookup.
        internal static cd.ChannelType getChannelType(string ct)
        {
            return ioh.GetChannelType(ct);
        }

        // Each limit helper reads one property of the channel type and casts it to double, so the
        // stored property has to hold a double value.
        internal static double CURRENT_MIN(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.CurrentSink_IMin);
        }

        internal static double CURRENT_MAX(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.CurrentSink_IMax);
        }

        internal static double NOISE_MAX(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.Noise_Current_Max);
        }

        // Ten times the channel's maximum sink current, scaled by ChannelDoublingFactor: with a
        // CURRENT_MAX of 0.02 A and a factor of 1 this gives 0.2 A.
        internal static double CURRENT_BOARD_MAX(string ct)
        {
            return 10 * CURRENT_MAX(ct) * ChannelDoublingFactor;
        }

        internal static double SPEED_MIN(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.WheelSpeedOut_SpeedMin);
        }

        internal static double SPEED_MAX(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.WheelSpeedOut_SpeedMax);
        }

        internal static double PULSEWIDTH_MIN(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.WheelSpeedOut_PulseWidthMin);
        }

        internal static double PULSEWIDTH_MAX(string ct)
        {
            return (double)getChannelType(ct).GetPropertyValue(el.PropertyKeys.WheelSpeedOut_PulseWidthMax);
        }

        // Reported to the host as the plugin version in TypeId.
        private const string internalPluginVersion = "1.1.0.2";

        // Filled once in the constructor from the attribute's Domains and exposed through
        // ResourceFileNames.
        protected ICollection<string> resourceFileNames = new List<string>();

        private IPluginFunctionBlockType parent;

        // Filled only in the constructor: type name, the attribute's first system id and the
        // internal version.
        private readonly PluginBlockTypeInfo typeId;

        // Template for the block's electrical interface. AddBlockStructure and
        // ConnectBlockToExtensions each create an instance from it for the given block, and
        // several properties pass through to it.
        protected readonly el.AnalogOutput.AnalogOutputType eInterfaceType;

        private WheelSpeedMigrator migrator;

        // Reads this class's own FuncLibPlugin attribute, so the attribute has to be present on
        // the type.
        public TypePlugin()
        {
            var funcLibAttribute = AssemblyLoader.GetAttributeForObject<FuncLibPluginAttribute>(this);

            typeId.typeName = "SmartHil_WheelspeedOut";
            // Takes only the first system id; an empty SystemIds array would throw
            // IndexOutOfRangeException here.
            typeId.system = funcLibAttribute.SystemIds[0];
            typeId.pluginVersion = internalPluginVersion;

            for (int i = 0; i < funcLibAttribute.Domains.Length; i++)
            {
                resourceFileNames.Add(funcLibAttribute.Domains[i]);
            }

            // The interface accepts LVTTL and differential analog physical layers and only the
            // MultiOut channel type.
            eInterfaceType =
                new el.AnalogOutput.AnalogOutputType
                    {
                        SupportedPhysicalLayers =
                            PhysicalLayer.Lvttl | PhysicalLayer.AnalogDifferential,
                        SupportedChannelTypes = new[] { ChannelTypeNames.MultiOut }
                    };
        }

        // Builds the static structure of a new block: the electrical interface, the WheelspeedOut
        // function with its two input signals, and the default configuration values. A null block
        // is rejected before anything is created.
        public void AddBlockStructure(IPluginFunctionBlock block)
        {
            if (block == null)
            {
                throw new System.ArgumentNullException("block");
            }

            var eInterface = eInterfaceType.CreateInstance(block);

            // The electrical interface gets one logical signal named WheelspeedOut; its channel
            // type then drives the Speed limits.
            eInterface.InitLogicalSignals(new[] { BaseStrings.SignalName });
            string channelType = eInterface.ChannelType;

            var function = block.AddNewFunction(FunctionName.WheelspeedOut, 0);

            // Speed is a float input measured in pitches per second. Its range is the channel
            // type's speed minimum and maximum, and its last argument is 1; Data below gets 2 and
            // the optional NoiseAmplitude gets 3.
            var signal = function.AddNewFunctionSignal(
                FunctionSignalName.Speed,
                SignalFlowDirection.Input,
                "dsfloat",
                0.0d,
                0.0d,
                SPEED_MIN(channelType),
                SPEED_MAX(channelType),
                "Pitches/s",
                1);
            // Must follow AddNewFunctionSignal, because it works on the signal just created.
            signal.ManagePortConfigurationParams();

            // Two 8-byte arrays serve as the min and max values of the 8-wide UInt8 Data signal.
            // Each element starts at zero, while the scalar limits passed with them are 0 and 255.
            var minValue = new byte[8];
            var maxValue = new byte[8];

            signal = function.AddNewFunctionSignal(
                FunctionSignalName.Data,
                SignalFlowDirection.Input,
                "UInt8",
                minValue,
                maxValue,
                0,
                byte.MaxValue,
                string.Empty,
                2);
            // The width is set after creation, before the port configuration is managed, so that
            // the port is configured for 8 elements.
            signal.Width = 8;
            signal.ManagePortConfigurationParams();

            // The defaults are written last, once the WheelspeedOut function exists, because
            // NoiseEnable is stored on that function.
            AddBlockConfigParameters(block, function);
        }

        // Runs after the structure exists: it stores a fresh BlockExtension holding a new
        // interface instance, then attaches ranges and handlers. Everything later reads the
        // channel type and enhancement factor through that extension, so it has to be set before
        // AttachChecks.
        public void ConnectBlockToExtensions(IPluginFunctionBlock block)
        {
            if (block == null)
            {
                throw new System.ArgumentNullException("block");
            }

            var eInterface = eInterfaceType.CreateInstance(block);

            block.Extension = new BlockExtension(block, eInterface);

            AttachChecks(block, eInterface.ChannelType);
        }

        public string Description
        {
            get
            {
                return "WheelspeedOut block description...";
            }
        }

        public string LayoutFileName
        {
            get
            {
                // Points to the layout embedded as a resource in this plugin's assembly.
                return
                    "embedded://torneTec.Hcs.IOFcnLib.Plugin.TypeA.WheelspeedOut:torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut.Properties.WheelspeedOut.layout";
            }
        }

        public ICollection<string> ResourceFileNames
        {
            get
            {
                return resourceFileNames;
            }
        }

        public IPluginFunctionBlockType Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        public string ParentFolderFileName
        {
            get
            {
                return "TypeAPositionSensorSimulationFTF.xml";
            }
        }

        public PluginBlockTypeInfo TypeId
        {
            get
            {
                return typeId;
            }
        }

        // The host's resource type manager, physical layers and signal directions all come
        // straight from the interface template.
        public pl.IResourceTypeManager ResourceTypeManager
        {
            get
            {
                return eInterfaceType.ResourceTypeManager;
            }
        }

        public pl.PhysicalLayer SupportedPhysicalLayers
        {
            get
            {
                return eInterfaceType.SupportedPhysicalLayers;
            }
        }

        public void RefreshAbstractRequirements(IPluginFunctionBlock block)
        {
        }

        public ICollection<SignalFlowDirection> SupportedPhysicalSignalDirection
        {
            get
            {
                return eInterfaceType.SupportedPhysicalSignalDirection;
            }
        }

        // Writes the default values of a new block. NoiseEnable goes on the function and the rest
        // go on the block, which is where AttachChecks later looks them up.
        private static void AddBlockConfigParameters(IPluginBlockStructureElement block, IPluginFunction function)
        {
            function.AddOrSetConfigParameter(Param.NoiseEnable, BinarySwitch.Off.ToString());

            // Defaults in amperes: 7 mA quiescent, 14 mA data pulse and 25 mA speed pulse. Both
            // pulse widths default to 25 µs, and standstill detection to 0.15 pitches/s.
            block.AddOrSetConfigParameter(Param.QuiescentCurrent, 7.0E-3);
            block.AddOrSetConfigParameter(Param.DataPulseCurrent, 14.0E-3);
            block.AddOrSetConfigParameter(Param.SpeedPulseCurrent, 25.0E-3);
            block.AddOrSetConfigParameter(Param.PulseWidthSpeed, 2.5E-5);
            block.AddOrSetConfigParameter(Param.PulseWidthData, 2.5E-5);
            block.AddOrSetConfigParameter(Param.StandstillDetectionSpeed, 0.15);
            block.AddOrSetConfigParameter(Param.StandstillBehaviour, StandstillBehaviour.PitchSynchronousTransmission.ToString());

            // A block that is not an IPluginFunctionBlock reaches SetEquivalentCircuitInfo as
            // null.
            SetEquivalentCircuitInfo(block as IPluginFunctionBlock);
        }

        // Passes the two equivalent-circuit port names, the MultiOut current sink and the common
        // current enhancement, to the block.
        private static void SetEquivalentCircuitInfo(IPluginFunctionBlock block)
        {
            IList<string> ciPortNameList = new List<string>();

            ciPortNameList.Add("MultiOut_CurrentSink");
            ciPortNameList.Add("Common_CurrentEnhancement");

            block.SetEquivalentCircuitInfo(ciPortNameList);
        }

        // Sets ranges, units and change handlers on an existing block's parameters for the given
        // channel type. It reads the BlockExtension, so ConnectBlockToExtensions has to have set
        // it first.
        internal static void AttachChecks(IPluginFunctionBlock block, string channelType)
        {
            IPluginBlockStructureElement signal = block.GetSubElement(FunctionName.WheelspeedOut);
            var noiseEnableParameter = signal.GetConfigParameter(PluginParam.NoiseEnable);

            // Noise can be switched on only for MultiOut channels; any other channel type limits
            // NoiseEnable to Off.
            if (channelType == ChannelTypeNames.MultiOut)
            {
                noiseEnableParameter.Range = EnumOperator.GetStringItemRange<BinarySwitch>();
            }
            else
            {
                noiseEnableParameter.Range = new ItemRange<string>(BinarySwitch.Off.ToString());
            }

            // Switching noise adds or removes the NoiseAmplitude port through this handler.
            noiseEnableParameter.ActionEvent +=
                UpdateNoiseEnableDependencies;
            noiseEnableParameter.ReadOnly = false;

            var currentSinkParameter = block.GetConfigParameter(PluginParam.Imax);

            // IMax
            double Imax = (double)currentSinkParameter.Value;
            currentSinkParameter.Unit = "A";
            // A checked Imax change recomputes the current ranges and the noise amplitude range.
            currentSinkParameter.ActionEvent += UpdateImaxDependencies_ValueChecked;

            // PulseWidth
            var pulseWidthSpeed = block.GetConfigParameter(PluginParam.PulseWidthSpeed);
            // Both pulse widths are limited, bounds included, to the channel type's pulse width
            // limits, in seconds.
            pulseWidthSpeed.Range =
            new MinMaxRange<double>(PULSEWIDTH_MIN(channelType), PULSEWIDTH_MAX(channelType), true, true);
            pulseWidthSpeed.Unit = "s";

            var pulseWidthData = block.GetConfigParameter(PluginParam.PulseWidthData);
            pulseWidthData.Range =
            new MinMaxRange<double>(PULSEWIDTH_MIN(channelType), PULSEWIDTH_MAX(channelType), true, true);
            pulseWidthData.Unit = "s";

            var standstillBehaviour = block.GetConfigParameter(PluginParam.StandstillBehaviour);
            standstillBehaviour.Range = EnumOperator.GetStringItemRange<StandstillBehaviour>();

            // The standstill detection speed shares its limits and unit with the Speed signal.
            var standstillDetectionSpeed = block.GetConfigParameter(PluginParam.StandstillDetectionSpeed);
            standstillDetectionSpeed.Range =
            new MinMaxRange<double>(SPEED_MIN(channelType), SPEED_MAX(channelType), true, true);
            standstillDetectionSpeed.Unit = "Pitches/s";

            // This parameter is looked up by the literal key "ChannelType"; a checked change
            // triggers ChannelTypeUpdated.
            var channelType_DM = block.GetConfigParameter("ChannelType");
            channelType_DM.ActionEvent += ChannelTypeUpdated;

            // The enhancement factor scales all three current limits. For example, a CURRENT_MAX
            // of 0.03 A, a doubling factor of 1 and an enhancement factor of 2 give an upper bound
            // of 0.06 A.
            int currentEnhancementFactor =
                ((BlockExtension)block.Extension).eInterface.GetCurrentEnhancementFactor();

            // The quiescent, data pulse and speed pulse currents share the same inclusive range.
            // The two update handlers rebuild it the same way.
            var iSource_NonStandStill = block.GetConfigParameter(PluginParam.QuiescentCurrent);
            iSource_NonStandStill.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);
            iSource_NonStandStill.Unit = "A";

            var iSource_Data = block.GetConfigParameter(PluginParam.DataPulseCurrent);
            iSource_Data.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);
            iSource_Data.Unit = "A";

            var iSource_Speed = block.GetConfigParameter(PluginParam.SpeedPulseCurrent);
            iSource_Speed.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);
            iSource_Speed.Unit = "A";

            // The user min and max of the Data signal are disabled, so only the fixed 0 to 255
            // limits apply to it.
            DataModelHelper.SetValueEnabled(
                block.MainBlock.RootNode,
                FunctionSignalUserMinValuePath.Data,
                false);

            DataModelHelper.SetValueEnabled(
                block.MainBlock.RootNode,
                FunctionSignalUserMaxValuePath.Data,
                false);

            // The noise amplitude range is set now only if NoiseEnable is enabled in the data
            // model and the channel is MultiOut.
            var fparent = (IConsistentNode)iSource_Speed.Root;
            if (Helper.IsDataModelNodeEnabled(fparent, ConfigParam.NoiseEnable)
                && channelType == ChannelTypeNames.MultiOut)
            {
                SetNoiseAmplitudePortRange(fparent, block.Extension as BlockExtension);
            }
        }

        // Created on first use and then reused by this plugin instance.
        internal
        WheelSpeedMigrator Migrator
        {
            get
            {
                if (migrator == null)
                {
                    migrator = new WheelSpeedMigrator();
                }

                return migrator;
            }
        }

        // Picks a migration item by the function library version the block was saved with: 2 uses
        // item 10, 4 uses item 11, and any other version leaves the node unchanged.
        public void MigrateFunctionBlock(
            int funcLibVersion,
            ICoreSerializeNode functionBlockNode)
        {

            switch (funcLibVersion)
            {
                case 2:
                    {
                        Migrator.MigrateItem(10, functionBlockNode);
                        break;
                    }

                case 4:
                    {
                        Migrator.MigrateItem(11, functionBlockNode);
                        break;
                    }

                default:
                    {
                        break;
                    }
            }
        }

        // Handles Imax events, but only when the sender is a working value, the event reports a
        // passed level-2 check, and the root is a working node; otherwise it returns without
        // changes. It assumes the block has a BlockExtension.
        [DataModelActions.ActionAttribute(DataModelActions.ActionTarget.NotifySkippedProxyItemEventArgs)]
        private static void UpdateImaxDependencies_ValueChecked(
        object sender,
        DataModelActions.ActionEventArgs e)
        {

            var valueChanged = sender as IWorkingValue;
            if (valueChanged == null)
            {
                return;
            }

            var valueCheckedEventArgs = e as DataModelActions.Level2CheckPassedActionEventArgs;
            if (valueCheckedEventArgs == null)
            {
                return;
            }

            var root = valueChanged.Root as IWorkingNode;
            if (root == null)
            {
                return;
            }

            pl.IPluginFunctionBlock fblock = DataModelHelper.GetFunctionBlock(root);

            var extension = fblock.Extension as BlockExtension;

            // The noise amplitude range is refreshed here only while NoiseEnable is enabled in the
            // data model; unlike AttachChecks, the channel type is not tested.
            if (Helper.IsDataModelNodeEnabled(root, ConfigParam.NoiseEnable))
            {
                SetNoiseAmplitudePortRange(root, extension);
            }

            // The factor and channel type are read from the interface again, so the new ranges
            // reflect its current state.
            int currentEnhancementFactor =
                extension.eInterface.GetCurrentEnhancementFactor();
            string channelType = extension.eInterface.ChannelType;

            var iSource_Quiescent = root.GetValue(ConfigParam.QuiescentCurrent);
            iSource_Quiescent.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);

            var iSource_Data = root.GetValue(ConfigParam.DataPulseCurrent);
            iSource_Data.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);

            var iSource_Speed = root.GetValue(ConfigParam.SpeedPulseCurrent);
            iSource_Speed.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);

            // Called after the ranges are set, so the working structure picks up the new limits.
            DataModelHelper.UpdateWorkingStructure(valueChanged);
        }

        // Turns the NoiseAmplitude port on or off after a checked NoiseEnable change. The value is
        // compared as text, so anything other than the On or Off strings changes no port, though
        // the structure is still updated.
        [DataModelActions.ActionAttribute(DataModelActions.ActionTarget.NotifySkippedProxyItemEventArgs)]
        private static void UpdateNoiseEnableDependencies(
        object sender,
        DataModelActions.ActionEventArgs e)
        {

            var valueChanged = sender as IWorkingValue;
            if (valueChanged == null)
            {
                return;
            }

            var valueCheckedEventArgs = e as DataModelActions.Level2CheckPassedActionEventArgs;
            if (valueCheckedEventArgs == null)
            {
                return;
            }

            IWorkingNode valueRoot = (IWorkingNode)valueChanged.Root;
            pl.IPluginFunctionBlock fblock = DataModelHelper.GetFunctionBlock(valueRoot);
            string parameterValue = valueChanged.Value.ToString();

            if (parameterValue == BinarySwitch.On.ToString())
            {
                AddNoiseAmplitudeFunctionPortToProxy(fblock);
            }

            if (parameterValue == BinarySwitch.Off.ToString())
            {
                DeleteNoiseAmplitudeFunctionPortFromProxy(fblock);
            }

            DataModelHelper.UpdateWorkingStructure(valueChanged);
        }

        // The port goes into the block's proxy manager, not the main structure. Its signal range
        // runs from 0 to the channel's noise maximum, and its last argument is 3.
        private static void AddNoiseAmplitudeFunctionPortToProxy(
        pl.IPluginFunctionBlock block)
        {
            pl.IPluginFunction function =
            (pl.IPluginFunction)((pl.IPluginBlockStructureElement)block).GetSubElement(FunctionName.WheelspeedOut);

            string channelType = ((BlockExtension)block.Extension).eInterface.ChannelType;

            var signal = function.AddToProxyNewFunctionSignal(
                block.ProxyManager,
                FunctionSignalName.NoiseAmplitude,
                SignalFlowDirection.Input,
                "dsfloat",
                0.0d,
                0.0d,
                0.0d,
                NOISE_MAX(channelType),
                "A",
                3);
            // The port configuration is managed through the main block's proxy manager, which may
            // differ from the block's own.
            signal.ManagePortConfigurationParams(((pl.IPluginBlockStructureElement)block).MainBlock.ProxyManager);

            // The amplitude range is then set on a working node from the proxy. Its upper bound
            // includes the enhancement factor, so with a NOISE_MAX of 0.01 A and a factor of 2 it
            // becomes 0.02 A.
            SetNoiseAmplitudePortRange((IWorkingNode)block.ProxyManager.CreateWorking(), block.Extension as BlockExtension);
        }

        // Removes the NoiseAmplitude signal from the same proxy manager that
        // AddNoiseAmplitudeFunctionPortToProxy used.
        private static void DeleteNoiseAmplitudeFunctionPortFromProxy(
        pl.IPluginFunctionBlock block)
        {
            pl.IPluginFunction function =
            (pl.IPluginFunction)((pl.IPluginBlockStructureElement)block).GetSubElement(FunctionName.WheelspeedOut);

            function.DeleteFromProxyFunctionSignal(
                block.ProxyManager,
                FunctionSignalName.NoiseAmplitude);
        }

        // Sets the NoiseAmplitude range from 0 to the enhancement factor times the channel's noise
        // maximum. The working-node variant serves the change handlers and the proxy path.
        internal static void SetNoiseAmplitudePortRange(IWorkingNode root, BlockExtension extension)
        {
            int currentEnhancementFactor = extension.eInterface.GetCurrentEnhancementFactor();
            var RangeMinMaxValuesNoiseAmplitude = new RangeMinMaxValues(
                0.0d,
                currentEnhancementFactor * NOISE_MAX(extension.eInterface.ChannelType));
            Helper.SetRange(root, FunctionSignalPath.NoiseAmplitude, RangeMinMaxValuesNoiseAmplitude);
        }

        // Same range as the working-node variant, for the consistent node used while AttachChecks
        // runs.
        internal static void SetNoiseAmplitudePortRange(IConsistentNode root, BlockExtension extension)
        {
            int currentEnhancementFactor = extension.eInterface.GetCurrentEnhancementFactor();
            var RangeMinMaxValuesNoiseAmplitude = new RangeMinMaxValues(
                0.0d,
                currentEnhancementFactor * NOISE_MAX(extension.eInterface.ChannelType));
            Helper.SetRange(root, FunctionSignalPath.NoiseAmplitude, RangeMinMaxValuesNoiseAmplitude);
        }

        // After a checked ChannelType change, rebuilds the NoiseEnable choices and the three
        // current ranges from the interface's new state. It follows the same guard sequence as the
        // Imax handler but leaves the noise amplitude range untouched.
        [DataModelActions.ActionAttribute(DataModelActions.ActionTarget.NotifySkippedProxyItemEventArgs)]
        private static void ChannelTypeUpdated(
        object sender,
        DataModelActions.ActionEventArgs e)
        {

            var valueChanged = sender as IWorkingValue;
            if (valueChanged == null)
            {
                return;
            }

            var valueCheckedEventArgs = e as DataModelActions.Level2CheckPassedActionEventArgs;
            if (valueCheckedEventArgs == null)
            {
                return;
            }

            var root = valueChanged.Root as IWorkingNode;
            if (root == null)
            {
                return;
            }

            pl.IPluginFunctionBlock fblock = DataModelHelper.GetFunctionBlock(root);

            var extension = fblock.Extension as BlockExtension;

            int currentEnhancementFactor =
                extension.eInterface.GetCurrentEnhancementFactor();
            string channelType = extension.eInterface.ChannelType;

            var noiseEnableParameter = root.GetValue(ConfigParam.NoiseEnable);

            // Get channeltype from function block's electrical interface.
            if (channelType == ChannelTypeNames.MultiOut)
            {
                noiseEnableParameter.Range = EnumOperator.GetStringItemRange<BinarySwitch>();
            }
            else
            {
                noiseEnableParameter.Range = new ItemRange<string>(BinarySwitch.Off.ToString());
            }

            var iSource_Quiescent = root.GetValue(ConfigParam.QuiescentCurrent);
            iSource_Quiescent.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);

            var iSource_Data = root.GetValue(ConfigParam.DataPulseCurrent);
            iSource_Data.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);

            var iSource_Speed = root.GetValue(ConfigParam.SpeedPulseCurrent);
            iSource_Speed.Range = new MinMaxRange<double>(
                CURRENT_MIN(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                CURRENT_MAX(channelType) * ChannelDoublingFactor * currentEnhancementFactor,
                true,
                true);

            // Called after the ranges are set, so the working structure picks up the new limits.
            DataModelHelper.UpdateWorkingStructure(valueChanged);
        }
    }

    /// <summary>
    /// Backslash-separated path fragments inside the block's data model.
    /// </summary>
    internal struct BaseStrings
    {
        internal static string BlockConfigParamBase
        {
            get
            {
                return
                    "ConfigParameters\\";
            }
        }

        /// <summary>
        /// Composed from BlockConfigParamBase, giving "ConfigParameters\PluginSection\".
        /// </summary>
        internal static string ConfigParamBase
        {
            get
            {
                return
                    BlockConfigParamBase + "PluginSection\\";
            }
        }

        internal static string SignalName
        {
            get
            {
                return "WheelspeedOut";
            }
        }

        /// <summary>
        /// Composed from SignalName, giving "WheelspeedOut_Sig".
        /// </summary>
        internal static string SignalPortName
        {
            get
            {
                return SignalName + "_Sig";
            }
        }

        internal static string FunctionPortUserMinimumValuePath
        {
            get
            {
                return
                    BlockConfigParamBase +
                    "UserRange\\UserMinimumValue";
            }
        }

        internal static string FunctionPortUserMaximumValuePath
        {
            get
            {
                return
                    BlockConfigParamBase +
                    "UserRange\\UserMaximumValue";
            }
        }

        /// <summary>
        /// These two paths are literals, not built on BlockConfigParamBase, so changing that base
        /// does not move them.
        /// </summary>
        internal static string FunctionPortAbsoluteMinValuePath
        {
            get
            {
                return
                    "ConfigParameters\\AbsoluteMin";
            }
        }

        internal static string FunctionPortAbsoluteMaxValuePath
        {
            get
            {
                return
                    "ConfigParameters\\AbsoluteMax";
            }
        }
    }

    /// <summary>
    /// Names of the configuration parameters, plus helpers that build their full paths.
    /// </summary>
    internal struct Param
    {
        /// <summary>
        /// Prefixes a parameter name with the plugin section; Config adds "ConfigParameters\" in
        /// front of that.
        /// </summary>
        internal static string Plugin(string param)
        {
            return DataModelStrings.PluginSection + "\\" + param;
        }

        internal static string Config(string param)
        {
            return
                "ConfigParameters\\" + Plugin(param);
        }

        internal static string NoiseEnable
        {
            get
            {
                return "NoiseEnable";
            }
        }

        internal static string Imax
        {
            get
            {
                return "Imax";
            }
        }

        internal static string Umax
        {
            get
            {
                return "Umax";
            }
        }

        internal static string VoltagePolarity
        {
            get
            {
                return "VoltagePolarity";
            }
        }

        internal static string PulseWidthSpeed
        {
            get
            {
                return "PulseWidthSpeed";
            }
        }

        internal static string PulseWidthData
        {
            get
            {
                return "PulseWidthData";
            }
        }

        internal static string StandstillDetectionSpeed
        {
            get
            {
                return "StandstillDetectionSpeed";
            }
        }

        /// <summary>
        /// The returned key is spelled "StandstillBehavior", without the u used in the property
        /// name.
        /// </summary>
        internal static string StandstillBehaviour
        {
            get
            {
                return "StandstillBehavior";
            }
        }

        internal static string QuiescentCurrent
        {
            get
            {
                return "QuiescentCurrent";
            }
        }

        internal static string DataPulseCurrent
        {
            get
            {
                return "DataPulseCurrent";
            }
        }

        internal static string SpeedPulseCurrent
        {
            get
            {
                return "SpeedPulseCurrent";
            }
        }
    }
}
