/*
 * Tests that drive the wheelspeed-out plug-in through a test host. They cover the type identity
 * read from its attribute, the ports and default parameters of a new block, the ranges, units and
 * participant registration that connecting adds, and how edits to noise enable, Imax and channel
 * type reshape ports and ranges. Every test builds its own block with Host.NewBlock. Only the
 * structure test passes connect: false.
 */
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using Xunit;

namespace WheelspeedOut.Tests
{
    // Jobs 1 to 4: load the plug-in, add a block, connect it, edit its parameters.
    public class BlockTests
    {
        /// <summary>
        /// These three current parameters share one upper bound. The Imax tests expect 0.1 after
        /// Imax 0.08, and 0.15 after Imax 0.15 with channel type MultiOut.
        /// </summary>
        private static readonly string[] CurrentParameters = { "QuiescentCurrent", "DataPulseCurrent", "SpeedPulseCurrent" };

        [Fact]
        public void Load_ReadsTheTypeFromItsAttribute()
        {
            var plugin = new TypePlugin();

            Assert.Equal("SmartHil_WheelspeedOut", plugin.TypeId.typeName);
            Assert.Equal("SmartHil", plugin.TypeId.system);
            Assert.Equal("1.1.0.2", plugin.TypeId.pluginVersion);
            // The two flags combine to the value 3.
            Assert.Equal(PhysicalLayer.Lvttl | PhysicalLayer.AnalogDifferential, plugin.SupportedPhysicalLayers);
        }

        [Fact]
        public void AddBlockStructure_AddsThePortsAndTheDefaults()
        {
            FunctionBlock block = Host.NewBlock(connect: false);

            FunctionSignal speed = Host.Port(block, "Speed");
            var data = (FunctionSignal)block.GetFunctionPort("SmartHil_WheelspeedOut.WheelspeedOut#1.WheelspeedOut.Data");
            Assert.Equal(("dsfloat", "Pitches/s"), (speed.DataType, speed.Unit));
            Assert.Equal(("UInt8", 8), (data.DataType, data.Width));
            // The expected initial value is eight default bytes, one for each element of the
            // width-8 Data port.
            Assert.Equal(new byte[8], data.InitialValue);
            Assert.Equal("Off", block.GetValue(Host.NoiseEnablePath).Value);
            var defaults = new Dictionary<string, object>
            {
                ["QuiescentCurrent"] = 7.0E-3,
                ["DataPulseCurrent"] = 14.0E-3,
                ["SpeedPulseCurrent"] = 25.0E-3,
                ["PulseWidthSpeed"] = 2.5E-5,
                ["PulseWidthData"] = 2.5E-5,
                ["StandstillDetectionSpeed"] = 0.15,
                ["StandstillBehavior"] = "PitchSynchronousTransmission",
            };
            // Each value is compared as an object, so the doubles must match exactly.
            Assert.All(defaults, parameter => Assert.Equal(parameter.Value, Host.Parameter(block, parameter.Key).Value));
            // Assert.Equal compares the sequences in order, so the order of these names matters.
            Assert.Equal(new[] { "MultiOut_CurrentSink", "Common_CurrentEnhancement" }, block.EquivalentCircuitInfo);
        }

        [Fact]
        public void ConnectBlockToExtensions_AttachesRangesAndRegistersTheExtension()
        {
            FunctionBlock block = Host.NewBlock();

            DataModelNode quiescent = Host.Parameter(block, "QuiescentCurrent");
            // The cast fails the test if the range is not a MinMaxRange of double.
            var range = (MinMaxRange<double>)quiescent.Range;
            Assert.Equal((0.0, 0.05, "A"), (range.MinValue, range.MaxValue, quiescent.Unit));
            Assert.Equal(new[] { "Off", "On" }, ((ItemRange<string>)block.GetValue(Host.NoiseEnablePath).Range).Items);
            Assert.Equal(3, ((ItemRange<string>)Host.Parameter(block, "StandstillBehavior").Range).Items.Length);
            Assert.Equal("Pitches/s", Host.Parameter(block, "StandstillDetectionSpeed").Unit);
            // Only the Speed port keeps its user range editable; both user limits of Data are
            // disabled.
            Assert.False(Host.Port(block, "Data").GetValue(@"ConfigParameters\UserRange\UserMinimumValue").Enabled);
            Assert.False(Host.Port(block, "Data").GetValue(@"ConfigParameters\UserRange\UserMaximumValue").Enabled);
            Assert.True(Host.Port(block, "Speed").GetValue(@"ConfigParameters\UserRange\UserMaximumValue").Enabled);
            var generator = block.Parent.FuncLibRoot.ApplicationID;
            // Assert.Single fails unless exactly one participant is registered. Assert.Same then
            // requires that participant to be the block's own extension object.
            Assert.Same(block.Extension, Assert.Single(generator.BuildParticipants));
            Assert.Same(block.Extension, Assert.Single(generator.MakeParticipants));
        }

        [Fact]
        public void Edit_NoiseEnableOnAddsTheNoiseAmplitudePortAndOffRemovesIt()
        {
            FunctionBlock block = Host.NewBlock();
            DataModelNode noiseEnable = block.GetValue(Host.NoiseEnablePath);

            // Edit returns null when it accepts a value and a message when it rejects one.
            Assert.Null(noiseEnable.Edit("On"));
            Assert.Equal(0.02, block.GetValue(Host.NoiseAmplitudePath + @"\ConfigParameters\AbsoluteMax").Value);
            Assert.Equal("A", Host.Port(block, "NoiseAmplitude").Unit);

            Assert.Null(noiseEnable.Edit("Off"));
            // Once the noise amplitude port is removed, its path resolves to null.
            Assert.Null(block.GetValue(Host.NoiseAmplitudePath));
        }

        [Fact]
        public void Edit_OutOfRangeValueIsRejectedAndChangesNothing()
        {
            FunctionBlock block = Host.NewBlock();
            DataModelNode quiescent = Host.Parameter(block, "QuiescentCurrent");

            // The message formats the range as "min .. max" with invariant number formatting.
            Assert.Equal("0.06 is outside 0 .. 0.05", quiescent.Edit(0.06));
            // A rejected edit leaves the stored value unchanged.
            Assert.Equal(7.0E-3, quiescent.Value);
        }

        [Fact]
        public void Edit_ImaxPastTheChannelMaximumRaisesTheFactorAndWidensTheRanges()
        {
            FunctionBlock block = Host.NewBlock();
            block.GetValue(Host.NoiseEnablePath).Edit("On");

            // Imax 0.08 doubles both the current maxima (0.05 to 0.1) and the noise amplitude
            // maximum (0.02 to 0.04).
            Assert.Null(Host.Parameter(block, "Imax").Edit(0.08));

            Assert.All(CurrentParameters, name => Assert.Equal(0.1, ((MinMaxRange<double>)Host.Parameter(block, name).Range).MaxValue));
            Assert.Equal(0.04, block.GetValue(Host.NoiseAmplitudePath + @"\ConfigParameters\AbsoluteMax").Value);
            // 0.09 is accepted here only because the maximum was widened to 0.1.
            Assert.Null(Host.Parameter(block, "QuiescentCurrent").Edit(0.09));
        }

        [Fact]
        public void Edit_ChannelTypeRecomputesNoiseOptionsAndCurrentRanges()
        {
            FunctionBlock block = Host.NewBlock();
            DataModelNode noiseEnable = block.GetValue(Host.NoiseEnablePath);
            // The noise options and Imax are set through the properties, not Edit, so only the
            // channel type edit below can recompute them.
            noiseEnable.Range = new ItemRange<string>("Off");
            Host.Parameter(block, "Imax").Value = 0.15;

            Assert.Null(block.GetValue(@"ConfigParameters\ChannelType").Edit("MultiOut"));

            Assert.Equal(new[] { "Off", "On" }, ((ItemRange<string>)noiseEnable.Range).Items);
            // The maxima are compared to 12 decimal places, which allows floating-point rounding
            // around Imax 0.15.
            Assert.All(CurrentParameters, name => Assert.Equal(0.15, ((MinMaxRange<double>)Host.Parameter(block, name).Range).MaxValue, 12));
        }
    }
}
