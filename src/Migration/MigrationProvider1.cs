/*
 * Brings a wheelspeed-out block's stored configuration to its next layout. MigrateItem adds a
 * LogicalSignals entry and a SignalMode parameter under ConfigParameters/PluginSection and makes
 * Umax writable. It renames the signal ports from Wheelspeed to WheelspeedOut and moves the signal
 * chain port IDs to the same new names. It then sets the equivalent circuit use cases and finally
 * stamps the version change through Finish.
 */
using System.Collections.Generic;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut.Migration
{
    /// <summary>Migrates from 1.0.0.0 to 1.0.1.0.</summary>
    [MigrationProvider("TypeAWheelspeedOut", 1, 5)]
    public class MigrationProvider1 : MigrationProviderBase<ICoreSerializeNode>
    {
        /// <summary>Constructor.</summary>
        /// <param name="migrator">Interface for migrating elements.</param>
        public MigrationProvider1(Migrator<ICoreSerializeNode> migrator)
            : base(migrator)
        {
        }

        /// <summary>Generates a <see cref="ICoreSerializeNode"/> with migrated values.</summary>
        /// <param name="item">An <see cref="ICoreSerializeNode"/>.</param>
        /// <returns>A migrated <see cref="ICoreSerializeNode"/>.</returns>
        public override ICoreSerializeNode MigrateItem(ICoreSerializeNode item)
        {
            ICoreSerializeNode configParametersNode = item.GetNode("ConfigParameters");
            ICoreSerializeNode pluginSectionNode = configParametersNode.GetNode("PluginSection");

            // add missing LogicalSignals entry
            AddLogicalSignal(pluginSectionNode);

            // add missing e-IF parameter
            AddMissingElIFParameter(pluginSectionNode);

            // Umax may be reconfigured
            pluginSectionNode.SetReadOnlyAttribute("Umax", "False");

            // modify signal port names
            ICoreSerializeNode signalPorts = item.GetNode("SignalPorts");
            // Each port is renamed before the signal chain IDs below are changed to the same new
            // names.
            foreach (ICoreSerializeNode signalPortNode in signalPorts.Nodes)
            {
                MigrateSignalPort(signalPortNode);
            }

            // adapt the port IDs in the signal chain configuration
            IList<string> channelList = new List<string>
                {
                    "AvcOut_CurrentSink",
                    "MultiOut_CurrentSink",
                    "Common_CurrentEnhancement",
                };
            // The chain IDs are changed to the names given to the ports above, so ports and chain
            // stay consistent: ".Wheelspeed_Sig" becomes ".WheelspeedOut_Sig".
            string blockName = item.GetInternalBlockName();
            item.ChangePortIdInSignalChainConfiguration(blockName, ".Wheelspeed_Sig", ".WheelspeedOut_Sig");
            item.ChangePortIdInSignalChainConfiguration(blockName, ".Wheelspeed_Ref", ".WheelspeedOut_Ref");
            // The node returned by SetEquivalentCircuitUseCases replaces item, so Finish runs on
            // that result rather than on the node passed in.
            item = item.SetEquivalentCircuitUseCases(channelList);

            return item.Finish("1.0.0.0", "1.0.1.0", "Wheelspeed Out");
        }

        private static string SignalName
        {
            get { return "WheelspeedOut"; }
        }

        private static void AddLogicalSignal(ICoreSerializeNode item)
        {
            ICoreSerializeNode logicalSignalsNode = item.Nodes.Create("LogicalSignals");
            // The GetNode check keeps the migration from adding a second WheelspeedOut entry when
            // one is already present under LogicalSignals.
            ICoreSerializeNode logicalSignalVoltageNode = logicalSignalsNode.GetNode(SignalName);
            if (logicalSignalVoltageNode == null)
            {
                logicalSignalVoltageNode = logicalSignalsNode.Nodes.Create(SignalName);
                ICoreSerializeElement valueElement = logicalSignalVoltageNode.Elements.Create("SortingValue");
                // A newly created entry gets SortingValue 1, marked read-only and enabled.
                valueElement.Value = 1;
                ICoreSerializeAttribute attributeHelper = valueElement.Attributes.Create("ReadOnly");
                attributeHelper.Value = "True";
                attributeHelper = valueElement.Attributes.Create("Enabled");
                attributeHelper.Value = "True";
            }
        }

        private static void AddMissingElIFParameter(ICoreSerializeNode subnode)
        {
            // The new SignalMode element starts as Current, with ReadOnly and Enabled both set to
            // "False".
            ICoreSerializeElement modeElement = subnode.Elements.Create("SignalMode");
            modeElement.Value = "Current";
            ICoreSerializeAttribute attributeHelper = modeElement.Attributes.Create("ReadOnly");
            attributeHelper.Value = "False";
            attributeHelper = modeElement.Attributes.Create("Enabled");
            attributeHelper.Value = "False";
        }

        private static void MigrateSignalPort(ICoreSerializeNode signalPortNode)
        {
            ICoreSerializeNode portReadOnlyParametersNode = signalPortNode.GetNode("PortReadOnlyParameters");
            ICoreSerializeElement portNameElement = portReadOnlyParametersNode.GetElement("PortName");

            string portName = portNameElement.Value.ToString();
            // PortName always gets the renamed value, and IdOfSignalSignalPort gets the same value
            // when it is present.
            string newName = GetNewName(portName);

            portNameElement.Value = newName;

            // search for an element with the name IdOfSignalSignalPort and change it if it exists
            portNameElement = portReadOnlyParametersNode.GetElement("IdOfSignalSignalPort");
            if (portNameElement != null)
                portNameElement.Value = newName;
        }

        private static string GetNewName(string oldName)
        {
            // Replace changes every occurrence, so "Wheelspeed_Sig" gives "WheelspeedOut_Sig". An
            // already renamed "WheelspeedOut_Sig" would give "WheelspeedOutOut_Sig", so the input
            // must still use the old name.
            return oldName.Replace("Wheelspeed", SignalName);
        }
    }
}
