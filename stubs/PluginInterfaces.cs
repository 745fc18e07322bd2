// Stand-in for the host application's SDK: the types a function block type plug-in implements or
// is handed (block type, block, function, signals), its attribute, and the host's messages.
using System;
using System.Collections.Generic;
using System.Reflection;
using torneTec.HostCoreServer.HwResourceManagement;
using torneTec.HostCoreServer.SignalChainGenerator;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationIO
{
    public interface ICoreSerializeNode
    {
    }

    public interface ICoreSerialize
    {
        void Read(ICoreSerializeNode node);

        void Write(ICoreSerializeNode node);
    }
}

namespace torneTec.HostCoreServer.SystemConfiguration
{
    public enum ConfigurationStatus
    {
        InitialENEXISToSimulatableMapping,
        SimulationSetupPreparation
    }
}

namespace torneTec.HostCoreServer.PluginIOFunctionLibrary
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FuncLibPluginAttribute : Attribute
    {
        public string[] FunctionBlockType { get; set; }

        public string[] System { get; set; }

        public string FunctionLibraryVersion { get; set; }

        public string[] SystemIds => System;

        public string[] Domains { get; set; } = new string[0];
    }

    public static class AssemblyLoader
    {
        public static T GetAttributeForObject<T>(object instance) where T : Attribute
        {
            return instance.GetType().GetCustomAttribute<T>();
        }
    }

    public struct PluginBlockTypeInfo
    {
        public string typeName;
        public string system;
        public string pluginVersion;
    }

    [Flags]
    public enum PhysicalLayer
    {
        Lvttl = 1,
        AnalogDifferential = 2
    }

    public enum SignalFlowDirection
    {
        Input,
        Output
    }

    public enum CodeGenStrategy
    {
        ModelAndCode,
        ModelAndCodeWithSimulatedResources
    }

    public static class ChannelTypeNames
    {
        public const string MultiOut = "MultiOut";
    }

    public interface IResourceTypeManager
    {
    }

    public interface IFunctionBlockTypePlugin
    {
        string Description { get; }

        string LayoutFileName { get; }

        string ParentFolderFileName { get; }

        ICollection<string> ResourceFileNames { get; }

        IPluginFunctionBlockType Parent { get; set; }

        PluginBlockTypeInfo TypeId { get; }

        IResourceTypeManager ResourceTypeManager { get; }

        PhysicalLayer SupportedPhysicalLayers { get; }

        ICollection<SignalFlowDirection> SupportedPhysicalSignalDirection { get; }

        void AddBlockStructure(IPluginFunctionBlock block);

        void ConnectBlockToExtensions(IPluginFunctionBlock block);

        void RefreshAbstractRequirements(IPluginFunctionBlock block);
    }

    public interface IFunctionBlockMigrator
    {
        void MigrateFunctionBlock(int funcLibVersion, ICoreSerializeNode functionBlockNode);
    }

    public interface IFunctionBlockExtension
    {
        void OnConfigurationStatusChanged(ConfigurationStatus status);

        void OnPropertyHide(IWorkingValue workingValue);

        void OnPropertyShow(IWorkingValue workingValue);

        string GetPreSelectionId(object selectedItem);

        void UpdateStructure();

        void AddStatusInformation(ref ICoreMessageContainer msgContainer);
    }

    public interface IPluginFunctionBlockType
    {
        PluginBlockTypeInfo Id { get; }

        FunctionLibraryRoot FuncLibRoot { get; }
    }

    public interface IPluginBlockStructureElement
    {
        IPluginFunctionBlock MainBlock { get; }

        IPluginBlockStructureElement GetSubElement(string name);

        IConsistentValue GetConfigParameter(string path);

        object GetConfigParameterValue(string path);

        void AddOrSetConfigParameter(string name, object value);
    }

    public interface IPluginFunctionBlock : IPluginBlockStructureElement
    {
        IPluginFunctionBlockType Parent { get; }

        string Name { get; }

        string TranslatedName { get; }

        IFunctionBlockExtension Extension { get; set; }

        ProxyManager ProxyManager { get; }

        IConsistentNode RootNode { get; }

        string BindingFunctionModuleVariableName { get; }

        HwRequirements HwRequirements { get; }

        ResourceManager ResourceManager { get; }

        IPluginFunction AddNewFunction(string name, int index);

        IPluginFunctionSignal GetFunctionPort(string key);

        IPluginSignalPort GetSignalPort(string key);

        void SetEquivalentCircuitInfo(IList<string> portNames);

        CodeGenStrategy CheckHwResourcesForCodeGen();

        bool HasValidIOTriggering(bool report);

        bool IsModelLinked(SignalFlowDirection direction);

        void RegisterAsTARelevant();

        void SetResourceTableIndices(IDictionary<ChannelRole, int> indices);

        void ClearResourceTableIndices();
    }

    public interface IPluginFunction : IPluginBlockStructureElement
    {
        IPluginFunctionSignal AddNewFunctionSignal(string name, SignalFlowDirection direction, string dataType, object initialValue, object terminationValue, object absoluteMin, object absoluteMax, string unit, int index);

        IPluginFunctionSignal AddToProxyNewFunctionSignal(ProxyManager proxyManager, string name, SignalFlowDirection direction, string dataType, object initialValue, object terminationValue, object absoluteMin, object absoluteMax, string unit, int index);

        void DeleteFromProxyFunctionSignal(ProxyManager proxyManager, string name);
    }

    public interface IPluginFunctionSignal
    {
        int Width { get; set; }

        string DataType { get; }

        object InitialValue { get; }

        object TerminationValue { get; }

        object Scale { get; }

        object Offset { get; }

        object AbsoluteMin { get; }

        object AbsoluteMax { get; }

        string GetId();

        IEnumerable<string> GetLinkedPortIDs(bool includeIndirect);

        void ManagePortConfigurationParams(ProxyManager proxyManager = null);
    }

    public interface IPluginSignalPort
    {
        bool IsConnectedWithSimulatedResources { set; }
    }

    public enum MessageId
    {
        DriverInSimulationMode,
        InvalidTriggering
    }

    public interface ICoreMessageContainer
    {
        void AddSubContainer(ICoreMessageContainer container);
    }

    public class MessageContainer : ICoreMessageContainer
    {
        public MessageContainer(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public List<ICoreMessageContainer> SubContainers { get; } = new List<ICoreMessageContainer>();

        public void AddSubContainer(ICoreMessageContainer container)
        {
            SubContainers.Add(container);
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public static class MessageHelper
    {
        public static ICoreMessageContainer GetMessage(MessageId id, string blockName)
        {
            return new MessageContainer(id + ": " + blockName);
        }
    }
}
