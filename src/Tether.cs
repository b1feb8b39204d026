/*
 * Keeps one grappling line from the local player to a hooked object, with all of its state in
 * static fields, so only one line exists at a time. WantsCustomHook decides whether a hit
 * qualifies and whether the object itself can be moved. Begin records the anchor and chooses
 * between dragging the target and pulling the player. Tick checks the break rules and adjusts the
 * line length, ApplyPull changes the driven rigidbody's velocity, and Draw renders the rope.
 * Prepare must run first, because Draw shows nothing until it has created the LineRenderer.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HarpoonHookshot
{
    static class Tether
    {
        static Player? attacker;
        static GameObject? target;
        static Transform? anchor;
        /// <summary>
        /// Stored in the anchor's local space, so the hooked spot follows the target as it moves or
        /// rotates. AnchorPoint converts it back to world space.
        /// </summary>
        static Vector3 localPoint;
        static Rigidbody? body;
        static ZNetView? view;
        static Character? creature;
        static Ship? ship;
        /// <summary>
        /// When pullSelf is true the player's rigidbody is driven toward the anchor; when false the
        /// target's body is dragged toward the player. claimed records that Begin requested network
        /// ownership of the target.
        /// </summary>
        static bool pullSelf, claimed;
        /// <summary>
        /// lineLength is the current slack-free length, minLength is the floor for reeling in, and
        /// age counts seconds since Begin.
        /// </summary>
        static float lineLength, minLength, age;
        static string? label;
        static LineRenderer? line;
        /// <summary>
        /// Resolved by reflection in Prepare. When the method is not found this stays null and
        /// PilotAboard reports no pilot.
        /// </summary>
        static MethodInfo? shipHasPilot;
        internal static bool IsActive { get; private set; }
        internal static void Prepare(MonoBehaviour host)
        {
            // Returns early once the renderer exists, so repeated calls create only one line
            // object.
            if (line != null) return;
            GameObject obj = new GameObject("HarpoonHookshotLine");
            obj.transform.SetParent(host.transform, false);
            line = obj.AddComponent<LineRenderer>();
            // The three points are the hand, a lowered midpoint that gives the rope its sag, and
            // the anchor.
            line.positionCount = 3;
            // Points are in world space, so the host's transform does not shift the drawn rope.
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startWidth = .045f;
            line.endWidth = .045f;
            line.enabled = false;
            shipHasPilot = AccessTools.Method(typeof(Ship), "HaveControllingPlayer");
        }
        /// <summary>
        /// Checks run in order and the first matching component decides, so a hit with both a Ship
        /// and an ItemDrop parent counts as a ship. pullsObject is set before the setting is read,
        /// so it can be true even when the method returns false. Trees, leviathans, destructibles,
        /// pieces and terrain only anchor the line.
        /// </summary>
        internal static bool WantsCustomHook(GameObject hit, Collider? collider, out bool pullsObject)
        {
            pullsObject = false;
            if (hit == null || HasBlocker(hit)) return false;
            if (!HarpoonHookshotPlugin.PrefabAllowed(hit)) return false;
            Character character = hit.GetComponentInParent<Character>();
            if (character != null)
            {
                // Players are never valid targets. Bosses need both the Bosses and the Creatures
                // settings.
                if (character.IsPlayer()) return false;
                if (character.IsBoss() && !HarpoonHookshotPlugin.Bosses.Value) return false;
                if (!HarpoonHookshotPlugin.Creatures.Value) return false;
                pullsObject = true;
                return true;
            }
            if (hit.GetComponentInParent<Ship>() != null) { pullsObject = true; return HarpoonHookshotPlugin.Ships.Value; }
            if (hit.GetComponentInParent<Vagon>() != null) { pullsObject = true; return HarpoonHookshotPlugin.Carts.Value; }
            if (hit.GetComponentInParent<TreeLog>() != null) { pullsObject = true; return HarpoonHookshotPlugin.Logs.Value; }
            if (hit.GetComponentInParent<Fish>() != null) { pullsObject = true; return HarpoonHookshotPlugin.Fish.Value; }
            if (hit.GetComponentInParent<ItemDrop>() != null) { pullsObject = true; return HarpoonHookshotPlugin.Items.Value; }
            if (hit.GetComponentInParent<TreeBase>() != null) return HarpoonHookshotPlugin.Trees.Value;
            if (hit.GetComponentInParent<Leviathan>() != null) return HarpoonHookshotPlugin.Leviathans.Value;
            if (hit.GetComponentInParent<MineRock5>() != null || hit.GetComponentInParent<MineRock>() != null || hit.GetComponentInParent<Destructible>() != null) return HarpoonHookshotPlugin.Destructibles.Value;
            if (hit.GetComponentInParent<Piece>() != null) return HarpoonHookshotPlugin.Pieces.Value;
            // Terrain is recognised by the collider's type name rather than by a component lookup.
            if (HarpoonHookshotPlugin.Terrain.Value && collider != null && collider.GetType().Name == "TerrainCollider") return true;
            return false;
        }
        internal static bool IsPlayerTarget(GameObject? hit)
        {
            Character? character = hit != null ? hit.GetComponentInParent<Character>() : null;
            return character != null && character.IsPlayer();
        }
        internal static void Begin(Player player, GameObject hit, Vector3 point, Collider collider)
        {
            if (player == null || hit == null) return;
            // Clears any existing line before the fields are overwritten.
            Release(null);
            attacker = player;
            target = hit;
            anchor = hit.transform;
            localPoint = anchor.InverseTransformPoint(point);
            // creature is assigned before NameOf runs, because NameOf reads it. body and ship must
            // also be set before CanDrag is called.
            creature = hit.GetComponentInParent<Character>();
            ship = hit.GetComponentInParent<Ship>();
            // Falls back to the collider's attached rigidbody when no parent has one.
            body = hit.GetComponentInParent<Rigidbody>() ?? collider.attachedRigidbody;
            view = hit.GetComponentInParent<ZNetView>();
            label = NameOf(hit);
            age = 0f;
            claimed = false;
            float range = Vector3.Distance(player.transform.position, point);
            if (!float.IsFinite(range) || range > HarpoonHookshotPlugin.MaxDistance.Value)
            {
                // Uses Clear rather than Release because IsActive and FeatherFall.Begin have not
                // been reached yet.
                Clear();
                HarpoonHookshotPlugin.Say(player, "Too far.");
                return;
            }
            // The player swings toward the target when the pull-to input is held or when the
            // target cannot be dragged.
            pullSelf = HarpoonHookshotPlugin.PullToHeld() || !CanDrag();
            if (!pullSelf && view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
                claimed = true;
            }
            // For example, with MinLength 2 and MaxDistance 40, a range of 25 keeps 25 and a range
            // of 1 becomes 2.
            lineLength = Mathf.Clamp(range, HarpoonHookshotPlugin.MinLength.Value, HarpoonHookshotPlugin.MaxDistance.Value);
            // A dragged ship can never be reeled closer than 6 m. With MinLength 2, the floor
            // becomes 6.
            minLength = ship != null && !pullSelf ? Mathf.Max(6f, HarpoonHookshotPlugin.MinLength.Value) : HarpoonHookshotPlugin.MinLength.Value;
            IsActive = true;
            StyleLine();
            if (HarpoonHookshotPlugin.Feather.Value) FeatherFall.Begin(player);
            HarpoonHookshotPlugin.Log.LogInfo("HarpoonHookshot hooked " + label + (pullSelf ? " (swing)" : " (pull)") + " at " + range.ToString("0.0") + " m.");
            HarpoonHookshotPlugin.Say(player, (pullSelf ? "Swinging to " : "Hooked ") + label + ".");
        }
        internal static void Tick(float dt)
        {
            if (!IsActive) return;
            age += dt;
            if (!StillThere()) { Release("The line goes slack."); return; }
            Vector3 anchorPoint = AnchorPoint();
            float range = Vector3.Distance(attacker!.transform.position, anchorPoint);
            if (!float.IsFinite(range)) { Release(null); return; }
            // With lineLength 10 and BreakExtra 3, the line snaps beyond 13 m. The second test
            // caps the range at MaxDistance plus BreakExtra.
            float snap = lineLength + HarpoonHookshotPlugin.BreakExtra.Value;
            if (range > snap || range > HarpoonHookshotPlugin.MaxDistance.Value + HarpoonHookshotPlugin.BreakExtra.Value)
            {
                Release("The line snaps.");
                return;
            }
            if (pullSelf && !HarpoonHookshotPlugin.PullUnderwater.Value && BelowWater(anchorPoint))
            {
                Release("The line will not pull underwater.");
                return;
            }
            if (attacker.IsDead() || attacker.IsTeleporting() || attacker.InCutscene()) { Release(null); return; }
            if (pullSelf && attacker.IsAttached())
            {
                Release("Let go.");
                return;
            }
            if (creature != null && creature.IsDead()) { Release("Released."); return; }
            Ship localShip = Ship.GetLocalShip();
            if (ship != null && localShip == ship)
            {
                Release("The line will not pull the ship you are standing on.");
                return;
            }
            // The 0.4 s guard keeps the stop input from releasing a line that has only just been
            // fired.
            if (age > .4f && HarpoonHookshotPlugin.StopHeld()) { Release("Released."); return; }
            if (HarpoonHookshotPlugin.Pulling.Value)
            {
                // Paying out wins over reeling in when both inputs are held. At 5 m/s and a 0.02 s
                // tick, the length changes by 0.1 m.
                if (HarpoonHookshotPlugin.PayOutHeld()) lineLength += HarpoonHookshotPlugin.ReelSpeed.Value * dt;
                else if (HarpoonHookshotPlugin.ReelHeld()) lineLength -= HarpoonHookshotPlugin.ReelSpeed.Value * dt;
                lineLength = Mathf.Clamp(lineLength, minLength, HarpoonHookshotPlugin.MaxDistance.Value);
            }
            // If ownership was requested but is still not held after 1.5 s, the line switches to
            // pulling the player instead of the target.
            if (!pullSelf && claimed && age > 1.5f && view != null && view.IsValid() && !view.IsOwner())
            {
                pullSelf = true;
                HarpoonHookshotPlugin.Say(attacker, "Swinging to " + label + ".");
            }
            // Stamina is spent only while the line is stretched more than 0.15 m past its length.
            if (range > lineLength + .15f) Drain(dt);
        }
        internal static void ApplyPull()
        {
            if (!IsActive || !StillThere()) return;
            if (Menu.IsVisible()) return;
            // While dragging, only the owner of the target's network view moves it.
            if (!pullSelf && view != null && view.IsValid() && !view.IsOwner()) return;
            Rigidbody drive = pullSelf ? attacker!.GetComponent<Rigidbody>() : body!;
            if (drive == null || drive.isKinematic) return;
            // A dragged body is pulled toward a point 1 m above the player's feet.
            Vector3 delta = (pullSelf ? AnchorPoint() : attacker!.transform.position + Vector3.up) - drive.position;
            float range = delta.magnitude;
            if (range <= lineLength || range < .05f || !float.IsFinite(range)) return;
            Vector3 direction = delta / range;
            // Speed grows with overstretch. For example, range 12, lineLength 10 and Response 4
            // give 8, which is then capped at MaxSpeed.
            float pull = Mathf.Clamp((range - lineLength) * HarpoonHookshotPlugin.Response.Value, 0f, HarpoonHookshotPlugin.MaxSpeed.Value);
            // Heavier bodies are slowed: a mass of 120 gives a factor of 0.5, while a mass of 30
            // gives 2, clamped to 1. Dragged ships get a flat 0.45.
            if (!pullSelf && ship == null) pull *= Mathf.Clamp(60f / Mathf.Max(1f, drive.mass), .2f, 1f);
            else if (!pullSelf && ship != null) pull *= .45f;
            Vector3 velocity = drive.linearVelocity;
            float along = Vector3.Dot(velocity, direction);
            // Velocity is only topped up along the line, so sideways motion survives and the
            // player can swing. A body already moving inward fast enough is left alone.
            if (along >= pull) return;
            Vector3 add = direction * (pull - along);
            // Ships are never lifted by the line.
            if (!pullSelf && ship != null && add.y > 0f) add.y = 0f;
            velocity += add;
            if (pullSelf || creature != null) velocity = Vector3.ClampMagnitude(velocity, HarpoonHookshotPlugin.MaxSpeed.Value);
            drive.linearVelocity = velocity;
        }
        internal static void Draw()
        {
            if (line == null) return;
            if (!IsActive || !StillThere()) { line.enabled = false; return; }
            Vector3 hand = HandPoint();
            Vector3 anchorPoint = AnchorPoint();
            Vector3 middle = (hand + anchorPoint) * .5f;
            // Slack is capped at 3 m and drops the midpoint by 45% of it. With lineLength 10 and a
            // distance of 8, the midpoint drops 0.9 m, while a taut line stays straight.
            float sag = Mathf.Clamp(lineLength - Vector3.Distance(hand, anchorPoint), 0f, 3f);
            middle.y -= sag * .45f;
            line.SetPosition(0, hand);
            line.SetPosition(1, middle);
            line.SetPosition(2, anchorPoint);
            line.enabled = true;
        }
        internal static void Release(string? message)
        {
            // Attacker and IsActive are read before Clear wipes them. A second Release therefore
            // does nothing beyond clearing.
            Player player = attacker!;
            bool active = IsActive;
            Clear();
            if (!active) return;
            if (line != null) line.enabled = false;
            FeatherFall.LineEnded();
            if (!string.IsNullOrEmpty(message))
            {
                HarpoonHookshotPlugin.Log.LogInfo("HarpoonHookshot " + message);
                HarpoonHookshotPlugin.Say(player, message);
            }
        }
        /// <summary>
        /// The renderer, lengths, pullSelf and localPoint are left as they are; the next Begin
        /// overwrites them.
        /// </summary>
        static void Clear()
        {
            IsActive = false;
            attacker = null;
            target = null;
            anchor = null;
            body = null;
            view = null;
            creature = null;
            ship = null;
            claimed = false;
            label = null;
            age = 0f;
        }
        static bool StillThere()
        {
            // The line also ends if the local player changes or the target becomes inactive or is
            // destroyed.
            return attacker != null && attacker == Player.m_localPlayer && anchor != null && target != null && target.activeInHierarchy;
        }
        static bool CanDrag()
        {
            // A missing or kinematic body forces swinging. A ship can be dragged only while nobody
            // controls it; other bodies only up to MaxMass.
            if (body == null || body.isKinematic) return false;
            if (ship != null) return !PilotAboard(ship);
            return body.mass <= HarpoonHookshotPlugin.MaxMass.Value;
        }
        static bool PilotAboard(Ship targetShip)
        {
            if (shipHasPilot == null || targetShip == null) return false;
            // If the reflected call throws, the ship is treated as piloted, so it is not dragged.
            try { return (bool)shipHasPilot.Invoke(targetShip, null); }
            catch { return true; }
        }
        static void Drain(float dt)
        {
            float drain = HarpoonHookshotPlugin.StaminaDrain.Value;
            if (drain <= 0f || attacker == null) return;
            // Winching from a ship is free when that setting is on and the player is dragging the
            // target.
            if (HarpoonHookshotPlugin.FreeWinchOnShip.Value && !pullSelf && attacker.IsAttachedToShip()) return;
            // The cost is a per-second rate scaled by frame time, so 10 per second over 0.02 s
            // costs 0.2.
            float loss = drain * dt;
            if (!attacker.HaveStamina(loss))
            {
                Release("Too tired. The line slips.");
                return;
            }
            attacker.UseStamina(loss);
        }
        static Vector3 AnchorPoint()
        {
            // Callers check StillThere first, so the raw localPoint fallback is only a guard.
            return anchor != null ? anchor.TransformPoint(localPoint) : localPoint;
        }
        static Vector3 HandPoint()
        {
            // Uses the visible left hand, otherwise a point 1.2 m above the player's position.
            VisEquipment? visual = attacker != null ? attacker.GetVisEquipment() : null;
            if (visual != null && visual.m_leftHand != null && visual.m_leftHand.gameObject.activeInHierarchy)
                return visual.m_leftHand.position;
            return attacker != null ? attacker.transform.position + Vector3.up * 1.2f : Vector3.zero;
        }
        static bool BelowWater(Vector3 point)
        {
            // Compares against the global water level, not the local wave height.
            return ZoneSystem.instance != null && point.y < ZoneSystem.instance.m_waterLevel;
        }
        static void StyleLine()
        {
            // Returns once a material has been set, so the colours are applied only on the first
            // styling.
            if (line == null || line.sharedMaterial != null) return;
            Material? material = null;
            if (ZNetScene.instance != null)
            {
                // Prefers the material of the game's harpoon effect and falls back to built-in
                // shaders.
                GameObject? vfx = ZNetScene.instance.GetPrefab("vfx_Harpooned");
                LineRenderer? renderer = vfx != null ? vfx.GetComponent<LineRenderer>() : null;
                if (renderer != null) material = renderer.sharedMaterial;
            }
            if (material == null)
            {
                Shader? shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Hidden/Internal-Colored");
                if (shader != null) material = new Material(shader);
            }
            if (material != null) line.sharedMaterial = material;
            line.startColor = new Color(.86f, .8f, .68f, 1f);
            line.endColor = new Color(.72f, .66f, .52f, 1f);
        }
        static string NameOf(GameObject hit)
        {
            // Name sources are tried in order: hover text, creature name, item name, piece name,
            // and finally the prefab name.
            HoverText hover = hit.GetComponentInParent<HoverText>();
            if (hover != null && !string.IsNullOrEmpty(hover.m_text)) return Local(hover.m_text);
            if (creature != null && !string.IsNullOrEmpty(creature.m_name)) return Local(creature.m_name);
            ItemDrop item = hit.GetComponentInParent<ItemDrop>();
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null) return Local(item.m_itemData.m_shared.m_name);
            Piece piece = hit.GetComponentInParent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(piece.m_name)) return Local(piece.m_name);
            string prefab = Utils.GetPrefabName(hit);
            return string.IsNullOrEmpty(prefab) ? "target" : prefab;
        }
        static string Local(string text)
        {
            if (Localization.instance != null) text = Localization.instance.Localize(text);
            return text;
        }
        static bool HasBlocker(GameObject hit)
        {
            // Matches by type name, so no reference to the blocker's assembly is needed. Inactive
            // components count too.
            foreach (MonoBehaviour component in hit.GetComponentsInParent<MonoBehaviour>(true))
                if (component != null && component.GetType().Name == "GrapplingBlocker") return true;
            return false;
        }
    }
}
