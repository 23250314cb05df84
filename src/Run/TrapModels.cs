/*
 * Builds what the arena's traps look like from copies of the game's own prefabs, falling back to a
 * stone-textured cube and cylinder where none is found. Create runs once, when Jotunn reports
 * vanilla prefabs available. Each copy is parked under a hidden holder, stripped to its visual and
 * sound parts, measured, and kept as a Template. Build then gives each trap a root at its position
 * and yaw and fills it by scaling templates into target boxes with Place. Animate turns the
 * sweeper's beam and switches the vent's fire according to TrapPlan. Register must run before
 * prefabs become available, and Build relies on Create having run.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// The three things the arena's traps look like: pointed stakes, a fire vent, and a log swinging round a post.
    /// Each one is copied from one of the game's own pieces and stripped of everything but its looks; plain shapes
    /// stand in where no such piece is found.
    /// </summary>
    internal static class TrapModels
    {
        /// <summary>
        /// Prefab names are tried in order, and the first one found becomes the template.
        /// </summary>
        private static readonly string[] StakesTemplates = { "piece_sharpstakes", "piece_dvergr_sharpstakes" };
        private static readonly string[] LogTemplates = { "wood_pole_log_4", "wood_pole_log", "wood_pole2" };
        private static readonly string[] PostTemplates = { "wood_pole_log", "wood_pole2" };
        private static readonly string[] VentTemplates = { "fire_pit_iron", "fire_pit", "piece_brazierfloor01" };

        private const string StoneTemplate = "stone_wall_1x1";
        private const string FireName = "trap_fire";

        /// <summary>
        /// Width the vent model's wider horizontal side is scaled to.
        /// </summary>
        private const float VentWidth = 2.4f;
        /// <summary>
        /// Height of the sweeper's post; also used as the stakes' depth and the fallback flame's
        /// height.
        /// </summary>
        private const float PostHeight = 1.2f;
        private const float PostWidth = 0.4f;

        /// <summary>
        /// Multipliers on the fire's own scale: small while warning, tall while in flame.
        /// </summary>
        private static readonly Vector3 WarningScale = new Vector3(0.35f, 0.35f, 0.35f);
        private static readonly Vector3 FlameScale = new Vector3(1.3f, 2.2f, 1.3f);

        /// <summary>
        /// A hidden copy to instantiate from, with the bounds of its visible meshes in its own
        /// space, which Place uses to size and centre each placed copy.
        /// </summary>
        private sealed class Template
        {
            public GameObject Prefab;
            public Bounds Bounds;
        }

        /// <summary>
        /// Inactive and kept across scene loads. Copies made under it are inactive in the
        /// hierarchy, so they stay unseen and their scripts do not start.
        /// </summary>
        private static GameObject holder;
        private static Template stakes;
        private static Template log;
        private static Template post;
        private static Template vent;
        private static Template cube;
        private static Template cylinder;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first so the templates are made only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            // The holder must exist before Primitive and Copy run, since both parent to it.
            holder = new GameObject("ValhallaGauntlet_TrapModels");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            // May be null if the stone wall is not found; the primitives then keep their default
            // material.
            Material stone = StoneMaterial();
            cube = Primitive(PrimitiveType.Cube, stone, new Vector3(1f, 1f, 1f));
            // Unity's cylinder primitive is one unit wide and two tall, hence these bounds.
            cylinder = Primitive(PrimitiveType.Cylinder, stone, new Vector3(1f, 2f, 1f));

            stakes = Copy("stakes", StakesTemplates);
            log = Copy("log", LogTemplates);
            post = Copy("post", PostTemplates);
            vent = Copy("vent", VentTemplates, GatherFire);

            var missing = new List<string>();
            if (stakes == null) missing.Add("stakes");
            if (log == null) missing.Add("log");
            if (post == null) missing.Add("post");
            if (vent == null) missing.Add("fire pit");
            if (missing.Count > 0)
            {
                Jotunn.Logger.LogWarning("No " + string.Join(", ", missing.ToArray()) +
                                         " to make traps from; plain shapes stand in.");
            }
        }

        /// <summary>
        /// Tries each name in order and copies the first prefab found, resetting its transform
        /// under the holder. prepare runs before Strip because it may need components Strip
        /// removes: GatherFire reads the Fireplace, which is a MonoBehaviour outside Looks. Bounds
        /// are measured after stripping. Returns null if no name is found.
        /// </summary>
        private static Template Copy(string name, string[] names, System.Action<GameObject> prepare = null)
        {
            foreach (var key in names)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(key);
                if (!source)
                {
                    continue;
                }

                GameObject copy = Object.Instantiate(source, holder.transform, false);
                copy.name = "trap_" + name;
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;

                prepare?.Invoke(copy);

                Strip(copy);
                return new Template { Prefab = copy, Bounds = LocalBounds(copy) };
            }
            return null;
        }

        private static Template Primitive(PrimitiveType type, Material material, Vector3 size)
        {
            // The collider is removed at once, so no copy made from this template carries one.
            GameObject shape = GameObject.CreatePrimitive(type);
            shape.name = $"trap_{type}";
            shape.transform.SetParent(holder.transform, false);
            var collider = shape.GetComponent<Collider>();
            if (collider)
            {
                Object.DestroyImmediate(collider);
            }
            var renderer = shape.GetComponent<Renderer>();
            if (renderer && material)
            {
                renderer.sharedMaterial = material;
            }
            // These bounds are given rather than measured: the cube is one unit on each side, and
            // the cylinder uses the size Create passes.
            return new Template { Prefab = shape, Bounds = new Bounds(Vector3.zero, size) };
        }

        private static Material StoneMaterial()
        {
            GameObject source = PrefabManager.Instance.GetPrefab(StoneTemplate);
            var renderer = source ? source.GetComponentInChildren<MeshRenderer>(true) : null;
            return renderer ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// Gathers a fire pit's flames under one object that can be switched on and off, and leaves the pit
        /// itself showing as empty and unlit.
        /// </summary>
        private static void GatherFire(GameObject pit)
        {
            var fire = new GameObject(FireName);
            fire.transform.SetParent(pit.transform, false);

            // With no Fireplace the fire object stays empty, and BuildVent then puts a plain flame
            // in its place.
            var burner = pit.GetComponentInChildren<Fireplace>(true);
            if (burner)
            {
                var living = new List<GameObject>();
                if (burner.m_enabledObject)
                {
                    living.Add(burner.m_enabledObject);
                }
                // Keeps the plain enabled object plus one quality variant, the high one if there
                // is one. The low one is switched off when both exist, so only one set of flames
                // shows.
                var best = burner.m_enabledObjectHigh ? burner.m_enabledObjectHigh : burner.m_enabledObjectLow;
                if (best && !living.Contains(best))
                {
                    living.Add(best);
                }
                if (burner.m_enabledObjectHigh && burner.m_enabledObjectLow && burner.m_enabledObjectLow != best)
                {
                    burner.m_enabledObjectLow.SetActive(false);
                }

                foreach (GameObject part in living)
                {
                    // A part that already hangs under another one moves along with it.
                    bool under = living.Exists(other => other != part && part.transform.IsChildOf(other.transform));
                    if (under)
                    {
                        part.SetActive(true);
                    }
                    else
                    {
                        // Moved while keeping its world placement, so it stays where it was in the
                        // pit.
                        part.transform.SetParent(fire.transform, true);
                        part.SetActive(true);
                    }
                }

                if (burner.m_fullObject) burner.m_fullObject.SetActive(false);
                if (burner.m_halfObject) burner.m_halfObject.SetActive(false);
                if (burner.m_emptyObject) burner.m_emptyObject.SetActive(true);
            }

            foreach (ParticleSystem ps in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy scaling makes the particles follow the scale ShowVent puts on the fire
                // object.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // The fire starts switched off; ShowVent turns it on.
            fire.SetActive(false);
        }

        /// <summary>
        /// Components kept because they affect what is seen or heard; Transform is listed so that
        /// no pass tries to remove it.
        /// </summary>
        private static bool Looks(UnityEngine.Component c)
        {
            return c is Transform || c is MeshFilter || c is Renderer || c is LODGroup ||
                   c is ParticleSystem || c is Light || c is AudioSource ||
                   c is LightFlicker || c is LightLod || c is ZSFX;
        }

        /// <summary>
        /// Network components, kept until the last passes of Strip.
        /// </summary>
        private static bool Network(UnityEngine.Component c)
        {
            return c is ZNetView || c is ZSyncTransform;
        }

        /// <summary>
        /// Removes every component that is neither look nor sound. The passes are ordered so that a
        /// component goes before the ones it may depend on: other scripts first, then joints before
        /// the rigidbodies they require, then colliders and other leftovers, then rigidbodies, and
        /// the network pair last, with ZSyncTransform before ZNetView.
        /// </summary>
        private static void Strip(GameObject root)
        {
            DestroyAll(root, c => c is MonoBehaviour && !Looks(c) && !Network(c));
            DestroyAll(root, c => c is Joint);
            DestroyAll(root, c => !Looks(c) && !Network(c) && !(c is Rigidbody));
            DestroyAll(root, c => c is Rigidbody);
            DestroyAll(root, c => c is ZSyncTransform);
            DestroyAll(root, c => c is ZNetView);
        }

        private static void DestroyAll(GameObject root, System.Func<UnityEngine.Component, bool> doomed)
        {
            // All components, inactive ones included, are collected once, so destroying during the
            // loop does not change what is visited; the null test skips any that are already gone.
            UnityEngine.Component[] all = root.GetComponentsInChildren<UnityEngine.Component>(true);
            for (var i = all.Length - 1; i >= 0; i--)
            {
                if (all[i] && doomed(all[i]))
                {
                    Object.DestroyImmediate(all[i]);
                }
            }
        }

        /// <summary>The bounds of what is visible, in the copy's own space.</summary>
        private static Bounds LocalBounds(GameObject root)
        {
            var any = false;
            var bounds = new Bounds();
            Matrix4x4 toLocal = root.transform.worldToLocalMatrix;

            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only meshes that are shown count, so the hidden fire and switched-off parts do
                // not stretch the bounds.
                if (!filter.sharedMesh || !Shown(root.transform, filter.transform))
                {
                    continue;
                }

                // Maps mesh space straight into the root's space, through every parent's position,
                // rotation and scale.
                Matrix4x4 local = toLocal * filter.transform.localToWorldMatrix;
                Bounds mesh = filter.sharedMesh.bounds;

                // All eight corners are taken because a turned box's extremes lie at its corners.
                // The bits of c pick the sign on each axis, so c = 5 gives (+x, -y, +z).
                for (var c = 0; c < 8; c++)
                {
                    Vector3 corner = mesh.center + Vector3.Scale(mesh.extents, new Vector3(
                        (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 point = local.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        // The first point starts the bounds, so the origin is not included unless
                        // a mesh reaches it.
                        bounds = new Bounds(point, Vector3.zero);
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                    any = true;
                }
            }

            // A copy with no shown mesh is treated as a unit cube around its origin.
            return any ? bounds : new Bounds(Vector3.zero, Vector3.one);
        }

        /// <summary>
        /// True when nothing on the path from t up to root (t included, root not) is switched off
        /// or is the fire holder.
        /// </summary>
        private static bool Shown(Transform root, Transform t)
        {
            for (; t && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf || t.name == FireName)
                {
                    return false;
                }
            }
            return true;
        }


        public static void Build(LiveTrap trap)
        {
            // Each trap gets its own root at its position, turned by its yaw, and every part is
            // placed in that root's space.
            var model = new GameObject($"ValhallaGauntlet_Trap_{trap.Kind}_{trap.Slot}");
            model.transform.SetPositionAndRotation(trap.Position, Quaternion.Euler(0f, trap.Yaw, 0f));
            trap.Model = model;

            switch (trap.Kind)
            {
                case TrapKind.Spikes:
                    BuildSpikes(model.transform);
                    break;
                case TrapKind.FireVent:
                    BuildVent(trap, model.transform);
                    break;
                default:
                    BuildSweeper(trap, model.transform);
                    break;
            }

            // Puts a vent's fire in its idle look from the start; other kinds have no Fire, so
            // nothing changes for them.
            ShowVent(trap, VentState.Idle);
        }

        /// <summary>
        /// Destroying the root removes every part with it, and the references are cleared so
        /// nothing points at destroyed objects.
        /// </summary>
        public static void Destroy(LiveTrap trap)
        {
            if (trap.Model)
            {
                Object.Destroy(trap.Model);
            }
            trap.Model = null;
            trap.Beam = null;
            trap.Fire = null;
        }

        // ---------------------------------------------------------------- the three shapes

        /// <summary>A row of stakes across the trap's width.</summary>
        private static void BuildSpikes(Transform root)
        {
            if (stakes != null)
            {
                // As many stakes as fit side by side, each stretched to fill its share of the width.
                Vector3 item = stakes.Bounds.size;
                float span = Mathf.Max(0.5f, Mathf.Max(item.x, item.z));
                // Example: stakes 1.4 wide give round(6 / 1.4) = 4 stakes, each 1.5 wide, centred
                // at -2.25, -0.75, 0.75 and 2.25. A span under 0.5 counts as 0.5, and the count
                // stays between 1 and 8.
                var count = Mathf.Clamp(Mathf.RoundToInt(TrapPlan.StripLength / span), 1, 8);
                float step = TrapPlan.StripLength / count;
                for (var i = 0; i < count; i++)
                {
                    // Centred 0.25 up so each half-metre stake stands on the ground.
                    var centre = new Vector3(-3f + step * (i + 0.5f), 0.25f, 0f);
                    Place(stakes, root, centre, new Vector3(step, TrapPlan.SpikeHeight, PostHeight));
                }
                return;
            }

            // Without stakes: a thin slab with twelve thin posts, staggered a quarter metre to
            // either side.
            Place(cube, root, new Vector3(0f, 0.05f, 0f),
                new Vector3(TrapPlan.StripLength, 0.1f, PostHeight));
            for (var i = 0; i < 12; i++)
            {
                var x = -3f + TrapPlan.StripLength * (i + 0.5f) / 12f;
                var centre = new Vector3(x, 0.25f, i % 2 == 0 ? -0.25f : 0.25f);
                Place(cylinder, root, centre, new Vector3(0.08f, TrapPlan.SpikeHeight, 0.08f));
            }
        }

        private static void BuildVent(LiveTrap trap, Transform root)
        {
            if (vent != null)
            {
                Bounds bounds = vent.Bounds;
                // Example: a pit 1.2 by 1.0 across gives a scale of 2.4 / 1.2 = 2. The 0.3 floor
                // keeps a tiny model from being blown up too far.
                var scale = VentWidth / Mathf.Max(0.3f, Mathf.Max(bounds.size.x, bounds.size.z));
                GameObject model = Object.Instantiate(vent.Prefab, root, false);
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one * scale;
                // Offsets by the scaled bounds so the model is centred over the root with its
                // lowest point on the ground.
                model.transform.localPosition = new Vector3(
                    -bounds.center.x * scale, -bounds.min.y * scale, -bounds.center.z * scale);

                Transform fire = model.transform.Find(FireName);
                // Used only if GatherFire found flames to put in it.
                trap.Fire = fire && fire.childCount > 0 ? fire.gameObject : null;
            }
            else
            {
                Place(cylinder, root, new Vector3(0f, 0.08f, 0f),
                    new Vector3(VentWidth, 0.16f, VentWidth));
            }

            if (!trap.Fire)
            {
                // Fallback flame: an orange cylinder one metre wide and 1.2 tall, standing on the
                // ground.
                GameObject flame = Place(cylinder, root, new Vector3(0f, 0.6f, 0f),
                    new Vector3(1f, PostHeight, 1f));
                var renderer = flame.GetComponent<Renderer>();
                if (renderer)
                {
                    // renderer.material gives this renderer its own material, so the colour does
                    // not touch the shared stone material.
                    renderer.material.color = new Color(1f, 0.45f, 0.1f);
                }
                trap.Fire = flame;
            }

            // Kept so that ShowVent can scale relative to the fire's built size.
            trap.FireScale = trap.Fire.transform.localScale;
        }

        private static void BuildSweeper(LiveTrap trap, Transform root)
        {
            // The post is 0.4 wide and 1.2 tall, standing on the ground.
            Place(post ?? cylinder, root, new Vector3(0f, PostHeight / 2f, 0f),
                new Vector3(PostWidth, PostHeight, PostWidth));

            // Only the post is solid; the swinging beam has no collider of its own.
            var solid = new GameObject("post_solid");
            // Puts the collider on the game's piece layer when that layer exists; otherwise it
            // stays on the default layer.
            var piece = LayerMask.NameToLayer("piece");
            if (piece >= 0)
            {
                solid.layer = piece;
            }
            solid.transform.SetParent(root, false);
            solid.transform.localPosition = new Vector3(0f, PostHeight / 2f, 0f);
            var capsule = solid.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis, so the capsule stands upright like the post.
            capsule.direction = 1;
            capsule.radius = PostWidth / 2f;
            capsule.height = PostHeight;

            var arm = new GameObject("beam");
            arm.transform.SetParent(root, false);
            // The pivot the beam turns about, 0.55 up; Animate sets its local yaw.
            arm.transform.localPosition = new Vector3(0f, TrapPlan.BeamHeight, 0f);

            // The log reaches at least one metre each way from the post, centred on the pivot.
            // keepUp false lets Place turn a log lying along any axis onto z.
            var length = Mathf.Max(1f, trap.Size);
            Place(log ?? cylinder, arm.transform, Vector3.zero,
                new Vector3(TrapPlan.BeamThickness, TrapPlan.BeamThickness, length * 2f), false);

            trap.Beam = arm.transform;
        }

        /// <summary>Stands a copy so the centre of the space it was measured in is the centre of the space it is placed in.</summary>
        private static GameObject Place(Template template, Transform parent, Vector3 centre, Vector3 size,
                                        bool keepUp = true)
        {
            Bounds bounds = template.Bounds;

            // A log laid flat is longer than it is tall, so this asks which way the model is long rather
            // than assuming it, and turns that axis onto the one the target size is long along.
            var bAxis = Longest(bounds.size, keepUp);
            // Example: a log measuring 0.3 by 4 by 0.3, placed into 0.45 by 0.45 by 4 with keepUp
            // false, has its long y turned onto z. Its y scale is then 4 / 4 = 1, and its x and z
            // scales are 0.45 / 0.3 = 1.5.
            var sAxis = Longest(size, keepUp);
            Quaternion turn = Quaternion.FromToRotation(Axis(bAxis), Axis(sAxis));

            // Each of the copy's own axes is scaled by the target size along whichever axis it is turned onto.
            var scale = new Vector3();
            for (var a = 0; a < 3; a++)
            {
                Vector3 turned = turn * Axis(a);
                // Finds which parent axis this axis lands on. The turn between two basis axes is a
                // quarter turn or none, so one component is near ±1.
                var onto = Mathf.Abs(turned.x) > 0.5f ? 0 : Mathf.Abs(turned.y) > 0.5f ? 1 : 2;
                scale[a] = size[onto] / Mathf.Max(0.01f, bounds.size[a]);
            }

            GameObject copy = Object.Instantiate(template.Prefab, parent, false);
            // Switched on in case the template itself was saved inactive.
            copy.SetActive(true);
            Transform ct = copy.transform;
            ct.localRotation = turn;
            ct.localScale = scale;
            // Moves the copy so the centre of its scaled, turned bounds lands on centre.
            ct.localPosition = centre - turn * Vector3.Scale(bounds.center, scale);
            return copy;
        }

        /// <summary>
        /// With keepUp, only x and z compete, and z wins only when strictly longer, so an upright
        /// model stays upright. Otherwise ties go to x, then to y.
        /// </summary>
        private static int Longest(Vector3 size, bool keepUp)
        {
            if (keepUp)
            {
                return size.z > size.x ? 2 : 0;
            }
            if (size.x >= size.y && size.x >= size.z)
            {
                return 0;
            }
            return size.y >= size.z ? 1 : 2;
        }

        private static Vector3 Axis(int i)
        {
            switch (i)
            {
                case 1: return Vector3.up;
                case 0: return Vector3.right;
                default: return Vector3.forward;
            }
        }

        // ---------------------------------------------------------------- movement and lighting

        public static void Animate(LiveTrap trap, double sinceArmed)
        {
            // Turns the beam within its root, which already carries the trap's yaw; Touches adds
            // the same two angles.
            if (trap.Beam)
            {
                trap.Beam.localRotation = Quaternion.Euler(0f, TrapPlan.SweeperAngle(trap.Slot, sinceArmed), 0f);
            }

            if (trap.Kind == TrapKind.FireVent)
            {
                ShowVent(trap, TrapPlan.Vent(trap.Slot, sinceArmed));
            }
        }

        /// <summary>
        /// Does nothing without a fire, or when the state is already shown, so calling it every
        /// frame costs little. Idle hides the fire. Flame shows it at FlameScale, and any other
        /// state shows it at WarningScale, both multiplied by the built FireScale.
        /// </summary>
        private static void ShowVent(LiveTrap trap, VentState state)
        {
            if (!trap.Fire || trap.ShownVent == state)
            {
                return;
            }

            trap.ShownVent = state;
            trap.Fire.SetActive(state != VentState.Idle);
            trap.Fire.transform.localScale = Vector3.Scale(
                trap.FireScale, state == VentState.Flame ? FlameScale : WarningScale);
        }
    }
}
