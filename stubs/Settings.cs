// Part of the stand-in CIM provider: settings (IANet_Setting, base of the adapter, team, VLAN and FCoE
// settings). A setting of the Enum kind holds PossibleValues with their PossibleDisplayValues, one of the
// Int kind Min..Max in Steps; a MultiString setting holds CurrentValues, each item checked as the others.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        private static void SeedSettings()
        {
            Declare(IntelNcs2, "IANet_Setting : CIM_SettingData",
                "Name key, Caption, ParentId, DisplayName, RegistryKeyword, DisplayValue, CurrentValue, DefaultValue, PossibleValues StringArray, " +
                "PossibleDisplayValues StringArray, Min SInt64, Max SInt64, Step SInt64, ExposeLevel UInt32, GroupId UInt32, DetailId UInt32",
                "SetDefault()");

            On("IANet_Setting", "ModifyInstance", c =>
            {
                string error;
                string[] values = Requested(c.Target, c["CurrentValues"] ?? c["CurrentValue"], c["DisplayValue"], out error);
                if (error != null)
                    c.Stop(error);
                else
                    Store(c.Target, values);
            });
            On("IANet_Setting", "SetDefault", c =>
            {
                if (c.Target["DefaultValue"] == null)
                    c.Stop(c.Target.Text("DisplayName") + " has no default value.");
                else
                    Store(c.Target, Items(c.Target.Text("DefaultValue")));
            });
            On("IANet_Setting", "ValidateAndSetSetting", c =>
            {
                string[] values = Validate(c, c.Target, c["CurrentValue"], c["DisplayValue"]);
                if (values != null && Convert.ToUInt32(c["SetValuesOnNoError"]) != 0)
                    Store(c.Target, values);
            });
        }

        // Adds a setting. values: "0=Disabled,1=Enabled" for the Enum kind, "Min..Max/Step" for the Int kind;
        // a MultiString setting's value lists its items with ','. No default value: the setting has none.
        private static CimInstance NewSetting(string className, string parentId, string keyword, string displayName, string values, string defaultValue,
            string currentValue = null, uint exposeLevel = 0, uint groupId = 0, uint detailId = 0)
        {
            CimInstance setting = New(className, "Name", parentId + "::" + keyword, "Caption", keyword, "ParentId", parentId, "RegistryKeyword", keyword,
                "DisplayName", displayName, "DefaultValue", defaultValue, "ExposeLevel", exposeLevel, "GroupId", groupId, "DetailId", detailId);
            if (values != null && values.Contains(".."))
            {
                long[] range = values.Split('.', '/').Where(s => s.Length > 0).Select(long.Parse).ToArray();
                setting["Min"] = range[0];
                setting["Max"] = range[1];
                setting["Step"] = range[2];
            }
            else if (values != null)
            {
                string[][] pairs = values.Split(',').Select(p => p.Split('=')).ToArray();
                setting["PossibleValues"] = pairs.Select(p => p[0]).ToArray();
                setting["PossibleDisplayValues"] = pairs.Select(p => p[1]).ToArray();
            }
            Store(setting, Items(currentValue ?? defaultValue));
            return setting;
        }

        private static string[] Items(string text)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        private static bool IsMultiString(CimInstance setting)
        {
            return setting.CimInstanceProperties["CurrentValues"] != null;
        }

        private static string[] Current(CimInstance setting)
        {
            return IsMultiString(setting) ? (string[])setting["CurrentValues"] ?? new string[0] : new[] { setting.Text("CurrentValue") };
        }

        private static void Store(CimInstance setting, string[] values)
        {
            string[] display = values.Select(v => DisplayOf(setting, v)).ToArray();
            if (IsMultiString(setting))
                setting["CurrentValues"] = values;
            else
                setting["CurrentValue"] = values[0];
            setting["DisplayValue"] = string.Join(",", display);
            if (setting.CimInstanceProperties["RegistryValue"] != null)
                setting["RegistryValue"] = setting["CurrentValue"];
        }

        private static string DisplayOf(CimInstance setting, string value)
        {
            string[] values = (string[])setting["PossibleValues"];
            return values == null ? value : ((string[])setting["PossibleDisplayValues"])[Array.IndexOf(values, value)];
        }

        // What a change asks of a setting: its registry value(s) where given and changed, else its display value.
        // Null, and the reason, when an item does not fit.
        private static string[] Requested(CimInstance setting, object current, object display, out string error)
        {
            error = null;
            if (current != null)
            {
                string[] items = IsMultiString(setting) ? (string[])CimValue.Convert(current, CimType.StringArray) : new[] { CimValue.Text(current) };
                if (!items.SequenceEqual(Current(setting)))
                    return Check(setting, items, false, out error);
            }
            string text = display == null ? null : CimValue.Text(display);
            if (text != null && !text.Equals(setting.Text("DisplayValue"), StringComparison.OrdinalIgnoreCase))
                return Check(setting, IsMultiString(setting) ? Items(text) : new[] { text }, true, out error);
            return Current(setting);
        }

        private static string[] Check(CimInstance setting, string[] items, bool bDisplay, out string error)
        {
            string[] values = (string[])setting["PossibleValues"];
            string[] allowed = bDisplay ? (string[])setting["PossibleDisplayValues"] : values;
            List<string> result = new List<string>();
            error = null;
            foreach (string item in items)
            {
                long number;
                if (values != null)
                {
                    int index = Array.FindIndex(allowed, v => v.Equals(item.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                        error = string.Format("{0} is not a valid value for {1}. Possible values: {2}.", item, setting["DisplayName"], string.Join(", ", allowed));
                    else
                        result.Add(values[index]);
                }
                else if (setting["Min"] != null && !(long.TryParse(item, out number) && number >= (long)setting["Min"] && number <= (long)setting["Max"]
                    && (number - (long)setting["Min"]) % (long)setting["Step"] == 0))
                {
                    error = string.Format("{0} is not a valid value for {1}. Possible values: {2} to {3} in steps of {4}.",
                        item, setting["DisplayName"], setting["Min"], setting["Max"], setting["Step"]);
                }
                else
                {
                    result.Add(item.Trim());
                }
            }
            return error == null ? result.ToArray() : null;
        }

        // Checks a change: a stop message when it does not fit, SETTING_UNCHANGED when it changes nothing, and the
        // restart message for a change that needs one. Returns the registry values to store, or null.
        private static string[] Validate(Call c, CimInstance setting, object current, object display)
        {
            string error;
            string[] values = Requested(setting, current, display, out error);
            if (error != null)
            {
                c.Stop(error);
                return null;
            }
            if (values.SequenceEqual(Current(setting)))
            {
                c.Inform(SETTING_UNCHANGED, setting.Text("DisplayName") + " is already " + setting.Text("DisplayValue") + ".");
                return null;
            }
            if (setting.Text("RegistryKeyword") == "*SRIOV")
                c.Inform(REBOOT_SRIOV, "The computer must restart for the SR-IOV change to take effect.\n\nRestart it to apply the change.");
            return values;
        }

        // The settings of an adapter, team or VLAN.
        private static List<CimInstance> SettingsOf(string parentId)
        {
            return All("IANet_Setting").Where(s => s.Text("ParentId") == parentId).ToList();
        }
    }
}
