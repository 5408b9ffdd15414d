// Stand-in for the machine ObvaLin manages: its Intel adapters with their CIM provider (root\intelncs2,
// classes IANet_*) and root\CIMV2 Win32_OperatingSystem, held in memory, one per process. CimSession
// hands it every operation; the files beside this one hold the provider's classes and methods by area.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        internal static readonly object Sync = new object();

        private const string IntelNcs2 = "root/intelncs2";
        private const string CimV2 = "root/cimv2";

        // Codes of the messages a method answers with; MessageAction 1 stops the change.
        private const uint STOP_CODE = 872415400;
        private const uint SETTING_UNCHANGED = 872415409;
        private const uint REBOOT_SRIOV = 872415455;

        private static Dictionary<string, CimClass> Classes;
        private static List<CimInstance> Instances;
        private static Dictionary<string, Action<Call>> Handlers;
        private static uint LastClientSetHandle;
        private static HashSet<uint> OpenClientSets;

        static Machine()
        {
            Reset();
        }

        // Puts the machine, and the registry, back to how it starts.
        public static void Reset()
        {
            lock (Sync)
            {
                Classes = new Dictionary<string, CimClass>(StringComparer.OrdinalIgnoreCase);
                Instances = new List<CimInstance>();
                Handlers = new Dictionary<string, Action<Call>>(StringComparer.OrdinalIgnoreCase);
                LastClientSetHandle = 0;
                OpenClientSets = new HashSet<uint>();
                Microsoft.Win32.Registry.Seed();

                SeedCore();
                SeedSettings();
                SeedAdapters();
                SeedTeams();
                SeedVlans();
                SeedFCoE();
                SeedBandwidth();
            }
        }

        private static void SeedCore()
        {
            Declare(CimV2, "Win32_OperatingSystem : CIM_OperatingSystem", "Name key, Caption, ProductType UInt32");
            // Fixed values whatever the host runs; the real class reports the running system.
            New("Win32_OperatingSystem", "Name", "Microsoft Windows Server 2022 Datacenter", "Caption", "Microsoft Windows Server 2022 Datacenter", "ProductType", 3u);

            Declare(IntelNcs2, "IANet_Message : CIM_Error", "MessageAction UInt32, ErrorCode UInt32, MessageText");
            Declare(IntelNcs2, "IANet_NetService : CIM_Service", "Name key, Caption",
                "beginApply()", "Apply(ClientSetHandle UInt32)", "GetPartitionsForPort(szDeviceID)",
                "ValidateAndSetBandwidthsForPort(partitions InstanceArray, SetValuesOnNoError UInt32)");
            New("IANet_NetService", "Name", "IANet_NetService", "Caption", "Intel(R) Network Connections service");

            // Changes made through one IntelNetWMIQuery are opened by beginApply and closed by Apply.
            On("IANet_NetService", "beginApply", c =>
            {
                OpenClientSets.Add(++LastClientSetHandle);
                c.Return("ClientSetHandle", LastClientSetHandle);
            });
            On("IANet_NetService", "Apply", c =>
            {
                if (!OpenClientSets.Remove(Convert.ToUInt32(c["ClientSetHandle"])))
                    c.Stop("No set of changes is open under this handle.");
            });
        }

        #region Schema

        // header "Class : SuperClass"; properties "Name [CimType] [key], ..." (String when no type is named);
        // methods "Name(Parameter [CimType], ...)". A class holds its superclass's properties and methods.
        private static void Declare(string nameSpace, string header, string properties, params string[] methods)
        {
            string[] names = header.Split(':').Select(s => s.Trim()).ToArray();
            CimClass cimClass = new CimClass(nameSpace, names[0], names[1]);
            CimClass super;
            if (Classes.TryGetValue(names[1], out super))
            {
                foreach (CimPropertyDeclaration property in super.CimClassProperties)
                    cimClass.CimClassProperties.Add(property);
                foreach (CimMethodDeclaration method in super.CimClassMethods)
                    cimClass.CimClassMethods.Add(method);
            }
            foreach (string property in properties.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] words = property.Trim().Split(' ');
                CimType type = words.Length > 1 && words[1] != "key" ? (CimType)Enum.Parse(typeof(CimType), words[1]) : CimType.String;
                cimClass.CimClassProperties.Add(new CimPropertyDeclaration(words[0], type, words.Last() == "key"));
            }
            foreach (string method in methods)
            {
                string[] parts = method.Split('(', ')');
                CimMethodDeclaration declaration = new CimMethodDeclaration(parts[0]);
                foreach (string parameter in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] words = parameter.Trim().Split(' ');
                    CimType type = words.Length > 1 ? (CimType)Enum.Parse(typeof(CimType), words[1]) : CimType.String;
                    declaration.Parameters.Add(new CimMethodParameterDeclaration(words[0], type));
                }
                cimClass.CimClassMethods.Add(declaration);
            }
            Classes[cimClass.ClassName] = cimClass;
        }

        // Registers what a method, or ModifyInstance, CreateInstance or DeleteInstance, does on a class and its subclasses.
        private static void On(string className, string methodName, Action<Call> handler)
        {
            Handlers[className + "." + methodName] = handler;
        }

        internal static CimClass Class(string className)
        {
            CimClass cimClass;
            if (!Classes.TryGetValue(className, out cimClass))
                throw new InvalidOperationException("Invalid class: " + className);
            return cimClass;
        }

        private static bool IsA(CimClass cimClass, string className)
        {
            for (CimClass c = cimClass; c != null; Classes.TryGetValue(c.CimSuperClassName, out c))
            {
                if (c.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        #endregion

        #region Instances

        // Adds an instance: pairs of property name and value.
        private static CimInstance New(string className, params object[] properties)
        {
            CimInstance instance = new CimInstance(Class(className));
            for (int i = 0; i < properties.Length; i += 2)
                instance[(string)properties[i]] = properties[i + 1];
            Instances.Add(instance);
            return instance;
        }

        // The relative path of an instance: Class.Key="value",... as CIM writes it.
        private static string Path(CimInstance instance)
        {
            IEnumerable<string> keys = instance.CimClass.CimClassProperties.Where(p => p.IsKey).Select(p =>
                string.Format("{0}=\"{1}\"", p.Name, instance[p.Name] is CimInstance ? Path((CimInstance)instance[p.Name]) : instance.Text(p.Name)));
            return instance.CimSystemProperties.ClassName + "." + string.Join(",", keys);
        }

        private static bool Same(CimInstance a, CimInstance b)
        {
            return Path(a).Equals(Path(b), StringComparison.OrdinalIgnoreCase);
        }

        // The machine's own instance that a copy stands for.
        internal static CimInstance Find(CimInstance instance, bool bRequired)
        {
            CimInstance stored = Instances.FirstOrDefault(i => Same(i, instance));
            if (stored == null && bRequired)
                throw new InvalidOperationException("Not found: " + Path(instance));
            return stored;
        }

        // What a client gets: a copy, its references pointing at copies of what they name.
        internal static CimInstance Copy(CimInstance stored)
        {
            CimInstance copy = new CimInstance(stored);
            foreach (CimProperty property in copy.CimInstanceProperties.Where(p => p.CimType == CimType.Reference && p.Value != null))
            {
                CimInstance target = Find((CimInstance)property.Value, false);
                if (target != null)
                    property.Value = new CimInstance(target);
            }
            return copy;
        }

        private static IEnumerable<CimInstance> All(string className)
        {
            return Instances.Where(i => IsA(i.CimClass, className)).ToList();
        }

        private static CimInstance One(string className, string property, string value)
        {
            return All(className).FirstOrDefault(i => string.Equals(i.Text(property), value, StringComparison.OrdinalIgnoreCase));
        }

        private static void Remove(CimInstance stored)
        {
            Instances.Remove(stored);
            foreach (CimInstance link in Links(stored).ToList())
                Instances.Remove(link);
        }

        // Association instances that refer to an instance.
        private static IEnumerable<CimInstance> Links(CimInstance stored)
        {
            return Instances.Where(i => i.CimInstanceProperties.Any(p => p.CimType == CimType.Reference && p.Value != null && Same((CimInstance)p.Value, stored)));
        }

        // The instances at the other ends of an instance's associations, of one association class or of any.
        private static List<CimInstance> Linked(CimInstance stored, string associationClassName)
        {
            return Links(stored).Where(l => associationClassName == null || IsA(l.CimClass, associationClassName)).SelectMany(l => l.CimInstanceProperties
                .Where(p => p.CimType == CimType.Reference && !Same((CimInstance)p.Value, stored))
                .Select(p => Find((CimInstance)p.Value, false)).Where(i => i != null)).ToList();
        }

        #endregion

        #region Operations

        internal static List<CimInstance> Query(string nameSpace, string query, CimOperationOptions options)
        {
            // Only "SELECT * FROM Class" with an optional WHERE is accepted; real WQL also allows
            // a list of property names after SELECT, which throws "Invalid query" here.
            Match match = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
                throw new InvalidOperationException("Invalid query: " + query);
            CimClass cimClass = Class(match.Groups[1].Value);
            if (!cimClass.Namespace.Equals(nameSpace.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid class: " + cimClass.ClassName + " is not in " + nameSpace);
            Func<CimInstance, bool> where = match.Groups[2].Success ? Wql.Parse(match.Groups[2].Value) : (i => true);
            List<CimInstance> result = All(cimClass.ClassName).Where(where).Select(Copy).ToList();

            int filter = options != null && options.CustomOptions.ContainsKey("IANet_PartialData") ? Convert.ToInt32(options.CustomOptions["IANet_PartialData"]) : -1;
            return filter > 0 && IsA(cimClass, "IANet_AdapterSetting") ? ProfileSettings(result, filter) : result;
        }

        internal static CimMethodResult Invoke(CimClass cimClass, CimInstance target, string methodName, CimMethodParametersCollection parameters)
        {
            if (cimClass.CimClassMethods[methodName] == null)
                throw new InvalidOperationException(cimClass.ClassName + " has no method " + methodName);
            IEnumerable<CimMethodParameter> inParameters = parameters ?? Enumerable.Empty<CimMethodParameter>();
            Call call = Run(cimClass, target, methodName, inParameters.Select(p => Tuple.Create(p.Name, p.Value)));
            call.Return("WarningMessages", call.Messages.Count == 0 ? null : call.Messages.ToArray());
            return new CimMethodResult(call.Out);
        }

        // ModifyInstance, CreateInstance and DeleteInstance: a refused change throws, as a failed CIM operation does.
        internal static CimInstance Change(string operation, CimInstance instance)
        {
            CimInstance target = operation == "CreateInstance" ? null : Find(instance, true);
            Call call = Run(instance.CimClass, target, operation, instance.CimInstanceProperties.Select(p => Tuple.Create(p.Name, p.Value)));
            // A real failed operation throws CimException; here it is an InvalidOperationException
            // carrying the text of the last message the handler added, not necessarily the one
            // that stopped the change.
            if (call.Stopped)
                throw new InvalidOperationException(call.Messages.Last().Text("MessageText"));
            return Copy(call.Created ?? call.Target);
        }

        private static Call Run(CimClass cimClass, CimInstance target, string methodName, IEnumerable<Tuple<string, object>> parameters)
        {
            Call call = new Call(target);
            foreach (Tuple<string, object> parameter in parameters)
                call.In[parameter.Item1] = parameter.Item2;
            for (CimClass c = cimClass; c != null; Classes.TryGetValue(c.CimSuperClassName, out c))
            {
                Action<Call> handler;
                if (Handlers.TryGetValue(c.ClassName + "." + methodName, out handler))
                {
                    handler(call);
                    return call;
                }
            }
            // A class with no handler for the operation fails here, even where the real provider
            // might carry it out.
            throw new InvalidOperationException(methodName + " is not supported on " + cimClass.ClassName);
        }

        internal static List<CimInstance> Associated(CimInstance source, string associationClassName, string resultClassName, bool bOtherEnd)
        {
            CimInstance stored = Find(source, true);
            if (!bOtherEnd)
                return Links(stored).Where(l => IsA(l.CimClass, associationClassName)).Select(Copy).ToList();
            return Linked(stored, associationClassName).Where(i => resultClassName == null || IsA(i.CimClass, resultClassName)).Select(Copy).ToList();
        }

        #endregion

        // One method call: its in parameters, and the out parameters and messages it answers with.
        private sealed class Call
        {
            internal readonly CimInstance Target;
            internal readonly Dictionary<string, object> In = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            internal readonly CimMethodParametersCollection Out = new CimMethodParametersCollection();
            internal readonly List<CimInstance> Messages = new List<CimInstance>();

            // The instance a CreateInstance made.
            internal CimInstance Created;

            internal Call(CimInstance target)
            {
                Target = target;
            }

            internal object this[string name]
            {
                get
                {
                    object value;
                    return In.TryGetValue(name, out value) ? value : null;
                }
            }

            internal string Text(string name)
            {
                object value = this[name];
                return value == null ? null : CimValue.Text(value);
            }

            internal bool Stopped
            {
                get { return Messages.Any(m => (uint)m["MessageAction"] == 1); }
            }

            internal void Return(string name, object value)
            {
                Out.Add(CimMethodParameter.Create(name, value, CimValue.TypeOf(value), CimFlags.None));
            }

            internal void Stop(string text, uint code = STOP_CODE)
            {
                Message(1, code, text);
            }

            internal void Inform(uint code, string text)
            {
                Message(0, code, text);
            }

            private void Message(uint action, uint code, string text)
            {
                CimInstance message = new CimInstance(Class("IANet_Message"));
                message["MessageAction"] = action;
                message["ErrorCode"] = code;
                message["MessageText"] = text;
                Messages.Add(message);
            }
        }
    }
}
