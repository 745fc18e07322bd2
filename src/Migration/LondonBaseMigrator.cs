/*
 * Renames a block's signal ports, signal chain port IDs and hardware requirement IDs so that they
 * carry the MultiOut channel name. MigrateItem first appends the channel name to each port's
 * PortName. It then rewrites the Sig and Ref port IDs in the signal chain configuration. Last, it
 * walks the HwRessourceMapping and MappedRequests lists of the item's grandparent and changes only
 * entries whose Id begins with the block name and a slash. The constructor's block and signal
 * names decide which IDs match, while the channel name is fixed.
 */
using System.Linq;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut.Migration
{
    /// <summary>Support for london migrations.</summary>
    internal class LondonBaseMigrator
    {
        private readonly string blockName;
        private readonly string ChannelName = ChannelTypeNames.MultiOut;

        /// <summary>
        /// blockName is matched as an Id prefix and passed to the signal chain calls, while
        /// signalName builds the Sig and Ref port IDs.
        /// </summary>
        internal LondonBaseMigrator(string blockName, string signalName)
        {
            this.blockName = blockName;
            SignalName = signalName;
        }

        private string BlockName
        {
            get { return blockName; }
        }

        private string SignalName { get; set; }

        /// <summary>Generates a <see cref="ICoreSerializeNode"/> with migrated values.</summary>
        /// <param name="item">An <see cref="ICoreSerializeNode"/>.</param>
        /// <returns>A migrated <see cref="ICoreSerializeNode"/>.</returns>
        internal ICoreSerializeNode MigrateItem(ICoreSerializeNode item)
        {
            ICoreSerializeNode signalPorts = item.GetNode("SignalPorts");
            foreach (ICoreSerializeNode signalPortNode in signalPorts.Nodes)
            {
                MigrateSignalPort(signalPortNode);
            }

            ICoreSerializeNode instanceItem = item;
            string internalBlockName = BlockName;
            // The first and last format slots are empty in the old ID, so with signal name S this
            // yields ".S_Sig". The new ID below is the same text with the channel name appended.
            string oldSignalPortId = string.Format(".{0}{1}_{2}{3}", string.Empty, SignalName, "Sig", string.Empty);
            string newSignalPortId = string.Format(".{0}{1}_{2}{3}", string.Empty, SignalName, "Sig", ChannelName);
            instanceItem.ChangePortIdInSignalChainConfiguration(internalBlockName, oldSignalPortId, newSignalPortId);

            ICoreSerializeNode instanceItem2 = item;
            string blockName = BlockName;
            string oldSignalPortId2 = string.Format(".{0}{1}_{2}{3}", string.Empty, SignalName, "Ref", string.Empty);
            string newSignalPortId2 = string.Format(".{0}{1}_{2}{3}", string.Empty, SignalName, "Ref", ChannelName);
            instanceItem2.ChangePortIdInSignalChainConfiguration(blockName, oldSignalPortId2, newSignalPortId2);

            // The block properties sit two levels above the item, so the item needs both a parent
            // and a grandparent at this point.
            ICoreSerializeNode blockProperties = item.Parent.Parent;
            ICoreSerializeNode mappingNodes = blockProperties.GetNode("HwRessourceMapping");
            foreach (ICoreSerializeNode mappingNode in mappingNodes.Nodes)
            {
                ICoreSerializeElement requirementIdElement = mappingNode.GetElement("RequirementId");

                // An Id that starts with BlockName + "/" is this block's; entries of other blocks,
                // whose names may end with or hold this one, are left out.
                if (requirementIdElement.Value.ToString().StartsWith(BlockName + "/"))
                {
                    // The Id is first checked against this block's name, so a matching entry such
                    // as "Blk/A" gets the channel name inserted after "Blk".
                    string newId = ModifyId(requirementIdElement, ChannelName);
                    requirementIdElement.Value = newId;
                }
            }

            ICoreSerializeNode mappedNodes = blockProperties.GetNode("MappedRequests");
            foreach (ICoreSerializeNode mappedNode in mappedNodes.Nodes)
            {
                ICoreSerializeElement requirementIdElement = mappedNode.GetElement("Id");

                if (requirementIdElement.Value.ToString().StartsWith(BlockName + "/"))
                {
                    string newId = ModifyId(requirementIdElement, ChannelName);
                    requirementIdElement.Value = newId;
                    // A matched mapped request also gets its SignalName extended, so "Speed"
                    // becomes "Speed (Flexible Out 1)". Its Id gets the channel segment, as in the
                    // mapping loop above.
                    requirementIdElement = mappedNode.GetElement("SignalName");
                    newId = requirementIdElement.Value.ToString() + " (Flexible Out 1)";
                    requirementIdElement.Value = newId;
                }
            }

            return item;
        }

        private static void MigrateSignalPort(ICoreSerializeNode signalPortNode)
        {
            ICoreSerializeNode portReadOnlyParametersNode = signalPortNode.GetNode("PortReadOnlyParameters");
            ICoreSerializeElement portNameElement = portReadOnlyParametersNode.GetElement("PortName");

            string portName = portNameElement.Value.ToString();
            // The channel name is appended, not inserted, so port "X_Sig" becomes "X_Sig" followed
            // by the channel name. This matches the new signal chain IDs that MigrateItem builds.
            string newName = portName + ChannelTypeNames.MultiOut;

            portNameElement.Value = newName;

            // search for an element with the name IdOfSignalSignalPort and change it if it exists
            portNameElement = portReadOnlyParametersNode.GetElement("IdOfSignalSignalPort");
            // Only IdOfSignalSignalPort may be missing. When it exists, it is set to the same new
            // name, so both elements stay equal.
            if (portNameElement != null)
                portNameElement.Value = newName;
        }

        /// <summary>
        /// Inserts the channel name as the second path segment. With channel C, "Blk/A/B" splits
        /// into three parts and becomes "Blk/C/A/B", while a value with no slash, such as "Blk",
        /// becomes "Blk/C".
        /// </summary>
        private static string ModifyId(ICoreSerializeElement elem, string channelName)
        {
            string valueString = elem.Value.ToString();
            string[] ids = valueString.Split('/');

            string newRequirementId = ids[0] + "/" + channelName;
            for (int i = 1; i < ids.Length; i++)
            {
                newRequirementId = newRequirementId + "/" + ids[i];
            }

            return newRequirementId;
        }
    }
}
