/*
 * Harmony patches that change only a live chitin harpoon thrown by this client, plus the vanilla
 * harpoon rope. Setup scales the projectile's gravity and speed and can zero its damage.
 * FixedUpdate briefly adds the item layer to the shared ray mask so dropped items can be struck.
 * OnHit runs in three stages that share one Hit record: the prefix picks the target and clears the
 * vanilla status effect hash when the custom hook or a filter takes over, the postfix calls
 * Tether.Begin, and the finalizer restores the hash. Two SE_Harpooned patches let the local player
 * reel, pay out or drop a vanilla rope.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HarpoonHookshot;

internal static class HarpoonProjectile {
	/// <summary>
	/// Matches either by the projectile name's prefix, which also fits instance names with a suffix
	/// such as (Clone), or by the weapon's shared item name.
	/// </summary>
	internal static bool IsHarpoon(Projectile projectile, ItemDrop.ItemData weapon) {
		if (projectile != null && projectile.name.StartsWith("projectile_chitinharpoon", StringComparison.Ordinal)) {
			return true;
		}
		return weapon?.m_shared != null && weapon.m_shared.m_name == "$item_spear_chitin";
	}

	internal static bool IsLive(Projectile projectile, ZNetView view, ItemDrop.ItemData weapon) {
		// Enabled is null until Awake binds the config, so projectiles set up before then are left
		// alone.
		if (HarpoonHookshotPlugin.Enabled == null || !HarpoonHookshotPlugin.Enabled.Value || !IsHarpoon(projectile, weapon)) {
			return false;
		}
		// Requires a loaded scene and a valid network view owned here, so only the owning client
		// alters the throw.
		return projectile.gameObject.scene.IsValid() && view != null && view.IsValid() && view.IsOwner();
	}
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class Projectile_Setup_HarpoonHookshot {
	private static void Postfix(Projectile __instance, ZNetView ___m_nview, ItemDrop.ItemData ___m_weapon, ref Vector3 ___m_vel) {
		if (!HarpoonProjectile.IsLive(__instance, ___m_nview, ___m_weapon)) {
			return;
		}

		// Both multipliers are applied once, at setup. Gravity 0 flies straight, and velocity 2
		// doubles the launch speed.
		__instance.m_gravity *= HarpoonHookshotPlugin.Gravity.Value;
		___m_vel *= HarpoonHookshotPlugin.Velocity.Value;

		if (!HarpoonHookshotPlugin.DisableDamage.Value) {
			return;
		}
		HitData.DamageTypes damage = __instance.m_damage;
		damage.Modify(0f);
		__instance.m_damage = damage;
	}
}

// Dropped items are not on the projectile ray mask. The mask is widened for this step alone and restored in the finalizer, so no other projectile sees the change.
[HarmonyPatch(typeof(Projectile), "FixedUpdate")]
internal static class Projectile_FixedUpdate_HarpoonHookshotItems {
	/// <summary>
	/// Looked up once and cached. If Projectile has no such static field it stays null, and the
	/// patch does nothing.
	/// </summary>
	private static System.Reflection.FieldInfo maskField;
	/// <summary>
	/// Marks a step in which the mask was not changed, so the finalizer writes nothing back.
	/// </summary>
	private const int Untouched = int.MinValue;

	private static void Prefix(Projectile __instance, ZNetView ___m_nview, ItemDrop.ItemData ___m_weapon, out int __state) {
		__state = Untouched;
		if (!HarpoonHookshotPlugin.Items.Value || !HarpoonProjectile.IsLive(__instance, ___m_nview, ___m_weapon)) {
			return;
		}

		if (maskField == null) {
			maskField = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");
		}
		if (maskField == null) {
			return;
		}

		int original = (int)maskField.GetValue(null);
		int bit = LayerMask.GetMask("item");
		// If the item bit is already set, the mask is left alone and __state stays Untouched.
		if ((original & bit) != 0) {
			return;
		}
		__state = original;
		maskField.SetValue(null, original | bit);
	}

	/// <summary>
	/// Harmony runs the finalizer even when FixedUpdate throws, so the widened mask cannot carry
	/// into later steps.
	/// </summary>
	private static void Finalizer(int __state) {
		if (__state == Untouched || maskField == null) {
			return;
		}
		maskField.SetValue(null, __state);
	}
}

// Only the local owner's harpoon is altered, by suppressing vanilla's own rope effect for the hit; the finalizer puts it back.
[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class Projectile_OnHit_HarpoonHookshot {
	/// <summary>
	/// Carries what the prefix learned to the postfix and finalizer: the original hash, whether it
	/// was cleared, whether to hook, and the hit target, point and collider.
	/// </summary>
	private sealed class Hit {
		public int Hash;
		public bool Suppressed;
		public bool Attach;
		public GameObject Target;
		public Vector3 Point;
		public Collider Collider;
	}

	private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Character ___m_owner, bool ___m_didHit, ZNetView ___m_nview, ItemDrop.ItemData ___m_weapon, ref int ___m_statusEffectHash, out Hit __state) {
		__state = null;
		// Skips water hits, a projectile that has already hit, and hits with no collider.
		if (water || ___m_didHit || collider == null) {
			return;
		}
		if (!HarpoonProjectile.IsLive(__instance, ___m_nview, ___m_weapon)) {
			return;
		}
		if (___m_owner is not Player player || player != Player.m_localPlayer) {
			return;
		}

		GameObject target = Projectile.FindHitObject(collider) ?? collider.gameObject;
		// A hit on any part of the thrower is ignored.
		if (target == null || target.GetComponentInParent<Character>() == player) {
			return;
		}

		// __state is set from here on, so the finalizer still has the original hash on paths that
		// change nothing.
		__state = new Hit { Hash = ___m_statusEffectHash, Target = target, Point = hitPoint, Collider = collider };

		// Players keep vanilla's rope, unless they are switched off or filtered out.
		if (Tether.IsPlayerTarget(target)) {
			// A switched-off or filtered player target loses the vanilla rope, but Attach stays
			// false, so no custom hook starts either.
			if (!HarpoonHookshotPlugin.Players.Value || !HarpoonHookshotPlugin.PrefabAllowed(target)) {
				___m_statusEffectHash = 0;
				__state.Suppressed = true;
			}
			return;
		}

		if (!Tether.WantsCustomHook(target, collider, out bool _)) {
			return;
		}
		float distance = Vector3.Distance(hitPoint, player.transform.position);
		// A hit beyond Max distance is left to vanilla; with the default 45, a hit 50 m from the
		// player returns here with the hash intact. A non-finite distance is treated the same way.
		if (!float.IsFinite(distance) || distance > HarpoonHookshotPlugin.MaxDistance.Value) {
			return;
		}

		___m_statusEffectHash = 0;
		__state.Suppressed = true;
		__state.Attach = true;
	}

	// Takes over only when vanilla registered a hit that did not bounce.
	private static void Postfix(Projectile __instance, Hit __state, bool ___m_didHit, bool ___m_didBounce, Character ___m_owner) {
		// Reads the hit and bounce flags as vanilla left them after OnHit.
		if (__state == null || !__state.Attach || __instance == null || !___m_didHit || ___m_didBounce) {
			return;
		}
		if (___m_owner is not Player player || __state.Target == null) {
			return;
		}
		Tether.Begin(player, __state.Target, __state.Point, __state.Collider);
	}

	// Restored even if the prefix or the call were to throw, so a suppressed hit can never lose its effect.
	private static void Finalizer(Projectile __instance, Hit __state, ref int ___m_statusEffectHash) {
		if (__state != null && __state.Suppressed && __instance != null) {
			___m_statusEffectHash = __state.Hash;
		}
	}
}

// The reel changes the distance the vanilla harpoon effect keeps.
[HarmonyPatch(typeof(SE_Harpooned), "UpdateStatusEffect")]
internal static class SE_Harpooned_Update_HarpoonHookshotReel {
	private static void Postfix(float dt, Character ___m_attacker, ref float ___m_baseDistance) {
		if (!HarpoonHookshotPlugin.Enabled.Value || !HarpoonHookshotPlugin.Pulling.Value || !HarpoonHookshotPlugin.Players.Value) {
			return;
		}
		// Skipped while a custom line is active, so one input never drives both lines.
		if (___m_attacker == null || ___m_attacker != Player.m_localPlayer || Tether.IsActive) {
			return;
		}

		// At the default ReelSpeed of 8 and a 0.02 s frame, the kept distance changes by 0.16 m.
		if (HarpoonHookshotPlugin.PayOutHeld()) {
			___m_baseDistance += HarpoonHookshotPlugin.ReelSpeed.Value * dt;
		} else if (HarpoonHookshotPlugin.ReelHeld()) {
			___m_baseDistance -= HarpoonHookshotPlugin.ReelSpeed.Value * dt;
		}
		___m_baseDistance = Mathf.Max(___m_baseDistance, HarpoonHookshotPlugin.MinLength.Value);
	}
}

[HarmonyPatch(typeof(SE_Harpooned), "IsDone")]
internal static class SE_Harpooned_IsDone_HarpoonHookshotStop {
	private static void Postfix(Character ___m_attacker, ref bool ___m_broken, ref bool __result) {
		// Acts only when vanilla would keep the rope and the local player threw it.
		if (__result || !HarpoonHookshotPlugin.Enabled.Value || ___m_attacker != Player.m_localPlayer) {
			return;
		}
		if (!HarpoonHookshotPlugin.StopHeld()) {
			return;
		}
		// Marking the rope broken and done ends it as soon as the let-go input is held.
		___m_broken = true;
		__result = true;
	}
}
