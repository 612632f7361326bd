/*
 * Keeps a parameter model and an interpreter object in step, keyed by each parameter's mnemonic.
 * Loading a configuration reads the interpreter's file paths. Initializing creates the interpreter
 * and primes it with identification values. Each model load maps every Value attribute to its
 * mnemonic, attaches change handlers, and then either pushes the loaded values into the
 * interpreter or resets it to factory settings. After that, a user change to a Value goes to the
 * interpreter. If the interpreter accepts it, every parameter's attributes are rewritten from the
 * interpreter; if not, the parameter is restored. All interpreter calls share one lock, and a flag
 * mutes the change handler while the code itself writes to attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

using ArchitectureLayer;
using ArchitectureLayer.Base;
using Ps2Interpreter;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Ranges;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Groups;
using System.Collections;
using DD.SysDev.Architecture;
using DD.FM;
using ParametersManager.Valorizations.Attributes.Enum;

namespace Ps2ParametersManager
{
	/// <summary>
	/// Overrides the base brick's configuration, model-loading, data-loading, initializing and
	/// releasing hooks. The base class supplies Kernel, GetModels, parameterManagerPort and the
	/// configSchemas, dataTypesFolder and operationsFolder fields written below.
	/// </summary>
	public class Ps2ParametersManagerBrick : ParametersManagerBrick
	{
        #region attribute
        /// <summary>
        /// Last computed gating state: true only when the connection is online and either the motor
        /// is running or current injection is active. UpdateGattingOffParameters touches the
        /// GATTING_OFF group only when this value flips.
        /// </summary>
        protected bool gatingOffActivated;
		/// <summary>
		/// Mirrors gatingOffActivated after every gating check. While it is true,
		/// UpdateParameterReadOnlyAttribute leaves every ReadOnly attribute as it is.
		/// </summary>
		private bool motorRunning;
        /// <summary>
        /// Serializes every call into ps2Interpreter. Monitor locks are re-entrant, so a method can
        /// take this lock and then call another method that takes it again.
        /// </summary>
        private readonly object m_LockingObject;
		#region constants
		// Constants.
        private const string VALUE_ATT_ID = "value";
        /// <summary>
        /// Element id of the system device brick, which is looked up again on most device-related
        /// paths instead of being cached.
        /// </summary>
        private const string MODEL_PATH = "ATV31#SystemDeviceModule#SystemDeviceModule.DD.SystemDevice";
        private const string MOTOR_RUNNING = "MotorRunning";
        private const string CURRENT_INJECTION = "CurrentInjection";
        private const string _VALUE = "value";
        private const string ENVIRONMENT_MODEL_ID = "Environment";
        private const string DEVICE_PARAMETER_MODEL_ID = "DeviceParameters";
        private const string DEVICE_STATES_CONFIG = "DeviceStates";
        private const string APPLICATIVE_STATES_CONFIG = "ApplicativeStates";
        private const string RangeChangedAttributeName = "RangeChanged";
        private const string OPERATE_VISITED_ATT = "MDL#Environment|CFG#Operate|PRM#OperateVisited|ATB#value";
        private const string systemExtraDataPMFullId = "ATV31#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        /// <summary>
        /// Both mode paths are read the same way: a value of "YES", compared without regard to
        /// case, marks standard mode. RemoveSelectPrintableDataMenuItem and
        /// UpdatePersistanceCheckBox read them.
        /// </summary>
        private const string MODE_ATB_ATV31 = "MDL#Topology|CFG#System_Temp|CFG#DriveAtv31_Temp|PRM#DriveAtv31_Identification|ATB#DriveAtv31_IsStandardMode";
        private const string MODE_ATB_ATV312 = "MDL#Topology|CFG#System_Temp|CFG#DriveAtv312_Temp|PRM#DriveAtv312_Identification|ATB#DriveAtv312_IsStandardMode";
        /// <summary>
        /// Boolean flag in the extra-data model that UpdatePersistanceCheckBox sets to the opposite
        /// of the forced Persist value.
        /// </summary>
        private const string _SHOW_PERSIST_ATTR_PATH="MDL#Environment|CFG#ApplicativeStates|ATB#ShowPersistCheckbox";
        private const string _ATTRIBUTE_READ_ONLY = "ReadOnly";

        /// <summary>
        /// Persist attribute of the extra-data brick, found in RegisterErrorPersistanceValueChange.
        /// LoadingData reapplies its saved value after the base class has loaded data.
        /// </summary>
        private IAttribute persistAttribute;
        /// <summary>
        /// Persist value captured just before UpdatePersistanceCheckBox overrides it from the drive
        /// mode, so LoadingData can put the user's choice back.
        /// </summary>
        private bool savedPersistAttValue;

		/// <summary>
		/// Added to configSchemas in the constructor, next to the common modules schema.
		/// </summary>
		protected const string _PS2_CONFIGURATION_XML_VALIDATION_SCHEMA_NAME = @".\data\Schemas\DtmFmk\DeviceDomain\Ps2ParametersManager\CD.PS2PM.Config.xsd";
		/// <summary>
		/// The two node names are read from the configuration root in DoLoadConfiguration; each
		/// node keeps its path in the attribute named by _OPERATIONS_FILE_XML_ATTRIBUTE_NAME.
		/// </summary>
		protected const string _PS2_PAM_DLL_FILE_XML_NODE_NAME = "Ps2PamDll";
        protected const string _PS2_PAM_XML_FILE_XML_NODE_NAME = "Ps2PamFile";
		protected const string _OPERATIONS_FILE_XML_ATTRIBUTE_NAME = "file";

		private const string _ATTRIBUTE_VALUE = "Value";
		private const string _ATTRIBUTE_FACTORYVALUE = "FactoryValue";
		private const string _ATTRIBUTE_MINVALUE = "MinValue";
		private const string _ATTRIBUTE_MAXVALUE = "MaxValue";
        private const string _ATTRIBUTE_DISPLAYED_VALUE = "DisplayedValue";
        private const string _ATTRIBUTE_DISPLAYED_MINVALUE = "DisplayedMinValue";
        private const string _ATTRIBUTE_DISPLAYED_MAXVALUE = "DisplayedMaxValue";
        private const string _ATTRIBUTE_DISPLAYED_FACTORYVALUE = "DisplayedFactoryValue";

		private const string _ATTRIBUTE_MNEMO = "Mnemo";
		private const string _ATTRIBUTE_PROTECTION = "Protection";
		private const string _PROPERTY_MODIFIEDFS = "ModifiedFS";
		#endregion

		/// <summary>
		/// Created in Initializing and set to null in Releasing. Every load, refresh and conversion
		/// method calls it, so none of them can run before Initializing or after Releasing.
		/// </summary>
		private Ps2Interpreter.IPs2Interpreter ps2Interpreter;
		
		/// <summary>
		/// Maps each registered Value attribute instance to its mnemonic. It is the key set that
		/// UpdateParameters walks, and the lookup used by the change handler and both
		/// value-conversion methods.
		/// </summary>
		private readonly Dictionary<IAttribute, string> dicoParamMnemoByAttValue = new Dictionary<IAttribute, string>();
		/// <summary>
		/// Maps a mnemonic to its parameter. When two parameters share a mnemonic, the first one
		/// registered is kept, so the per-parameter refreshes reach only that one.
		/// </summary>
		private readonly Dictionary<string, IParameter> dicoParamByMnemo = new Dictionary<string, IParameter>();
        /// <summary>
        /// Mnemonics that get no change handlers in Pretreatments. ParameterValueHasChanged also
        /// treats them as accepted without sending them to the interpreter.
        /// </summary>
        private List<string> LiList = new List<string> { "LI1A", "LI2A", "LI3A", "LI4A", "LI5A", "LI6A", "AI2A", "AI1A", "AI3A" }; 
        /// <summary>
        /// While true, ParameterValueHasChanged returns at once, so attribute writes made by this
        /// class are not sent back to the interpreter.
        /// </summary>
        private bool bInhibateAttributeValueChangedEvent;
		
		private string ps2PamDllPath;
        private string ps2PamFilePath;

        /// <summary>
        /// Guards InitializeMembers. Every load override calls it, and the TopologyApplied handler
        /// must be subscribed only once.
        /// </summary>
        private bool bMembersInitialized;
        
        private ISystemDevice systemDevice;

        /// <summary>
        /// Extra-data model last fetched by SetDefaultChanelParameters.
        /// </summary>
        private IModel deviceModel;
        #endregion
        #region Public methods
        /// <summary>
        /// Only the lock and the schema list are set up here; the interpreter and the dictionaries
        /// are filled later by Initializing and the load methods.
        /// </summary>
        public Ps2ParametersManagerBrick() 
        {
            this.m_LockingObject = new object();
            
            this.configSchemas = new List<string>();
            this.configSchemas.Add(@".\data\Schemas\CommonFmk\ArchitectureLayer\modules.config.xsd");
            this.configSchemas.Add(_PS2_CONFIGURATION_XML_VALIDATION_SCHEMA_NAME);
        }

        /// <summary>
        /// Numeric codes sent to the interpreter for the drive's area name. retrieveExtendedValues
        /// maps "Europe", "Zone" and "Asia" to 1, 2 and 3, and any other or missing text to None
        /// (0).
        /// </summary>
        private enum EnumZON
        {
            None = 0,
            Europe = 1,
            Zone = 2,
            Asia = 3
        }

        /// <summary>
        /// Each of the four nodes is optional, and a node that is absent leaves its field
        /// unchanged. A node that is present is expected to carry its attribute, because .Value is
        /// read straight from the indexer result.
        /// </summary>
        protected override void DoLoadConfiguration(XmlDocument configDocument)
        {
            // Initialize the BrickElement part
            XmlNode dataTypesFolderNode = configDocument.DocumentElement.SelectSingleNode("AdditionalDataTypesFolder");

            if (dataTypesFolderNode != null)
	        {
		        this.dataTypesFolder = dataTypesFolderNode.Attributes["folder"].Value;
	        }

            XmlNode operationsFolderNode = configDocument.DocumentElement.SelectSingleNode("AdditionalOperationsFolder");

            if (operationsFolderNode != null)
	        {
		        this.operationsFolder = operationsFolderNode.Attributes["folder"].Value;
	        }

			// A new port bound to this brick is created on every configuration load, before the
			// interpreter paths are read.
			this.parameterManagerPort = new Ps2ParametersManagerPort(this, this);

            // DLL libraries
            XmlNode ps2PamDllPathNode = configDocument.DocumentElement.SelectSingleNode(_PS2_PAM_DLL_FILE_XML_NODE_NAME);

            if (ps2PamDllPathNode != null)
            {
                this.ps2PamDllPath = ps2PamDllPathNode.Attributes[_OPERATIONS_FILE_XML_ATTRIBUTE_NAME].Value;
            }

            // PAM XML files
            XmlNode ps2PamXmlPathNode = configDocument.DocumentElement.SelectSingleNode(_PS2_PAM_XML_FILE_XML_NODE_NAME);

            if (ps2PamXmlPathNode != null)
            {
                this.ps2PamFilePath = ps2PamXmlPathNode.Attributes[_OPERATIONS_FILE_XML_ATTRIBUTE_NAME].Value;
            }
        }

        /// <summary>
        /// The cast assumes the element stored under MODEL_PATH implements ISystemDevice. The
        /// reference is kept so Releasing can unsubscribe the handler.
        /// </summary>
        private void InitializeMembers()
        {
            if (!this.bMembersInitialized)
            {
                this.systemDevice = (ISystemDevice)this.Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);

                systemDevice.TopologyApplied += new TopologyApplied(systemDevice_TopologyApplied);
                this.bMembersInitialized = true;
            }
        }

        /// <summary>
        /// The order matters. Identification values reach the interpreter first. EnableConsistency
        /// then turns range checking back on and rewrites every parameter from the interpreter.
        /// After that the scope channels are bound and the menu entry may be hidden.
        /// </summary>
        private void systemDevice_TopologyApplied()
        {
            UpdateIdentificationParameters();
            EnableConsistency();
            SetDefaultChanelParameters();
            this.RemoveSelectPrintableDataMenuItem();
            
        }

        /// <summary>
        /// Hides the SelectPrintableData function when either mode attribute reads "YES". Nothing
        /// here makes the function visible again when neither matches.
        /// </summary>
        private void RemoveSelectPrintableDataMenuItem()
        {
            DeviceBrick device = this.Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);
            if (device != null)
            {
                IAttribute mode_atv31 = device.ParametersManager.GetAttribute(MODE_ATB_ATV31);
                IAttribute mode_atv312 = device.ParametersManager.GetAttribute(MODE_ATB_ATV312);
                if (mode_atv31 != null && mode_atv31.AsString().Equals("YES", StringComparison.OrdinalIgnoreCase))
                {
                    device.FunctionManager.ChangeFunctionState("SystemFunctions", "SelectPrintableData", "Status.hidden", "true");
                }
                if (mode_atv312 != null && !string.IsNullOrEmpty(mode_atv312.AsString()) && mode_atv312.AsString().Equals("YES", StringComparison.OrdinalIgnoreCase))
                {
                    device.FunctionManager.ChangeFunctionState("SystemFunctions", "SelectPrintableData", "Status.hidden", "true");
                }
            }
        }


        /// <summary>
        /// Binds the four scope slow channels to the drive sub-device and to fixed RAM parameters,
        /// then reloads the scope display. The device name becomes "DEV#" plus the last sub-device
        /// key that ends with "312" or "31". If no key matches, it stays empty.
        /// </summary>
        public void SetDefaultChanelParameters()
        {
            IDeviceBrick systemDevice = Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);
            string subDevicePath = string.Empty;
            if (systemDevice != null)
            {
                #region deviceName
                if (systemDevice.SubDevices.Count > 0)
                    foreach (string key in systemDevice.SubDevices.Keys)
                    {
                        // Every matching key overwrites subDevicePath. With keys "A31" and then
                        // "B312", the result is "DEV#B312". Because of the second test, a key
                        // ending in "312" would match even without the first.
                        if (key.EndsWith("312") || key.EndsWith("31"))
                            subDevicePath = "DEV#" + key;

                    }
                #endregion
                #region extraDataModelVariables_Uilayer
                IParametersManagerPort extraDataModel = systemDevice.ExtraDataParametersManager;
                if (extraDataModel != null)
                {
                    deviceModel = extraDataModel.GetModel("ExtraDataPM");
                    if (deviceModel != null)
                    {
                        IConfiguration slowModel = deviceModel.GetConfiguration("SlowChannels");

                        if (slowModel != null)
                        {
                            // Indexes the SlowChannels parameters 0 to 3 directly, so that
                            // configuration must hold at least four parameters.
                            for (int i = 0; i < 4; i++)
                            {
                                IParameter parameter = slowModel.GetParameters()[i];
                                if (parameter != null)
                                {
                                    parameter.GetAttribute("ParameterDeviceName").ChangeFrom(this, subDevicePath);
                                }
                            }
                            #region parameterPath
                            // Channel i is bound to a fixed path: 0 to FRH, 1 to RFR, 2 to LCR and
                            // 3 to ULN, all in the DeviceParameters RAM configuration.
                            slowModel.GetParameters()[0].GetAttribute("ParameterPath").ChangeFrom(this, "MDL#DeviceParameters|CFG#RAM|PRM#FRH");
                            slowModel.GetParameters()[1].GetAttribute("ParameterPath").ChangeFrom(this, "MDL#DeviceParameters|CFG#RAM|PRM#RFR");
                            slowModel.GetParameters()[2].GetAttribute("ParameterPath").ChangeFrom(this, "MDL#DeviceParameters|CFG#RAM|PRM#LCR");
                            slowModel.GetParameters()[3].GetAttribute("ParameterPath").ChangeFrom(this, "MDL#DeviceParameters|CFG#RAM|PRM#ULN");
                            #endregion
                        }
                    }
                }
                #endregion

                // Runs whenever the system device exists, even when the extra-data model or
                // SlowChannels was not found. It expects at least one ScopeGUIBrick to be
                // registered.
                kernel.ElementsProvider.GetElements<ScopeGUI.ScopeGUIBrick>()[0].ReloadCompleteScopeHmi();
            }
        }

		/// <summary>
		/// Saved data counts as present only when the buffer list is non-null and non-empty. For
		/// example, an empty list leads Pretreatments to reset the interpreter to factory settings
		/// instead of pushing loaded values.
		/// </summary>
		public override void LoadModelsFromFiles(IList<string> modelFilePathsList, IList<string> modelDataBuffersList)
		{
			base.LoadModelsFromFiles(modelFilePathsList, modelDataBuffersList);

			bool bConfLoading = false;
			if(modelDataBuffersList != null && modelDataBuffersList.Count != 0)
				bConfLoading = true;

            InitializeMembers();

			this.Pretreatments(bConfLoading);
		}
        /// <summary>
        /// Here any non-null data buffer, even an empty string, counts as saved data and selects
        /// the push path in Pretreatments.
        /// </summary>
        public override void LoadModelFromResource(string modelBuffer, string modelDataBuffer)
        {
            base.LoadModelFromResource(modelBuffer, modelDataBuffer);

            bool bConfLoading = false;
            if (modelDataBuffer != null)
                bConfLoading = true;

            InitializeMembers();

            this.Pretreatments(bConfLoading);
        }
        public override void LoadModelFromResource(string moduleId, string modelFilePath, string modelDataBuffer)
        {
            base.LoadModelFromResource(moduleId, modelFilePath, modelDataBuffer);

            bool bConfLoading = false;
            if (modelDataBuffer != null)
                bConfLoading = true;

            InitializeMembers();

            this.Pretreatments(bConfLoading);
        }
        /// <summary>
        /// Runs after the base class has loaded data. It puts back the Persist value captured
        /// before UpdatePersistanceCheckBox forced it from the drive mode, then applies that value
        /// to the error parameters.
        /// </summary>
        protected override void LoadingData(XmlElement dataElement)
        {
            base.LoadingData(dataElement);
            if(persistAttribute != null)
            {
                persistAttribute.ChangeFrom(this,this.savedPersistAttValue);
                UpdateErrorParametersPersistance(persistAttribute.AsBoolean());
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Walks every parameter of every configuration and registers its Value attribute. It then
        /// sets up the Persist handling and turns consistency off. Finally it either pushes the
        /// loaded values into the interpreter or resets the interpreter and rewrites the model from
        /// it. Later loads reuse the same dictionaries, so attributes seen before are skipped.
        /// </summary>
        protected virtual void Pretreatments(bool bConfLoading)
		{
			// Create references
			foreach (IModel model in GetModels())
			{
				foreach (IConfiguration configuration in model.GetConfigurations())
				{
					foreach (IParameter parameter in configuration.GetParameters())
					{
						// Parameters with Id "SPD" are never mapped, so the interpreter neither
						// receives nor refreshes them.
						if (((IElement)parameter).Id != "SPD")
						{
							IExtendedAttribute valueAttribute = parameter.GetAttribute(_ATTRIBUTE_VALUE);
							IExtendedAttribute factoryAttribute = parameter.GetAttribute(_ATTRIBUTE_FACTORYVALUE);

							if (valueAttribute != null)
							{
								// Skipping known attributes keeps a second load from attaching the
								// same handlers twice.
								if (dicoParamMnemoByAttValue.ContainsKey(valueAttribute) == false)
								{
									// Any parameter that has a Value attribute is expected to also
									// have a Mnemo attribute; its text becomes the key for all
									// interpreter calls.
									string sMnemo = parameter.GetAttribute(_ATTRIBUTE_MNEMO).AsString();
									dicoParamMnemoByAttValue.Add(valueAttribute, sMnemo);

									// A repeated mnemonic still maps its attribute in the first
									// dictionary, so it is refreshed in UpdateParameters, but it
									// is not added as a parameter here.
									if (!dicoParamByMnemo.ContainsKey(sMnemo))
									{
										dicoParamByMnemo.Add(sMnemo, parameter);
									}

                                    // when parameter is AI1A / AI2A / AI3A / LI1A / LI2A / LI3A / LI4A / LI5A/ LI6A will not take the valueChange event.
                                    if (!LiList.Contains(sMnemo))
                                    {
                                        valueAttribute.ValueChanged += new IAttributeValueChangedHandler(ParameterValueHasChanged);
                                        if (factoryAttribute != null)
                                        {
                                            // A change to FactoryValue triggers
                                            // ParameterUserFSValueChanged, which rewrites the
                                            // default pair from the interpreter.
                                            factoryAttribute.ValueChanged += new IAttributeValueChangedHandler(ParameterUserFSValueChanged);
                                        }
                                    }
								}
							}
						}
					}
				}
			}

            this.RegisterErrorPersistanceValueChange();
            // Range checking on every mapped Value attribute is switched off together with the
            // interpreter's consistency. It stays off until EnableConsistency runs from the
            // TopologyApplied handler.
            this.DisableConsistency();

			if(bConfLoading)
			{
                // Keeps ParameterValueHasChanged from reacting to attribute writes while the
                // loaded values are pushed one by one.
                bInhibateAttributeValueChangedEvent = true;
				foreach(KeyValuePair<string, IParameter> kvp in dicoParamByMnemo)
				{
					IParameter param = kvp.Value;
					string mnemo = kvp.Key;
					// Reads the loaded Value through GetParameterValue, so only its first one or
					// two bytes reach the interpreter.
					int iNewValue = GetParameterValue(param.GetAttribute(_ATTRIBUTE_VALUE));
					lock (m_LockingObject)
					{
						ps2Interpreter.SetParameterCurrentValue(mnemo, iNewValue);
					}

                    // Recomputes ModifiedFS by comparing the loaded value with the factory value.
                    this.UpdateParameterValueProperty(param); 
				}
                bInhibateAttributeValueChangedEvent = false; 
			}
			else
			{
				// With no saved data, the interpreter is reset, and every mapped attribute is
				// rewritten from it inside the same lock.
				ResetToFactorySettings();
			}
		}

        /// <summary>
        /// Finds the extra-data Persist attribute, forces it to match the drive mode and applies it
        /// once. The handler stays attached, so later user changes to Persist go through
        /// persistAttribute_ValueChanged; it is detached first so that a later model load does not
        /// attach it twice.
        /// </summary>
        private void RegisterErrorPersistanceValueChange()
        {
            // Expects the extra-data brick to be registered under systemExtraDataPMFullId.
            ParametersManagerBrick brick = this.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(systemExtraDataPMFullId);
            persistAttribute = brick.parameterManagerPort.GetAttribute("MDL#ExtraDataPM|CFG#ErrorStaus|ATB#Persist");
            if (persistAttribute != null)
            {
                // UpdatePersistanceCheckBox must run first: it saves the current Persist value and
                // then forces it from the drive mode, and the forced value is what gets applied.
                this.UpdatePersistanceCheckBox(persistAttribute);
                // Removing with a new delegate instance works because delegates compare equal when
                // they share the same target and method.
                persistAttribute.ValueChanged -= new IAttributeValueChangedHandler(persistAttribute_ValueChanged);
                persistAttribute.ValueChanged += new IAttributeValueChangedHandler(persistAttribute_ValueChanged);
                UpdateErrorParametersPersistance(persistAttribute.AsBoolean());

            }
        }


        /// <summary>
        /// A user change to Persist is applied to the error parameters at once, and the host is
        /// asked to save immediately.
        /// </summary>
        private void persistAttribute_ValueChanged(object sender, IAttribute attribute)
        {
            bool value = attribute.AsBoolean();
            UpdateErrorParametersPersistance(value);
            NotifyToFDTSaveRequest(true);         
        }

        /// <summary>
        /// Sends an event named "SaveRequest" whose payload is a single element, for example
        /// &lt;SaveRequest saveNow="True" /&gt;, since bool.ToString gives "True" or "False".
        /// </summary>
        private void NotifyToFDTSaveRequest (bool saveNow)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("SaveRequest");
            root.SetAttribute("saveNow", saveNow.ToString());
            xmlDoc.AppendChild(root);
            this.kernel.ServicesManager.NotifyEvent("SaveRequest", xmlDoc.InnerXml);
        }

        /// <summary>
        /// Rule for each mode attribute with non-empty text: "YES" forces Persist to false and
        /// shows the checkbox flag; any other text forces Persist to true and hides it. An empty or
        /// missing attribute changes nothing. If both attributes hold text, the second check runs
        /// last and its result wins.
        /// </summary>
        private void UpdatePersistanceCheckBox(IAttribute persistAttribute)
        {
            IDeviceBrick device = this.Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);
            IParametersManagerPort extraDataModel = device.ExtraDataParametersManager;

            if (device != null)
            {
                IAttribute mode_atv31 = device.ParametersManager.GetAttribute(MODE_ATB_ATV31);
                IAttribute mode_atv312 = device.ParametersManager.GetAttribute(MODE_ATB_ATV312);
                

                IAttribute showPersistFlag = extraDataModel.GetAttribute(_SHOW_PERSIST_ATTR_PATH);
                // Captured before either override, so LoadingData can restore the user's own
                // setting.
                this.savedPersistAttValue = persistAttribute.AsBoolean();
                
                if (mode_atv31 != null && !string.IsNullOrEmpty(mode_atv31.AsString()))
                {
                    if (mode_atv31.AsString().Equals("YES", StringComparison.OrdinalIgnoreCase))
                    {
                        persistAttribute.ChangeFrom(this, false);
                        if (showPersistFlag != null)
                            showPersistFlag.ChangeFrom(this, true);
                    }
                    else
                    {
                        persistAttribute.ChangeFrom(this, true);
                        if (showPersistFlag != null)
                            showPersistFlag.ChangeFrom(this, false);
                    }
                }

                if (mode_atv312 != null && !string.IsNullOrEmpty(mode_atv312.AsString()))
                {
                    if (mode_atv312.AsString().Equals("YES", StringComparison.OrdinalIgnoreCase))
                    {
                        persistAttribute.ChangeFrom(this, false);
                        if (showPersistFlag != null)
                            showPersistFlag.ChangeFrom(this, true);
                    }
                    else
                    {
                        persistAttribute.ChangeFrom(this, true);
                        if (showPersistFlag != null)
                            showPersistFlag.ChangeFrom(this, false);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the Persisted flag on the fault-related parameters of the drive sub-device. These
        /// are every parameter, at any depth, of the Faults and HistoryFaults configurations and of
        /// the ActiveMonitoringParameterList group, plus ETA and ETI in RAM. All five are expected
        /// to exist once the model is found.
        /// </summary>
        private void UpdateErrorParametersPersistance(bool persist)
        {
            IDeviceBrick subDevice = null;
            IDeviceBrick systemDevice = this.Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);
            // Leaves subDevice set to the last sub-device in enumeration order. With no
            // sub-devices it stays null and nothing is changed.
            foreach (IDeviceBrick si in systemDevice.SubDevices.Values)
            {
                subDevice = si;
            }
            
            if (subDevice != null)
            {
                IModel model = subDevice.ParametersManager.GetModel(DEVICE_PARAMETER_MODEL_ID);

                if (model != null)
                {
                    UpdateParameterPersistance(model.GetConfiguration("Faults"), persist);
                    UpdateParameterPersistance(model.GetConfiguration("HistoryFaults"), persist);
                    UpdateParameterPersistance(model.GetGroup("ActiveMonitoringParameterList"), persist);                

                    model.GetConfiguration("RAM").GetParameter("ETA").Persisted = persist;
                    model.GetConfiguration("RAM").GetParameter("ETI").Persisted = persist;
                }  
            }               
        }

        /// <summary>
        /// Recurses into subgroups, so every parameter at every depth of the group gets the same
        /// flag.
        /// </summary>
        private void UpdateParameterPersistance(IGroup group, bool persist)
        {
            foreach (IParameter parameter in group.GetParameters())
            {
                parameter.Persisted = persist;
            }

            foreach (IGroup subgroup in group.GetSubgroups())
            {
                this.UpdateParameterPersistance(subgroup, persist);
            }
        }

        /// <summary>
        /// Same recursion as the group overload, but over sub-configurations.
        /// </summary>
        private void UpdateParameterPersistance(IConfiguration configuration, bool persist)
        {
            foreach (IParameter parameter in configuration.GetParameters())
            {
                parameter.Persisted = persist;
            }

            foreach (IConfiguration subconfiguration in configuration.GetSubConfigurations())
            {
                this.UpdateParameterPersistance(subconfiguration, persist);
            }
        }

		/// <summary>
		/// The mnemonic is taken from the parent parameter's Id, not from its Mnemo attribute, so
		/// nothing happens unless that Id is a key in dicoParamByMnemo. Passing true rewrites the
		/// FactoryValue pair from the interpreter's default, and ModifiedFS is then recomputed.
		/// </summary>
		protected virtual void ParameterUserFSValueChanged(object sender, IAttribute attribute)
		{
			IParameter parameter = (IParameter)((IElement)attribute).Parent;
			string mnemo = ((IElement)parameter).Id;

			if(dicoParamByMnemo.ContainsKey(mnemo))
			{
				UpdateParameterValueAndDisplayedAttribute(mnemo, parameter, true);
				UpdateParameterValueProperty(parameter);
			}
		}
        /// <summary>
        /// Rewrites every mapped attribute from the interpreter's current state.
        /// </summary>
        public virtual void UpdateParameterAfterDisconnect()
        {
            this.UpdateParameters();
        }
        /// <summary>
        /// UpdateParameters runs inside the same lock it takes again for each interpreter call;
        /// this works because the lock is re-entrant.
        /// </summary>
        public virtual void ResetToFactorySettings()
        {
            lock (this.m_LockingObject)
            {
                this.ps2Interpreter.ResetToFactorySettings();

                this.UpdateParameters();
            }
        }

		/// <summary>
		/// Handles a user edit of a Value attribute. The new value is offered to the interpreter.
		/// If the interpreter accepts it, every parameter is rewritten, because one change can
		/// alter other parameters' ranges, visibility or values. If it refuses, only this mnemonic
		/// is rewritten, which puts back the value the interpreter kept.
		/// </summary>
		protected virtual void ParameterValueHasChanged(object sender, IAttribute attribute)
		{
            if (bInhibateAttributeValueChangedEvent)
            {
                return;
            }
			
			if (dicoParamMnemoByAttValue.ContainsKey(attribute))
			{
				string mnemo = dicoParamMnemoByAttValue[attribute];
				int iNewValue = GetParameterValue(attribute);
				bool bRecheck = false;

				lock (m_LockingObject)
				{
                    // Mnemonics in LiList skip the interpreter and are treated as accepted, so
                    // they still trigger a full refresh.
                    if (!LiList.Contains(mnemo)) // if AI3A/AI2A/AI1A/LI1A/LI2A/LI3A/LI4A/LI5A/LI6A parameter need escape below step. 
                    {
                        bRecheck = ps2Interpreter.SetParameterCurrentValue(mnemo, iNewValue);
                    }
                    else
                    {
                        bRecheck = true;
                    }
				}

				if (bRecheck)
				{
					// New state valid
					// Update all the parameters
					// We take in account consistency checks and so
					UpdateParameters();


					// However we update directly 
					// This may avoid some flickering on some devices
					if (dicoParamByMnemo.ContainsKey(mnemo))
					{
						// Refreshes ModifiedFS again for the edited parameter once the full
						// refresh has run.
						IParameter parameter = dicoParamByMnemo[mnemo];
						UpdateParameterValueProperty(parameter);
					}
				}
				else
				{
					// New state not valid
					// Restore the saved current state
					UpdateParameter(mnemo);
				}
			}
		}
        #region Private for private methods

		/// <summary>
		/// Decodes an attribute's raw bytes as a number. Two or more bytes give the first two read
		/// as a short in machine byte order, so on a little-endian machine {0x34, 0x12} gives 4660
		/// and {0xFF, 0xFF} gives -1. A single byte gives 0 to 255, and no bytes give 0.
		/// </summary>
		protected static short GetParameterValue(IAttribute attribute)
		{
			short iValue = 0;

			if (attribute.AsBytes().Length > 1)
			{
				iValue = BitConverter.ToInt16(attribute.AsBytes(), 0);
			}
			else if (attribute.AsBytes().Length > 0)
			{
				iValue = attribute.AsBytes()[0];
			}
			return iValue;
		}

		/// <summary>
		/// Walks the attribute map, so a mnemonic that belongs to two attributes is refreshed
		/// twice. The flag keeps the writes made during the walk from reaching
		/// ParameterValueHasChanged.
		/// </summary>
		protected virtual void UpdateParameters()
		{
            bInhibateAttributeValueChangedEvent = true;
			foreach (KeyValuePair<IAttribute, string> kvp in dicoParamMnemoByAttValue)
			{
                string mnemo = kvp.Value;
                this.UpdateParameter(mnemo);
			}
            bInhibateAttributeValueChangedEvent = false; 
		}

        /// <summary>
        /// The type is read under the lock. Then the ReadOnly and Protection attributes are
        /// refreshed, then the attributes that suit the type, and last ModifiedFS. T_UNKNOWN gets
        /// only the common attributes and ModifiedFS, and T_BIT_FIELD is handled like T_ENUMERATE.
        /// </summary>
        protected virtual void UpdateParameter(string sMnemo)
		{
            Ps2Interpreter.Parameter.enumType enParameterType;
			lock (m_LockingObject)
			{
				enParameterType = ps2Interpreter.getParameterType(sMnemo);
			}
			UpdateParametersCommonAttributes(sMnemo);

			switch (enParameterType)
			{
				case Ps2Interpreter.Parameter.enumType.T_SIMPLE:
					UpdateSimpleParameterAttributes(sMnemo);
					break;
				case Ps2Interpreter.Parameter.enumType.T_ENUMERATE:
				case Ps2Interpreter.Parameter.enumType.T_BIT_FIELD:
					UpdateEnumerateParameterAttributes(sMnemo);
					break;
				case Ps2Interpreter.Parameter.enumType.T_MIXED:
					UpdateMixedParameterAttributes(sMnemo);
					break;
				case Ps2Interpreter.Parameter.enumType.T_UNKNOWN:
					// NOP
					break;
			}
            if (dicoParamByMnemo.ContainsKey(sMnemo))
            {
                IParameter parameter = dicoParamByMnemo[sMnemo];
                UpdateParameterValueProperty(parameter);
            }
		}

		/// <summary>
		/// The gating check runs before the ReadOnly update so that motorRunning is current when
		/// UpdateParameterReadOnlyAttribute tests it. It is repeated for every refreshed mnemonic.
		/// </summary>
		protected virtual void UpdateParametersCommonAttributes(string sMnemo)
		{
			if (dicoParamByMnemo.ContainsKey(sMnemo))
			{
                IParameter parameter = dicoParamByMnemo[sMnemo];
                UpdateGattingOffParameters(); 
				UpdateParameterReadOnlyAttribute(sMnemo, parameter);
				UpdateParameterProtectionAttribute(sMnemo, parameter);
                
			}
		}

        /// <summary>
        /// Collects drive identification values, keyed by mnemonic, from the Topology model's
        /// System_New configuration. Each value is parsed as ushort, and a missing or unparsable
        /// attribute gives 0 (for example "abc" or "70000"). The "DriveAtv31" prefix yields six
        /// entries with the area stored as ZON. The "DriveAtv312" prefix yields eight, with the
        /// area stored as ARE plus O1CT and GPRX.
        /// </summary>
        public void retrieveExtendedValues(out Dictionary<string, ushort> ValueByMnemo)
        {
            ValueByMnemo = new Dictionary<string, ushort>();
            string PMFullId = "ATV31#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel";
			IConfiguration sysConfig = this.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(PMFullId).GetModel("Topology").GetConfiguration("System_New");

			IConfiguration driveAtv31Config = sysConfig.GetSubConfiguration("DriveAtv31_New");
			IConfiguration driveAtv312Config = sysConfig.GetSubConfiguration("DriveAtv312_New");

			IExtendedAttribute driveAtv31DeviceModuleToLoadAttribute = driveAtv31Config.GetAttribute("DeviceModuleToLoad");

			string driveRef = "DriveAtv312";
			IParameter refParam = driveAtv312Config.GetParameter("DriveAtv312_Identification");

			// Any DeviceModuleToLoad text other than the literal "{}" selects the "DriveAtv31"
			// prefix and its identification parameter; "{}" keeps the "DriveAtv312" defaults.
			if(driveAtv31DeviceModuleToLoadAttribute.AsString() != @"{}")
			{
				driveRef = "DriveAtv31";
				refParam = driveAtv31Config.GetParameter("DriveAtv31_Identification");
			}

            string sValue = null;
            ushort uiNcv = 0;
            ushort uiVcal = 0;
            ushort uiSpn = 0;
            ushort uiArea = 0;
            ushort uiSfe1 = 0;
            ushort uiSfe2 = 0;
            ushort uiO1ct = 0;
            ushort uiGprx = 0;
            IAttribute ncv = refParam.GetAttribute(driveRef + "_NCV");
            if (ncv != null)
            {
                sValue = ncv.AsString();
                ushort.TryParse(sValue, out uiNcv);
            }

            ValueByMnemo.Add("NCV", uiNcv);


            IAttribute VCAL = refParam.GetAttribute(driveRef + "_VCAL");
            if (VCAL != null)
            {
                sValue = VCAL.AsString();
                ushort.TryParse(sValue, out uiVcal);
            }
            ValueByMnemo.Add("VCAL", uiVcal);

            IAttribute spn = refParam.GetAttribute(driveRef + "_SPN");
            if (spn != null)
            {
                sValue = spn.AsString();
                ushort.TryParse(sValue, out uiSpn);
            }
            ValueByMnemo.Add("SPN", uiSpn);
            
            // When the Area attribute is absent, sValue still holds the SPN text, for example
            // "12". That text falls to the default case, so the area becomes None.
            IAttribute are = refParam.GetAttribute(driveRef + "_Area");
            if (are != null)
            {
                sValue = are.AsString();
            }

            // Matching is exact and case-sensitive: "europe" gives None (0), while "Europe" gives
            // 1.
            switch (sValue)
            {
                        case "Europe":
                            uiArea = (ushort)EnumZON.Europe;
                            break;
                        case "Asia":
                            uiArea = (ushort)EnumZON.Asia;
                            break;
                        case "Zone":
                            uiArea = (ushort)EnumZON.Zone;
                            break;
                        default:
                            uiArea = (ushort)EnumZON.None;
                            break;
                    }

            if (driveRef == "DriveAtv31")
            {
                ValueByMnemo.Add("ZON", uiArea);
            }
            else
            {
                ValueByMnemo.Add("ARE", uiArea);
            }

            IAttribute sfe1 = refParam.GetAttribute(driveRef + "_SFE1");
            if (sfe1 != null)
            {
                sValue = sfe1.AsString();
                ushort.TryParse(sValue, out uiSfe1);
            }

            ValueByMnemo.Add("SFE1", uiSfe1);

            IAttribute sfe2 = refParam.GetAttribute(driveRef + "_SFE2");
            if (sfe2 != null)
            {
                sValue = sfe2.AsString();
                ushort.TryParse(sValue, out uiSfe2);
            }
            ValueByMnemo.Add("SFE2", uiSfe2);

            if (driveRef == "DriveAtv312")
            {
                IAttribute O1CT = refParam.GetAttribute(driveRef + "_O1CT");
                if (O1CT != null)
                {
                    sValue = O1CT.AsString();
                    ushort.TryParse(sValue, out uiO1ct);
                }

                ValueByMnemo.Add("O1CT", uiO1ct);

                IAttribute GPRX = refParam.GetAttribute(driveRef + "_GPRX");
                if (GPRX != null)
                {
                    sValue = GPRX.AsString();
                    ushort.TryParse(sValue, out uiGprx);
                }
                ValueByMnemo.Add("GPRX", uiGprx);
            }
           
        }
        /// <summary>
        /// Makes the GATTING_OFF parameters read-only while the drive is online and either running
        /// or injecting current. The group is changed only when the computed state differs from
        /// gatingOffActivated. It then sets ReadOnly only on parameters whose ReadOnly is currently
        /// false. When the state turns off, the UpdateParameterReadOnlyAttribute call that follows,
        /// with motorRunning now false, resets ReadOnly from the interpreter's visibility.
        /// </summary>
        private void UpdateGattingOffParameters()
        {
           
            IDeviceBrick subDevice = null;
            bool isOnline = false;
            IDeviceBrick systemDevice = this.Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);
               
            IParametersManagerPort extraDataModel = systemDevice.ExtraDataParametersManager;
            if (extraDataModel != null)
            {
                IModel EnvironmentModel = extraDataModel.GetModel(ENVIRONMENT_MODEL_ID);
                if (EnvironmentModel != null)
                {
                    IConfiguration deviceConfig = EnvironmentModel.GetConfiguration(DEVICE_STATES_CONFIG);
                    IConfiguration applStateConfiguration = EnvironmentModel.GetConfiguration(APPLICATIVE_STATES_CONFIG);
                    IParameter parameter = applStateConfiguration.GetParameter("ConnexionStatus");
                    IAttribute parAttribute = parameter.GetAttribute(VALUE_ATT_ID);
                    string connectionStatus = parAttribute.AsString();
                    // The match is exact and case-sensitive, so any other status text counts as
                    // offline.
                    if (connectionStatus == "ONLINE")
                    {
                        isOnline = true;
                    }
                    else
                    {
                        isOnline = false;
                    }
                    bool isMotorRunning = deviceConfig.GetParameter(MOTOR_RUNNING).GetAttribute(VALUE_ATT_ID).AsBoolean();
                    bool isCurrentInjection = deviceConfig.GetParameter(CURRENT_INJECTION).GetAttribute(VALUE_ATT_ID).AsBoolean();
                    
                    if (this.gatingOffActivated != ((isMotorRunning || isCurrentInjection) && isOnline))
                    {
                        this.gatingOffActivated = ((isMotorRunning || isCurrentInjection) && isOnline);

                        // As in UpdateErrorParametersPersistance, the last sub-device in
                        // enumeration order is used. The DeviceParameters model and its
                        // GATTING_OFF group are expected to exist.
                        foreach (IDeviceBrick si in systemDevice.SubDevices.Values)
                        {
                            subDevice = si;
                        }

                        if (subDevice != null)
                        {
                            IModel ramModel = subDevice.ParametersManager.GetModel(DEVICE_PARAMETER_MODEL_ID);
                            IGroup gatingOffGroup = ramModel.GetGroup("GATTING_OFF");
                            foreach (IParameter param in gatingOffGroup.GetParameters())
                            {
                                if (!param.GetAttribute(_ATTRIBUTE_READ_ONLY).AsBoolean())
                                {
                                    param.GetAttribute(_ATTRIBUTE_READ_ONLY).ChangeFrom(this, this.gatingOffActivated);
                                }
                            }
                        }
                    }
                    // Updated on every call, even when the state did not change, so the ReadOnly
                    // rule always sees the latest state.
                    this.motorRunning = this.gatingOffActivated;
                }
            }
        }

        /// <summary>
        /// Pushes the identification values into the interpreter once the topology is applied,
        /// taking the lock separately for each value.
        /// </summary>
        private void UpdateIdentificationParameters()
        {
            Dictionary<string, ushort> ValueByMnemo;
            this.retrieveExtendedValues(out ValueByMnemo);
            foreach (KeyValuePair<string, ushort> valuePair in ValueByMnemo)
            {
                lock (m_LockingObject)
                {
                    this.ps2Interpreter.SetParameterCurrentValue(valuePair.Key, valuePair.Value);
                }
            }

        }
        /// <summary>
        /// Writes the current value pair, then the default pair, and then the numeric and displayed
        /// minimum and maximum, which FRH and RFR do not get.
        /// </summary>
        protected virtual void UpdateSimpleParameterAttributes(string sMnemo)
		{
			if (dicoParamByMnemo.ContainsKey(sMnemo))
			{
                IParameter parameter = dicoParamByMnemo[sMnemo];
				UpdateParameterValueAndDisplayedAttribute(sMnemo, parameter, /*bUpdateValue*/ false);
                UpdateParameterValueAndDisplayedAttribute(sMnemo, parameter, /*bUpdateValue*/ true);
                // FRH/RFR min-max update won't be informed for local parameters.
                if (!sMnemo.Equals("FRH") && !sMnemo.Equals("RFR"))
                {
                    UpdateSimpleParameterMinValueAttribute(sMnemo, parameter);
				    UpdateSimpleParameterMaxValueAttribute(sMnemo, parameter);

                    UpdateParameterDisplayedMinValueAttribute(sMnemo, parameter);
                    UpdateParameterDisplayedMaxValueAttribute(sMnemo, parameter);
                }
			}
		}

		/// <summary>
		/// The allowed-value list is rebuilt before the current and default values are written, so
		/// both writes happen against the new range.
		/// </summary>
		protected virtual void UpdateEnumerateParameterAttributes(string sMnemo)
		{
			if (dicoParamByMnemo.ContainsKey(sMnemo))
			{
                IParameter parameter = dicoParamByMnemo[sMnemo];

				UpdateParameterPossibleValues(sMnemo, parameter);
                this.UpdateParameterValueAndDisplayedAttribute(sMnemo, parameter, /*bUpdateValue*/ false);
                this.UpdateParameterValueAndDisplayedAttribute(sMnemo, parameter, /*bUpdateValue*/ true);
			}
		}

		/// <summary>
		/// Mixed parameters get everything: the value and default pairs, numeric bounds, rebuilt
		/// possible values, and displayed bounds.
		/// </summary>
		protected virtual void UpdateMixedParameterAttributes(string sMnemo)
		{
			if (dicoParamByMnemo.ContainsKey(sMnemo))
			{
                IParameter parameter = dicoParamByMnemo[sMnemo];
                UpdateParameterValueAndDisplayedAttribute(sMnemo, parameter, /*bUpdateValue*/ false);
                UpdateParameterValueAndDisplayedAttribute(sMnemo, parameter, /*bUpdateValue*/ true);
				UpdateSimpleParameterMinValueAttribute(sMnemo, parameter);
				UpdateSimpleParameterMaxValueAttribute(sMnemo, parameter);
				UpdateParameterPossibleValues(sMnemo, parameter);

                UpdateParameterDisplayedMinValueAttribute(sMnemo, parameter);
                UpdateParameterDisplayedMaxValueAttribute(sMnemo, parameter);
			}
		}

		/// <summary>
		/// ReadOnly is the opposite of the interpreter's visibility status, so an invisible
		/// parameter becomes read-only. Nothing changes while the motor is running. RP and ERCO are
		/// never changed here, and a write happens only when the state differs.
		/// </summary>
		protected virtual void UpdateParameterReadOnlyAttribute(string sMnemo, IParameter parameter)
		{
            if (this.motorRunning != true)
            {
                IExtendedAttribute roa = parameter.GetAttribute(_ATTRIBUTE_READ_ONLY);
                if (roa != null)
                {
                    bool newState;
                    lock (m_LockingObject)
                    {
                        newState = !ps2Interpreter.GetParameterVisibiltyStatus(sMnemo);
                    }

                    if (newState != roa.AsBoolean())
                    {
                        if ((string.Compare(sMnemo, "RP")) != 0 && (string.Compare(sMnemo, "ERCO")) != 0)
                        {
                            roa.ChangeFrom(this, newState);
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Protection copies the interpreter's protection status directly, and the attribute is
		/// written only when the state differs.
		/// </summary>
		protected virtual void UpdateParameterProtectionAttribute(string sMnemo, IParameter parameter)
		{
			IExtendedAttribute pa = parameter.GetAttribute(_ATTRIBUTE_PROTECTION);
			if (pa != null)
			{
				bool newState;
				lock(m_LockingObject)
				{
					newState = ps2Interpreter.GetParameterProtectionStatus(sMnemo);
				}

				if (newState != pa.AsBoolean())
				{
					pa.ChangeFrom(this, newState);
				}
			}
		}

		/// <summary>
		/// Sets the ModifiedFS property of Value, and of DisplayedValue when present, to true when
		/// Value and FactoryValue differ as strings. Otherwise, including when FactoryValue is
		/// absent, it sets them to false. For example, Value "50" with FactoryValue "50" gives
		/// false, and "60" with "50" gives true.
		/// </summary>
		public virtual void UpdateParameterValueProperty(IParameter param)
		{
			// Check parameter
			if (param == null)
			{
				return;
			}

			IExtendedAttribute Value = param.GetAttribute(_ATTRIBUTE_VALUE);
            IExtendedAttribute displayedValue = param.GetAttribute(_ATTRIBUTE_DISPLAYED_VALUE);

			IExtendedAttribute FactoryValue = param.GetAttribute(_ATTRIBUTE_FACTORYVALUE);

			if (Value != null)
			{
				IAttribute ModifiedFS = Value.GetProperty(_PROPERTY_MODIFIEDFS);

				if (ModifiedFS != null)
				{
					if (FactoryValue != null && Value.AsString() != FactoryValue.AsString())
					{
						ModifiedFS.ChangeFrom(this, true);

						ModifiedFS = displayedValue != null ? displayedValue.GetProperty(_PROPERTY_MODIFIEDFS) : null;

						if (ModifiedFS != null)
						{
							ModifiedFS.ChangeFrom(this, true);
						}
					}
					else
					{
						ModifiedFS.ChangeFrom(this, false);

						ModifiedFS = displayedValue != null ? displayedValue.GetProperty(_PROPERTY_MODIFIEDFS) : null;

						if (ModifiedFS != null)
						{
							ModifiedFS.ChangeFrom(this, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// With updateDefaultValue true this works on FactoryValue and DisplayedFactoryValue using
		/// the interpreter's default; otherwise it works on Value and DisplayedValue using the
		/// current value. Both attributes of the pair must exist. The numeric value is always
		/// written. The displayed text is written only when it differs from the text already
		/// stored.
		/// </summary>
		protected virtual void UpdateParameterValueAndDisplayedAttribute(string sMnemo, IParameter parameter, bool updateDefaultValue)
		{
            string mnemoAttributeName = null;
            string mnemoDisplayedAttributeName = null;
            if (updateDefaultValue)
            {
                mnemoAttributeName = _ATTRIBUTE_FACTORYVALUE;
                mnemoDisplayedAttributeName = _ATTRIBUTE_DISPLAYED_FACTORYVALUE;
            }
            else
            {
                mnemoAttributeName = _ATTRIBUTE_VALUE;
                mnemoDisplayedAttributeName = _ATTRIBUTE_DISPLAYED_VALUE;
            }
			IAttribute attrMnemoValue = parameter.GetAttribute(mnemoAttributeName);
            IExtendedAttribute attrDisplayedMnemoValue = parameter.GetAttribute(mnemoDisplayedAttributeName);
			
			if (attrMnemoValue != null && attrDisplayedMnemoValue != null)
			{
				string interpreterDisplayedValue;
				int newValue = 0;

                //Update value
				if (updateDefaultValue)
				{
					lock (m_LockingObject)
					{
						newValue = ps2Interpreter.GetNumericalParameterDefaultValue(sMnemo);
                        interpreterDisplayedValue = ps2Interpreter.GetParameterDisplayedDefaultValue(sMnemo);
					}

					attrMnemoValue.ChangeFrom(this, newValue);
				}
				else
				{
					lock (m_LockingObject)
					{
						newValue = ps2Interpreter.GetParameterCurrentValue(sMnemo);
                        interpreterDisplayedValue = ps2Interpreter.GetParameterDisplayedCurrentValue(sMnemo);
					}

					attrMnemoValue.ChangeFrom(this, newValue);
				}
                // Hack to triger the displayed value update : we set triger the event, but the value does not mater as we will replace it bellow with the displayed value.
                attrMnemoValue.AsString();
				// Read after the numeric value has been written, so enum-derived types produce the
				// label for the new value.
				string attributeDisplayedValue = attrMnemoValue.AsDisplayedValue();
                string oldDisplayedValue = attrDisplayedMnemoValue.AsString();
                string newDisplayedValue=null;
                // Enum-derived attributes use their own label; every other type takes the display
                // text the interpreter returned.
                if (attrMnemoValue.DataType is IEnumDerivedType)
                {
                    newDisplayedValue = attributeDisplayedValue;
                }
                else
                {
                    newDisplayedValue = interpreterDisplayedValue;
                }
                if (!oldDisplayedValue.Equals(newDisplayedValue))
                {
                    attrDisplayedMnemoValue.ChangeFromString(this, newDisplayedValue);
                }
			}
		}
		/// <summary>
		/// Update display bound values for simple types.
		/// </summary>
		/// <param name="sMnemo"></param>
		/// <param name="parameter"></param>
		protected virtual void UpdateSimpleParameterMinValueAttribute(string sMnemo, IParameter parameter)
		{
			IExtendedAttribute attrMinValue = parameter.GetAttribute(_ATTRIBUTE_MINVALUE);
			
			if (attrMinValue != null)
			{
                    int newValue = -1;

                    lock (m_LockingObject)
                    {
                        newValue = ps2Interpreter.GetNumericalParameterMinValue(sMnemo);
                    }

                    // Compared as text so that an unchanged bound raises no change event.
                    String value = newValue.ToString();

                    if (!value.Equals(attrMinValue.AsString()))
                    {
                        attrMinValue.ChangeFromString(this, value);	
                    }
			}
		}


        /// <summary>
        /// The displayed bounds are the interpreter's own formatted strings and are copied as they
        /// are, not derived from the numeric bounds.
        /// </summary>
        protected virtual void UpdateParameterDisplayedMinValueAttribute(string sMnemo, IParameter parameter)
        {
            IExtendedAttribute attrMinValue = parameter.GetAttribute(_ATTRIBUTE_DISPLAYED_MINVALUE);

            if (attrMinValue != null)
            {
                string newValue = string.Empty;

                lock (m_LockingObject)
                {
                    newValue = ps2Interpreter.GetParameterDisplayedMinValue(sMnemo);
                }

                if (!newValue.Equals(attrMinValue.AsString()))
                {
                    attrMinValue.ChangeFromString(this, newValue);
                }
            }
        }
        protected virtual void UpdateParameterDisplayedMaxValueAttribute(string sMnemo, IParameter parameter)
        {
            IExtendedAttribute attrMaxValue = parameter.GetAttribute(_ATTRIBUTE_DISPLAYED_MAXVALUE);

            if (attrMaxValue != null)
            {
                string newValue = string.Empty;

                lock (m_LockingObject)
                {
                    newValue = ps2Interpreter.GetParameterDisplayedMaxValue(sMnemo);
                }

                if (!newValue.Equals(attrMaxValue.AsString()))
                {
                    attrMaxValue.ChangeFromString(this, newValue);
                }
            }
        }

		/// <summary>
		/// Same compare-then-write rule as the minimum: the interpreter's integer is turned into
		/// text and written only when it differs.
		/// </summary>
		protected virtual void UpdateSimpleParameterMaxValueAttribute(string sMnemo, IParameter parameter)
		{
			IExtendedAttribute attrMaxValue = parameter.GetAttribute(_ATTRIBUTE_MAXVALUE);
            
            if (attrMaxValue != null)
            {
            int newValue = -1;
                
                lock (m_LockingObject)
                {
                    newValue = ps2Interpreter.GetNumericalParameterMaxValue(sMnemo);
                }
                
                String value = newValue.ToString();
                if (!value.Equals(attrMaxValue.AsString()))
                {
                    attrMaxValue.ChangeFromString(this, value);	
                }
			
        }
		}

		/// <summary>
		/// Update possible values for enumerate types.
		/// </summary>
		/// <param name="sMnemo"></param>
		/// <param name="parameter"></param>
		protected virtual void UpdateParameterPossibleValues(string sMnemo, IParameter parameter)
		{
			// The interpreter returns a code-to-label map, and only the labels are used as allowed
			// values.
			Dictionary<int, string> aMap = null;

			lock (m_LockingObject)
			{
				aMap = ps2Interpreter.GetParameterPossibleValues(sMnemo);
			}

            
            IRange parameterRange = parameter.GetAttribute(_ATTRIBUTE_VALUE).Range;
            List<IValueRange> keptRanges = new List<IValueRange>();

            // Set ranges hold the labels added by earlier refreshes. Dropping them and keeping
            // every other kind of range stops old labels from piling up across refreshes. The
            // Value attribute and its Range are expected to be non-null.
            foreach (IValueRange vr in parameterRange.AllowedValues)
            {
                if (!(vr is ISetRange))
                {
                    keptRanges.Add(vr);
                }
            }
            parameterRange.Clear();

            foreach (IValueRange keptRange in keptRanges)
            {
                parameterRange.AddAllowedRange(keptRange);
            }

            // Labels are added in the dictionary's enumeration order.
            foreach (string value in aMap.Values)
            {
                parameterRange.AddAllowedValue(value);
            }

            // RangeChanged carries no meaning of its own; flipping it is the signal. When the
            // attribute is absent or not a BooleanAttribute, no notice is sent.
            BooleanAttribute att = parameter.GetAttribute(RangeChangedAttributeName) as BooleanAttribute;
            if (att != null)
            {
                bool val = att.AsBoolean();
                att.ChangeFrom(this, !val);  // trigger the change event by changing the parameter value.
            }
		}

        /// <summary>
        /// The returned value is only the interpreter's result; range checks are switched on
        /// whatever it returns. The full refresh that follows rewrites every attribute under the
        /// new rules.
        /// </summary>
        public bool EnableConsistency()
        {
            bool res = false;
            lock (this.m_LockingObject)
            {
                res = this.ps2Interpreter.EnableConsistency();
            }

            foreach (KeyValuePair<string, IParameter> kvp in this.dicoParamByMnemo)
            {
                IAttribute attr = kvp.Value.GetAttribute(_ATTRIBUTE_VALUE);
                if (attr != null && attr.Range != null)
                {
                    attr.Range.CheckRangeEnabled = true;
                }
            }

            this.UpdateParameters();

            return res;
        }

        /// <summary>
        /// Unlike EnableConsistency, this does not refresh the parameters afterwards.
        /// </summary>
        public bool DisableConsistency()
        {
            bool res = false;
            lock (this.m_LockingObject)
            {
                res = this.ps2Interpreter.DisableConsistency();
            }

            foreach (KeyValuePair<string, IParameter> kvp in this.dicoParamByMnemo)
            {
                IAttribute attr = kvp.Value.GetAttribute(_ATTRIBUTE_VALUE);
                if (attr != null && attr.Range != null)
                {
                    attr.Range.CheckRangeEnabled = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Identification values are collected before base.Initializing and handed to
        /// InitializePam. The interpreter is created under the lock. If initialization fails, a
        /// critical message box is shown when the system device exists, but the interpreter stays
        /// assigned.
        /// </summary>
        protected override void Initializing()
        {
            Dictionary<string, ushort> ValueByMnemo;
            retrieveExtendedValues(out ValueByMnemo);
            base.Initializing();


            if (this.Kernel != null)
	        {
                // DLL & XML files
                SystemDeviceBrick systemDevice = (SystemDeviceBrick)this.Kernel.ElementsProvider.GetElement<DeviceBrick>(MODEL_PATH);

                lock (this.m_LockingObject)
                {
					this.ps2Interpreter = this.InstantiatePs2Interpreter();
                    if (!this.ps2Interpreter.InitializePam(this.ps2PamFilePath, this.ps2PamDllPath, ValueByMnemo))
                    {
                        if (systemDevice != null)
                        {
                            List<string> arguments = new List<string>();
                            arguments.Add(Properties.Resource.InvalidLibraryFile);

                            systemDevice.functionManager.DisplayMessageDialogBox(
                                new MsgConf(MsgIco.Msg_Ico_Critical, MsgStyle.Msg_Style_ApplicationModal, MsgBt.Msg_Bt_OK, Properties.Resource.InvalidLibraryFileTitle), arguments);
                        }
                    }
                }
			}
		}

        /// <summary>
        /// Subclasses can override this to supply another IPs2Interpreter implementation; the
        /// interpreter is built with the kernel.
        /// </summary>
        protected virtual IPs2Interpreter InstantiatePs2Interpreter()
        {
            return new Ps2Interpreter.Ps2Interpreter(this.kernel);
        }

        #region IReleaseable Members
        /// <summary>
        /// Set at the very end of Releasing, after the base release has finished.
        /// </summary>
        private bool m_Released;
        /// <summary>
        /// The released state of the brick
        /// </summary>
        public bool Released
        {
            get { return this.m_Released; }
        }
        /// <summary>
        /// Releasing the brick
        /// </summary>
        protected override void Releasing()
        {
            lock (this.m_LockingObject)
            {
                this.ps2Interpreter.FinalizePam();

                this.ps2Interpreter = null;

                if (this.systemDevice != null)
                {
                    this.systemDevice.TopologyApplied -= new TopologyApplied(systemDevice_TopologyApplied);
                }
            }

            base.Releasing();
            
            this.m_Released = true;
        }
        #endregion

		/// <summary>
		/// Gets well formatted mnultilanguage value for possible values
		/// for DXI text files.
		/// </summary>
		public string TransformRealValueToDisplayedValue(IAttribute relatedAttribute, string realValue)
		{
			// By default the value passes through unchanged. It is converted only for integer
			// attribute types, or for enumerations whose value is not already one of their
			// displayed labels, and only when the attribute is a registered Value attribute. Any
			// failure, for example a FormatException from "abc", is swallowed and the input text
			// is returned.
			string displayedValue = realValue;

			if (relatedAttribute is Int16Attribute || // In this case, a combo box is displayed by BusinessTheme
				relatedAttribute is Int32Attribute ||
				relatedAttribute is UInt16Attribute ||
				relatedAttribute is UInt32Attribute ||
                (relatedAttribute is IEnumerableAttribute && IsConversionRequired((relatedAttribute as IEnumerableAttribute), displayedValue))) // If this is an enumeration and the value is not one of the possible displayed value this is because a conversion is required.
				// The check is needed ot check that the conversion was done for this value
			{
				if (dicoParamMnemoByAttValue.ContainsKey(relatedAttribute))
				{
					string mnemo = dicoParamMnemoByAttValue[relatedAttribute];
					Int32 realValueInt = 0;

					try
					{
						// Invariant culture keeps the parse independent of the user's number
						// format.
						realValueInt = Convert.ToInt32(realValue, CultureInfo.InvariantCulture);
						lock (m_LockingObject)
						{
							displayedValue = ps2Interpreter.TransformRealValueToDisplayedValue(mnemo, realValueInt);
						}
					}
					catch (Exception)
					{
					}
				}
			}

			return displayedValue;
		}

		/// <summary>
		/// Gets well formatted multilanguage value for possible values
		/// for DXI XML files.
		/// </summary>
		public string TransformDisplayedValueToRealValue(IAttribute relatedAttribute, string displayedValue)
		{
			// Works like the opposite conversion, but a failure here returns null instead of the
			// input text, so callers can tell that a value did not convert.
			string realValue = displayedValue;

			if (relatedAttribute is Int16Attribute || 
				relatedAttribute is Int32Attribute || 
				relatedAttribute is UInt16Attribute ||
				relatedAttribute is UInt32Attribute ||
				(relatedAttribute is IEnumerableAttribute && IsConversionRequired((relatedAttribute as IEnumerableAttribute), displayedValue))) // If this is an enumeration and the value is one of the possible displayed value this is because no conversion is required.
			{
				if (dicoParamMnemoByAttValue.ContainsKey(relatedAttribute))
				{
					try
					{
						string mnemo = dicoParamMnemoByAttValue[relatedAttribute];
						lock (m_LockingObject)
						{
							realValue = Convert.ToString(ps2Interpreter.TransformDisplayedValueToRealValue(mnemo, displayedValue), CultureInfo.InvariantCulture);
						}
					}
					catch
					{
						// Data not found. That means the value cannot be converted.
						// It's not an real error
						realValue = null;
					}
				}
			}

			return realValue;
		}


		// If this is an enumeration and the value is not one of the possible displayed value this is because a conversion is required.
		private bool IsConversionRequired(IEnumerableAttribute attribute, string valueToTest)
		{
			bool result = true;
			try
			{
				foreach (string value in attribute.GetPossibleDisplayedValues())
				{
					if (value == valueToTest)
					{
						result = false;
						break;
					}
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Forwards the unit id lookup to the interpreter without taking the lock.
		/// </summary>
		public string GetParamterUId(string param)
		{
            return ps2Interpreter.getParameterUnitId(param);
		}

        /// <summary>
        /// Asks the interpreter for the type without taking the lock; only T_MIXED gives true.
        /// </summary>
        public bool IsMixedTypeParameter(string parameterID)
        {
            return (ps2Interpreter.getParameterType(parameterID) == Ps2Interpreter.Parameter.enumType.T_MIXED);
        }
        #endregion
        #endregion
    }
}
