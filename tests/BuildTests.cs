/*
 * Checks the C++ driver code and metadata that building one WheelspeedOut function block writes
 * into the signal chain builder. Each test makes a fresh block with Host.NewBlock and may change
 * parameters, port links or resource mappings. It then calls Host.Build, which runs Build on the
 * block's application builder and hands that builder back. The test then inspects the builder's
 * imports, globals, keyed code sections, declarations, resource entries, descriptions and
 * messages. The last test skips building and drives the block's extension directly to check proxy
 * switching and unregistration.
 */
using System;
using System.Linq;
using torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.SignalChainGenerator;
using torneTec.HostCoreServer.SystemConfiguration;
using Xunit;

namespace WheelspeedOut.Tests
{
    // Job 5: a build writes the block's driver code through the signal chain generator.
    public class BuildTests
    {
        /// <summary>
        /// Keys of the code sections the builder fills; the default block yields exactly these
        /// four, in this order.
        /// </summary>
        private const string PreRtosInit = "ApSimEngineOnInitIoPreRtosInit";
        private const string OneTimeInit = "ApSimEngineOnInitIoPostRtosInit";
        private const string StartIo = "ApSimEngineOnStartIo";
        private const string RunTimeInit = "ApSimEngineRunTimeInit";

        [Fact]
        public void Build_WritesTheDriverCodeOfADefaultBlock()
        {
            // A default block is connected to its extensions, has no linked ports and no mapped
            // resources, so each later test's difference from these assertions comes from its own
            // edits.
            SignalChainBuilder generator = Host.Build(Host.NewBlock());

            Assert.Equal(new[] { "DsIoFuncWheelspeedOut.h" }, generator.Imports);
            // Only the first of the nine globals is pinned down; the rest are counted.
            Assert.Equal(9, generator.GlobalVariables.Count);
            Assert.Equal("DsCIoFuncWheelspeedOut * pWheelspeedOut_1;", generator.GlobalVariables[0]);
            // Keys are compared as an ordered sequence, so a section written earlier or later also
            // fails; ApSimEngineOnStopIo is absent here, unlike in the modes test where
            // termination output is on.
            Assert.Equal(new[] { PreRtosInit, OneTimeInit, StartIo, RunTimeInit }, generator.Code.Keys);
            Assert.Equal("pWheelspeedOut_1 = DsCIoFuncWheelspeedOut::create(ErrorList, pApplication);\n", generator.Code[PreRtosInit]);
            string oneTimeInit = generator.Code[OneTimeInit];
            // One-time init is checked at its start, at a few inner lines and at its end, which
            // keeps the test independent of the order of the lines in between.
            Assert.StartsWith("WheelspeedOut_1_VoltagePolarity = DsNIoFuncWheelspeedOut::VoltagePolarity::Positive;\n", oneTimeInit);
            Assert.Contains("WheelspeedOut_1_StandstillBehavior = DsNIoFuncWheelspeedOut::StandstillBehavior::PitchSynchronousTransmission;\n", oneTimeInit);
            Assert.Contains("WheelspeedOut_1_ILow = 0.007;\n", oneTimeInit);
            Assert.Contains("pWheelspeedOut_1->setData(ErrorList, 0LLU);\n", oneTimeInit);
            Assert.Contains("pWheelspeedOut_1->bindIoChannel(ErrorList, DsCIoChannel::getInstance(ErrorList, WHEELSPEEDOUT_1_CHANNEL_1), DsNIoFuncWheelspeedOut::LogicalChannel::Default, DsNIoFuncWheelspeedOut::ChannelProperties::Role::Master | DsNIoFuncWheelspeedOut::ChannelProperties::Enhancement::None);\n", oneTimeInit);
            Assert.EndsWith(
                "pWheelspeedOut_1->setNoiseGeneration(ErrorList, DsNIoFuncWheelspeedOut::NoiseGeneration::Off);\n"
                + "pWheelspeedOut_1->setFuseTripLevel(ErrorList, DsNIoFuncWheelspeedOut::LogicalChannel::Default, 0.05);\n"
                + "pWheelspeedOut_1->setName(ErrorList, \"WheelspeedOut#1\");\n",
                oneTimeInit);
            // User range checking is off by default, so no min/max lines are written; the modes
            // test turns it on and expects them.
            Assert.DoesNotContain("setSpeedMin", oneTimeInit);
            // With nothing mapped there is one channel define, and its resource entry keeps a {0}
            // slot where the mapped test gets concrete coordinates such as 0,3,1.
            Assert.Equal("#define WHEELSPEEDOUT_1_CHANNEL_1 DS_IO_MAP(g_ResourceMap, 0)", Assert.Single(generator.Declarations));
            Assert.Equal("DS_IO_CH(0,{0},0)", Assert.Single(generator.ResourceEntries));
            // Splitting on '\n' with RemoveEmptyEntries drops the empty piece after the trailing
            // newline, so this counts the eight written lines exactly.
            Assert.Equal(8, generator.Code[StartIo].Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Equal("pWheelspeedOut_1->setSpeed(ErrorList, 0);\npWheelspeedOut_1->setData(ErrorList, 0LLU);\n", generator.Code[RunTimeInit]);
            // The index filter keeps descriptions 0, 1 and 5; each prints as type, name, current
            // value in braces, then the allowed range.
            Assert.Equal(
                new[] { "UInt32 WheelspeedOut_1_VoltagePolarity = {0} in 0 .. 1", "UInt32 WheelspeedOut_1_StandstillBehavior = {1} in 1 .. 2", "dsfloat WheelspeedOut_1_ILow = {0.007} in 0 .. 0.05" },
                generator.Agent.Descriptions.Where((description, index) => index < 2 || index == 5).Select(description => description.ToString()));
            // No port is linked, so no variable descriptions are made; the linked-port test gets
            // two.
            Assert.Empty(generator.VariableDescriptions);
            // Both messages appear on the default block; the mapped test shows the first one gone
            // and the linked test shows the second one gone.
            Assert.Equal(new[] { "DriverInSimulationMode: WheelspeedOut#1", "InvalidTriggering: WheelspeedOut#1" }, generator.Messages.SubContainers.Select(message => message.ToString()));
            Assert.Equal(new[] { "dswheelspeedoutdrv" }, generator.ModuleLibraries);
        }

        [Fact]
        public void Build_LinkedPortsGetTheirModelPortTransferFunctions()
        {
            FunctionBlock block = Host.NewBlock();
            // A linked model port id becomes its own code-section key, whose code writes that
            // model variable to the driver.
            Host.Port(block, "Speed").LinkedPortIds.Add("Model/WheelSpeedFL");
            Host.Port(block, "Data").LinkedPortIds.Add("Model/WheelData");

            SignalChainBuilder generator = Host.Build(block);

            Assert.Equal("pWheelspeedOut_1->setSpeed(ErrorList, Model_WheelSpeedFL);\n", generator.Code["Model/WheelSpeedFL"]);
            // The Data port packs eight array elements into one ULong64, element i shifted by i*8
            // bits; for example element 1 lands in bits 8 to 15.
            Assert.Equal(
                "ULong64 output = 0LLU;for(int i = 0; i < 8; i++)\n{\n  output = output | (ULong64)((ULong64)(Model_WheelData[i]) << (i*8));\n}\npWheelspeedOut_1->setData(ErrorList, output);\n",
                generator.Code["Model/WheelData"]);
            // Speed is described as one dsfloat and Data as a ULong64 of width 8, in port order.
            Assert.Equal(new[] { ("dsfloat", 1), ("ULong64", 8) }, generator.VariableDescriptions.Select(port => (port.DataType, port.Width)));
            Assert.Equal("SmartHil_WheelspeedOut.WheelspeedOut#1.WheelspeedOut.Speed", generator.VariableDescriptions[0].PortId);
            Assert.DoesNotContain(generator.Messages.SubContainers, message => message.ToString().StartsWith("InvalidTriggering"));
            Assert.True(block.IsTARelevant);
        }

        [Fact]
        public void Build_NoiseEnableOnWritesTheNoiseAmplitudeLines()
        {
            FunctionBlock block = Host.NewBlock();
            // NoiseEnable is reached by its full path rather than through Host.Parameter, which
            // prefixes a different path.
            block.GetValue(Host.NoiseEnablePath).Edit("On");
            Host.Port(block, "Speed").LinkedPortIds.Add("Model/WheelSpeedFL");
            Host.Port(block, "NoiseAmplitude").LinkedPortIds.Add("Model/Noise");

            SignalChainBuilder generator = Host.Build(block);

            Assert.Contains("DsNIoFuncWheelspeedOut::NoiseGeneration::On", generator.Code[OneTimeInit]);
            // Once noise is on, run-time init also resets the noise amplitude to 0 after the speed
            // and data defaults.
            Assert.EndsWith("pWheelspeedOut_1->setNoiseAmplitude(ErrorList, 0);\n", generator.Code[RunTimeInit]);
            Assert.Equal("pWheelspeedOut_1->setNoiseAmplitude(ErrorList, Model_Noise);\n", generator.Code["Model/Noise"]);
        }

        [Fact]
        public void Build_ModesAddTerminationInitializationAndUserRangeCode()
        {
            FunctionBlock block = Host.NewBlock();
            block.GetValue(Host.NoiseEnablePath).Edit("On");
            // These mode parameters sit directly under ConfigParameters, not under PluginSection.
            block.GetValue(@"ConfigParameters\TerminationOutputMode").Edit("On");
            block.GetValue(@"ConfigParameters\InitializationMode").Edit("ApplyForFunctionPortsAfterStartFunctionLine");
            block.GetValue(@"ConfigParameters\UserRangeChecking").Edit("On");

            SignalChainBuilder generator = Host.Build(block);

            // The same port default lines form the whole stop section and the tail of the start
            // section.
            string portValues = "pWheelspeedOut_1->setSpeed(ErrorList, 0);\npWheelspeedOut_1->setData(ErrorList, 0LLU);\npWheelspeedOut_1->setNoiseAmplitude(ErrorList, 0);\n";
            Assert.Equal(portValues, generator.Code["ApSimEngineOnStopIo"]);
            Assert.EndsWith("WheelspeedOut_1_IHigh);\n" + portValues, generator.Code[StartIo]);
            // With range checking on, min/max pairs are written for Speed and for NoiseAmplitude.
            Assert.Contains(
                "pWheelspeedOut_1->setSpeedMin(ErrorList, 0);\npWheelspeedOut_1->setSpeedMax(ErrorList, 10000);\n"
                + "pWheelspeedOut_1->setNoiseAmplitudeMin(ErrorList, 0);\npWheelspeedOut_1->setNoiseAmplitudeMax(ErrorList, 0.02);\n",
                generator.Code[OneTimeInit]);
        }

        [Fact]
        public void Build_MappedParalleledChannelsAreBoundAsMasterAndSlave()
        {
            FunctionBlock block = Host.NewBlock();
            // Imax 0.08 reappears as the fuse trip level, which is 0.05 on the default block.
            Host.Parameter(block, "Imax").Edit(0.08);
            var requirements = block.HwRequirements.ConcreteRequirements.InternalTree.DeepAtoms;
            // Mapping the first two hardware requirements to two channels gives two resource
            // entries and two channel defines.
            block.ResourceManager.Map(requirements[0], "0,3,1");
            block.ResourceManager.Map(requirements[1], "0,3,2");

            SignalChainBuilder generator = Host.Build(block);

            Assert.Equal(new[] { "DS_IO_CH(0,3,1)", "DS_IO_CH(0,3,2)" }, generator.ResourceEntries);
            // The first channel is bound as Master and the second as Slave, both with Enhancement
            // Current where the default single channel has None.
            Assert.Contains("WHEELSPEEDOUT_1_CHANNEL_1), DsNIoFuncWheelspeedOut::LogicalChannel::Default, DsNIoFuncWheelspeedOut::ChannelProperties::Role::Master | DsNIoFuncWheelspeedOut::ChannelProperties::Enhancement::Current);", generator.Code[OneTimeInit]);
            Assert.Contains("WHEELSPEEDOUT_1_CHANNEL_2), DsNIoFuncWheelspeedOut::LogicalChannel::Default, DsNIoFuncWheelspeedOut::ChannelProperties::Role::Slave | DsNIoFuncWheelspeedOut::ChannelProperties::Enhancement::Current);", generator.Code[OneTimeInit]);
            Assert.Contains("setFuseTripLevel(ErrorList, DsNIoFuncWheelspeedOut::LogicalChannel::Default, 0.08);", generator.Code[OneTimeInit]);
            // Once the block is mapped, the simulation-mode message disappears and the signal port
            // no longer counts as connected with simulated resources.
            Assert.DoesNotContain(generator.Messages.SubContainers, message => message.ToString().StartsWith("DriverInSimulationMode"));
            Assert.False(((SignalPort)block.GetSignalPort("SmartHil_WheelspeedOut.WheelspeedOut#1.WheelspeedOut_SigMultiOut")).IsConnectedWithSimulatedResources);
            Assert.Null(block.ResourceTableIndices);
        }

        [Fact]
        public void Build_QuiescentStandstillIsExportedAsTwo()
        {
            FunctionBlock block = Host.NewBlock();
            // Edit must return null for the value Quiescent, or the test fails here.
            Assert.Null(Host.Parameter(block, "StandstillBehavior").Edit("Quiescent"));

            SignalChainBuilder generator = Host.Build(block);

            Assert.Contains("WheelspeedOut_1_StandstillBehavior = DsNIoFuncWheelspeedOut::StandstillBehavior::Quiescent;\n", generator.Code[OneTimeInit]);
            // Quiescent is exported as 2, the top of the 1 .. 2 range, where the default is 1.
            Assert.Equal("UInt32 WheelspeedOut_1_StandstillBehavior = {2} in 1 .. 2", generator.Agent.Descriptions[1].ToString());
        }

        [Fact]
        public void Extension_SwitchesProxyModeAndUnregistersOnDispose()
        {
            FunctionBlock block = Host.NewBlock();
            var extension = (BlockExtension)block.Extension;

            // The configuration status alone decides the proxy state, so switching back to
            // simulation setup clears it.
            extension.OnConfigurationStatusChanged(ConfigurationStatus.InitialENEXISToSimulatableMapping);
            Assert.True(extension.eInterface.IsProxy);
            extension.OnConfigurationStatusChanged(ConfigurationStatus.SimulationSetupPreparation);
            Assert.False(extension.eInterface.IsProxy);

            // After Dispose the builder's build and make participant lists are empty, so this
            // block was their only entry.
            extension.Dispose();
            Assert.Empty(block.Parent.FuncLibRoot.ApplicationID.BuildParticipants);
            Assert.Empty(block.Parent.FuncLibRoot.ApplicationID.MakeParticipants);
        }
    }
}
