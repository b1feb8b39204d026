using UnityEngine;

namespace HarpoonHookshot;

// A feather-cape fall while the line is out, and briefly after it breaks: an SE_Stats lowers the downward cap and cancels the fall damage the player is owed.
internal static partial class FeatherFall {
	private const string EffectName = "HarpoonHookshotFeather";

	private static int hash;
	private static System.Reflection.FieldInfo nameHash;
	private static bool lineOut;
	private static float groundTime;
	private static bool warned;

	internal static void Begin(Player player) {
		lineOut = true;
		groundTime = 0f;
		if (player == null || !Ensure(out _)) {
			return;
		}

		var sem = player.GetSEMan();
		if (sem == null) {
			return;
		}

		if (!sem.HaveStatusEffect(hash)) {
			sem.AddStatusEffect(hash);
		}

		if (sem.GetStatusEffect(hash) is not SE_Stats stats) {
			return;
		}

		float speed = HarpoonHookshotPlugin.FeatherSpeed.Value;
		// A non-finite setting falls back to the default 7 m/s cap; a negative one is raised to
		// zero.
		stats.m_maxMaxFallSpeed = float.IsFinite(speed) ? Mathf.Max(0f, speed) : 7f;
		float damage = HarpoonHookshotPlugin.FeatherDamage.Value;
		if (!float.IsFinite(damage)) {
			damage = 0f;
		}
		// The modifier is added to a multiplier of one, so a setting of 0 gives -1 and cancels
		// fall damage, and a setting of 1 gives 0 and leaves it unchanged.
		stats.m_fallDamageModifier = Mathf.Clamp(damage, 0f, 1f) - 1f;

		// A manual effect has no duration; this keeps it explicitly timeless.
		stats.m_ttl = 0f;
	}

	// The line breaking starts the linger clock; it ends once the player has stood on the ground for the configured seconds.
	internal static void LineEnded() {
		lineOut = false;
		groundTime = 0f;
	}

	internal static void Tick(float dt) {
		// While the line is out the effect stays put and the ground clock is not advanced.
		if (lineOut || hash == 0) {
			return;
		}

		var player = Player.m_localPlayer;
		if (player == null) {
			return;
		}

		var sem = player.GetSEMan();
		if (sem == null || !sem.HaveStatusEffect(hash)) {
			return;
		}

		// Riding, swimming or dying ends the effect at once, without waiting for the ground clock.
		if (player.IsAttached() || player.IsSwimming() || player.IsDead()) {
			sem.RemoveStatusEffect(hash, true);
			return;
		}

		if (!player.IsOnGround()) {
			return;
		}

		// Time in the air does not count, and the total is not reset on leaving the ground, so two
		// one-second landings reach a 2-second setting.
		groundTime += dt;
		if (groundTime >= HarpoonHookshotPlugin.FeatherGroundSeconds.Value) {
			sem.RemoveStatusEffect(hash, true);
		}
	}

	/// <summary>
	/// Clears the line flag and removes the effect from the local player at once, with no ground
	/// linger.
	/// </summary>
	internal static void Remove() {
		lineOut = false;
		var player = Player.m_localPlayer;
		if (player != null && hash != 0) {
			player.GetSEMan()?.RemoveStatusEffect(hash, true);
		}
	}
}
