/*
 * Registers as a BepInEx plugin that binds every setting, parses the prefab whitelist and
 * blacklist into lookup sets, applies the assembly's Harmony patches and then calls
 * Tether.Prepare. Each frame, Update advances Tether and FeatherFall. FixedUpdate and LateUpdate
 * both call Tether.ApplyPull, and LateUpdate also draws the line. The static entries and input
 * helpers are read by the patches, so Bind must run before any of them. The held-input checks form
 * a ladder: letting go outranks paying out, which outranks reeling, so one press never means two
 * things.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HarpoonHookshot;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class HarpoonHookshotPlugin : BaseUnityPlugin {
	public const string ModGUID = "com.elvotia.harpoonhookshot";
	public const string ModName = "HarpoonHookshot";
	public const string ModVersion = "1.0.0";

	internal static ConfigEntry<bool> Enabled;
	internal static ConfigEntry<bool> Messages;

	/// <summary>
	/// One switch per target category; the OnHit patch reads Players directly, and the item
	/// ray-mask patch reads Items.
	/// </summary>
	internal static ConfigEntry<bool> Creatures, Players, Ships, Carts, Logs, Trees, Fish, Pieces, Destructibles, Items, Bosses, Leviathans, Terrain;
	internal static ConfigEntry<string> Whitelist, Blacklist;
	// Parsed when the config loads or changes, never per hit. Allowed stays empty when the whitelist is blank, which means every target on the Targets page.
	private static readonly HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Names from the blacklist; PrefabAllowed checks this set before allowed, so a name found in
	/// both lists is refused.
	/// </summary>
	private static readonly HashSet<string> denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	internal static ConfigEntry<bool> Pulling;
	/// <summary>
	/// ReelSpeed is in metres per second; the vanilla rope patch multiplies it by the frame time to
	/// get the change per frame.
	/// </summary>
	internal static ConfigEntry<float> ReelSpeed, MaxMass, StaminaDrain;
	internal static ConfigEntry<bool> FreeWinchOnShip;

	internal static ConfigEntry<float> Response, MaxSpeed;
	internal static ConfigEntry<bool> PullUnderwater;

	/// <summary>
	/// MaxDistance limits how far away a hit may be and still hook in the OnHit prefix. MinLength
	/// is also the floor for the vanilla rope distance.
	/// </summary>
	internal static ConfigEntry<float> MaxDistance, BreakExtra, MinLength;

	internal static ConfigEntry<bool> DisableDamage;
	internal static ConfigEntry<float> Gravity, Velocity;

	internal static ConfigEntry<bool> Feather;
	/// <summary>
	/// FeatherFall uses FeatherSpeed as the fall cap and turns FeatherDamage d into a modifier of d
	/// minus 1, so the default 0 becomes -1 and 1 becomes 0.
	/// </summary>
	internal static ConfigEntry<float> FeatherSpeed, FeatherDamage, FeatherGroundSeconds;

	internal static ConfigEntry<KeyboardShortcut> ReelKey, PayOutKey, StopKey, PullToKey;
	internal static ConfigEntry<bool> AlwaysPullTo;

	/// <summary>
	/// Kept so OnDestroy can remove exactly these patches.
	/// </summary>
	private Harmony harmony;

	internal static ManualLogSource Log { get; private set; }

	private void Awake() {
		Log = Logger;
		// Bind has to come before RebuildFilters and the SettingChanged hooks, because both read
		// Whitelist and Blacklist and would otherwise meet null entries.
		Bind();
		RebuildFilters();
		Whitelist.SettingChanged += OnFiltersChanged;
		Blacklist.SettingChanged += OnFiltersChanged;

		// Patches every HarmonyPatch class in this assembly under ModGUID, the id that UnpatchSelf
		// later removes.
		harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), ModGUID);
		Tether.Prepare(this);
		Log.LogInfo($"{ModName} {ModVersion} ready. The chitin harpoon hooks what it hits.");
	}

	private void Update() {
		if (!Enabled.Value) {
			if (Tether.IsActive) {
				Tether.Release("Released.");
			}
			// With the mod off, FeatherFall still ticks with zero time. It can still strip the
			// effect when the player is attached, swimming or dead, but the ground timer does not
			// advance. The one exception is when the configured seconds are 0, since 0 >= 0 still
			// removes the effect on the ground.
			FeatherFall.Tick(0f);
			return;
		}

		Tether.Tick(Time.deltaTime);
		FeatherFall.Tick(Time.deltaTime);
	}

	// The pull is applied on the physics step.
	private void FixedUpdate() {
		if (Enabled.Value) {
			Tether.ApplyPull();
		}
	}

	// Drawn every frame.
	private void LateUpdate() {
		if (!Enabled.Value) {
			return;
		}
		Tether.ApplyPull();
		Tether.Draw();
	}

	/// <summary>
	/// harmony is null-checked because Awake may not have reached the patch call.
	/// </summary>
	private void OnDestroy() {
		Tether.Release(null);
		FeatherFall.Remove();
		harmony?.UnpatchSelf();
	}

	/// <summary>
	/// One handler serves both lists; it rebuilds both sets whichever setting changed.
	/// </summary>
	private void OnFiltersChanged(object sender, EventArgs args) {
		RebuildFilters();
	}

	private void RebuildFilters() {
		Parse(Whitelist.Value, allowed);
		Parse(Blacklist.Value, denied);
	}

	/// <summary>
	/// Clears the set first, so names dropped from the setting do not linger. For example, " Troll
	/// ; Boar,," yields Troll and Boar, and the set's case-insensitive comparer makes "troll" match
	/// as well.
	/// </summary>
	private static void Parse(string value, HashSet<string> into) {
		into.Clear();
		if (string.IsNullOrWhiteSpace(value)) {
			return;
		}
		foreach (string part in value.Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
			string name = part.Trim();
			// A part made only of spaces trims to nothing and is dropped here.
			if (name.Length > 0) {
				into.Add(name);
			}
		}
	}

	// Whole names, so "Tree" never sweeps in "TreeLog". Empty allowed means every target on the Targets page.
	internal static bool PrefabAllowed(GameObject target) {
		// A null target is never allowed.
		if (target == null) {
			return false;
		}
		// Prefers the prefab name from Utils.GetPrefabName and falls back to the object's own name
		// when that comes back empty.
		string name = Utils.GetPrefabName(target);
		if (string.IsNullOrEmpty(name)) {
			name = target.name;
		}
		if (denied.Contains(name)) {
			return false;
		}
		// With whitelist Boar and an empty blacklist, a Boar passes and a Troll fails. With a
		// blank whitelist, both pass.
		return allowed.Count == 0 || allowed.Contains(name);
	}

	// Nothing may reel while a menu, the inventory, or typing has the focus.
	internal static bool GameplayInput() {
		// With no local player, no input counts as gameplay input.
		if (Player.m_localPlayer == null) {
			return false;
		}
		if (Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible()) {
			return false;
		}
		if (Chat.instance != null && Chat.instance.HasFocus()) {
			return false;
		}
		// The large map counts as a menu; the minimap does not.
		if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) {
			return false;
		}
		return true;
	}

	internal static bool StopHeld() {
		if (!GameplayInput()) {
			return false;
		}
		// Block rather than Attack, which is the harpoon's own click.
		if (StopKey.Value.IsPressed() || ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock")) {
			return true;
		}
		// The player's own blocking state counts too, even when none of the button readings above
		// caught it.
		var player = Player.m_localPlayer;
		return player != null && player.IsBlocking();
	}

	internal static bool PayOutHeld() {
		// Returns false whenever let go is held, so stopping wins over paying out.
		if (!GameplayInput() || StopHeld()) {
			return false;
		}
		bool use = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || ReelKey.Value.IsPressed();
		bool crouch = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
		// Paying out is either the dedicated shortcut or any Use reading together with Crouch, for
		// example Crouch held with E.
		return PayOutKey.Value.IsPressed() || (use && crouch);
	}

	internal static bool ReelHeld() {
		// Excludes pay out because Crouch+Use also reads as Use; without this, the same press
		// would both lengthen and shorten the line.
		if (!GameplayInput() || StopHeld() || PayOutHeld()) {
			return false;
		}
		// Checked against the input layer rather than the raw key, so gamepads and rebinds are honoured.
		return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || ReelKey.Value.IsPressed();
	}

	internal static bool PullToHeld() {
		// AlwaysPullTo short-circuits every key check, so every hook counts as swing-to.
		if (AlwaysPullTo.Value) {
			return true;
		}
		return ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace") || PullToKey.Value.IsPressed();
	}

	internal static void Say(Player player, string text) {
		// Stays silent when messages are off, when there is no player, or for null or empty text.
		if (!Messages.Value || player == null || string.IsNullOrEmpty(text)) {
			return;
		}
		player.Message(MessageHud.MessageType.Center, text);
	}

	private void Bind() {
		Enabled = Config.Bind("1 - General", "Enabled", true, "The chitin harpoon hooks objects and swings you to anything it cannot move.");
		Messages = Config.Bind("1 - General", "Messages", true, "Center-screen notes when the line hooks, pays out of reach, or is let go.");

		Creatures = Config.Bind("2 - Targets", "Creatures", true, "Hook creatures and pull them. This replaces the vanilla creature rope so the line can be reeled.");
		Players = Config.Bind("2 - Targets", "Players", true, "Other players keep the vanilla harpoon. Hold Use to reel that line in, Crouch+Use to pay it out.");
		Ships = Config.Bind("2 - Targets", "Ships", true, "Hook ships. An empty ship is towed. A ship with a pilot is an anchor you swing to.");
		Carts = Config.Bind("2 - Targets", "Carts", true, "Hook carts and pull them.");
		Logs = Config.Bind("2 - Targets", "Tree logs", true, "Hook felled logs and pull them.");
		Trees = Config.Bind("2 - Targets", "Trees", true, "A standing tree is an anchor you swing to.");
		Fish = Config.Bind("2 - Targets", "Fish", true, "Hook fish and pull them in.");
		Pieces = Config.Bind("2 - Targets", "Buildings", true, "A building piece is an anchor you swing to.");
		Destructibles = Config.Bind("2 - Targets", "Destructibles", true, "Rocks, ore, and other destructibles are anchors you swing to.");
		Items = Config.Bind("2 - Targets", "Items", true, "Hook dropped items and pull them in.");
		Bosses = Config.Bind("2 - Targets", "Bosses", false, "Hook bosses. Off by default.");
		Leviathans = Config.Bind("2 - Targets", "Leviathans", false, "A leviathan is an anchor. The mod never turns its body dynamic.");
		Terrain = Config.Bind("2 - Targets", "Terrain", false, "Hook the ground itself and swing to that point. Off by default so a miss does not grab the floor.");
		Whitelist = Config.Bind("2 - Targets", "Prefab whitelist", "", "Exact prefab names, separated by commas. Empty allows every category above. Does not bypass those categories.");
		Blacklist = Config.Bind("2 - Targets", "Prefab blacklist", "", "Exact prefab names that never take a rope. The hit still lands. The blacklist wins over the whitelist.");

		Pulling = Config.Bind("3 - Pull", "Enable pulling", true, "Hold Use (or T) to shorten the line. Hold Crouch+Use (or Ctrl+T) to pay it out. Block lets go.");
		// AcceptableValueRange bounds each ranged entry; a Reel speed of 50 in the file, for
		// instance, is held to 30.
		ReelSpeed = Config.Bind("3 - Pull", "Reel speed", 8f, new ConfigDescription("How fast the line shortens or lengthens, in metres per second.", new AcceptableValueRange<float>(1f, 30f)));
		MaxMass = Config.Bind("3 - Pull", "Maximum mass you can pull", 400f, new ConfigDescription("Heavier free bodies pull you to them instead. Ships are exempt.", new AcceptableValueRange<float>(10f, 5000f)));
		StaminaDrain = Config.Bind("3 - Pull", "Stamina drain", 8f, new ConfigDescription("Stamina per second while the line is taut. Zero spends none. Running out lets the line go.", new AcceptableValueRange<float>(0f, 40f)));
		FreeWinchOnShip = Config.Bind("3 - Pull", "Free winch aboard a ship", true, "Towing something while you are on a ship spends no stamina.");

		Response = Config.Bind("3 - Pull", "Pull response", 6f, new ConfigDescription("Metres per second of pull added for each metre the line is stretched.", new AcceptableValueRange<float>(1f, 20f)));
		MaxSpeed = Config.Bind("3 - Pull", "Maximum pull speed", 12f, new ConfigDescription("Cap on the speed the line adds, in metres per second.", new AcceptableValueRange<float>(2f, 30f)));
		PullUnderwater = Config.Bind("3 - Pull", "Pull underwater", true, "When off, swinging toward a point below the waterline lets the line go.");

		MaxDistance = Config.Bind("4 - Line", "Max distance", 45f, new ConfigDescription("The line cannot be longer than this, and a hit past it does not hook.", new AcceptableValueRange<float>(5f, 120f)));
		BreakExtra = Config.Bind("4 - Line", "Break slack", 12f, new ConfigDescription("The line snaps after it is stretched this far past its current length.", new AcceptableValueRange<float>(2f, 40f)));
		MinLength = Config.Bind("4 - Line", "Minimum length", 2f, new ConfigDescription("The shortest the line can be reeled. Getting closer does not snap it.", new AcceptableValueRange<float>(0.5f, 15f)));

		DisableDamage = Config.Bind("5 - Item", "Disable damage", false, "The harpoon hooks and deals no damage. Useful on deer, birds, and deathsquitos.");
		Gravity = Config.Bind("5 - Item", "Projectile gravity multiplier", 1f, new ConfigDescription("1 is the vanilla arc.", new AcceptableValueRange<float>(0f, 3f)));
		Velocity = Config.Bind("5 - Item", "Projectile velocity multiplier", 1f, new ConfigDescription("1 is the vanilla throw.", new AcceptableValueRange<float>(0.2f, 3f)));

		Feather = Config.Bind("6 - Feather fall", "Enabled", true, "A copy of the feather-cape fall effect while the line is out, and briefly after it breaks.");
		FeatherSpeed = Config.Bind("6 - Feather fall", "Maximum fall speed", 7f, new ConfigDescription("Downward speed cap in metres per second. Zero leaves the cap off.", new AcceptableValueRange<float>(0f, 30f)));
		FeatherDamage = Config.Bind("6 - Feather fall", "Fall damage multiplier", 0f, new ConfigDescription("0 prevents this effect's fall damage. 1 leaves it unchanged.", new AcceptableValueRange<float>(0f, 1f)));
		FeatherGroundSeconds = Config.Bind("6 - Feather fall", "Seconds on the ground", 2f, new ConfigDescription("How long the effect lingers after the line is gone once you are standing on the ground.", new AcceptableValueRange<float>(0f, 10f)));

		ReelKey = Config.Bind("7 - Shortcuts", "Reel in", new KeyboardShortcut(KeyCode.T), "Shorten the line. Use (E) does this too.");
		// Reel in, pay out and let go all share T and differ only by modifiers. The held checks
		// test let go first, then pay out, then reel.
		PayOutKey = Config.Bind("7 - Shortcuts", "Pay out", new KeyboardShortcut(KeyCode.T, KeyCode.LeftControl), "Lengthen the line. Crouch+Use does this too.");
		StopKey = Config.Bind("7 - Shortcuts", "Let go", new KeyboardShortcut(KeyCode.T, KeyCode.LeftControl, KeyCode.LeftShift), "Drop the line. Block (right mouse) does this too.");
		PullToKey = Config.Bind("7 - Shortcuts", "Swing to target", new KeyboardShortcut(KeyCode.LeftShift), "Hold this while the harpoon hits to swing yourself to the target, even when the target could have been pulled.");
		AlwaysPullTo = Config.Bind("7 - Shortcuts", "Always swing to target", false, "Every hook swings you to the target.");
	}
}
