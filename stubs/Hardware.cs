// Stand-in for the host application's SDK: the device's channel type table, hardware resource
// requirements and their mapping to channels, and the analog-output electrical interface.
using System;
using System.Collections.Generic;
using torneTec.HostCoreServer.IOFunctionLibrary.HilSystem;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.HwResourceManagement
{
    public class ChannelType
    {
        private readonly IDictionary<string, object> properties;

        public ChannelType(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string key)
        {
            return properties[key];
        }
    }

    public class AtomicResourceRequirement
    {
        public AtomicResourceRequirement(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class ResourceRequirement
    {
        public List<AtomicResourceRequirement> DeepAtoms { get; } = new List<AtomicResourceRequirement>();
    }

    public class ChannelRole
    {
        public ChannelRole(string name, IEnumerable<string> driverBindings)
        {
            Name = name;
            DriverBindings = driverBindings;
        }

        public string Name { get; }

        public IEnumerable<string> DriverBindings { get; }
    }

    public class HwRequirements
    {
        public ConcreteRequirements ConcreteRequirements { get; } = new ConcreteRequirements();
    }

    public class ConcreteRequirements
    {
        private readonly Dictionary<AtomicResourceRequirement, ChannelRole> roles = new Dictionary<AtomicResourceRequirement, ChannelRole>();

        public ResourceRequirement InternalTree { get; } = new ResourceRequirement();

        public void Add(AtomicResourceRequirement requirement, ChannelRole role)
        {
            InternalTree.DeepAtoms.Add(requirement);
            roles[requirement] = role;
        }

        public ChannelRole GetChannelRole(AtomicResourceRequirement requirement)
        {
            return roles[requirement];
        }
    }

    public class AtomicResource
    {
        private readonly string channelAddress;

        public AtomicResource(string channelAddress)
        {
            this.channelAddress = channelAddress;
        }

        public object GetPropertyValue(string key)
        {
            return key == PropertyKeys.ChannelAddress ? channelAddress : null;
        }
    }

    // Maps a block's requirements, by id, to hardware channels.
    public class ResourceManager
    {
        private readonly Dictionary<string, AtomicResource> mapped = new Dictionary<string, AtomicResource>();

        public void Map(AtomicResourceRequirement requirement, string channelAddress)
        {
            mapped[requirement.Id] = new AtomicResource(channelAddress);
        }

        public AtomicResource GetMappedResource(AtomicResourceRequirement requirement)
        {
            return mapped.TryGetValue(requirement.Id, out AtomicResource resource) ? resource : null;
        }
    }
}

namespace torneTec.HostCoreServer.IOFunctionLibrary.HilSystem
{
    using torneTec.HostCoreServer.HwResourceManagement;

    public static class PropertyKeys
    {
        public const string CurrentSink_IMin = "CurrentSink_IMin";
        public const string CurrentSink_IMax = "CurrentSink_IMax";
        public const string Noise_Current_Max = "Noise_Current_Max";
        public const string WheelSpeedOut_SpeedMin = "WheelSpeedOut_SpeedMin";
        public const string WheelSpeedOut_SpeedMax = "WheelSpeedOut_SpeedMax";
        public const string WheelSpeedOut_PulseWidthMin = "WheelSpeedOut_PulseWidthMin";
        public const string WheelSpeedOut_PulseWidthMax = "WheelSpeedOut_PulseWidthMax";
        public const string ChannelAddress = "ChannelAddress";
    }

    public static class ConfigParamName
    {
        public const string Polarity = "VoltagePolarity";
    }

    public static class HwLibAccess
    {
        // The device's channel types: currents in A, speeds in Pitches/s, pulse widths in s.
        private static readonly Dictionary<string, ChannelType> ChannelTypes = new Dictionary<string, ChannelType>
        {
            [ChannelTypeNames.MultiOut] = new ChannelType(new Dictionary<string, object>
            {
                [PropertyKeys.CurrentSink_IMin] = 0.0,
                [PropertyKeys.CurrentSink_IMax] = 0.05,
                [PropertyKeys.Noise_Current_Max] = 0.02,
                [PropertyKeys.WheelSpeedOut_SpeedMin] = 0.0,
                [PropertyKeys.WheelSpeedOut_SpeedMax] = 10000.0,
                [PropertyKeys.WheelSpeedOut_PulseWidthMin] = 5.0E-6,
                [PropertyKeys.WheelSpeedOut_PulseWidthMax] = 1.0E-3,
            }),
        };

        public static ChannelType GetChannelType(string channelType)
        {
            return ChannelTypes.TryGetValue(channelType, out ChannelType type) ? type : null;
        }
    }
}

namespace torneTec.HostCoreServer.IOFunctionLibrary.HilSystem.AnalogOutput
{
    using torneTec.HostCoreServer.HwResourceManagement;

    public class AnalogOutputType : IResourceTypeManager
    {
        public PhysicalLayer SupportedPhysicalLayers { get; set; }

        public string[] SupportedChannelTypes { get; set; }

        public IResourceTypeManager ResourceTypeManager => this;

        public ICollection<SignalFlowDirection> SupportedPhysicalSignalDirection { get; } = new[] { SignalFlowDirection.Output };

        public AnalogOutputInterface CreateInstance(IPluginFunctionBlock block)
        {
            return new AnalogOutputInterface(this, (FunctionBlock)block);
        }
    }

    // The interface keeps its state in the block's parameters, so a second instance on the same
    // block creates nothing new.
    public class AnalogOutputInterface
    {
        private static readonly string[] Polarities = { "Positive", "Negative" };
        private readonly AnalogOutputType type;
        private readonly FunctionBlock block;

        public AnalogOutputInterface(AnalogOutputType type, FunctionBlock block)
        {
            this.type = type;
            this.block = block;
        }

        public bool IsProxy { get; set; }

        public string ChannelType => (string)block.GetConfigParameterValue("ChannelType");

        private double Imax => (double)block.GetConfigParameterValue(DataModelStrings.PluginSection + "\\Imax");

        private double ChannelCurrentMax => (double)HwLibAccess.GetChannelType(ChannelType).GetPropertyValue(PropertyKeys.CurrentSink_IMax);

        // Creates the signal ports and the interface's parameters; Imax starts at one channel's
        // maximum.
        public void InitLogicalSignals(string[] signalNames)
        {
            block.Node("ConfigParameters\\ChannelType").Value = type.SupportedChannelTypes[0];
            block.AddOrSetConfigParameter("Imax", ChannelCurrentMax);
            block.AddOrSetConfigParameter("VoltagePolarity", Polarities[0]);
            foreach (string signalName in signalNames)
            {
                block.Node("SignalPorts").Add(new SignalPort(signalName + "_Sig" + ChannelType));
            }
        }

        public void AttachChecks()
        {
            block.GetConfigParameter("ChannelType").Range = new ItemRange<string>(type.SupportedChannelTypes);
            block.GetConfigParameter(DataModelStrings.PluginSection + "\\VoltagePolarity").Range = new ItemRange<string>(Polarities);
            block.GetConfigParameter(DataModelStrings.PluginSection + "\\Imax").ActionEvent += (sender, e) => UpdateHardwareResourceRequirements();
        }

        // Channels are paralleled until they carry Imax.
        public int GetCurrentEnhancementFactor()
        {
            return Math.Max(1, (int)Math.Ceiling(Imax / ChannelCurrentMax));
        }

        public double GetRatedCurrent(string signalName)
        {
            return Imax;
        }

        // One channel a current enhancement step: the first is the master, the others its slaves,
        // all bound for current enhancement when there are several.
        public void UpdateHardwareResourceRequirements()
        {
            int channels = GetCurrentEnhancementFactor();
            var requirements = new HwRequirements();
            for (int i = 1; i <= channels; i++)
            {
                var driverBindings = new List<string> { i == 1 ? "Master" : "Slave" };
                if (channels > 1)
                {
                    driverBindings.Add("ICurrentEnhancement");
                }

                requirements.ConcreteRequirements.Add(
                    new AtomicResourceRequirement(block.Name + "/" + ChannelType + "/Channel" + i),
                    new ChannelRole("Channel" + i, driverBindings));
            }

            block.HwRequirements = requirements;
        }

        // The export information of the polarity parameter: its index among the polarities.
        public VdfInformation GetVdfInformation(string configParamName)
        {
            IConsistentValue parameter = block.GetConfigParameter(DataModelStrings.PluginSection + "\\" + configParamName);
            return new VdfInformation("UInt32", parameter, new IConvertible[] { Array.IndexOf(Polarities, parameter.Value) }, 0, Polarities.Length - 1);
        }
    }

    public class VdfInformation
    {
        public VdfInformation(string dsType, IConsistentValue configParameter, IEnumerable<IConvertible> initialValues, IConvertible minimum, IConvertible maximum)
        {
            DsType = dsType;
            ConfigParameter = configParameter;
            InitialValues = initialValues;
            Minimum = minimum;
            Maximum = maximum;
        }

        public string DsType { get; }

        public IConsistentValue ConfigParameter { get; }

        public IEnumerable<IConvertible> InitialValues { get; }

        public IConvertible Minimum { get; }

        public IConvertible Maximum { get; }
    }
}
