// Stand-in for the host application's SDK: the signal chain generator. It records what its build
// and make participants give it, runs their phases and transfer functions, and hands back the
// generated C++ text by category.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.SignalChainGenerator
{
    public delegate string TransferFunction(string OutParam, string[] InParam);

    public enum AccessVarType
    {
        Access
    }

    public enum SCGPortDirection
    {
        In
    }

    public enum CCodeSection
    {
        Declarations
    }

    public interface IParticipant
    {
        string BuildParticipantName { get; }

        bool Enabled { get; }

        string GetClaimId(string Level);
    }

    public interface IBuildParticipant : IParticipant
    {
        void InitializeLocal();

        void InitializeGlobal();

        void CreateCodeGenModel();

        void InitializeFinish();

        void FinishIOCodeGen();

        void CleanUp(bool AbortionFlag);
    }

    public interface IMakeParticipant : IParticipant
    {
        void ProvideMakePhaseData();
    }

    public interface IRange
    {
    }

    public class Range<T> : IRange
    {
        public Range(T minimum, T maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public T Minimum { get; }

        public T Maximum { get; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} .. {1}", Minimum, Maximum);
        }
    }

    public class StructureInformation
    {
        public StructureInformation(IPluginFunctionBlock block, string kind, string category)
        {
            Block = block;
            Kind = kind;
            Category = category;
        }

        public IPluginFunctionBlock Block { get; }

        public string Kind { get; }

        public string Category { get; }
    }

    public interface IVariableExportDescription
    {
        IConsistentValue TranslatableEntity { set; }

        IEnumerable<IConvertible> InitialValues { set; }

        IRange Range { set; }
    }

    public class VariableExportDescription : IVariableExportDescription
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public StructureInformation Structure { get; set; }

        public IConsistentValue TranslatableEntity { get; set; }

        public IEnumerable<IConvertible> InitialValues { get; set; }

        public IRange Range { get; set; }

        public override string ToString()
        {
            return Type + " " + Name + " = {" + string.Join(", ", InitialValues.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "} in " + Range;
        }
    }

    public class VariableExportAgent
    {
        public List<VariableExportDescription> Descriptions { get; } = new List<VariableExportDescription>();

        public IVariableExportDescription AddVarExportDescription(string name, AccessVarType access, string type, StructureInformation structure)
        {
            var description = new VariableExportDescription { Name = name, Type = type, Structure = structure };
            Descriptions.Add(description);
            return description;
        }
    }

    public record VariableDescription(string TransferFunctionId, string PortId, SCGPortDirection Direction, string DataType, int Width, object Scale, object Offset, object AbsoluteMin, object AbsoluteMax, string[] ConnectedTransferFunctions);

    public static class CodeBuilder
    {
        public static string GenerateFcnCall(string outName, string function, string[] args)
        {
            return (string.IsNullOrEmpty(outName) ? string.Empty : outName + " = ") + function + "(" + string.Join(", ", args) + ");\n";
        }

        public static string GenerateAssignment(string target, string value)
        {
            return target + " = " + value + ";\n";
        }
    }

    public interface ISignalChainGenerator
    {
        string ApplicationPointerName { get; }

        int InputDataWidth { get; }

        VariableExportAgent Agent { get; }

        void UnregisterBuildParticipant(IBuildParticipant participant);

        void UnregisterMakeParticipant(IMakeParticipant participant);

        void AddModuleLibrary(string name);

        void AddImport(string header);

        string AddTransferFunction(string category, object reserved, TransferFunction transferFunction);

        void AddVariableDescription(object reserved, bool isStatic, string transferFunctionId, string portId, SCGPortDirection direction, string dataType, int width, object scale, object offset, object absoluteMin, object absoluteMax, string[] connectedTransferFunctions);

        string AddGlobalVariable(string name, string type, int count, bool isStatic);

        string AddGlobalVariable(string name, string type, int count, bool isStatic, bool isTunable);

        uint AddResourceEntry(string entry);

        void AddCodeFragment(string fragment, CCodeSection section);
    }

    public class SignalChainBuilder : ISignalChainGenerator
    {
        private readonly List<(string Category, string Id, TransferFunction Function)> transferFunctions = new List<(string, string, TransferFunction)>();

        public List<IBuildParticipant> BuildParticipants { get; } = new List<IBuildParticipant>();

        public List<IMakeParticipant> MakeParticipants { get; } = new List<IMakeParticipant>();

        public string ApplicationPointerName => "pApplication";

        public int InputDataWidth { get; private set; }

        public VariableExportAgent Agent { get; private set; } = new VariableExportAgent();

        public List<string> Imports { get; } = new List<string>();

        public List<string> GlobalVariables { get; } = new List<string>();

        public List<string> ResourceEntries { get; } = new List<string>();

        public List<string> Declarations { get; } = new List<string>();

        public List<VariableDescription> VariableDescriptions { get; } = new List<VariableDescription>();

        public List<string> ModuleLibraries { get; } = new List<string>();

        // The generated code of each transfer function category, in the order first registered.
        public Dictionary<string, string> Code { get; } = new Dictionary<string, string>();

        public MessageContainer Messages { get; private set; }

        public ISignalChainGenerator RegisterBuildParticipant(IBuildParticipant participant)
        {
            BuildParticipants.Add(participant);
            return this;
        }

        public void RegisterMakeParticipant(IMakeParticipant participant)
        {
            MakeParticipants.Add(participant);
        }

        public void UnregisterBuildParticipant(IBuildParticipant participant)
        {
            BuildParticipants.Remove(participant);
        }

        public void UnregisterMakeParticipant(IMakeParticipant participant)
        {
            MakeParticipants.Remove(participant);
        }

        public void AddModuleLibrary(string name)
        {
            ModuleLibraries.Add(name);
        }

        public void AddImport(string header)
        {
            Imports.Add(header);
        }

        public string AddTransferFunction(string category, object reserved, TransferFunction transferFunction)
        {
            string id = "TF" + transferFunctions.Count;
            transferFunctions.Add((category, id, transferFunction));
            return id;
        }

        public void AddVariableDescription(object reserved, bool isStatic, string transferFunctionId, string portId, SCGPortDirection direction, string dataType, int width, object scale, object offset, object absoluteMin, object absoluteMax, string[] connectedTransferFunctions)
        {
            VariableDescriptions.Add(new VariableDescription(transferFunctionId, portId, direction, dataType, width, scale, offset, absoluteMin, absoluteMax, connectedTransferFunctions));
        }

        public string AddGlobalVariable(string name, string type, int count, bool isStatic)
        {
            return AddGlobalVariable(name, type, count, isStatic, false);
        }

        public string AddGlobalVariable(string name, string type, int count, bool isStatic, bool isTunable)
        {
            GlobalVariables.Add(type + name + (count > 1 ? "[" + count + "]" : string.Empty) + ";");
            return name;
        }

        public uint AddResourceEntry(string entry)
        {
            ResourceEntries.Add(entry);
            return (uint)ResourceEntries.Count - 1;
        }

        public void AddCodeFragment(string fragment, CCodeSection section)
        {
            Declarations.Add(fragment);
        }

        // A build: every enabled build participant goes through each phase in turn, the transfer
        // functions run by category, then the make phase.
        public void Build()
        {
            transferFunctions.Clear();
            Agent = new VariableExportAgent();
            Messages = new MessageContainer("Build");
            foreach (var list in new[] { Imports, GlobalVariables, ResourceEntries, Declarations, ModuleLibraries })
            {
                list.Clear();
            }

            VariableDescriptions.Clear();
            Code.Clear();

            List<IBuildParticipant> participants = BuildParticipants.Where(participant => participant.Enabled).ToList();
            participants.ForEach(participant => participant.InitializeLocal());
            participants.ForEach(participant => participant.InitializeGlobal());
            participants.ForEach(participant => participant.CreateCodeGenModel());
            participants.ForEach(participant => participant.InitializeFinish());
            foreach (var category in transferFunctions.GroupBy(transferFunction => transferFunction.Category))
            {
                Code[category.Key] = string.Concat(category.Select(transferFunction => Run(transferFunction.Id, transferFunction.Function)));
            }

            participants.ForEach(participant => participant.FinishIOCodeGen());
            ICoreMessageContainer messages = Messages;
            foreach (IFunctionBlockExtension extension in participants.OfType<IFunctionBlockExtension>())
            {
                extension.AddStatusInformation(ref messages);
            }

            participants.ForEach(participant => participant.CleanUp(false));
            MakeParticipants.Where(participant => participant.Enabled).ToList().ForEach(participant => participant.ProvideMakePhaseData());
        }

        // A model-port transfer function gets the name of its port variable, whose width is then
        // the input data width.
        private string Run(string id, TransferFunction transferFunction)
        {
            VariableDescription port = VariableDescriptions.FirstOrDefault(description => description.TransferFunctionId == id);
            InputDataWidth = port == null ? 0 : port.Width;
            string[] inParams = port == null
                ? new string[0]
                : new[] { Regex.Replace(port.ConnectedTransferFunctions[0], @"\W", "_") + (port.Width > 1 ? "[0]" : string.Empty) };
            return transferFunction(null, inParams);
        }
    }
}
