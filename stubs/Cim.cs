// Stand-in for Microsoft.Management.Infrastructure: the members ObvaLin calls, with Microsoft's signatures.
// There is no CIM server here, so every operation is served by the in-memory machine (Machine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure.Options;
using ObvaLin.Stubs;

namespace Microsoft.Management.Infrastructure
{
    /// <summary>
    /// Holds only three of the real flags, and these numbers need not match the real enum's, so a
    /// flag value cast from a number means nothing across the two.
    /// </summary>
    [Flags]
    public enum CimFlags
    {
        None = 0,
        Parameter = 1,
        In = 2
    }

    /// <summary>
    /// Holds only some of the real enum's members; the real CimType also has types such as
    /// DateTime, Real64 and Char16, and its numeric values differ from the ones these members get
    /// here.
    /// </summary>
    public enum CimType
    {
        Boolean,
        UInt16,
        SInt32,
        UInt32,
        SInt64,
        UInt64,
        String,
        Reference,
        Instance,
        UInt16Array,
        StringArray,
        ReferenceArray,
        InstanceArray
    }

    // Items are found by name, ignoring case; a missing name gives null.
    public class CimKeyedCollection<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> Items = new List<T>();
        private readonly Func<T, string> KeyOf;

        internal CimKeyedCollection(Func<T, string> keyOf)
        {
            KeyOf = keyOf;
        }

        public T this[string itemName]
        {
            get { return Items.FirstOrDefault(i => string.Equals(KeyOf(i), itemName, StringComparison.OrdinalIgnoreCase)); }
        }

        public void Add(T newItem)
        {
            Items.Add(newItem);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public sealed class CimQualifier
    {
        internal CimQualifier(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class CimPropertyDeclaration
    {
        internal CimPropertyDeclaration(string name, CimType cimType, bool bKey)
        {
            Name = name;
            CimType = cimType;
            Qualifiers = new CimKeyedCollection<CimQualifier>(q => q.Name);
            if (bKey)
                Qualifiers.Add(new CimQualifier("key"));
        }

        public string Name { get; }
        public CimKeyedCollection<CimQualifier> Qualifiers { get; }
        internal CimType CimType { get; }

        internal bool IsKey
        {
            get { return Qualifiers["key"] != null; }
        }
    }

    public sealed class CimMethodParameterDeclaration
    {
        internal CimMethodParameterDeclaration(string name, CimType cimType)
        {
            Name = name;
            CimType = cimType;
        }

        public CimType CimType { get; }
        internal string Name { get; }
    }

    public sealed class CimMethodDeclaration
    {
        internal CimMethodDeclaration(string name)
        {
            Name = name;
            Parameters = new CimKeyedCollection<CimMethodParameterDeclaration>(p => p.Name);
        }

        public CimKeyedCollection<CimMethodParameterDeclaration> Parameters { get; }
        internal string Name { get; }
    }

    public sealed class CimClass
    {
        internal CimClass(string nameSpace, string className, string superClassName)
        {
            Namespace = nameSpace;
            ClassName = className;
            CimSuperClassName = superClassName;
            CimClassProperties = new CimKeyedCollection<CimPropertyDeclaration>(p => p.Name);
            CimClassMethods = new CimKeyedCollection<CimMethodDeclaration>(m => m.Name);
        }

        public string CimSuperClassName { get; }
        public CimKeyedCollection<CimPropertyDeclaration> CimClassProperties { get; }
        public CimKeyedCollection<CimMethodDeclaration> CimClassMethods { get; }

        internal string Namespace { get; }
        internal string ClassName { get; }
    }

    public sealed class CimSystemProperties
    {
        internal CimSystemProperties(CimClass cimClass)
        {
            ClassName = cimClass.ClassName;
            Namespace = cimClass.Namespace;
            // Always the local machine's name, whatever computer the session was opened for; the
            // real property names the server that returned the instance.
            ServerName = Environment.MachineName;
        }

        public string ClassName { get; }
        public string Namespace { get; }
        public string ServerName { get; }
    }

    // A value set here takes the property's CIM type, as the real API converts it.
    public sealed class CimProperty
    {
        private object oValue;

        internal CimProperty(string name, CimType cimType)
        {
            Name = name;
            CimType = cimType;
        }

        public object Value
        {
            get { return oValue; }
            set { oValue = CimValue.Convert(value, CimType); }
        }

        internal string Name { get; }
        internal CimType CimType { get; }
    }

    public sealed class CimInstance
    {
        public CimInstance(CimClass cimClass)
        {
            CimClass = cimClass;
            CimSystemProperties = new CimSystemProperties(cimClass);
            CimInstanceProperties = new CimKeyedCollection<CimProperty>(p => p.Name);
            foreach (CimPropertyDeclaration declaration in cimClass.CimClassProperties)
                CimInstanceProperties.Add(new CimProperty(declaration.Name, declaration.CimType));
        }

        public CimInstance(CimInstance cimInstanceToClone) : this(cimInstanceToClone.CimClass)
        {
            foreach (CimProperty property in cimInstanceToClone.CimInstanceProperties)
                CimInstanceProperties[property.Name].Value = CimValue.Copy(property.Value);
        }

        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; }
        public CimSystemProperties CimSystemProperties { get; }
        public CimClass CimClass { get; }

        internal object this[string propertyName]
        {
            get { return CimInstanceProperties[propertyName].Value; }
            set { CimInstanceProperties[propertyName].Value = value; }
        }

        internal string Text(string propertyName)
        {
            object value = this[propertyName];
            return value == null ? null : CimValue.Text(value);
        }
    }

    public sealed class CimMethodParameter
    {
        private CimMethodParameter(string name, object value, CimType cimType)
        {
            Name = name;
            Value = CimValue.Convert(value, cimType);
        }

        public object Value { get; }
        internal string Name { get; }

        /// <summary>
        /// The flags argument is ignored here in both overloads; the real parameter keeps them.
        /// </summary>
        public static CimMethodParameter Create(string name, object value, CimFlags flags)
        {
            return new CimMethodParameter(name, value, CimValue.TypeOf(value));
        }

        public static CimMethodParameter Create(string name, object value, CimType type, CimFlags flags)
        {
            return new CimMethodParameter(name, value, type);
        }
    }

    public sealed class CimMethodParametersCollection : CimKeyedCollection<CimMethodParameter>, IDisposable
    {
        public CimMethodParametersCollection() : base(p => p.Name)
        {
        }

        /// <summary>
        /// Does nothing; the real collection releases its native handle here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class CimMethodResult
    {
        internal CimMethodResult(CimKeyedCollection<CimMethodParameter> outParameters)
        {
            OutParameters = outParameters;
        }

        public CimKeyedCollection<CimMethodParameter> OutParameters { get; }
    }

    // Every session reaches the one machine of this process.
    public sealed class CimSession
    {
        private CimSession()
        {
        }

        /// <summary>
        /// The computer name is ignored and nothing connects; the real method opens a session to
        /// that computer, or to the local one for null.
        /// </summary>
        public static CimSession Create(string computerName)
        {
            return new CimSession();
        }

        /// <summary>
        /// Does nothing; the real method closes the connection.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// The dialect is ignored and the query is parsed by the machine's own WQL subset; the
        /// result list is built at once under the lock rather than as the results are enumerated.
        /// </summary>
        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Query(namespaceName, queryExpression, options);
        }

        public CimInstance GetInstance(string namespaceName, CimInstance instanceId)
        {
            lock (Machine.Sync)
                return Machine.Copy(Machine.Find(instanceId, true));
        }

        /// <summary>
        /// The options are dropped.
        /// </summary>
        public CimInstance GetInstance(string namespaceName, CimInstance instanceId, CimOperationOptions options)
        {
            return GetInstance(namespaceName, instanceId);
        }

        /// <summary>
        /// The namespace and options are ignored; classes are looked up by name alone across both
        /// namespaces the machine holds.
        /// </summary>
        public CimClass GetClass(string namespaceName, string className, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Class(className);
        }

        public CimMethodResult InvokeMethod(CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
        {
            lock (Machine.Sync)
                return Machine.Invoke(instance.CimClass, Machine.Find(instance, true), methodName, methodParameters);
        }

        public CimMethodResult InvokeMethod(string namespaceName, CimInstance instance, string methodName, CimMethodParametersCollection methodParameters, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Invoke(instance.CimClass, Machine.Find(instance, true), methodName, methodParameters);
        }

        public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName, CimMethodParametersCollection methodParameters, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Invoke(Machine.Class(className), null, methodName, methodParameters);
        }

        public CimInstance ModifyInstance(string namespaceName, CimInstance instance, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Change("ModifyInstance", instance);
        }

        public CimInstance CreateInstance(string namespaceName, CimInstance instance, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Change("CreateInstance", instance);
        }

        public void DeleteInstance(string namespaceName, CimInstance instance, CimOperationOptions options)
        {
            lock (Machine.Sync)
                Machine.Change("DeleteInstance", instance);
        }

        /// <summary>
        /// Source and result roles are ignored; only association and result class names narrow the
        /// result.
        /// </summary>
        public IEnumerable<CimInstance> EnumerateAssociatedInstances(string namespaceName, CimInstance sourceInstance, string associationClassName, string resultClassName, string sourceRole, string resultRole, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Associated(sourceInstance, associationClassName, resultClassName, true);
        }

        /// <summary>
        /// The source role is ignored.
        /// </summary>
        public IEnumerable<CimInstance> EnumerateReferencingInstances(string namespaceName, CimInstance sourceInstance, string associationClassName, string sourceRole, CimOperationOptions options)
        {
            lock (Machine.Sync)
                return Machine.Associated(sourceInstance, associationClassName, null, false);
        }
    }

    // Conversions between .NET values and CIM types.
    internal static class CimValue
    {
        internal static CimType TypeOf(object value)
        {
            if (value is string[]) return CimType.StringArray;
            if (value is CimInstance[]) return CimType.InstanceArray;
            if (value is CimInstance) return CimType.Instance;
            if (value is ushort) return CimType.UInt16;
            if (value is uint) return CimType.UInt32;
            if (value is int) return CimType.SInt32;
            if (value is long) return CimType.SInt64;
            if (value is ulong) return CimType.UInt64;
            if (value is bool) return CimType.Boolean;
            return CimType.String;
        }

        internal static object Convert(object value, CimType type)
        {
            if (value == null)
                return null;
            switch (type)
            {
                case CimType.String:
                    return Text(value);
                case CimType.Boolean:
                    return bool.Parse(Text(value));
                case CimType.UInt16:
                    return ushort.Parse(Text(value), CultureInfo.InvariantCulture);
                case CimType.SInt32:
                    return int.Parse(Text(value), CultureInfo.InvariantCulture);
                case CimType.UInt32:
                    return uint.Parse(Text(value), CultureInfo.InvariantCulture);
                case CimType.SInt64:
                    return long.Parse(Text(value), CultureInfo.InvariantCulture);
                case CimType.UInt64:
                    return ulong.Parse(Text(value), CultureInfo.InvariantCulture);
                case CimType.StringArray:
                    return Items(value).Select(Text).ToArray();
                case CimType.UInt16Array:
                    return Items(value).Select(v => (ushort)Convert(v, CimType.UInt16)).ToArray();
                case CimType.ReferenceArray:
                case CimType.InstanceArray:
                    return Items(value).Cast<CimInstance>().ToArray();
                default:
                    return value;
            }
        }

        internal static string Text(object value)
        {
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Copy(object value)
        {
            if (value is CimInstance)
                return new CimInstance((CimInstance)value);
            if (value is CimInstance[])
                return ((CimInstance[])value).Select(i => new CimInstance(i)).ToArray();
            if (value is Array)
                return ((Array)value).Clone();
            return value;
        }

        private static IEnumerable<object> Items(object value)
        {
            if (value is IEnumerable && !(value is string))
                return ((IEnumerable)value).Cast<object>();
            return new[] { value };
        }
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    public sealed class CimOperationOptions
    {
        internal readonly Dictionary<string, object> CustomOptions = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// mustComply is ignored; the option is only stored for the machine to read, with no server
        /// to refuse it.
        /// </summary>
        public void SetCustomOption(string optionName, object optionValue, bool mustComply)
        {
            CustomOptions[optionName] = optionValue;
        }
    }
}

namespace ObvaLin.Stubs
{
    using Microsoft.Management.Infrastructure;

    // Shows PowerShell a stand-in CimInstance by its CIM properties, read-only,
    // as PowerShell's own adapter does for Microsoft's type.
    public sealed class CimInstanceAdapter : PSPropertyAdapter
    {
        public override Collection<PSAdaptedProperty> GetProperties(object baseObject)
        {
            var properties = new Collection<PSAdaptedProperty>();
            foreach (CimProperty property in ((CimInstance)baseObject).CimInstanceProperties)
                properties.Add(new PSAdaptedProperty(property.Name, property));
            return properties;
        }

        public override PSAdaptedProperty GetProperty(object baseObject, string propertyName)
        {
            CimProperty property = ((CimInstance)baseObject).CimInstanceProperties[propertyName];
            return property == null ? null : new PSAdaptedProperty(property.Name, property);
        }

        public override bool IsGettable(PSAdaptedProperty adaptedProperty)
        {
            return true;
        }

        public override bool IsSettable(PSAdaptedProperty adaptedProperty)
        {
            return false;
        }

        public override object GetPropertyValue(PSAdaptedProperty adaptedProperty)
        {
            return ((CimProperty)adaptedProperty.Tag).Value;
        }

        public override void SetPropertyValue(PSAdaptedProperty adaptedProperty, object value)
        {
            throw new NotSupportedException();
        }

        public override string GetPropertyTypeName(PSAdaptedProperty adaptedProperty)
        {
            object value = ((CimProperty)adaptedProperty.Tag).Value;
            return (value == null ? typeof(object) : value.GetType()).FullName;
        }
    }
}
