// Stand-in for the host application's SDK: a block type and its blocks. A block is the root of
// its own data-model tree; its functions, function signals and signal ports are nodes in it.
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.HwResourceManagement;
using torneTec.HostCoreServer.SignalChainGenerator;

namespace torneTec.HostCoreServer.PluginIOFunctionLibrary
{
    public class FunctionLibraryRoot
    {
        public SignalChainBuilder ApplicationID { get; } = new SignalChainBuilder();
    }

    public class FunctionBlockType : IPluginFunctionBlockType
    {
        public FunctionBlockType(IFunctionBlockTypePlugin plugin)
        {
            Plugin = plugin;
            plugin.Parent = this;
        }

        public IFunctionBlockTypePlugin Plugin { get; }

        public PluginBlockTypeInfo Id => Plugin.TypeId;

        public FunctionLibraryRoot FuncLibRoot { get; } = new FunctionLibraryRoot();
    }

    public abstract class StructureElement : DataModelNode, IPluginBlockStructureElement
    {
        protected StructureElement(string name)
            : base(name)
        {
        }

        public abstract IPluginFunctionBlock MainBlock { get; }

        public IPluginBlockStructureElement GetSubElement(string name)
        {
            return GetValue("Functions\\" + name) as IPluginBlockStructureElement;
        }

        public IConsistentValue GetConfigParameter(string path)
        {
            return GetValue("ConfigParameters\\" + path);
        }

        public object GetConfigParameterValue(string path)
        {
            return GetConfigParameter(path).Value;
        }

        public void AddOrSetConfigParameter(string name, object value)
        {
            Node("ConfigParameters\\" + DataModelStrings.PluginSection + "\\" + name).Value = value;
        }
    }

    public class FunctionBlock : StructureElement, IPluginFunctionBlock
    {
        public FunctionBlock(IPluginFunctionBlockType parent, string name)
            : base(name)
        {
            Parent = parent;
            ProxyManager = new ProxyManager(this);
            AddStandardParameter<InitializationMode>(DataModelStrings.InitializationMode);
            AddStandardParameter<BinarySwitch>(DataModelStrings.TerminationOutputMode);
            AddStandardParameter<BinarySwitch>(DataModelStrings.UserRangeChecking);
        }

        public IPluginFunctionBlockType Parent { get; }

        public string TranslatedName => Name;

        public IFunctionBlockExtension Extension { get; set; }

        public ProxyManager ProxyManager { get; }

        public IConsistentNode RootNode => this;

        public override IPluginFunctionBlock MainBlock => this;

        // No binding function module drives this block.
        public string BindingFunctionModuleVariableName => null;

        public HwRequirements HwRequirements { get; set; }

        public ResourceManager ResourceManager { get; } = new ResourceManager();

        public IList<string> EquivalentCircuitInfo { get; private set; }

        public bool IsTARelevant { get; private set; }

        public IDictionary<ChannelRole, int> ResourceTableIndices { get; private set; }

        public IPluginFunction AddNewFunction(string name, int index)
        {
            var function = new Function(name, this);
            Node("Functions").Add(function);
            return function;
        }

        public IPluginFunctionSignal GetFunctionPort(string key)
        {
            string[] names = LocalNames(key);
            return names.Length == 2 ? GetValue("Functions\\" + names[0] + "\\InnerPorts\\" + names[1]) as IPluginFunctionSignal : null;
        }

        public IPluginSignalPort GetSignalPort(string key)
        {
            string[] names = LocalNames(key);
            return names.Length == 1 ? GetValue("SignalPorts\\" + names[0]) as IPluginSignalPort : null;
        }

        public void SetEquivalentCircuitInfo(IList<string> portNames)
        {
            EquivalentCircuitInfo = portNames;
        }

        public CodeGenStrategy CheckHwResourcesForCodeGen()
        {
            return HwRequirements.ConcreteRequirements.InternalTree.DeepAtoms.All(requirement => ResourceManager.GetMappedResource(requirement) != null)
                ? CodeGenStrategy.ModelAndCode
                : CodeGenStrategy.ModelAndCodeWithSimulatedResources;
        }

        public bool HasValidIOTriggering(bool report)
        {
            return IsModelLinked(SignalFlowDirection.Input);
        }

        public bool IsModelLinked(SignalFlowDirection direction)
        {
            return GetValue("Functions").Children.SelectMany(function => function.GetValue("InnerPorts").Children)
                .OfType<FunctionSignal>().Any(signal => signal.Direction == direction && signal.LinkedPortIds.Count > 0);
        }

        public void RegisterAsTARelevant()
        {
            IsTARelevant = true;
        }

        public void SetResourceTableIndices(IDictionary<ChannelRole, int> indices)
        {
            ResourceTableIndices = indices;
        }

        public void ClearResourceTableIndices()
        {
            ResourceTableIndices = null;
        }

        // The names after "<type>.<block>." in a port key, split at the dots.
        private string[] LocalNames(string key)
        {
            string prefix = Parent.Id.typeName + "." + Name + ".";
            return key.StartsWith(prefix, StringComparison.Ordinal) ? key.Substring(prefix.Length).Split('.') : new string[0];
        }

        private void AddStandardParameter<TEnum>(string name) where TEnum : struct, Enum
        {
            DataModelNode parameter = Node("ConfigParameters\\" + name);
            parameter.Value = default(TEnum).ToString();
            parameter.Range = EnumOperator.GetStringItemRange<TEnum>();
        }
    }

    public class Function : StructureElement, IPluginFunction
    {
        private readonly FunctionBlock block;

        public Function(string name, FunctionBlock block)
            : base(name)
        {
            this.block = block;
        }

        public override IPluginFunctionBlock MainBlock => block;

        public IPluginFunctionSignal AddNewFunctionSignal(string name, SignalFlowDirection direction, string dataType, object initialValue, object terminationValue, object absoluteMin, object absoluteMax, string unit, int index)
        {
            var signal = new FunctionSignal(name, this, direction, dataType, new[] { initialValue, terminationValue, absoluteMin, absoluteMax }) { Unit = unit };
            Node("InnerPorts").Add(signal);
            return signal;
        }

        // The proxy manager works on the block's own tree, so a proxy signal is a signal of it.
        public IPluginFunctionSignal AddToProxyNewFunctionSignal(ProxyManager proxyManager, string name, SignalFlowDirection direction, string dataType, object initialValue, object terminationValue, object absoluteMin, object absoluteMax, string unit, int index)
        {
            return AddNewFunctionSignal(name, direction, dataType, initialValue, terminationValue, absoluteMin, absoluteMax, unit, index);
        }

        public void DeleteFromProxyFunctionSignal(ProxyManager proxyManager, string name)
        {
            Node("InnerPorts").Remove(name);
        }
    }

    public class FunctionSignal : DataModelNode, IPluginFunctionSignal
    {
        private static readonly string[] PortParameterNames = { "InitialValue", "TerminationValue", "AbsoluteMin", "AbsoluteMax" };
        private readonly Function function;
        private readonly object[] portParameterValues;

        public FunctionSignal(string name, Function function, SignalFlowDirection direction, string dataType, object[] portParameterValues)
            : base(name)
        {
            this.function = function;
            this.portParameterValues = portParameterValues;
            Direction = direction;
            DataType = dataType;
        }

        public SignalFlowDirection Direction { get; }

        public string DataType { get; }

        public int Width { get; set; } = 1;

        public object Scale => 1.0;

        public object Offset => 0.0;

        public object InitialValue => PortParameter("InitialValue");

        public object TerminationValue => PortParameter("TerminationValue");

        public object AbsoluteMin => PortParameter("AbsoluteMin");

        public object AbsoluteMax => PortParameter("AbsoluteMax");

        // The model port ids this signal is linked to.
        public List<string> LinkedPortIds { get; } = new List<string>();

        public string GetId()
        {
            IPluginFunctionBlock block = function.MainBlock;
            return block.Parent.Id.typeName + "." + block.Name + "." + function.Name + "." + Name;
        }

        public IEnumerable<string> GetLinkedPortIDs(bool includeIndirect)
        {
            return LinkedPortIds;
        }

        // Creates the port's parameters from what the signal was created with; the user range
        // starts as the absolute range.
        public void ManagePortConfigurationParams(ProxyManager proxyManager = null)
        {
            for (int i = 0; i < PortParameterNames.Length; i++)
            {
                Node("ConfigParameters\\" + PortParameterNames[i]).Value = portParameterValues[i];
            }

            Node("ConfigParameters\\UserRange\\UserMinimumValue").Value = portParameterValues[2];
            Node("ConfigParameters\\UserRange\\UserMaximumValue").Value = portParameterValues[3];
        }

        private object PortParameter(string name)
        {
            return GetValue("ConfigParameters\\" + name).Value;
        }
    }

    public class SignalPort : DataModelNode, IPluginSignalPort
    {
        public SignalPort(string name)
            : base(name)
        {
        }

        public bool IsConnectedWithSimulatedResources { get; set; }
    }

    public class ProxyManager
    {
        private readonly FunctionBlock block;

        public ProxyManager(FunctionBlock block)
        {
            this.block = block;
        }

        // The proxy works on the block's own tree.
        public DataModelNode CreateWorking()
        {
            return block;
        }
    }
}
