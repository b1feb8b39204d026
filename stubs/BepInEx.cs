// Stand-in for the BepInEx 5 loader API that the plugin uses: the plugin attribute and base class, the
// settings and the log. Not the loader: settings live in memory and the log goes to standard output.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute {
		/// <summary>
		/// GUID and Version are dropped in this stub and only Name is kept, unlike BepInEx, whose
		/// attribute exposes GUID, Name and Version.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour {
		protected BaseUnityPlugin() {
			Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
		}

		public ConfigFile Config { get; } = new ConfigFile();
		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Configuration {
	public class ConfigFile {
		private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

		public IReadOnlyList<ConfigEntryBase> Entries => entries;
		/// <summary>
		/// A section and key that were never bound give null here, unlike BepInEx, whose indexer
		/// throws KeyNotFoundException.
		/// </summary>
		public ConfigEntryBase this[string section, string key] => entries.Find(e => e.Section == section && e.Key == key);

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
			return Bind(section, key, defaultValue, new ConfigDescription(description));
		}

		/// <summary>
		/// Binding the same section and key twice adds a second entry here, and the indexer then
		/// finds the first one; BepInEx instead returns the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
			var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
			entries.Add(entry);
			return entry;
		}
	}

	public abstract class ConfigEntryBase {
		public string Section { get; protected set; }
		public string Key { get; protected set; }
		public ConfigDescription Description { get; protected set; }
		public abstract object BoxedValue { get; set; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase {
		private T value;

		internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) {
			Section = section;
			Key = key;
			Description = description;
			value = defaultValue;
		}

		public event EventHandler SettingChanged;

		// Kept inside the acceptable range; a change raises SettingChanged.
		public T Value {
			get => value;
			set {
				if (Description.AcceptableValues != null) {
					value = (T)Description.AcceptableValues.Clamp(value);
				}
				if (Equals(this.value, value)) {
					return;
				}
				this.value = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }
	}

	public class ConfigDescription {
		/// <summary>
		/// The description text is thrown away in this stub, while BepInEx keeps it as the
		/// Description property.
		/// </summary>
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;

		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase {
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
		public AcceptableValueRange(T minValue, T maxValue) {
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value) {
			var v = (T)value;
			return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
		}
	}

	public struct KeyboardShortcut {
		public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) {
			MainKey = mainKey;
			Modifiers = modifiers;
		}

		public KeyCode MainKey { get; }
		public KeyCode[] Modifiers { get; }

		// The main key and each of its modifiers held.
		public bool IsPressed() => Input.GetKey(MainKey) && Array.TrueForAll(Modifiers, Input.GetKey);
	}
}

namespace BepInEx.Logging {
	public class ManualLogSource {
		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public string SourceName { get; }

		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);

		private void Log(string level, object data) => System.Console.WriteLine($"[{level}: {SourceName}] {data}");
	}
}
