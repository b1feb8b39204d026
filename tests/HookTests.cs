using System.Linq;
using HarmonyLib;
using HarpoonHookshot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

public class HookTests : World {
	/// <summary>
	/// An empty postfix that only gives Setup a second Harmony owner, so the unload check can show
	/// that just the plugin's own patches go.
	/// </summary>
	private static void Other() {
	}

	[Fact]
	public void Load_binds_settings_and_patches_unload_lets_go_quietly_and_removes_only_its_patches() {
		// Each section name starts with its digit, so '4' - '0' gives 4 for "4 - Line"; the
		// sections must run 1 to 7 in the order they are first bound.
		Assert.Equal(Enumerable.Range(1, 7), plugin.Config.Entries.Select(e => e.Section[0] - '0').Distinct());
		Assert.Equal(45f, plugin.Config["4 - Line", "Max distance"].BoxedValue);
		Set("4 - Line", "Max distance", 500f);
		// 500 is clamped by the entry's acceptable range, so 120 is the upper bound of Max
		// distance.
		Assert.Equal(120f, plugin.Config["4 - Line", "Max distance"].BoxedValue);
		Assert.Contains("HarpoonHookshot 1.0.0 ready.", log.ToString());
		var setup = AccessTools.Method(typeof(Projectile), "Setup");
		Assert.Contains(HarpoonHookshotPlugin.ModGUID, Harmony.GetPatchInfo(setup).Owners);
		var other = new Harmony("other");
		other.Patch(setup, postfix: new HarmonyMethod(typeof(HookTests), nameof(Other)));
		Target<Character>();
		Hook();
		Assert.True(Tether.IsActive);

		// Destroying the plugin object sends OnDestroy, which must release the line and remove the
		// Feather effect without posting a new message.
		Object.Destroy(plugin.gameObject);

		Assert.False(Tether.IsActive);
		Assert.Equal("Hooked Target.", player.m_lastMessage);
		Assert.Null(player.GetSEMan().GetStatusEffect(Feather));
		Assert.Equal(new[] { "other" }, Harmony.GetPatchInfo(setup).Owners);
		// Removes the second owner so that its postfix does not stay on Setup for later tests.
		other.UnpatchAll("other");
	}

	[Fact]
	public void Velocity_multiplier_speeds_the_chitin_harpoon_only() {
		Set("5 - Item", "Projectile velocity multiplier", 2f);

		// A 30 throw speed doubles to 60 for the harpoon, while a wood arrow thrown at the same
		// speed keeps 30.
		Assert.Equal(60f, Velocity(Throw(new Vector3(0f, 0f, 30f))).z);
		Assert.Equal(30f, Velocity(Throw(new Vector3(0f, 0f, 30f), "projectile_arrow", "$item_arrow_wood")).z);
	}

	[Fact]
	public void Setup_knows_the_harpoon_by_weapon_scales_gravity_zeroes_damage_and_skips_a_foreign_throw() {
		Set("5 - Item", "Projectile gravity multiplier", 0f);
		Set("5 - Item", "Disable damage", true);
		// The prefab name here is not the harpoon's, so only the weapon can mark the throw as a
		// harpoon.
		var byWeapon = Throw(Vector3.zero, "projectile_spear");
		Assert.Equal(0f, byWeapon.m_damage.m_pierce);
		Assert.Equal(0f, byWeapon.m_gravity);

		var harpoon = new GameObject("projectile_chitinharpoon");
		// Another peer owns this projectile, so Setup must leave its damage of 40 and gravity of 5
		// as given.
		harpoon.AddComponent<ZNetView>().m_owner = false;
		var foreign = harpoon.AddComponent<Projectile>();
		foreign.m_gravity = 5f;
		foreign.Setup(player, Vector3.zero, new HitData.DamageTypes { m_pierce = 40f }, null);
		Assert.Equal(40f, foreign.m_damage.m_pierce);
		Assert.Equal(5f, foreign.m_gravity);
	}

	[Fact]
	public void A_hooked_creature_takes_the_line_instead_of_the_games_rope() {
		var boar = Target<Character>();

		var projectile = Hook();

		Assert.True(Tether.IsActive);
		Assert.Equal(20f, LineLength, 3);
		Assert.Equal("Hooked Target.", player.m_lastMessage);
		Assert.Null(boar.GetSEMan().GetStatusEffect(Harpooned));
		// The effect never reaches the boar, yet the projectile still carries its hash, so the
		// plugin stops the rope without clearing the field.
		Assert.Equal(Harpooned, Traverse.Create(projectile).Field<int>("m_statusEffectHash").Value);
	}

	[Theory]
	[InlineData(typeof(Ship), "Ships")]
	[InlineData(typeof(Vagon), "Carts")]
	[InlineData(typeof(TreeLog), "Tree logs")]
	[InlineData(typeof(Fish), "Fish")]
	[InlineData(typeof(TreeBase), "Trees")]
	[InlineData(typeof(Leviathan), "Leviathans")]
	[InlineData(typeof(MineRock5), "Destructibles")]
	[InlineData(typeof(Piece), "Buildings")]
	[InlineData(typeof(Character), "Creatures")]
	public void Each_category_hooks_only_while_its_setting_is_on(System.Type part, string setting) {
		var target = Target<Rigidbody>().gameObject;
		// The category component type is only known at run time, so the generic AddComponent is
		// closed over it by reflection.
		AccessTools.Method(typeof(GameObject), "AddComponent").MakeGenericMethod(part).Invoke(target, null);
		foreach (bool on in new[] { true, false }) {
			Set("2 - Targets", setting, on);
			Hook();
			Assert.Equal(on, Tether.IsActive);
			Tether.Release(null);
		}
	}

	[Fact]
	public void Bosses_and_terrain_hook_only_when_switched_on() {
		var boss = Target<Character>();
		boss.m_boss = true;
		Hook();
		Assert.False(Tether.IsActive);
		Set("2 - Targets", "Bosses", true);
		Hook();
		Assert.True(Tether.IsActive);
		Object.Destroy(boss.gameObject);

		var ground = new GameObject("Terrain").AddComponent<TerrainCollider>();
		ground.gameObject.layer = LayerMask.NameToLayer("terrain");
		// A level ground plane one unit below the throw; the throw falls by 5 while it moves 20
		// forward, so it reaches the plane.
		ground.transform.position = new Vector3(0f, -1f, 0f);
		Throw(new Vector3(0f, -5f, 20f));
		Engine.Frames(1f);
		Assert.False(Tether.IsActive);
		Set("2 - Targets", "Terrain", true);
		Throw(new Vector3(0f, -5f, 20f));
		Engine.Frames(.5f);
		Assert.True(Tether.IsActive);
		Assert.Equal("Swinging to Terrain.", player.m_lastMessage);
	}

	[Fact]
	public void Blocker_lists_distance_own_body_and_bounce_leave_no_line() {
		var boar = Target<Character>();
		var blocker = new GameObject("Blocker").AddComponent<GrapplingBlocker>();
		// The inactive parent still has to block the hook.
		blocker.gameObject.SetActive(false);
		boar.transform.SetParent(blocker.transform, true);
		Hook();
		Assert.False(Tether.IsActive);
		boar.transform.SetParent(null, true);

		Set("2 - Targets", "Prefab whitelist", "Deer; Wolf");
		Hook();
		Assert.False(Tether.IsActive);
		// Commas, semicolons and line breaks separate names, and the match ignores case, so
		// "TARGET" picks the target.
		Set("2 - Targets", "Prefab whitelist", "deer,\nTARGET");
		Hook();
		Assert.True(Tether.IsActive);
		Tether.Release(null);
		Set("2 - Targets", "Prefab blacklist", "Target");
		Hook();
		Assert.False(Tether.IsActive);
		Set("2 - Targets", "Prefab blacklist", "");

		// 46 lies past the default Max distance of 45.
		boar.transform.position = new Vector3(0f, .5f, 46f);
		Hook();
		Assert.False(Tether.IsActive);
		boar.transform.position = new Vector3(0f, .5f, 20f);

		// A throw away from the target meets nothing.
		Throw(new Vector3(0f, 0f, -40f));
		Engine.Frames(.2f);
		Assert.False(Tether.IsActive);

		// The first contact only turns a bouncing projectile back, so no line is made.
		Throw(new Vector3(0f, 0f, 40f)).m_bounce = true;
		Engine.Frames(1f);
		Assert.False(Tether.IsActive);
	}

	[Fact]
	public void A_player_target_keeps_the_games_rope_unless_switched_off_or_filtered_out() {
		var other = NewPlayer("Other", 20f);
		Hook();
		Assert.False(Tether.IsActive);
		Assert.True(other.GetSEMan().HaveStatusEffect(Harpooned));

		other.GetSEMan().RemoveStatusEffect(Harpooned);
		Set("2 - Targets", "Prefab blacklist", "Other");
		Hook();
		Assert.False(other.GetSEMan().HaveStatusEffect(Harpooned));

		Set("2 - Targets", "Prefab blacklist", "");
		Set("2 - Targets", "Players", false);
		Hook();
		Assert.False(other.GetSEMan().HaveStatusEffect(Harpooned));
	}

	[Fact]
	public void A_dropped_item_is_struck_during_the_harpoons_step_and_the_mask_is_put_back() {
		// The item layer is not in Projectile's solid mask, so the plugin must widen the mask for
		// the harpoon's step and then restore it.
		var item = Target<ItemDrop>(20f, 5f);
		item.gameObject.layer = LayerMask.NameToLayer("item");
		var mask = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");
		int before = (int)mask.GetValue(null);

		Hook();

		Assert.True(Tether.IsActive);
		Assert.Equal(before, (int)mask.GetValue(null));
		Tether.Release(null);
		Set("2 - Targets", "Items", false);
		Hook();
		Assert.False(Tether.IsActive);
	}

	[Fact]
	public void Master_switch_off_lets_go_and_leaves_hits_to_the_game_and_messages_can_be_silenced() {
		Set("1 - General", "Messages", false);
		var boar = Target<Character>();
		Hook();
		Assert.True(Tether.IsActive);
		Assert.Null(player.m_lastMessage);

		Set("1 - General", "Enabled", false);
		// One frame is enough for the line to be let go once the master switch is off.
		Engine.Frame();
		Assert.False(Tether.IsActive);
		Hook();
		Assert.False(Tether.IsActive);
		// With the plugin off, the game's rope effect reaches the creature again.
		Assert.True(boar.GetSEMan().HaveStatusEffect(Harpooned));
	}
}

public class GrapplingBlocker : MonoBehaviour {
}
