using System;
using System.IO;
using HarmonyLib;
using HarpoonHookshot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The example's small world, with the plugin loaded as the loader loads it; all of it is destroyed after each test.
public abstract class World : IDisposable {
	protected static readonly int Feather = "HarpoonHookshotFeather".GetStableHashCode();
	protected static readonly int Harpooned = "Harpooned".GetStableHashCode();

	private readonly TextWriter output = System.Console.Out;
	protected readonly StringWriter log = new StringWriter();
	protected readonly ObjectDB db;
	protected readonly Player player;
	protected readonly Transform hand;
	protected HarpoonHookshotPlugin plugin;

	protected World() {
		System.Console.SetOut(log);
		ZInput.Held.Clear();
		Input.Held.Clear();
		ClearFocus();
		ZoneSystem.instance = null;
		ZNetScene.instance = null;
		db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
		db.m_StatusEffects.Add(new SE_Stats { name = "SlowFall" });
		db.m_StatusEffects.Add(new SE_Harpooned { name = "Harpooned" });
		player = Player.m_localPlayer = NewPlayer("Player", 0f);
		player.gameObject.AddComponent<Rigidbody>().mass = 90f;
		hand = new GameObject("LeftHand").transform;
		hand.SetParent(player.transform, false);
		hand.position = new Vector3(.3f, 1.4f, .2f);
		player.gameObject.AddComponent<VisEquipment>().m_leftHand = hand;
		plugin = new GameObject("BepInEx_Manager").AddComponent<HarpoonHookshotPlugin>();
	}

	public void Dispose() {
		Engine.Reset();
		System.Console.SetOut(output);
	}

	// No menu, console, inventory, text input, chat or large map has the focus.
	protected static void ClearFocus() {
		Menu.visible = Console.visible = InventoryGui.visible = TextInput.visible = false;
		Chat.instance = null;
		Minimap.instance = null;
	}

	protected static float LineLength => Traverse.Create(typeof(Tether)).Field<float>("lineLength").Value;
	protected static Vector3 Velocity(Projectile projectile) => Traverse.Create(projectile).Field<Vector3>("m_vel").Value;

	protected void Set(string section, string key, object value) => plugin.Config[section, key].BoxedValue = value;

	protected static Player NewPlayer(string name, float distance) {
		var other = Target<Player>(distance, 0f);
		other.gameObject.name = name;
		return other;
	}

	// A target straight ahead, on the character layer, with a network view, a collider and, given a mass, a body.
	protected static T Target<T>(float distance = 20f, float mass = 60f) where T : Component {
		var target = new GameObject("Target(Clone)") { layer = LayerMask.NameToLayer("character") };
		target.transform.position = new Vector3(0f, .5f, distance);
		target.AddComponent<ZNetView>();
		target.AddComponent<Collider>();
		if (mass > 0f) {
			target.AddComponent<Rigidbody>().mass = mass;
		}
		return target.AddComponent<T>();
	}

	// The harpoon thrown from just in front of the player, set up as the game sets it up.
	protected Projectile Throw(Vector3 velocity, string name = "projectile_chitinharpoon", string weapon = "$item_spear_chitin", Character owner = null) {
		var harpoon = new GameObject(name + "(Clone)");
		harpoon.transform.position = new Vector3(0f, .5f, 1f);
		harpoon.AddComponent<ZNetView>();
		var projectile = harpoon.AddComponent<Projectile>();
		projectile.m_statusEffect = "Harpooned";
		var item = new ItemDrop.ItemData();
		item.m_shared.m_name = weapon;
		projectile.Setup(owner ?? player, velocity, new HitData.DamageTypes { m_pierce = 40f }, item);
		return projectile;
	}

	// Throws straight ahead and runs frames until the harpoon strikes something or has flown 2 s.
	protected Projectile Hook(Character owner = null) {
		var projectile = Throw(new Vector3(0f, 0f, 40f), owner: owner);
		for (int i = 0; i < 100 && !Traverse.Create(projectile).Field<bool>("m_didHit").Value; i++) {
			Engine.Frame();
		}
		Object.Destroy(projectile.gameObject);
		return projectile;
	}
}
