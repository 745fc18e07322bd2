/*
 * Test helpers that set up a WheelspeedOut block in the host's order: a new TypePlugin, a block of
 * its type named WheelspeedOut#1, the plug-in's structure added, then extensions connected unless
 * asked not to. Parameter and Port look values up by fixed path prefixes, and Build runs the
 * block's application builder and returns it.
 */
using torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.SignalChainGenerator;

namespace WheelspeedOut.Tests
{
    // The host's steps, as the start takes them, for a block of the plug-in's type.
    internal static class Host
    {
        internal const string NoiseEnablePath = @"Functions\WheelspeedOut\ConfigParameters\PluginSection\NoiseEnable";
        internal const string NoiseAmplitudePath = @"Functions\WheelspeedOut\InnerPorts\NoiseAmplitude";

        /// <summary>
        /// With connect false the block keeps its structure but gets no extensions.
        /// </summary>
        internal static FunctionBlock NewBlock(bool connect = true)
        {
            var plugin = new TypePlugin();
            var block = new FunctionBlock(new FunctionBlockType(plugin), "WheelspeedOut#1");
            plugin.AddBlockStructure(block);
            if (connect)
            {
                plugin.ConnectBlockToExtensions(block);
            }

            return block;
        }

        internal static DataModelNode Parameter(FunctionBlock block, string name)
        {
            return block.GetValue(@"ConfigParameters\PluginSection\" + name);
        }

        internal static FunctionSignal Port(FunctionBlock block, string name)
        {
            return (FunctionSignal)block.GetValue(@"Functions\WheelspeedOut\InnerPorts\" + name);
        }

        internal static SignalChainBuilder Build(FunctionBlock block)
        {
            // The builder is the block root's ApplicationID; that same instance is returned so
            // tests can read what Build wrote into it.
            SignalChainBuilder generator = block.Parent.FuncLibRoot.ApplicationID;
            generator.Build();
            return generator;
        }
    }
}
