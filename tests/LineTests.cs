/*
 * Exercises the hookshot line one frame at a time and checks the resulting velocities, line
 * length, messages, stamina, rope drawing and feather-fall effect. Each test sets up a target
 * through the shared World base, hooks it, holds keys or changes state, advances Engine by some
 * seconds, then reads Tether and the player. Pull mirrors the expected pull speed so assertions
 * can scale it by a mass share. Pulled wraps one hook, frame and release cycle, destroying the
 * body so a test can call it again. Loops that reuse one hook release the Tether and reset player
 * fields between cases.
 */
using System.Linq;
using HarmonyLib;
using HarpoonHookshot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

public class LineTests : World {
	/// <summary>
	/// Looked up by name on every access, so it finds the renderer only after something has created
	/// it; First throws if none exists.
	/// </summary>
	private static LineRenderer Line => Object.FindObjectsOfType<LineRenderer>().First(l => l.name == "HarpoonHookshotLine");

	// The pull speed for a body hooked at 20 m and moved the given distance farther: 6 per metre of stretch, at most 12.
	private static float Pull(float stretch) => Mathf.Clamp((new Vector3(0f, 1f, 20f + stretch).magnitude - 20f) * 6f, 0f, 12f);

	// Hooks the body at 20 m, moves it farther, runs one frame and returns the velocity the line gave it.
	private Vector3 Pulled(Rigidbody body, float stretch, Vector3 velocity = default) {
		Hook();
		body.position = new Vector3(0f, .5f, 20f + stretch);
		// The starting velocity lets callers check how the pull combines with motion already under
		// way.
		body.linearVelocity = velocity;
		Engine.Frame();
		// Releasing and destroying the body leave no line or target behind, so the same test can
		// call Pulled again with a new one.
		Tether.Release(null);
		Object.Destroy(body.gameObject);
		return body.linearVelocity;
	}

	/// <summary>
	/// A kinematic Rigidbody cannot be moved by the line, so the target stays where the test puts
	/// it; such a target also makes the hook swing the player.
	/// </summary>
	private Character Anchor() {
		var target = Target<Character>();
		target.GetComponent<Rigidbody>().isKinematic = true;
		return target;
	}

	[Fact]
	public void A_taut_line_pulls_a_hooked_creature_by_its_stretch_and_mass_share() {
		var boar = Target<Character>(20f, 120f);

		Vector3 velocity = Pulled(boar.GetComponent<Rigidbody>(), 1f);

		// A stretch of 1 gives (sqrt(442) − 20) × 6 ≈ 6.14, so the half share is about 3.07;
		// negative z means the pull points back toward the hook's side.
		Assert.Equal(Pull(1f) * .5f, velocity.magnitude, 3);
		Assert.True(velocity.z < 0f);
	}

	[Fact]
	public void Pull_share_speed_cap_ship_tow_and_no_braking() {
		// A stretch of 3 gives (sqrt(530) − 20) × 6 ≈ 18.1, which the cap cuts to 12.
		Assert.Equal(12f, Pulled(Target<TreeLog>(20f, 30f).GetComponent<Rigidbody>(), 3f).magnitude, 3);
		// The heavier log gets a 0.2 share, about 1.23.
		Assert.Equal(Pull(1f) * .2f, Pulled(Target<TreeLog>(20f, 350f).GetComponent<Rigidbody>(), 1f).magnitude, 3);
		Vector3 ship = Pulled(Target<Ship>(20f, 1000f).GetComponent<Rigidbody>(), 1f);
		// The ship tow has no vertical part and takes a 0.45 share.
		Assert.Equal(0f, ship.y);
		Assert.Equal(Pull(1f) * .45f, ship.magnitude, 2);
		// An existing sideways speed of 11 plus the pull comes out at exactly 12, so the cap
		// applies to the combined velocity.
		Assert.Equal(12f, Pulled(Target<Character>().GetComponent<Rigidbody>(), 1f, new Vector3(11f, 0f, 0f)).magnitude, 3);
		// A body already moving toward the player at 20 keeps that speed: the line adds pull but
		// never slows it.
		Assert.Equal(-20f, Pulled(Target<TreeLog>().GetComponent<Rigidbody>(), 1f, new Vector3(0f, 0f, -20f)).z);
	}

	[Fact]
	public void An_object_owned_elsewhere_is_claimed_and_swung_to_when_ownership_does_not_come() {
		var boar = Target<Character>();
		// With ownership withheld, hooking asks for it and records a claim.
		boar.GetComponent<ZNetView>().m_owner = false;
		Hook();
		Assert.True(boar.GetComponent<ZNetView>().m_claimed);
		boar.transform.position = new Vector3(0f, .5f, 21f);

		// After one second without ownership the boar still has no velocity, so the line does not
		// pull a body it does not own.
		Engine.Frames(1f);
		Assert.Equal(0f, boar.GetComponent<Rigidbody>().linearVelocity.magnitude);
		// By 1.6 seconds the hook stops waiting and swings the player toward larger z instead.
		Engine.Frames(.6f);

		Assert.Equal("Swinging to Target.", player.m_lastMessage);
		Assert.True(player.GetComponent<Rigidbody>().linearVelocity.z > 0f);
	}

	[Fact]
	public void A_tree_swings_the_player_to_it() {
		Target<TreeBase>(20f, 0f);
		Hook();
		Assert.Equal("Swinging to Target.", player.m_lastMessage);

		// Holding Use while swinging moves the player toward the tree.
		ZInput.Held.Add("Use");
		Engine.Frames(.5f);

		Assert.True(player.GetComponent<Rigidbody>().linearVelocity.z > 0f);
		Assert.True(player.transform.position.z > 0f);
	}

	[Fact]
	public void Piloted_kinematic_or_heavy_targets_and_the_swing_key_or_setting_swing() {
		// Each case builds one target or condition that should make the hook swing rather than
		// pull: a piloted ship, a kinematic anchor, a heavy creature, LeftShift held, or the
		// always-swing setting.
		var cases = new System.Func<Component>[] {
			() => { var ship = Target<Ship>(20f, 1000f); ship.m_pilot = NewPlayer("Pilot", 25f); return ship; },
			Anchor,
			() => Target<Character>(20f, 500f),
			() => { Input.Held.Add(KeyCode.LeftShift); return Target<Character>(); },
			() => { Set("7 - Shortcuts", "Always swing to target", true); return Target<Character>(); },
		};
		foreach (var make in cases) {
			var target = make();
			Hook();
			Assert.Equal("Swinging to Target.", player.m_lastMessage);
			// Destroying the target, releasing and clearing the message let the next case start
			// with no line and no message; the held key and setting are left in place and only add
			// swing reasons for later cases.
			Object.Destroy(target.gameObject);
			Tether.Release(null);
			player.m_lastMessage = null;
		}
	}

	[Fact]
	public void Use_reels_the_line_in() {
		Target<Character>();
		Hook();

		ZInput.Held.Add("Use");
		Engine.Frames(1f);

		// The line starts at the 20 m hook distance and reels at 8 m/s, so one second leaves 12.
		Assert.Equal(12f, LineLength, 3);
	}

	[Fact]
	public void Let_go_outranks_pay_out_which_outranks_reel_and_the_keys_do_the_same() {
		// A kinematic player cannot be moved by the line, so length changes come from keys alone.
		player.GetComponent<Rigidbody>().isKinematic = true;
		Anchor();
		Hook();
		// With let go, pay out and reel all held, only let go acts: the length holds at 20, and
		// release needs Block held between 0.3 and 0.5 seconds.
		ZInput.Held.UnionWith(new[] { "Block", "Crouch", "Use" });
		Engine.Frames(.3f);
		Assert.True(Tether.IsActive);
		Assert.Equal(20f, LineLength, 3);
		Engine.Frames(.2f);
		Assert.Equal("Released.", player.m_lastMessage);

		ZInput.Held.Remove("Block");
		// Without Block, pay out outranks reel and lengthens the line by 8 m/s, 4 m in half a
		// second.
		Hook();
		float length = LineLength;
		Engine.Frames(.5f);
		Assert.Equal(length + 4f, LineLength, 3);
		ZInput.Held.Clear();
		// With the game inputs cleared, T reels back the same 4 m, LeftControl pays out over T,
		// and LeftShift lets go within one frame.
		Input.Held.Add(KeyCode.T);
		Engine.Frames(.5f);
		Assert.Equal(length, LineLength, 3);
		Input.Held.Add(KeyCode.LeftControl);
		Engine.Frames(.5f);
		Assert.Equal(length + 4f, LineLength, 3);
		Input.Held.Add(KeyCode.LeftShift);
		Engine.Frame();
		Assert.False(Tether.IsActive);
	}

	[Fact]
	public void Focus_screens_and_pulling_off_keep_the_length() {
		Anchor();
		Hook();
		ZInput.Held.Add("Use");
		// Each action opens one screen or turns pulling off; while it holds, Use must not reel, so
		// the length stays at 20, and ClearFocus undoes it before the next.
		var focus = new System.Action[] {
			() => Menu.visible = true,
			() => Console.visible = true,
			() => InventoryGui.visible = true,
			() => TextInput.visible = true,
			() => Chat.instance = new Chat { m_hasFocus = true },
			() => Minimap.instance = new Minimap { m_mode = Minimap.MapMode.Large },
			() => Set("3 - Pull", "Enable pulling", false),
		};
		foreach (var take in focus) {
			take();
			Engine.Frames(.2f);
			Assert.Equal(20f, LineLength, 3);
			ClearFocus();
		}
	}

	[Fact]
	public void Length_stays_between_minimum_and_max_distance_and_a_towed_ship_keeps_six_metres() {
		player.GetComponent<Rigidbody>().isKinematic = true;
		var anchor = Anchor();
		Hook();
		// With the anchor at 5 m, three seconds of reeling at 8 m/s would reach −4, but the length
		// stops at its minimum of 2.
		anchor.transform.position = new Vector3(0f, .5f, 5f);
		ZInput.Held.Add("Use");
		Engine.Frames(3f);
		Assert.Equal(2f, LineLength);
		ZInput.Held.Add("Crouch");
		// Crouch outranks Use; six seconds of paying out would add 48, but the length stops at 45.
		Engine.Frames(6f);
		Assert.Equal(45f, LineLength);

		Object.Destroy(anchor.gameObject);
		Target<Ship>(20f, 1000f);
		ZInput.Held.Clear();
		Hook();
		ZInput.Held.Add("Use");
		Engine.Frames(3f);
		// A towed ship reels in only to 6 m.
		Assert.Equal(6f, LineLength);
	}

	[Fact]
	public void The_line_snaps_goes_slack_or_lets_go_as_its_target_or_player_changes() {
		player.GetComponent<Rigidbody>().isKinematic = true;
		// Each case pairs a target, a change made after hooking, and the message expected on the
		// next frame; null means the tether ends with no message.
		var cases = new (System.Func<Component> make, System.Action<Component> cause, string message)[] {
			(Anchor, t => t.transform.position = new Vector3(0f, .5f, 32.5f), "The line snaps."),
			(Anchor, t => Object.Destroy(t.gameObject), "The line goes slack."),
			(Anchor, t => ((Character)t).m_health = 0f, "Released."),
			(Anchor, t => player.m_health = 0f, null),
			(Anchor, t => player.m_teleporting = true, null),
			(Anchor, t => player.m_inCutscene = true, null),
			(Anchor, t => player.m_attached = true, "Let go."),
			(() => Target<Ship>(20f, 1000f), t => ((Ship)t).m_players.Add(player), "The line will not pull the ship you are standing on."),
			(Anchor, t => { Set("3 - Pull", "Pull underwater", false); ZoneSystem.instance = new ZoneSystem { m_waterLevel = 1f }; }, "The line will not pull underwater."),
		};
		foreach (var (make, cause, message) in cases) {
			var target = make();
			Hook();
			Assert.True(Tether.IsActive, message);
			player.m_lastMessage = null;
			cause(target);
			Engine.Frame();
			Assert.False(Tether.IsActive, message);
			Assert.Equal(message, player.m_lastMessage);
			Object.Destroy(target.gameObject);
			// Restores the player so the next case can hook again.
			player.m_health = 100f;
			player.m_teleporting = player.m_inCutscene = player.m_attached = false;
		}
	}

	[Fact]
	public void A_taut_line_spends_stamina_until_too_tired_but_towing_from_a_ship_is_free() {
		player.GetComponent<Rigidbody>().isKinematic = true;
		var boar = Anchor();
		Hook();
		// A 2 m stretch on the kinematic anchor keeps the line taut, and after one second stamina
		// reads 92.
		boar.transform.position = new Vector3(0f, .5f, 22f);
		Engine.Frames(1f);
		Assert.Equal(92f, player.m_stamina, 3);
		// With stamina at 0.1 the next frame ends the line with a message.
		player.m_stamina = .1f;
		Engine.Frame();
		Assert.Equal("Too tired. The line slips.", player.m_lastMessage);

		boar.GetComponent<Rigidbody>().isKinematic = false;
		boar.transform.position = new Vector3(0f, .5f, 20f);
		// Attached to a ship, the same stretch costs nothing: stamina stays 0.1 and the line
		// holds.
		player.m_attachedToShip = true;
		Hook();
		boar.transform.position = new Vector3(0f, .5f, 22f);
		Engine.Frames(.2f);
		Assert.True(Tether.IsActive);
		Assert.Equal(.1f, player.m_stamina);
	}

	[Fact]
	public void The_rope_runs_from_the_left_hand_to_the_hooked_point_sagging_with_slack() {
		player.GetComponent<Rigidbody>().isKinematic = true;
		Anchor();
		Assert.False(Line.enabled);
		Hook();
		// Paying out outranks Use here, so the line lengthens and gains slack.
		ZInput.Held.UnionWith(new[] { "Crouch", "Use" });
		Engine.Frames(.24f);
		var point = new Vector3(0f, .5f, 20f);
		// The midpoint sags below the straight-line middle by 0.45 per metre of slack, slack being
		// line length minus the hand-to-point distance.
		float middle = (hand.position.y + point.y) / 2f;

		Assert.True(Line.enabled);
		Assert.Equal(hand.position, Line.GetPosition(0));
		Assert.Equal(point, Line.GetPosition(2));
		Assert.Equal(middle - .45f * (LineLength - Vector3.Distance(hand.position, point)), Line.GetPosition(1).y, 4);
		Assert.Equal("Sprites/Default", Line.sharedMaterial.shader.name);
		Engine.Frames(1f);
		// After another second the drop stays at 0.45 × 3 = 1.35, so sag stops growing at 3 m of
		// slack.
		Assert.Equal(middle - .45f * 3f, Line.GetPosition(1).y, 4);
		// Holding Block hides the rope on the very next frame.
		ZInput.Held.Add("Block");
		Engine.Frame();
		Assert.False(Line.enabled);
	}

	[Fact]
	public void The_rope_takes_the_games_harpoon_rope_material() {
		// A vfx_Harpooned prefab registered in ZNetScene supplies the material, and the hooked
		// line shares that same Material object.
		var rope = new GameObject("vfx_Harpooned").AddComponent<LineRenderer>();
		rope.sharedMaterial = new Material(Shader.Find("Custom/Rope"));
		ZNetScene.instance = new ZNetScene();
		ZNetScene.instance.m_prefabs.Add(rope.gameObject);
		Target<Character>();

		Hook();

		Assert.Same(rope.sharedMaterial, Line.sharedMaterial);
	}

	[Fact]
	public void Feather_fall_holds_while_the_line_is_out_and_lingers_for_the_seconds_on_the_ground() {
		Set("6 - Feather fall", "Maximum fall speed", 10f);
		Set("6 - Feather fall", "Fall damage multiplier", .5f);
		Target<Character>();
		Hook();
		var feather = (SE_Stats)player.GetSEMan().GetStatusEffect(Feather);
		Assert.Equal(10f, feather.m_maxMaxFallSpeed);
		// The fall damage multiplier of 0.5 is stored as a modifier of −0.5, the multiplier minus
		// one.
		Assert.Equal(-.5f, feather.m_fallDamageModifier);
		Engine.Frames(3f);
		Assert.True(player.GetSEMan().HaveStatusEffect(Feather));

		// After a release in the air, ground time counts toward the end and leaving the ground
		// restarts the count: 1 s grounded, 1 s airborne, then 0.9 s still keeps the effect, while
		// 1.1 s removes it.
		player.m_onGround = false;
		ZInput.Held.Add("Block");
		Engine.Frames(1f);
		Assert.False(Tether.IsActive);
		player.m_onGround = true;
		Engine.Frames(1f);
		player.m_onGround = false;
		Engine.Frames(1f);
		player.m_onGround = true;
		Engine.Frames(.9f);
		Assert.True(player.GetSEMan().HaveStatusEffect(Feather));
		Engine.Frames(.2f);
		Assert.False(player.GetSEMan().HaveStatusEffect(Feather));
	}

	[Fact]
	public void Feather_fall_ends_at_once_on_riding_swimming_or_death_and_is_absent_when_off_or_missing() {
		Target<Character>();
		// Riding, swimming or death each remove the effect on the next frame after release; the
		// false branch restores the player.
		foreach (var state in new System.Action<bool>[] { on => player.m_attached = on, on => player.m_swimming = on, on => player.m_health = on ? 0f : 100f }) {
			Hook();
			Tether.Release(null);
			state(true);
			Engine.Frame();
			Assert.False(player.GetSEMan().HaveStatusEffect(Feather));
			state(false);
		}

		// With the setting off, hooking adds no effect.
		Set("6 - Feather fall", "Enabled", false);
		Hook();
		Assert.False(player.GetSEMan().HaveStatusEffect(Feather));
		Set("6 - Feather fall", "Enabled", true);
		// With no status effects in the database, hooking twice still works but logs the missing
		// effect only once.
		db.m_StatusEffects.Clear();
		Hook();
		Hook();
		Assert.True(Tether.IsActive);
		Assert.False(player.GetSEMan().HaveStatusEffect(Feather));
		Assert.Single(log.ToString().Split('\n'), l => l.Contains("No SlowFall effect"));
	}

	[Fact]
	public void Use_and_block_work_the_games_rope_on_a_player_for_the_local_thrower_only() {
		var other = NewPlayer("Other", 20f);
		var thrower = NewPlayer("Thrower", -5f);
		// The thrower is 25 m from the other player and is not the local player, so held keys
		// leave the rope's base distance at 25.
		Hook(thrower);
		ZInput.Held.UnionWith(new[] { "Use", "Block" });
		Engine.Frames(.5f);
		Assert.Equal(25f, Traverse.Create(other.GetSEMan().GetStatusEffect(Harpooned)).Field<float>("m_baseDistance").Value, 3);
		other.GetSEMan().RemoveStatusEffect(Harpooned);

		ZInput.Held.Clear();
		// When the local player hooks, Use reels the game's rope to 12 after one second and stops
		// at the 2 m minimum, Crouch pays out 4 m in half a second, and Block removes the
		// Harpooned effect.
		Hook();
		var rope = Traverse.Create(other.GetSEMan().GetStatusEffect(Harpooned)).Field<float>("m_baseDistance");
		ZInput.Held.Add("Use");
		Engine.Frames(1f);
		Assert.Equal(12f, rope.Value, 3);
		Engine.Frames(2f);
		Assert.Equal(2f, rope.Value);
		ZInput.Held.Add("Crouch");
		Engine.Frames(.5f);
		Assert.Equal(6f, rope.Value, 3);
		ZInput.Held.Add("Block");
		Engine.Frame();
		Assert.False(other.GetSEMan().HaveStatusEffect(Harpooned));
	}
}
