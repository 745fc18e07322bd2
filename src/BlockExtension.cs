/*
 * Generates the C code and variable exports for one wheelspeed output function block during a
 * build, acting as a build and make participant of the signal chain generator. InitializeLocal
 * reads the block's configuration and function signals. InitializeGlobal then declares the driver
 * pointer, the parameter globals and their exports once per build. CreateCodeGenModel registers
 * TF_ callbacks under fixed engine categories and per linked port; each returns a C code string
 * that creates the driver, binds its hardware channels, sets parameters or writes port values
 * through the driver pointer. The generated global variable names are shared state that every TF_
 * callback embeds, so they must exist before any callback runs.
 */
using torneTec.ConfigurationIO;
using torneTec.HostCoreServer.HwResourceManagement;
using torneTec.HostCoreServer.IOFunctionLibrary.HilSystem;
using torneTec.HostCoreServer.IOFunctionLibrary.HilSystem.AnalogOutput;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.SignalChainGenerator;
using torneTec.HostCoreServer.SystemConfiguration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut
{
    /// <summary>
    /// Registered with the application as both a build and a make participant in the constructor;
    /// Dispose undoes both registrations.
    /// </summary>
    [DebuggerDisplay("Extension of {ParentBlock}")]
    public class BlockExtension : IFunctionBlockExtension, IDisposable, IBuildParticipant, IMakeParticipant, IParticipant, ICoreSerialize
    {
        /// <summary>
        /// Generator returned by RegisterBuildParticipant; all code fragments, variables and
        /// transfer functions are added through it, and Dispose clears it.
        /// </summary>
        private ISignalChainGenerator sigChainGen;
        /// <summary>
        /// Its ChannelType decides whether noise and fuse trip level code is emitted, and its
        /// IsProxy flag follows the configuration status.
        /// </summary>
        internal AnalogOutputInterface eInterface;
        /// <summary>
        /// Looked up anew in every InitializeLocal, so each build uses the signals current at that
        /// time.
        /// </summary>
        private IPluginFunctionSignal functionSignal_Speed;
        private IPluginFunctionSignal functionSignal_SerialData;
        private IPluginFunctionSignal functionSignal_NoiseAmplitude;

        /// <summary>
        /// Resolved once in the constructor; InitializeGlobal marks it as connected to simulated
        /// resources when the code generation strategy says so.
        /// </summary>
        private readonly IPluginSignalPort signalPort;
        private readonly IPluginFunction function;

        //Parameter
        private InitializationMode initializationMode;
        /// <summary>
        /// Read in InitializeLocal; when On, TF_OneTimeInit emits speed (and, with noise, noise
        /// amplitude) min and max calls.
        /// </summary>
        private BinarySwitch userRangeChecking;
        /// <summary>
        /// When On, CreateCodeGenModel registers TF_Stop so termination values are written on stop.
        /// </summary>
        private BinarySwitch terminationOutputMode;


        //CodeGen
        #region Code Generation
        //Variable
        private string code_DriverVarName;
        /// <summary>
        /// Filled from AddGlobalVariable in CreateGlobalVariables; each parameter is first assigned
        /// into its global (SetInitializationParameter) and later passed to a driver setter that
        /// reads the global (ApplyInitializationValues).
        /// </summary>
        private string code_VoltagePolarityVarName;
        private string code_PulseWidthSpeedVarName;
        private string code_PulseWidthDataVarName;
        private string code_TimeoutVarName;
        private string code_StandstillBehaviorVarName;
        private string code_ILowVarName;
        private string code_IMiddleVarName;
        private string code_IHighVarName;
        //Status
        private bool isBuildRunning;
        /// <summary>
        /// Lets InitializeGlobal run once per build; InitializeLocal resets it to false.
        /// </summary>
        private bool isInitializeGlobalPerformed = false;
        /// <summary>
        /// Set in InitializeGlobal; when false, no per-port transfer functions are created and the
        /// block is not registered as TA relevant.
        /// </summary>
        private bool isIOAccessValid;
        //Mode
        private CodeGenStrategy codeGenStrategy;

        #endregion

        /// <summary>
        /// Set by Dispose(bool) so a second call skips unregistering.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// True only when the NoiseEnable parameter equals the name of BinarySwitch.On and the
        /// channel type is MultiOut; it gates every noise amplitude signal lookup, variable and
        /// call.
        /// </summary>
        private bool noiseEnable;

        #region constructor and property

        /// <summary>
        /// Updates the interface's hardware requirements and attaches its checks before resolving
        /// the signal port and function, then registers with the application for the build and make
        /// phases; the build registration returns the generator kept in sigChainGen.
        /// </summary>
        public BlockExtension(IPluginFunctionBlock parent, torneTec.HostCoreServer.IOFunctionLibrary.HilSystem.AnalogOutput.AnalogOutputInterface eInterface)
        {

            this.ParentBlock = parent;
            this.eInterface = eInterface;
            this.eInterface.UpdateHardwareResourceRequirements();
            this.eInterface.AttachChecks();

            // Port names follow typeName.BlockName. plus the port base name and channel type; e.g.
            // type T and block B give the prefix "T.B.".
            string signalPortPattern = this.ParentBlock.Parent.Id.typeName + "." + this.ParentBlock.Name + ".";
            this.signalPort = this.ParentBlock.GetSignalPort(signalPortPattern + BaseStrings.SignalPortName + eInterface.ChannelType);

            // The cast throws InvalidCastException if the sub-element is not an IPluginFunction.
            this.function = (IPluginFunction)this.ParentBlock.GetSubElement(FunctionName.WheelspeedOut);

            this.sigChainGen = parent.Parent.FuncLibRoot.ApplicationID.RegisterBuildParticipant(this);
            parent.Parent.FuncLibRoot.ApplicationID.RegisterMakeParticipant(this);

        }

        private IPluginFunctionBlock ParentBlock { get; set; }

        /// <summary>
        /// C identifiers cannot contain '#', so it is replaced; a block named "Out#2" yields
        /// "Out_2", the driver pointer "pOut_2" and macros "OUT_2_CHANNEL_n".
        /// </summary>
        private string InternalBlockName { get { return this.ParentBlock.Name.Replace('#', '_'); } }
        #endregion

        #region IPluginFunctionBlockExtension Memebers

        /// <summary>
        /// Switches the interface to proxy mode at the initial mapping status and back at
        /// simulation setup preparation; every other status leaves IsProxy unchanged.
        /// </summary>
        public void OnConfigurationStatusChanged(ConfigurationStatus status)
        {
            if (status == ConfigurationStatus.InitialENEXISToSimulatableMapping)
                this.eInterface.IsProxy = true;

            if (status == ConfigurationStatus.SimulationSetupPreparation)
                this.eInterface.IsProxy = false;
        }

        public void OnPropertyHide(IWorkingValue workingValue)
        {  }

        public void OnPropertyShow(IWorkingValue workingValue)
        {  }

        public string GetPreSelectionId(object selectedItem)
        { 
            return null;
        }

        public void UpdateStructure()
        {
        }

        /// <summary>
        /// Adds messages only while a build runs (from InitializeLocal to CleanUp); the simulated
        /// resources and invalid triggering checks are independent, so both messages can be added.
        /// </summary>
        public void AddStatusInformation(ref ICoreMessageContainer msgContainer)
        {
            if (!isBuildRunning) { return; }

            if (ParentBlock.CheckHwResourcesForCodeGen() == CodeGenStrategy.ModelAndCodeWithSimulatedResources)
            {
                ICoreMessageContainer simulatedResoucesMessages;
                simulatedResoucesMessages = MessageHelper.GetMessage(MessageId.DriverInSimulationMode, ParentBlock.TranslatedName);
                msgContainer.AddSubContainer(simulatedResoucesMessages);
            }

            if (!ParentBlock.HasValidIOTriggering(false))
            {
                ICoreMessageContainer invalidTriggeringMessage;
                invalidTriggeringMessage = MessageHelper.GetMessage(MessageId.InvalidTriggering, ParentBlock.TranslatedName);
                msgContainer.AddSubContainer(invalidTriggeringMessage);
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters from the generator only when called through Dispose(); in both paths the
        /// generator and parent references are dropped, so later members that use them fail.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Unregistration goes through the generator obtained at registration, for both
                    // the build and the make role.
                    this.sigChainGen.UnregisterBuildParticipant(this);
                    this.sigChainGen.UnregisterMakeParticipant(this);
                }
                this.sigChainGen = null;
                this.ParentBlock = null;
            }
            disposed = true;
        }

        #endregion

        /// <summary>
        /// Adds the driver module library by name to the make phase; no other make data is
        /// provided.
        /// </summary>
        public void ProvideMakePhaseData()
        {
            this.sigChainGen.AddModuleLibrary("dswheelspeedoutdrv");
        }


        /// <summary>
        /// Also used, wrapped in quotes, as the argument of setName in TF_OneTimeInit.
        /// </summary>
        public string BuildParticipantName
        {
            get { return ParentBlock.TranslatedName; }
        }

        /// <summary>
        /// Clears the resource table indices set in TF_OneTimeInit and ends the build state checked
        /// by AddStatusInformation; AbortionFlag is not consulted, so aborted and finished builds
        /// clean up alike.
        /// </summary>
        public void CleanUp(bool AbortionFlag)
        {
            ParentBlock.ClearResourceTableIndices();
            isBuildRunning = false;
        }

        /// <summary>
        /// Relies on InitializeLocal and InitializeGlobal having run: it reads initializationMode,
        /// terminationOutputMode, isIOAccessValid and the function signals they set.
        /// </summary>
        public void CreateCodeGenModel()
        {

            // Fixed callbacks: driver creation before RTOS init, one-time init after it, parameter
            // application at start, and port initial values at run-time init.
            this.sigChainGen.AddTransferFunction(
                "ApSimEngineOnInitIoPreRtosInit", null, TF_CreateObjects);

            this.sigChainGen.AddTransferFunction(
                "ApSimEngineOnInitIoPostRtosInit", null, TF_OneTimeInit);

            this.sigChainGen.AddTransferFunction(
                "ApSimEngineOnStartIo", null, TF_InitInitializationParams);

            this.sigChainGen.AddTransferFunction(
                "ApSimEngineRunTimeInit", null, TF_InitFunctionPorts);

            // In this mode TF_InitFunctionPorts is registered a second time, so initial port
            // values are also written at start.
            if (initializationMode == InitializationMode.ApplyForFunctionPortsAfterStartFunctionLine)
            {
                this.sigChainGen.AddTransferFunction(
                "ApSimEngineOnStartIo", null, TF_InitFunctionPorts);
            }

            if (terminationOutputMode == BinarySwitch.On)
            {
                this.sigChainGen.AddTransferFunction(
                    "ApSimEngineOnStopIo", null, TF_Stop);
            }

            // Without valid IO triggering the fixed init, start and stop callbacks stay
            // registered, but no per-port transfer functions are created.
            if (!isIOAccessValid)
            {
                return;
            }

            // Port transfer functions are only created when the model is linked on the input side;
            // serial data goes through its own helper to force a 64-bit type.
            if(ParentBlock.IsModelLinked(SignalFlowDirection.Input))
            {
                CreateCodeGenModelForFunctionSignal(functionSignal_Speed, TF_SetSpeedValue, SCGPortDirection.In);
                CreateCodeGenModelForSerialData(functionSignal_SerialData, TF_SetSerialDataValue, SCGPortDirection.In);
                if (noiseEnable)
                {
                    CreateCodeGenModelForFunctionSignal(functionSignal_NoiseAmplitude, TF_SetNoiseAmplitudeValue, SCGPortDirection.In);
                }
            }
        }

        /// <summary>
        /// Creates one transfer function per linked port ID, using that ID as its category, and
        /// describes the port variable with the port's data type, width, scaling and absolute
        /// limits; the callbacks emit code from InParam[0].
        /// </summary>
        private void CreateCodeGenModelForFunctionSignal(IPluginFunctionSignal port, TransferFunction transferFunction, SCGPortDirection direction)
        {
            foreach (string transferFunctionCategory in port.GetLinkedPortIDs(true))
            {
                string transferFunctionId = this.sigChainGen.AddTransferFunction(
                    transferFunctionCategory, null, transferFunction);

                string[] connectedTransferFunctions = new string[]{transferFunctionCategory};

                this.sigChainGen.AddVariableDescription(
                    null, false, transferFunctionId,
                    port.GetId(), direction, port.DataType, port.Width,
                    port.Scale, port.Offset,
                    port.AbsoluteMin, port.AbsoluteMax,
                    connectedTransferFunctions);
            }
        }

        /// <summary>
        /// Same as CreateCodeGenModelForFunctionSignal except that the variable type is fixed to
        /// "ULong64" instead of port.DataType.
        /// </summary>
        private void CreateCodeGenModelForSerialData(IPluginFunctionSignal port, TransferFunction transferFunction, SCGPortDirection direction)
        {
            foreach (string transferFunctionCategory in port.GetLinkedPortIDs(true))
            {
                string transferFunctionId = this.sigChainGen.AddTransferFunction(
                    transferFunctionCategory, null, transferFunction);

                string[] connectedTransferFunctions = new string[] { transferFunctionCategory };

                this.sigChainGen.AddVariableDescription(
                    null, false, transferFunctionId,
                    port.GetId(), direction, "ULong64", port.Width,
                    port.Scale, port.Offset,
                    port.AbsoluteMin, port.AbsoluteMax,
                    connectedTransferFunctions);
            }
        }

        public bool Enabled { get { return true; } }

        public void FinishIOCodeGen()
        {
        }

        public string GetClaimId(string Level)
        {
            return null;
        }

        /// <summary>
        /// Registers the block as TA relevant only when InitializeGlobal found valid IO triggering.
        /// </summary>
        public void InitializeFinish()
        {

            new StructureInformation(this.ParentBlock, "Normal", "FunctionBlock");

            if (isIOAccessValid)
            {
                ParentBlock.RegisterAsTARelevant();
            }
        }

        /// <summary>
        /// Runs at most once per build because of isInitializeGlobalPerformed; it must come before
        /// any TF_ callback, since it creates the global variable names they embed.
        /// </summary>
        public void InitializeGlobal()
        {
            if (isInitializeGlobalPerformed) { return; }
            
            this.codeGenStrategy = ParentBlock.CheckHwResourcesForCodeGen();
            this.isIOAccessValid = ParentBlock.HasValidIOTriggering(false);
            this.signalPort.IsConnectedWithSimulatedResources = codeGenStrategy == CodeGenStrategy.ModelAndCodeWithSimulatedResources;

            this.sigChainGen.AddImport("DsIoFuncWheelspeedOut.h");
            this.CreateGlobalVariables();
            this.CreateVdfInfo();
            isInitializeGlobalPerformed = true;
        }

        /// <summary>
        /// Initialize build process
        /// </summary>
        public void InitializeLocal()
        {
            // Marks the build as running and re-arms InitializeGlobal for this build.
            isBuildRunning = true;
            isInitializeGlobalPerformed = false;

            // The cast throws InvalidCastException if the parameter value is not a string.
            string noiseEnableString = (string)function.GetConfigParameterValue(PluginParam.NoiseEnable);
            // E.g. NoiseEnable "On" on a channel type other than MultiOut still gives false.
            noiseEnable = (noiseEnableString == BinarySwitch.On.ToString() && eInterface.ChannelType == ChannelTypeNames.MultiOut);
            initializationMode = Helper.GetBlockConfigParameterValue<InitializationMode>(ParentBlock, DataModelStrings.InitializationMode);
            terminationOutputMode = Helper.GetBlockConfigParameterValue<BinarySwitch>(ParentBlock, DataModelStrings.TerminationOutputMode);
            userRangeChecking = Helper.GetBlockConfigParameterValue<BinarySwitch>(ParentBlock, DataModelStrings.UserRangeChecking);
            functionSignal_Speed = Helper.GetFunctionSignal(ParentBlock, FunctionSignalName.Speed, FunctionName.WheelspeedOut);
            functionSignal_SerialData = Helper.GetFunctionSignal(ParentBlock, FunctionSignalName.Data, FunctionName.WheelspeedOut);
            // Otherwise the field keeps what an earlier build set, but every read of it is gated
            // by noiseEnable.
            if (noiseEnable)
            {
                functionSignal_NoiseAmplitude = Helper.GetFunctionSignal(ParentBlock, FunctionSignalName.NoiseAmplitude, FunctionName.WheelspeedOut);
            }
        }

        /// <summary>
        /// Emits an assignment of DsCIoFuncWheelspeedOut::create(ErrorList, application pointer) to
        /// the driver pointer global; it is registered before RTOS init, ahead of the callbacks
        /// that use the pointer.
        /// </summary>
        public string TF_CreateObjects(string OutParam, string[] InParam)
        {
            return CodeBuilder.GenerateFcnCall(this.code_DriverVarName, "DsCIoFuncWheelspeedOut::create", new string[2] { "ErrorList", sigChainGen.ApplicationPointerName });
        }

        /// <summary>
        /// Builds the one-time init code in a fixed order: parameter globals, port initial values,
        /// user ranges, optional binding to the module's binding function, one bindIoChannel per
        /// hardware atom, then noise generation, fuse trip level and name.
        /// </summary>
        public string TF_OneTimeInit(string OutParam, string[] InParam)
        {
            StringBuilder sb = new StringBuilder();

            SetInitializationParameter(sb);
            SetFunctionPortInitializationValues(sb);
            SetUserValues(sb);

            // A null or empty path means no binding function, and no bindDriver call is emitted.
            string bindFunctionPath = ParentBlock.BindingFunctionModuleVariableName;

            if (!string.IsNullOrEmpty(bindFunctionPath))
            {
                sb.Append(bindFunctionPath + "->bindDriver(ErrorList, " + code_DriverVarName + ");");
            }

            // Each atomic requirement in the concrete tree becomes one channel, numbered from 1 in
            // DeepAtoms order.
            ResourceRequirement rr = ParentBlock.HwRequirements.ConcreteRequirements.InternalTree;
            int ChannelNumber = 1;
            IDictionary<ChannelRole, int> roleIndexPairs = new Dictionary<ChannelRole, int>();
            foreach (AtomicResourceRequirement req in rr.DeepAtoms)
            {
                string channelAddress;
                // With simulated resources no mapped resource is looked up; the same fixed address
                // string is used for every channel.
                if (this.codeGenStrategy == CodeGenStrategy.ModelAndCodeWithSimulatedResources)
                {
                    channelAddress = "0,{0},0";
                }
                else 
                { 
                    AtomicResource res = ParentBlock.ResourceManager.GetMappedResource(req);
                    channelAddress = res.GetPropertyValue(PropertyKeys.ChannelAddress).ToString();
                }

                // The returned id is used in the channel macro and also recorded for the channel's
                // role.
                uint cgChannelId = this.sigChainGen.AddResourceEntry("DS_IO_CH(" + channelAddress + ")");

                // E.g. internal name "Out_2" and the second atom give OUT_2_CHANNEL_2, defined as
                // DS_IO_MAP(g_ResourceMap, id) in the declarations section.
                string ChannelDefine = InternalBlockName.ToUpper() + "_CHANNEL_" + (ChannelNumber++);
                this.sigChainGen.AddCodeFragment(
                    "#define " + ChannelDefine + " " + "DS_IO_MAP(g_ResourceMap, " + cgChannelId + ")",
                    CCodeSection.Declarations);

                string enhancement; string role;
                GetDriverBindingStrings(req, out enhancement, out role);

                string channelLinkProperties = CreateChannelLinkProperties(enhancement, role);

                // Every channel is bound to the Default logical channel; only the role and
                // enhancement flags differ between channels.
                string codeLine = (CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->bindIoChannel", new string[]
                                                        {
                                                            "ErrorList",
                                                            "DsCIoChannel::getInstance(ErrorList, " + ChannelDefine + ")",
                                                            "DsNIoFuncWheelspeedOut::LogicalChannel::Default",
                                                            channelLinkProperties
                                                        }));
                sb.Append(codeLine);

                ChannelRole channelRole = ParentBlock.HwRequirements.ConcreteRequirements.GetChannelRole(req);
                // Dictionary.Add throws ArgumentException if two atoms report the same channel
                // role.
                roleIndexPairs.Add(channelRole, (int)cgChannelId);
            }
            // Noise generation is set after all channels are bound, whether or not noiseEnable is
            // true.
            SetNoiseGeneration(sb);

            // Indices are only stored when at least one channel exists; CleanUp clears them.
            if (roleIndexPairs.Count > 0)
            {
                ParentBlock.SetResourceTableIndices(roleIndexPairs);
            }

            SetFuseTripLevel(sb);
            SetName(sb);

            return sb.ToString();
        }

        /// <summary>
        /// On MultiOut channels the NoiseEnable string becomes the enum member name (e.g. "On"
        /// gives NoiseGeneration::On); other channel types always get Off.
        /// </summary>
        private void SetNoiseGeneration(StringBuilder codeBlock)
        {
            string noiseGen;
            if (eInterface.ChannelType == ChannelTypeNames.MultiOut)
            {
                noiseGen = (string)function.GetConfigParameterValue(PluginParam.NoiseEnable);
            }
            else
            {
                noiseGen = BinarySwitch.Off.ToString();
            }
            codeBlock.Append(CodeBuilder.GenerateFcnCall("",
                this.code_DriverVarName + "->setNoiseGeneration", new string[]
                {
                    "ErrorList",
                    "DsNIoFuncWheelspeedOut::NoiseGeneration::" + noiseGen
                }));
        }

        /// <summary>
        /// Only MultiOut channels get a fuse trip level, set to the interface's rated current for
        /// the signal and formatted with Helper.ToCode.
        /// </summary>
        private void SetFuseTripLevel(StringBuilder codeBlock)
        {
            if (eInterface.ChannelType == ChannelTypeNames.MultiOut)
            {
                double ratedCurrent = eInterface.GetRatedCurrent(BaseStrings.SignalName);
                codeBlock.Append(CodeBuilder.GenerateFcnCall("",
                    this.code_DriverVarName + "->setFuseTripLevel", new string[]
                {
                    "ErrorList",
                    "DsNIoFuncWheelspeedOut::LogicalChannel::Default",
                    Helper.ToCode(ratedCurrent)
                }));
            }
        }

        /// <summary>
        /// The participant name is wrapped in double quotes so it appears as a C string literal.
        /// </summary>
        private void SetName(StringBuilder codeBlock)
        {
            codeBlock.Append(CodeBuilder.GenerateFcnCall(
                "",
                this.code_DriverVarName + "->setName", new string[]
                {
                    "ErrorList",
                    "\"" + BuildParticipantName + "\""
                }));
        }

        /// <summary>
        /// Both outputs start at "None"; "Master" or "Slave" sets the role and any binding starting
        /// with "I" sets enhancement to "Current", later matches overriding earlier ones, so
        /// bindings "Slave" then "Master" give role Master.
        /// </summary>
        private void GetDriverBindingStrings(AtomicResourceRequirement req, out string enhancement, out string role)
        {
            ChannelRole channelRole = ParentBlock.HwRequirements.ConcreteRequirements.GetChannelRole(req);
            enhancement = "None";
            role = "None";
            foreach (string driverBinding in channelRole.DriverBindings)
            {
                if (driverBinding == "Master" || driverBinding == "Slave")
                {
                    role = driverBinding;
                }
                else if (driverBinding.StartsWith("I"))
                {
                    enhancement = "Current";
                }
            }
        }

        /// <summary>
        /// E.g. Master and Current give Role::Master | Enhancement::Current, both flags joined with
        /// a bitwise or in the emitted code.
        /// </summary>
        private static string CreateChannelLinkProperties(string enhancement, string role)
        {
            string linkProperties = "DsNIoFuncWheelspeedOut::ChannelProperties::Role::" + role + " | DsNIoFuncWheelspeedOut::ChannelProperties::Enhancement::" + enhancement;
            return linkProperties;
        }

        /// <summary>
        /// Writes the speed, serial data and, with noise, noise amplitude initial values through
        /// driver setters; registered at run-time init and, in one initialization mode, also at
        /// start.
        /// </summary>
        public string TF_InitFunctionPorts(string OutParam, string[] InParam)
        {
            StringBuilder sb = new StringBuilder();
            // The value is parsed from its string form and written with the invariant culture, so
            // the C number always uses a period, e.g. 12.5 stays 12.5.
            double speed = double.Parse(functionSignal_Speed.InitialValue.ToString());
            sb.Append(CodeBuilder.GenerateFcnCall("", code_DriverVarName + "->setSpeed", new string[]
                                                    {
                                                        "ErrorList", 
                                                        speed.ToString(CultureInfo.InvariantCulture)
                                                    }));

            sb.Append(CodeBuilder.GenerateFcnCall("", code_DriverVarName + "->setData", new string[]
                                                    {
                                                        "ErrorList",
                                                        ConvertArrayToUInt64(functionSignal_SerialData.InitialValue)
                                                    }));
            if (noiseEnable)
            {
                double noiseAmplitude = double.Parse(functionSignal_NoiseAmplitude.InitialValue.ToString());
                sb.Append(CodeBuilder.GenerateFcnCall("", code_DriverVarName + "->setNoiseAmplitude", new string[]
                                                    {
                                                        "ErrorList", 
                                                        noiseAmplitude.ToString(CultureInfo.InvariantCulture)
                                                    }));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mirrors TF_InitFunctionPorts, but with each signal's termination value instead of its
        /// initial value.
        /// </summary>
        public string TF_Termination(string OutParam, string[] InParam)
        {
            StringBuilder sb = new StringBuilder();
            double speed = double.Parse(functionSignal_Speed.TerminationValue.ToString());
            sb.Append(CodeBuilder.GenerateFcnCall("", code_DriverVarName + "->setSpeed", new string[]
                                                    {
                                                        "ErrorList", 
                                                        speed.ToString(CultureInfo.InvariantCulture)
                                                    }));

            sb.Append(CodeBuilder.GenerateFcnCall("", code_DriverVarName + "->setData", new string[]
                                                    {
                                                        "ErrorList",
                                                        ConvertArrayToUInt64(functionSignal_SerialData.TerminationValue)
                                                    }));

            if (noiseEnable)
            {
                double noiseAmplitude = double.Parse(functionSignal_NoiseAmplitude.TerminationValue.ToString());
                sb.Append(CodeBuilder.GenerateFcnCall("", code_DriverVarName + "->setNoiseAmplitude", new string[]
                                                    {
                                                        "ErrorList", 
                                                        noiseAmplitude.ToString(CultureInfo.InvariantCulture)
                                                    }));
            }
            return sb.ToString();

        }

        /// <summary>
        /// port signal -> I/O device
        /// </summary>
        public string TF_SetSpeedValue(string OutParam, string[] InParam)
        {
            // InParam[0] is passed to setSpeed unchanged as the C argument.
            if (InParam == null)
                throw new ArgumentNullException("InParam");

            return CodeBuilder.GenerateFcnCall("",
                this.code_DriverVarName + "->setSpeed", new string[] { "ErrorList", InParam[0] });
        }

        /// <summary>
        /// port signal -> I/O device
        /// </summary>
        public string TF_SetSerialDataValue(string OutParam, string[] InParam)
        {
            // InParam[0] names the input array; its base name is used in the generated loop.
            if (InParam == null)
                throw new ArgumentNullException("InParam");

            StringBuilder sb = new StringBuilder();
            // The generated C ORs input elements into a 64-bit value, element i shifted by i*8
            // bits, for InputDataWidth elements; InParam[0] is cut at its first '[', so "in[0]"
            // becomes "in[i]" in the loop.
            string line = "ULong64 output = 0LLU;";
            sb.Append(line);
            line = "for(int i = 0; i < " + sigChainGen.InputDataWidth + "; i++)\n";
            sb.Append(line);
            line = "{\n  output = output | (ULong64)((ULong64)(" + InParam[0].Split('[')[0] + "[i]) << (i*8));\n";
            sb.Append(line);
            line = "}\n";
            sb.Append(line);

            // The packed value reaches setData through the C variable output declared above.
            sb.Append(CodeBuilder.GenerateFcnCall("",
                this.code_DriverVarName + "->setData", new string[] { "ErrorList", "output" }));

            return sb.ToString();
        }

        /// <summary>
        /// port signal -> I/O device
        /// </summary>
        public string TF_SetNoiseAmplitudeValue(string OutParam, string[] InParam)
        {
            // InParam[0] is passed to setNoiseAmplitude unchanged as the C argument.
            if (InParam == null)
                throw new ArgumentNullException("InParam");

            return CodeBuilder.GenerateFcnCall("",
                this.code_DriverVarName + "->setNoiseAmplitude", new string[] { "ErrorList", InParam[0] });
        }

        /// <summary>
        /// Emits the driver setter calls that read the parameter globals assigned in
        /// TF_OneTimeInit.
        /// </summary>
        public string TF_InitInitializationParams(string OutParam, string[] InParam)
        {
            StringBuilder sb = new StringBuilder();
            ApplyInitializationValues(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Registered only when the termination output mode is On.
        /// </summary>
        public string TF_Stop(string OutParam, string[] InParam)
        {
            StringBuilder sb = new StringBuilder();
            SetFunctionPortTerminationValues(sb);
            return sb.ToString();
        }

        #region Serialize
        /// <summary>
        /// Nothing is persisted: Read and Write leave the node untouched.
        /// </summary>
        public void Read(torneTec.ConfigurationIO.ICoreSerializeNode node)
        { }

        public void Write(torneTec.ConfigurationIO.ICoreSerializeNode node)
        { }

        #endregion

        #region Private Methods

        //Code generation
        #region Code Generation Helpers
        #region CreateVariables
        private void CreateGlobalVariables()
        {
            // The driver pointer is named "p" plus the internal block name; the other globals are
            // the block name plus a parameter suffix, UInt32 for enum-valued parameters and
            // dsfloat for numeric ones, and the names the generator returns are what all emitted
            // code uses.
            this.code_DriverVarName = this.sigChainGen.AddGlobalVariable("p" + InternalBlockName, "DsCIoFuncWheelspeedOut * ", 1, false);

            this.code_VoltagePolarityVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_VoltagePolarity", "UInt32 ", 1, false, true);
            this.code_StandstillBehaviorVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_StandstillBehavior", "UInt32 ", 1, false, true);
            this.code_PulseWidthSpeedVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_PulseWidthSpeed", "dsfloat ", 1, false, true);
            this.code_PulseWidthDataVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_PulseWidthData", "dsfloat ", 1, false, true);
            this.code_TimeoutVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_Timeout", "dsfloat ", 1, false, true);
            this.code_ILowVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_ILow", "dsfloat ", 1, false, true);
            this.code_IMiddleVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_IMiddle", "dsfloat ", 1, false, true);
            this.code_IHighVarName = this.sigChainGen.AddGlobalVariable(InternalBlockName + "_IHigh", "dsfloat ", 1, false, true);

        }
        #endregion

        /// <summary>
        /// The method creates the export variable info and adds it to the active model.
        /// </summary>
        private void CreateVdfInfo()
        {
            // ID for the module
            StructureInformation info = new StructureInformation(this.ParentBlock, "Normal", "FunctionBlock");
            // Each parameter global gets an Access export description under the block's
            // StructureInformation; polarity takes type, initial values and range from the
            // interface, and the numeric globals go through Helper.InitVED with their config
            // parameter.
            VdfInformation vdfInfo;
            IVariableExportDescription description;

            vdfInfo = eInterface.GetVdfInformation(ConfigParamName.Polarity);
            description = this.sigChainGen.Agent.AddVarExportDescription(code_VoltagePolarityVarName, AccessVarType.Access, vdfInfo.DsType, info);
            description.TranslatableEntity = vdfInfo.ConfigParameter;
            description.InitialValues = vdfInfo.InitialValues;
            description.Range = new Range<System.IConvertible>(vdfInfo.Minimum, vdfInfo.Maximum);

            description = this.sigChainGen.Agent.AddVarExportDescription(code_StandstillBehaviorVarName, AccessVarType.Access, "UInt32", info);
            IConsistentValue standstillBehavior = ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.StandstillBehaviour);
            description.TranslatableEntity = standstillBehavior;

            // The standstill export starts at 2 for Quiescent and at 1 for any other value, with a
            // range of 1 to 2.
            StandstillBehaviour standstillBehaviourEnumVal = EnumOperator.CreateEnumValue<StandstillBehaviour>(standstillBehavior.Value.ToString());
            int initialValue = 1;
            if (standstillBehaviourEnumVal == StandstillBehaviour.Quiescent)
            {
                initialValue = 2;
            }
            List<IConvertible> initialvalues = new List<IConvertible>(1);
            initialvalues.Add(initialValue);
            description.InitialValues = initialvalues;

            description.Range = new Range<int>(1, 2);

            description = this.sigChainGen.Agent.AddVarExportDescription(code_PulseWidthSpeedVarName, AccessVarType.Access, "dsfloat", info);
            Helper.InitVED(description, ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.PulseWidthSpeed));

            description = this.sigChainGen.Agent.AddVarExportDescription(code_PulseWidthDataVarName, AccessVarType.Access, "dsfloat", info);
            Helper.InitVED(description, ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.PulseWidthData));
            
            description = this.sigChainGen.Agent.AddVarExportDescription(code_TimeoutVarName, AccessVarType.Access, "dsfloat", info);
            Helper.InitVED(description, ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.StandstillDetectionSpeed));

            description = this.sigChainGen.Agent.AddVarExportDescription(code_ILowVarName, AccessVarType.Access, "dsfloat", info);
            Helper.InitVED(description, ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.QuiescentCurrent));

            description = this.sigChainGen.Agent.AddVarExportDescription(code_IMiddleVarName, AccessVarType.Access, "dsfloat", info);
            Helper.InitVED(description, ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.DataPulseCurrent));

            description = this.sigChainGen.Agent.AddVarExportDescription(code_IHighVarName, AccessVarType.Access, "dsfloat", info);
            Helper.InitVED(description, ((IPluginBlockStructureElement)function.MainBlock).GetConfigParameter(PluginParam.SpeedPulseCurrent));
        }

        /// <summary>
        /// Emits assignments into the parameter globals: polarity and standstill behaviour as enum
        /// members named after the config value string, numeric parameters through
        /// Helper.ConvertNumberToString; the Timeout global receives the StandstillDetectionSpeed
        /// value.
        /// </summary>
        private void SetInitializationParameter(StringBuilder codeBlock)
        {
            string code;

            // The cast throws InvalidCastException if the parameter value is not a string.
            string voltagePolarity = (string)((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.VoltagePolarity);
            code = CodeBuilder.GenerateAssignment(this.code_VoltagePolarityVarName, "DsNIoFuncWheelspeedOut::VoltagePolarity::" + voltagePolarity);
            codeBlock.Append(code);

            string standstillBehavior = (string)((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.StandstillBehaviour);
            code = CodeBuilder.GenerateAssignment(this.code_StandstillBehaviorVarName, "DsNIoFuncWheelspeedOut::StandstillBehavior::" + standstillBehavior);
            codeBlock.Append(code);

            string pulseWidthSpeed = Helper.ConvertNumberToString(((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.PulseWidthSpeed));
            code = CodeBuilder.GenerateAssignment(this.code_PulseWidthSpeedVarName, pulseWidthSpeed);
            codeBlock.Append(code);

            string pulseWidthData = Helper.ConvertNumberToString(((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.PulseWidthData));
            code = CodeBuilder.GenerateAssignment(this.code_PulseWidthDataVarName, pulseWidthData);
            codeBlock.Append(code);

            string standstillDetectionSpeed = Helper.ConvertNumberToString(((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.StandstillDetectionSpeed));
            code = CodeBuilder.GenerateAssignment(this.code_TimeoutVarName, standstillDetectionSpeed);
            codeBlock.Append(code);

            string quiescentCurrent = Helper.ConvertNumberToString(((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.QuiescentCurrent));
            code = CodeBuilder.GenerateAssignment(this.code_ILowVarName, quiescentCurrent);
            codeBlock.Append(code);

            string dataPulseCurrent = Helper.ConvertNumberToString(((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.DataPulseCurrent));
            code = CodeBuilder.GenerateAssignment(this.code_IMiddleVarName, dataPulseCurrent);
            codeBlock.Append(code);

            string speedPulseCurrent = Helper.ConvertNumberToString(((IPluginBlockStructureElement)function.MainBlock).GetConfigParameterValue(PluginParam.SpeedPulseCurrent));
            code = CodeBuilder.GenerateAssignment(this.code_IHighVarName, speedPulseCurrent);
            codeBlock.Append(code);
        }

        /// <summary>
        /// Emits one driver setter per parameter global, in the same order the globals are
        /// assigned; the values are read from the globals at run time rather than inlined.
        /// </summary>
        private void ApplyInitializationValues(StringBuilder codeBlock)
        {
            string code;
            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setVoltagePolarity",
                                               new string[] { "ErrorList", this.code_VoltagePolarityVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setStandstillBehavior",
                                               new string[] { "ErrorList", this.code_StandstillBehaviorVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setSpeedPulseWidth",
                                               new string[] { "ErrorList", this.code_PulseWidthSpeedVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setDataPulseWidth",
                                               new string[] { "ErrorList", this.code_PulseWidthDataVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setStandstillDetectionSpeed",
                                               new string[] { "ErrorList", this.code_TimeoutVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setQuiescentCurrent",
                                               new string[] { "ErrorList", this.code_ILowVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setDataPulseCurrent",
                                               new string[] { "ErrorList", this.code_IMiddleVarName });
            codeBlock.Append(code);

            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setSpeedPulseCurrent",
                                               new string[] { "ErrorList", this.code_IHighVarName });
            codeBlock.Append(code);
        }

        /// <summary>
        /// Same signals as TF_InitFunctionPorts, but formatted with Helper.ConvertNumberToString
        /// instead of parsing to double; used inside the one-time init code.
        /// </summary>
        private void SetFunctionPortInitializationValues(StringBuilder codeBlock)
        {
            string speedInitValueText = Helper.ConvertNumberToString(functionSignal_Speed.InitialValue);
            string code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setSpeed", new string[]
                                            {
                                                "ErrorList", 
                                                speedInitValueText
                                            });
            codeBlock.Append(code);

            string serialDataInitValueText = ConvertArrayToUInt64(functionSignal_SerialData.InitialValue);
            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setData", new string[]
                                            {
                                                "ErrorList", 
                                                serialDataInitValueText
                                            });
            codeBlock.Append(code);

            if (noiseEnable)
            {
                string unwantedMomentInitValueText = Helper.ConvertNumberToString(functionSignal_NoiseAmplitude.InitialValue);
                code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setNoiseAmplitude", new string[]
                                                {
                                                    "ErrorList", 
                                                    unwantedMomentInitValueText
                                                });
                codeBlock.Append(code);
            }
        }

        /// <summary>
        /// Termination counterpart of SetFunctionPortInitializationValues, used by TF_Stop.
        /// </summary>
        private void SetFunctionPortTerminationValues(StringBuilder codeBlock)
        {
            string speedInitValueText = Helper.ConvertNumberToString(functionSignal_Speed.TerminationValue);
            string code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setSpeed", new string[]
                                            {
                                                "ErrorList", 
                                                speedInitValueText
                                            });
            codeBlock.Append(code);

            string unwantedMomentInitValueText = ConvertArrayToUInt64(functionSignal_SerialData.TerminationValue);
            code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setData", new string[]
                                            {
                                                "ErrorList",
                                                unwantedMomentInitValueText
                                            });
            codeBlock.Append(code);

            if (noiseEnable)
            {
                string noiseAmplitudeInitValue = Helper.ConvertNumberToString(functionSignal_NoiseAmplitude.TerminationValue);
                code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setNoiseAmplitude", new string[]
                                                {
                                                    "ErrorList", 
                                                    noiseAmplitudeInitValue
                                                });
                codeBlock.Append(code);
            }
        }

        /// <summary>
        /// Packs the first eight bytes little-endian into a ulong and appends LLU to form a C
        /// literal; bytes 01 02 00 00 00 00 00 00 give 513LLU. A non-byte[] value throws
        /// InvalidCastException, fewer than eight bytes throw IndexOutOfRangeException, and extra
        /// bytes are ignored.
        /// </summary>
        private static string ConvertArrayToUInt64(object val)
        {
            byte[] byteArray = (byte[])val;
            ulong ret = 0;
            for(int i=0; i<8;i++)
            {
                ret = ret | ((ulong)byteArray[i] << i*8);
            }
            return ret + "LLU";
        }

        private void SetUserValues(StringBuilder codeBlock)
        {
            // Range calls are only emitted when user range checking is On.
            if (userRangeChecking == BinarySwitch.On)
            {
                // The NoiseEnable parameter serves only to reach the configuration root, from
                // which the user minimum and maximum values are read by path.
                IConsistentValue value = ((IPluginBlockStructureElement)function).GetConfigParameter(PluginParam.NoiseEnable);
                IConsistentNode root = (IConsistentNode)value.Root;
                // Each path is the signal path joined to the user minimum or maximum path with a
                // backslash.
                IConsistentValue userPortMin = root.GetValue(FunctionSignalPath.Speed + "\\" + BaseStrings.FunctionPortUserMinimumValuePath);

                string code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setSpeedMin", new string[]
                                                {
                                                    "ErrorList", 
                                                    ConvertNumberToString(userPortMin.Value)
                                                });
                codeBlock.Append(code);

                IConsistentValue userPortMax = root.GetValue(FunctionSignalPath.Speed + "\\" + BaseStrings.FunctionPortUserMaximumValuePath);
                code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setSpeedMax", new string[]
                                                {
                                                    "ErrorList", 
                                                    ConvertNumberToString(userPortMax.Value)
                                                });
                codeBlock.Append(code);

                if (noiseEnable)
                {
                    userPortMin = root.GetValue(FunctionSignalPath.NoiseAmplitude + "\\" + BaseStrings.FunctionPortUserMinimumValuePath);
                    code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setNoiseAmplitudeMin", new string[]
                                                    {
                                                        "ErrorList", 
                                                        ConvertNumberToString(userPortMin.Value)
                                                    });
                    codeBlock.Append(code);

                    userPortMax = root.GetValue(FunctionSignalPath.NoiseAmplitude + "\\" + BaseStrings.FunctionPortUserMaximumValuePath);
                    code = CodeBuilder.GenerateFcnCall("", this.code_DriverVarName + "->setNoiseAmplitudeMax", new string[]
                                                    {
                                                        "ErrorList", 
                                                        ConvertNumberToString(userPortMax.Value)
                                                    });
                    codeBlock.Append(code);
                }
            }
        }

        /// <summary>
        /// Formats with the invariant culture, so a value like 0.25 is emitted as 0.25 whatever the
        /// host's locale.
        /// </summary>
        private static string ConvertNumberToString(object number)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}", number);
        }
        #endregion
        #endregion
    }
}
