/*
 * Runs TypePlugin.MigrateFunctionBlock on block WheelspeedOut#1 from SavedProject.xml in the test
 * output directory and checks the migrated XML: internal version, port names and ids, plug-in
 * section values, use cases, and references to the block in the other project sections. xUnit
 * builds a new class instance per test, so each test loads its own copy of the project and may
 * edit it before migrating. Values collects Element values by their Name attribute anywhere below
 * a node.
 */
using System;
using System.IO;
using System.Linq;
using torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using Xunit;

namespace WheelspeedOut.Tests
{
    // Job 6: MigrateFunctionBlock on the saved project that the start ships (a block at 1.0.0.0).
    public class MigrationTests
    {
        /// <summary>
        /// Loaded per test instance, so one test's edits and migration never reach another test.
        /// </summary>
        private readonly XmlSerializeNode project = XmlSerializeNode.Load(Path.Combine(AppContext.BaseDirectory, "SavedProject.xml"));

        /// <summary>
        /// Looked up again on each use, so it always reflects the current state of the project
        /// tree.
        /// </summary>
        private ICoreSerializeNode Block => project.GetNode("FunctionBlocks").GetNode("WheelspeedOut#1");

        [Fact]
        public void MigrateFunctionBlock_BringsA1000BlockTo1101ForLibraryVersion2()
        {
            new TypePlugin().MigrateFunctionBlock(2, Block);

            Assert.Equal("1.1.0.1", SerializationHelper.GetInternalVersion(Block));
            Assert.Equal(new[] { "WheelspeedOut_SigMultiOut", "WheelspeedOut_RefMultiOut" }, Values(Block.GetNode("SignalPorts"), "PortName"));
            Assert.Equal(new[] { "WheelspeedOut_SigMultiOut" }, Values(Block.GetNode("SignalPorts"), "IdOfSignalSignalPort"));
            ICoreSerializeNode pluginSection = Block.GetNode("ConfigParameters").GetNode("PluginSection");
            Assert.Equal("1", pluginSection.GetNode("LogicalSignals").GetNode("WheelspeedOut").GetElement("SortingValue").Value);
            Assert.Equal("Current", pluginSection.GetElement("SignalMode").Value);
            Assert.Contains("ReadOnly=\"False\"", pluginSection.ToString().Split('\n').Single(line => line.Contains("Umax")));
            Assert.Equal(new[] { "AvcOut_CurrentSink", "MultiOut_CurrentSink", "Common_CurrentEnhancement" }, Values(Block, "UseCase"));
            // To and From ids are gathered together in document order, then narrowed to those of
            // this block.
            Assert.Equal(new[] { "WheelspeedOut#1.WheelspeedOut_SigMultiOut", "WheelspeedOut#1.WheelspeedOut_RefMultiOut" }, Values(project.GetNode("SignalChainConfiguration"), "To", "From").Where(id => id.StartsWith("WheelspeedOut#1")));
            // Ids of the other block stay as they were, while this block's ids gain the MultiOut
            // segment.
            Assert.Equal(new[] { "WheelspeedOut#1/MultiOut/Wheelspeed", "Other#1/Wheelspeed" }, Values(project.GetNode("HwRessourceMapping"), "RequirementId"));
            Assert.Equal(new[] { "WheelspeedOut#1/MultiOut/Wheelspeed", "Other#1/Wheelspeed" }, Values(project.GetNode("MappedRequests"), "Id"));
            Assert.Equal(new[] { "Wheelspeed (Flexible Out 1)", "Wheelspeed" }, Values(project.GetNode("MappedRequests"), "SignalName"));
        }

        [Fact]
        public void MigrateFunctionBlock_LeavesIdsOfBlocksWhoseNamesHoldThisBlocksName()
        {
            // These ids hold the block's name inside them without starting with it; migration must
            // leave them unchanged.
            project.GetNode("HwRessourceMapping").GetNode("Mapping2").GetElement("RequirementId").Value = "MyWheelspeedOut#1/Wheelspeed";
            project.GetNode("MappedRequests").GetNode("Request2").GetElement("Id").Value = "Other#1/WheelspeedOut#1/Wheelspeed";

            new TypePlugin().MigrateFunctionBlock(2, Block);

            Assert.Equal(new[] { "WheelspeedOut#1/MultiOut/Wheelspeed", "MyWheelspeedOut#1/Wheelspeed" }, Values(project.GetNode("HwRessourceMapping"), "RequirementId"));
            Assert.Equal(new[] { "WheelspeedOut#1/MultiOut/Wheelspeed", "Other#1/WheelspeedOut#1/Wheelspeed" }, Values(project.GetNode("MappedRequests"), "Id"));
            Assert.Equal(new[] { "Wheelspeed (Flexible Out 1)", "Wheelspeed" }, Values(project.GetNode("MappedRequests"), "SignalName"));
        }

        [Fact]
        public void MigrateFunctionBlock_StartsFromTheVersionTheNodeHolds()
        {
            Block.GetElement("InternalVersion").Value = "1.0.1.0";

            new TypePlugin().MigrateFunctionBlock(2, Block);

            Assert.Equal("1.1.0.1", SerializationHelper.GetInternalVersion(Block));
            Assert.Equal(new[] { "Wheelspeed_SigMultiOut", "Wheelspeed_RefMultiOut" }, Values(Block.GetNode("SignalPorts"), "PortName"));
            Assert.Null(Block.GetNode("ConfigParameters").GetNode("PluginSection").GetNode("LogicalSignals"));
        }

        [Fact]
        public void MigrateFunctionBlock_Version4RaisesA1101BlockAndOtherVersionsLeaveIt()
        {
            Block.GetElement("InternalVersion").Value = "1.1.0.1";
            string saved = project.ToString();

            // Version 3 must leave the whole project text identical; version 4 then raises the
            // block to 1.1.0.2.
            new TypePlugin().MigrateFunctionBlock(3, Block);
            Assert.Equal(saved, project.ToString());

            new TypePlugin().MigrateFunctionBlock(4, Block);
            Assert.Equal("1.1.0.2", SerializationHelper.GetInternalVersion(Block));
            Assert.Equal(new[] { "Wheelspeed_Sig", "Wheelspeed_Ref" }, Values(Block.GetNode("SignalPorts"), "PortName"));
        }

        // The values of the elements of these names anywhere below the node, in document order.
        private static string[] Values(ICoreSerializeNode node, params string[] names)
        {
            // Matches every Element descendant whose Name attribute is one of the given names, so
            // several names give one combined list in document order.
            return ((XmlSerializeNode)node).Xml.Descendants("Element")
                .Where(element => names.Contains(element.Attribute("Name").Value))
                .Select(element => element.Value).ToArray();
        }
    }
}
