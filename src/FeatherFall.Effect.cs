using HarmonyLib;
using UnityEngine;

namespace HarpoonHookshot;

// The plugin's own copy of the feather cape's fall effect, cloned once and registered in ObjectDB under its own name.
internal static partial class FeatherFall {
	private const string TemplateName = "SlowFall";

	private static bool Ensure(out StatusEffect effect) {
		effect = null;
		var db = ObjectDB.instance;
		if (db == null) {
			return Missing();
		}

		if (hash != 0) {
			effect = db.GetStatusEffect(hash);
			if (effect != null) {
				return true;
			}
		}

		if (db.GetStatusEffect(TemplateName.GetStableHashCode()) is not SE_Stats template) {
			return Missing();
		}

		effect = Object.Instantiate(template);
		effect.name = EffectName;
		// The clone carries the cape's cached name hash; it is set anew so the copy answers to its own name.
		if (nameHash == null) {
			nameHash = AccessTools.Field(typeof(StatusEffect), "m_nameHash");
		}
		nameHash.SetValue(effect, EffectName.GetStableHashCode());
		db.m_StatusEffects.Add(effect);
		hash = effect.NameHash();
		return true;
	}

	// Warns once, so a world without the cape does not fill the log on every hook.
	private static bool Missing() {
		if (!warned) {
			warned = true;
			HarpoonHookshotPlugin.Log.LogWarning($"No {TemplateName} effect in ObjectDB; the feather fall is off.");
		}
		return false;
	}
}
