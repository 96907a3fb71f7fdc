// Stand-in for the host application's common framework (Mars.Common.*), which cannot be had
// here: logging, tools and the profile system, with the members the SLR module uses.
namespace Mars.Common.Logging {
    using System;

    public static class Log {
        public static void ErrorFormat(string format, params object[] args) {
            Console.Error.WriteLine("ERROR " + format, args);
        }

        public static void Warn(string message) {
            Console.Error.WriteLine("WARN " + message);
        }

        public static void WarnFormat(string format, params object[] args) {
            Console.Error.WriteLine("WARN " + format, args);
        }
    }
}

namespace Mars.Common.Tools {
    using System;
    using System.IO;

    public class EventArgs<T> : EventArgs {
        public T Data { get; set; }
    }

    public static class IOUtils {
        /// <summary>
        /// A new path in the temp folder; no file is made.
        /// </summary>
        public static string TempFileNameForCapture() {
            return Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N") + ".jpg");
        }
    }
}

namespace Mars.Common.Profiles {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    public enum SettingsType {
        ByEnvironment,
        WarnDialog
    }

    public abstract class ModuleAppSettings {
        /// <summary>
        /// The setting names each module registered, by type, for the host's profile system.
        /// </summary>
        public Dictionary<SettingsType, List<string>> ConfigSettings { get; } = new Dictionary<SettingsType, List<string>>();

        public abstract string ModuleId { get; }
        public abstract ApplicationSettingsBase ModuleSettings { get; }
        public abstract Action<string> ProfileChangedCallback { get; }
        public abstract Action<string> ProfileUpdatedCallback { get; }
        public abstract Action ProfileSavingCallback { get; }
        public abstract Action LatestProfileModifiedCallback { get; }

        protected void AddConfigSettings(IEnumerable<string> names, SettingsType type) {
            if (!ConfigSettings.ContainsKey(type))
                ConfigSettings[type] = new List<string>();
            ConfigSettings[type].AddRange(names);
        }

        protected PropertyNames<T> PropertiesFor<T>() {
            return new PropertyNames<T>();
        }

        /// <summary>
        /// The settings picked with Property, or all settings of T when none is picked.
        /// </summary>
        public class PropertyNames<T> {
            readonly List<string> names = new List<string>();

            public PropertyNames<T> Property<TValue>(Expression<Func<T, TValue>> property) {
                names.Add(((MemberExpression)property.Body).Member.Name);
                return this;
            }

            public string[] GetNames() {
                if (names.Count > 0)
                    return names.ToArray();
                return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(p => p.IsDefined(typeof(SettingAttribute), true))
                    .Select(p => p.Name)
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Keeps a module's settings in one name=value text file, named after the module id, beside
    /// the program.
    /// </summary>
    public class CoreSettingsProvider : SettingsProvider {
        readonly string moduleId;

        public CoreSettingsProvider(string moduleId) {
            this.moduleId = moduleId;
        }

        public override string ApplicationName { get; set; }

        public string FileName {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, moduleId + ".settings"); }
        }

        public override void Initialize(string name, NameValueCollection config) {
            base.Initialize(name ?? moduleId, config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection) {
            var stored = File.Exists(FileName)
                ? File.ReadAllLines(FileName).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection) {
                var value = new SettingsPropertyValue(property);
                string text;
                if (stored.TryGetValue(property.Name, out text))
                    value.SerializedValue = text;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection) {
            var lines = collection.Cast<SettingsPropertyValue>()
                .Select(v => v.Name + "=" + v.SerializedValue);
            File.WriteAllLines(FileName, lines);
        }
    }
}
