// Stand-in for the game's own classes (global namespace): only the members that src/, the example and the
// tests call, doing plainly what the plugin needs. Not the game: there is no network, no UI and no combat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
	// The same hash on every run, unlike string.GetHashCode.
	public static int GetStableHashCode(this string text) {
		// The hash is a plain multiply-by-33 sum, so its values differ from the game's own stable
		// hash, which mixes two running hashes; only the sameness across runs carries over.
		int hash = 5381;
		foreach (char c in text) {
			hash = unchecked(hash * 33 + c);
		}
		return hash;
	}
}

public static class Utils {
	// The object's name without the clone suffix that a spawned copy carries.
	public static string GetPrefabName(GameObject gameObject) {
		string name = gameObject.name;
		int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
		return clone < 0 ? name : name.Substring(0, clone);
	}
}

public class Character : MonoBehaviour {
	public string m_name = "";
	public bool m_boss;
	public float m_health = 100f;
	private SEMan m_seman;

	public virtual bool IsPlayer() => false;
	public bool IsBoss() => m_boss;
	public bool IsDead() => m_health <= 0f;
	public SEMan GetSEMan() => m_seman ??= new SEMan(this);

	private void Update() => GetSEMan().Update(Time.deltaTime);
}

public class Player : Character {
	public static Player m_localPlayer;

	public float m_stamina = 100f;
	public bool m_attached, m_attachedToShip, m_swimming, m_onGround = true, m_blocking, m_teleporting, m_inCutscene;
	// Stand-in only: the last centre-screen message.
	public string m_lastMessage;

	public override bool IsPlayer() => true;
	public bool IsAttached() => m_attached;
	public bool IsAttachedToShip() => m_attachedToShip;
	public bool IsSwimming() => m_swimming;
	public bool IsOnGround() => m_onGround;
	public bool IsBlocking() => m_blocking;
	public bool IsTeleporting() => m_teleporting;
	public bool InCutscene() => m_inCutscene;
	public bool HaveStamina(float amount) => m_stamina >= amount;
	public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
	public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();

	public void Message(MessageHud.MessageType type, string msg) {
		m_lastMessage = msg;
		System.Console.WriteLine($"[{type} message] {msg}");
	}
}

public class MessageHud {
	public enum MessageType { TopLeft, Center }
}

public class StatusEffect : ScriptableObject {
	public float m_ttl;
	protected float m_time;
	protected internal Character m_character;
	private int m_nameHash;

	// The hash of the effect's name, cached on first use.
	public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());

	public virtual void SetAttacker(Character attacker) {
	}

	public virtual void UpdateStatusEffect(float dt) => m_time += dt;
	public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
}

public class SE_Stats : StatusEffect {
	public float m_maxMaxFallSpeed;
	public float m_fallDamageModifier;
}

// The game's own rope between a thrower and the character the harpoon struck.
public class SE_Harpooned : StatusEffect {
	private Character m_attacker;
	private float m_baseDistance;
	private bool m_broken;

	public override void SetAttacker(Character attacker) {
		m_attacker = attacker;
		m_baseDistance = Vector3.Distance(attacker.transform.position, m_character.transform.position);
	}

	/// <summary>
	/// Here the update only counts time, unlike the game's effect, which pulls the struck character
	/// toward its thrower while the rope holds.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override bool IsDone() => m_broken || m_attacker == null || base.IsDone();
}

public class SEMan {
	private readonly Character m_character;
	private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

	public SEMan(Character character) => m_character = character;

	// A copy of the effect that ObjectDB holds under the hash.
	public StatusEffect AddStatusEffect(int nameHash) {
		StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
		if (template == null) {
			return null;
		}
		StatusEffect effect = UnityEngine.Object.Instantiate(template);
		effect.m_character = m_character;
		m_statusEffects.Add(effect);
		return effect;
	}

	public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
	public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e.NameHash() == nameHash);
	public void RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(e => e.NameHash() == nameHash);

	internal void Update(float dt) {
		foreach (StatusEffect effect in m_statusEffects.ToArray()) {
			effect.UpdateStatusEffect(dt);
			if (effect.IsDone()) {
				m_statusEffects.Remove(effect);
			}
		}
	}
}

public class ObjectDB : MonoBehaviour {
	public static ObjectDB instance;
	public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

	private void Awake() => instance = this;

	public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(e => e.NameHash() == nameHash);
}

// The screens that take the focus from play.
public class Menu {
	public static bool visible;
	public static bool IsVisible() => visible;
}

public class Console {
	public static bool visible;
	public static bool IsVisible() => visible;
}

public class InventoryGui {
	public static bool visible;
	public static bool IsVisible() => visible;
}

public class TextInput {
	public static bool visible;
	public static bool IsVisible() => visible;
}

public class Chat {
	public static Chat instance;
	public bool m_hasFocus;
	public bool HasFocus() => m_hasFocus;
}

public class Minimap {
	public static Minimap instance;
	public MapMode m_mode;

	public enum MapMode { None, Small, Large }
}

public static class ZInput {
	// Stand-in only: the buttons held down.
	public static readonly HashSet<string> Held = new HashSet<string>();

	public static bool GetButton(string name) => Held.Contains(name);
}

// No network: an object is owned here unless a test says another peer owns it, and a claim is only recorded.
public class ZNetView : MonoBehaviour {
	public bool m_valid = true, m_owner = true, m_claimed;

	public bool IsValid() => m_valid;
	public bool IsOwner() => m_owner;
	public void ClaimOwnership() => m_claimed = true;
}

public class ZNetScene {
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new List<GameObject>();

	public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ZoneSystem {
	public static ZoneSystem instance;
	public float m_waterLevel = 30f;
}

public class Localization {
	public static Localization instance;
	public Dictionary<string, string> m_words = new Dictionary<string, string>();

	/// <summary>
	/// Only a whole-text match is looked up here, unlike the game, which replaces each $ token
	/// found inside the text.
	/// </summary>
	public string Localize(string text) => m_words.TryGetValue(text, out string word) ? word : text;
}

public class HitData {
	public struct DamageTypes {
		public float m_damage, m_blunt, m_slash, m_pierce;

		public void Modify(float multiplier) {
			m_damage *= multiplier;
			m_blunt *= multiplier;
			m_slash *= multiplier;
			m_pierce *= multiplier;
		}
	}
}

public class ItemDrop : MonoBehaviour {
	public ItemData m_itemData = new ItemData();

	public class ItemData {
		public SharedData m_shared = new SharedData();

		public class SharedData {
			public string m_name = "";
		}
	}
}

public class Ship : MonoBehaviour {
	public List<Player> m_players = new List<Player>();
	public Player m_pilot;

	// The ship that the local player stands on.
	public static Ship GetLocalShip() => Array.Find(FindObjectsOfType<Ship>(), s => s.m_players.Contains(Player.m_localPlayer));

	private bool HaveControllingPlayer() => m_pilot != null;
}

public class VisEquipment : MonoBehaviour {
	public Transform m_leftHand;
}

public class HoverText : MonoBehaviour {
	public string m_text = "";
}

public class Piece : MonoBehaviour {
	public string m_name = "";
}

public class Vagon : MonoBehaviour {
}

public class TreeLog : MonoBehaviour {
}

public class TreeBase : MonoBehaviour {
}

public class Fish : MonoBehaviour {
}

public class Leviathan : MonoBehaviour {
}

public class MineRock : MonoBehaviour {
}

public class MineRock5 : MonoBehaviour {
}

public class Destructible : MonoBehaviour {
}

// A thrown projectile: it flies by its velocity under its gravity and strikes the first solid collider on its way.
public class Projectile : MonoBehaviour {
	private static int s_rayMaskSolids = LayerMask.GetMask("Default", "terrain", "piece", "character");

	public float m_gravity;
	public HitData.DamageTypes m_damage;
	public string m_statusEffect = "";
	public bool m_bounce;

	private ZNetView m_nview;
	private ItemDrop.ItemData m_weapon;
	private Vector3 m_vel;
	private Character m_owner;
	private bool m_didHit;
	private bool m_didBounce;
	private int m_statusEffectHash;

	private void Awake() => m_nview = GetComponent<ZNetView>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Setup(Character owner, Vector3 velocity, HitData.DamageTypes damage, ItemDrop.ItemData item) {
		m_owner = owner;
		m_vel = velocity;
		m_damage = damage;
		m_weapon = item;
		m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void FixedUpdate() {
		if (m_didHit) {
			return;
		}
		Vector3 from = transform.position;
		m_vel.y -= m_gravity * Time.fixedDeltaTime;
		Vector3 to = from + m_vel * Time.fixedDeltaTime;
		transform.position = to;
		Collider first = null;
		Vector3 firstPoint = to;
		float nearest = float.MaxValue;
		foreach (Collider collider in FindObjectsOfType<Collider>()) {
			if (!collider.gameObject.activeInHierarchy || (s_rayMaskSolids & (1 << collider.gameObject.layer)) == 0 || !collider.Reach(from, to, out Vector3 point)) {
				continue;
			}
			float distance = Vector3.Distance(from, point);
			if (distance < nearest) {
				first = collider;
				firstPoint = point;
				nearest = distance;
			}
		}
		if (first != null) {
			OnHit(first, firstPoint, false);
		}
	}

	// A bouncing projectile turns back once; any other hit stops it and gives a struck character the projectile's effect from its thrower.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnHit(Collider collider, Vector3 hitPoint, bool water) {
		if (m_bounce) {
			m_bounce = false;
			m_didBounce = true;
			m_vel = m_vel * -.5f;
			return;
		}
		// m_damage is never dealt in this stub, unlike the game's projectile, which applies it to
		// whatever it strikes.
		m_didHit = true;
		transform.position = hitPoint;
		Character character = collider.GetComponentInParent<Character>();
		if (character != null && m_statusEffectHash != 0) {
			character.GetSEMan().AddStatusEffect(m_statusEffectHash)?.SetAttacker(m_owner);
		}
	}

	// The networked object that a collider belongs to.
	public static GameObject FindHitObject(Collider collider) {
		ZNetView view = collider.GetComponentInParent<ZNetView>();
		return view != null ? view.gameObject : null;
	}
}
