/*
 * Implements Set-IntelNetFcoeSetting, which changes or resets adapter FCoE settings through WMI
 * methods in the root\intelncs2 namespace. The target settings come either as IANet_FCoESetting
 * objects from the pipeline or are looked up from adapter names plus a DisplayName or
 * RegistryKeyword. For each target, ProcessRecord calls ValidateAndSetSetting with the new value,
 * or SetDefault when Reset is given, and adds each setting that succeeds to ModifiedSettingList.
 * EndProcessing fetches an updated copy of every collected setting and writes it, so output
 * appears only after all input has been processed. Failures on single settings become
 * non-terminating errors, while parameter conflicts throw.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB {
    /// <summary>
    /// Used to set the configuration of various Intel Adapter FCoE Settings.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetFcoeSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetFcoeSetting : PSCmdlet {
        /// <summary>
        /// Filled only when Name is given. ProcessRecord reads it only in the Name branch, so on
        /// the piped-setting path its contents are never used.
        /// </summary>
        private List<CimInstance> moAdapterArray = new List<CimInstance>();
        /// <summary>
        /// Accumulates across all ProcessRecord calls and is read only in EndProcessing, so every
        /// setting changed anywhere in the pipeline is written out at the end.
        /// </summary>
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();

        /// <summary>
        /// Set to RegistryValue when that was given, otherwise to DisplayValue. It is written into
        /// the setting's CurrentValue or DisplayValue property before the method call.
        /// </summary>
        private object oNewSettingValue;

        /// <summary>
        /// The setting name, either the keyword or the display name. It is used in error messages
        /// and as the error's target object.
        /// </summary>
        private string szCurrentSetting;

        private IntelNetWMIQuery IntelNetQueryObject = null;

        private CimInstance[] Input_Setting = null;
        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;
        private object oInput_DisplayValue = null;
        private object oInput_RegistryValue = null;
        private string[] szInput_Name = null;
        private SwitchParameter bInput_Reset = false;

        #region Parameters

        /// <summary>
        /// <para type="description">WMI class object of the setting we are changing.  Typically obtained by Get-IntelNetFcoeSetting, or by WMI directly.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Setting {
            get { return Input_Setting; }
            set { Input_Setting = value; }
        }

        /// <summary>
        /// <para type="description">Display name of the setting we are changing.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string DisplayName {
            get { return szInput_DisplayName; }
            set { szInput_DisplayName = value; }
        }

        /// <summary>
        /// <para type="description">Registry keyword of the setting we are changing.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string RegistryKeyword {
            get { return szInput_RegistryKeyword; }
            set { szInput_RegistryKeyword = value; }
        }

        /// <summary>
        /// <para type="description">The value we want the setting to have, as displayed.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public object DisplayValue {
            get { return oInput_DisplayValue; }
            set { oInput_DisplayValue = value; }
        }

        /// <summary>
        /// <para type="description">The registry value we would like the setting to become.  Can be used in place of the DisplayValue</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public object RegistryValue {
            get { return oInput_RegistryValue; }
            set { oInput_RegistryValue = value; }
        }

        /// <summary>
        /// <para type="description">Adapter names on which the setting named by DisplayName or RegistryKeyword is changed.  Negates the Setting parameter.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        /// <summary>
        /// <para type="description">Whether this is a reset.  If passed, the selected settings are reset to their defaults.</para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Reset {
            get { return bInput_Reset; }
            set { bInput_Reset = value; }
        }
        #endregion

        #region Power Shell cmdlet virtual functions

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            CommonCode.FCoEInstallCheck();

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }


        // Processes the arguments and applies the new values to the settings.
        protected override void ProcessRecord() {
            SetCommonVariablesAndCheckForConflicts();
            List<CimInstance> SettingArray = new List<CimInstance>();

            // With Name, one setting is looked up per adapter. Otherwise the piped Setting objects
            // are used directly once their class is checked.
            if (szInput_Name != null) {
                foreach (CimInstance moAdapter in moAdapterArray) {
                    // A named adapter that lacks FCoE is always reported here, because on this
                    // path every adapter was requested by name.
                    if (!CommonCode.IsCapabilityPresent(moAdapter, Constants.SUPPORTS_FCOE)) {
                        WriteError(new ErrorRecord(new System.Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, moAdapter));
                        continue;
                    }
                    string szWQLString;
                    // The keyword takes priority over the display name. When Name is given, the
                    // conflict check has already tested this pair.
                    if (szInput_RegistryKeyword != null) {
                        szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentID", "RegistryKeyword", "ExposeLevel" }, new string[] { moAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    } else {
                        szWQLString = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentID", "DisplayName", "ExposeLevel" }, new string[] { moAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }
                    // Only one setting per adapter is taken from the query result. A null result
                    // means that no non-hidden setting matched, and it is reported with the
                    // setting name and the adapter's Name.
                    CimInstance SettingObj = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_FCoESetting", szWQLString));
                    if (SettingObj != null) {
                        SettingArray.Add(SettingObj);
                    } else {
                        WriteError(new ErrorRecord(new System.Exception(string.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, moAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, szCurrentSetting));
                    }
                }
            } else { // Make sure they are what we are looking for
                // Each piped object must pass ValidateSuperClass against IANet_FCoESetting.
                // Objects that fail are reported once each and skipped, and the rest continue.
                foreach (CimInstance setting in Input_Setting) {
                    if (!CommonCode.ValidateSuperClass(setting, "IANet_FCoESetting")) {
                        WriteError(new ErrorRecord(new System.Exception(string.Format(OutputMessages.InvalidObject, "Setting")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Input_Setting));
                        continue;
                    }
                    SettingArray.Add(setting);
                }
            }

            // Loop through the settings
            foreach (CimInstance theSetting in SettingArray) {
                // Reset for each setting, so a stop message from an earlier setting cannot mark a
                // later one as failed.
                CimInstance ReturnObject = null;
                try {
                    if (!bInput_Reset) {
                        // Set our property
                        string valueString;
                        // RegistryValue goes to the CurrentValue property, and otherwise
                        // DisplayValue goes to the DisplayValue property. For example, passing
                        // RegistryValue 1 writes 1 to CurrentValue.
                        if (oInput_RegistryValue != null) {
                            valueString = "CurrentValue";
                        } else {
                            valueString = "DisplayValue";
                        }
                        theSetting.CimInstanceProperties[valueString].Value = oNewSettingValue;

                        // Must pass the type of these values, else $null will fail.
                        CimType valueType = theSetting.CimClass.CimClassMethods["ValidateAndSetSetting"].Parameters["CurrentValue"].CimType;
                        CimType displayType = theSetting.CimClass.CimClassMethods["ValidateAndSetSetting"].Parameters["DisplayValue"].CimType;

                        // Set up the arguments
                        CimMethodParametersCollection Args = new CimMethodParametersCollection();
                        // Both value arguments are always sent. Whichever of RegistryValue and
                        // DisplayValue was not given is passed as null, with the type fetched
                        // above.
                        Args.Add(CimMethodParameter.Create("CurrentValue", oInput_RegistryValue, valueType, CimFlags.In));
                        Args.Add(CimMethodParameter.Create("DisplayValue", oInput_DisplayValue, displayType, CimFlags.In));

                        // Unlike the two value arguments, this one is created without an explicit
                        // type, so its type comes from the constant itself.
                        Args.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

                        // A non-null result from GetStopMessage means the method returned a
                        // message that blocks the change. Its MessageText becomes the error below,
                        // and the setting is not collected.
                        ReturnObject = CommonCode.GetStopMessage(IntelNetQueryObject.InvokeMethod(theSetting, "ValidateAndSetSetting", Args));
                    } else {
                        // The reset path checks no returned message, so ReturnObject stays null
                        // and the setting counts as modified unless the call throws.
                        IntelNetQueryObject.InvokeMethod(theSetting, "SetDefault", null);
                    }
                    if (ReturnObject != null) {
                        WriteError(new ErrorRecord(new System.Exception(ReturnObject.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, szCurrentSetting));
                    } else {
                        ModifiedSettingList.Add(theSetting);
                    }
                }
                catch {
                    // Catches any exception from the property write, the method-definition lookup
                    // or the invocation. The message names the setting and the setting object's
                    // Name property.
                    WriteError(new ErrorRecord(new System.Exception(string.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, theSetting.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, szCurrentSetting));
                }
                finally {
                    // Runs after every setting, whether it succeeded, returned a stop message or
                    // threw.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        // Last of the three virtual functions to get that actual useful information.  Final cleanup and utility.
        protected override void EndProcessing() {
            // Runs once after all pipeline input. GetUpdatedObject is called on each changed
            // setting so that the output comes from that call rather than from the locally edited
            // instances.
            foreach (CimInstance FCoESetting in ModifiedSettingList) {
                CimInstance UpdatedObj = IntelNetQueryObject.GetUpdatedObject(FCoESetting);

                WriteObject(UpdatedObj, true);
            }
        }

        #endregion

        /// <summary>
        /// Checks Name against Setting, then, when Name is given, DisplayName against
        /// RegistryKeyword, and finally the three ways of supplying a new value.
        /// </summary>
        protected void CheckForConflictingParameters() {
            // Check for conflicting receiving/sending parameters
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Setting))
                throw new System.Exception(OutputMessages.InvalidParameterSet);

            // The name pair is checked only when settings are looked up by Name, since piped
            // Setting objects already identify the setting.
            if (szInput_Name != null && !CommonCode.MutuallyExclusive(true, szInput_DisplayName, szInput_RegistryKeyword))
                throw new System.Exception(OutputMessages.InvalidParameterSet);

            // Reset is a SwitchParameter, which cannot be null, so it is mapped to true or null
            // for MutuallyExclusive. For example, without Reset this value is null, and only
            // RegistryValue and DisplayValue are weighed against each other.
            object reset = true;
            if (!bInput_Reset) {
                reset = null;
            }
            if (!CommonCode.MutuallyExclusive(true, oInput_RegistryValue, oInput_DisplayValue, reset))
                throw new System.Exception(OutputMessages.InvalidParameterSet);
        }

        /// <summary>
        /// Runs at the start of every ProcessRecord, after BeginProcessing has created the query
        /// object. It fills oNewSettingValue and szCurrentSetting, and fills moAdapterArray for the
        /// Name path.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts() {
            CheckForConflictingParameters();

            // Grab our values
            if (oInput_RegistryValue != null) {
                // Uses the same RegistryValue-over-DisplayValue priority that ProcessRecord uses
                // when choosing the property name.
                oNewSettingValue = oInput_RegistryValue;
            } else {
                oNewSettingValue = oInput_DisplayValue;
            }

            // Grab our setting name
            if (szInput_RegistryKeyword != null) {
                szCurrentSetting = szInput_RegistryKeyword;
            } else {
                szCurrentSetting = szInput_DisplayName;
            }

            if (szInput_Name != null) {
                // Adapters are resolved only on the Name path, because the piped-setting path
                // never reads moAdapterArray.
                moAdapterArray = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, null);
            }
        }
    }
}
