// Plays the loader's and the game's part with the stand-ins: a small world, the plugin loaded as the loader
// loads it, a chitin harpoon thrown at a creature, Use held to reel it in, then Block to let go.
using HarpoonHookshot;
using UnityEngine;

var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
db.m_StatusEffects.Add(new SE_Stats { name = "SlowFall" });
db.m_StatusEffects.Add(new SE_Harpooned { name = "Harpooned" });

var player = new GameObject("Player").AddComponent<Player>();
player.gameObject.AddComponent<Rigidbody>().mass = 90f;
Player.m_localPlayer = player;

var boar = new GameObject("Boar(Clone)");
boar.layer = LayerMask.NameToLayer("character");
boar.transform.position = new Vector3(0f, 0f, 20f);
boar.AddComponent<ZNetView>();
boar.AddComponent<Character>().m_name = "Boar";
boar.AddComponent<Rigidbody>().mass = 60f;
boar.AddComponent<Collider>();

new GameObject("BepInEx_Manager").AddComponent<HarpoonHookshotPlugin>();

var harpoon = new GameObject("projectile_chitinharpoon(Clone)");
harpoon.transform.position = new Vector3(0f, .5f, 1f);
harpoon.AddComponent<ZNetView>();
var projectile = harpoon.AddComponent<Projectile>();
projectile.m_gravity = 5f;
projectile.m_statusEffect = "Harpooned";
var spear = new ItemDrop.ItemData();
spear.m_shared.m_name = "$item_spear_chitin";
projectile.Setup(player, new Vector3(0f, 1f, 30f), new HitData.DamageTypes { m_pierce = 40f }, spear);
System.Console.WriteLine("Thrown at the boar, 20 m away.");

var line = Object.FindObjectsOfType<LineRenderer>()[0];
void Report(string what) {
	float rope = Vector3.Distance(line.GetPosition(0), line.GetPosition(1)) + Vector3.Distance(line.GetPosition(1), line.GetPosition(2));
	System.Console.WriteLine($"{what}: rope {(line.enabled ? rope.ToString("0.0") + " m" : "hidden")}, boar {Vector3.Distance(player.transform.position, boar.transform.position):0.0} m away");
}

Engine.Frames(1f);
Report("After 1 s");
ZInput.Held.Add("Use");
for (int i = 0; i < 3; i++) {
	Engine.Frames(.5f);
	Report("Reeling");
}
ZInput.Held.Clear();
ZInput.Held.Add("Block");
Engine.Frame();
Report("Block held");
