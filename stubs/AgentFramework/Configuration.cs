// Stand-in for the agent's framework: settings classes kept as XML files in the agent's config folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// Names the file that a <see cref="ConfigurationFile"/> is kept in, relative to the agent's bin folder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationFileAttribute : Attribute
    {
        public ConfigurationFileAttribute(string fileName, string relativeFolder)
        {
            FilePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativeFolder, fileName));
        }

        internal string FilePath { get; }
    }

    /// <summary>
    /// Marks a field or property that <see cref="ConfigurationFile"/> saves and loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ConfigurationItemAttribute : Attribute
    {
    }

    /// <summary>
    /// Saves every [ConfigurationItem] member to the file that the class's [ConfigurationFile] names, one
    /// element per member; Load reads them back, and gives a member that the file lacks (or every member,
    /// when there is no file) its default value.
    /// </summary>
    public abstract class ConfigurationFile
    {
        private static readonly object FileLock = new object();
        private bool loading;
        private Dictionary<string, object> defaults;

        public void Load()
        {
            lock (FileLock)
            {
                if (defaults == null)
                {
                    defaults = Items().ToDictionary(item => item.Name, GetValue);
                }
                string path = FilePath();
                XElement root = File.Exists(path) ? XDocument.Load(path).Root : null;
                loading = true;
                try
                {
                    foreach (MemberInfo item in Items())
                    {
                        XElement element = root?.Element(item.Name);
                        Type type = item is FieldInfo field ? field.FieldType : ((PropertyInfo)item).PropertyType;
                        SetValue(item, element != null ? Parse(element.Value, type) : defaults[item.Name]);
                    }
                }
                finally
                {
                    loading = false;
                }
            }
        }

        public void Save()
        {
            lock (FileLock)
            {
                if (loading)
                {
                    return;
                }
                string path = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new XElement(GetType().Name, Items().Select(item => new XElement(item.Name, Format(GetValue(item))))).Save(path);
            }
        }

        private string FilePath()
        {
            return GetType().GetCustomAttribute<ConfigurationFileAttribute>().FilePath;
        }

        private IEnumerable<MemberInfo> Items()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return GetType().GetFields(flags).Cast<MemberInfo>().Concat(GetType().GetProperties(flags))
                .Where(item => item.IsDefined(typeof(ConfigurationItemAttribute)));
        }

        private object GetValue(MemberInfo item)
        {
            return item is FieldInfo field ? field.GetValue(this) : ((PropertyInfo)item).GetValue(this);
        }

        private void SetValue(MemberInfo item, object value)
        {
            if (item is FieldInfo field)
            {
                field.SetValue(this, value);
            }
            else
            {
                ((PropertyInfo)item).SetValue(this, value);
            }
        }

        private static string Format(object value)
        {
            return value is TriState state ? state.Serialized : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(TriState))
            {
                return text == TriState.UnknownState.Serialized ? TriState.UnknownState : (TriState)bool.Parse(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
