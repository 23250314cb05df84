/* Stand-in for the engine's physics: Physics (gravity, ray, sphere and line casts), Rigidbody,
   the Collider family with world bounds, TerrainCollider, PhysicsMaterial, LayerMask and
   RaycastHit. Plain physics: bodies fall with gravity, move with their velocity and rest on solid
   colliders and the ground below them; queries are answered from collider bounds (boxes) and the
   ground's height. Written from the public engine API (not the engine's code). */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Physics settings, queries and the simulation step.</summary>
    public static partial class Physics
    {
        /// <summary>Mask of every layer but "Ignore Raycast".</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>Highest a body steps up onto a surface in one step.</summary>
        private const float StepHeight = 0.5f;

        /// <summary>Acceleration of bodies that use gravity.</summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>Whether queries hit triggers when they do not say.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>The nearest collider hit by a ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>Whether a ray hits any collider.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);

        /// <summary>The nearest collider a moving sphere touches.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>Whether any collider lies on the line from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);

        /// <summary>The nearest hit of a sphere of radius (0 for a ray) along direction, within maxDistance.</summary>
        private static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, out RaycastHit hitInfo)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            float best = maxDistance;
            bool any = false;
            foreach (Collider c in Collider.all)
            {
                if (((1 << c.gameObject.layer) & layerMask) == 0 || !c.Solid(hitTriggers)) continue;
                if (c.Cast(origin, dir, radius, best, out float distance, out Vector3 normal) && distance <= best)
                {
                    best = distance;
                    any = true;
                    hitInfo = new RaycastHit { collider = c, distance = distance, normal = normal, point = origin + dir * distance - normal * radius };
                }
            }
            return any;
        }

        /// <summary>
        /// Moves every awake, non-kinematic body: forces and gravity change its velocity, the velocity
        /// moves it, and it comes to rest on the highest solid surface under it that is not above its
        /// feet by more than a step.
        /// </summary>
        internal static void Simulate(float dt)
        {
            // The solid surfaces, boxed once per step.
            var solids = new List<(Collider collider, Bounds bounds)>();
            foreach (Collider c in Collider.all)
            {
                if (c.Solid(false)) solids.Add((c, c is TerrainCollider ? default : c.bounds));
            }
            foreach (Rigidbody body in Rigidbody.all.ToArray())
            {
                if (!Object.Alive(body) || !body.gameObject.activeInHierarchy || body.isKinematic)
                {
                    body.ClearForces();
                    continue;
                }
                Vector3 v = body.linearVelocity + body.velocityChange + body.acceleration * dt;
                if (body.useGravity) v += gravity * dt;
                body.ClearForces();

                Transform t = body.transform;
                Vector3 from = t.position, to = from + v * dt;
                float feet = body.FeetOffset();
                float ground = GroundBelow(solids, new Vector3(to.x, from.y + feet + StepHeight, to.z), body);
                if (to.y + feet < ground)
                {
                    to.y = ground - feet;
                    if (v.y < 0f) v.y = 0f;
                }
                body.linearVelocity = v;
                t.position = to;
            }
            Rigidbody.all.RemoveAll(b => b.destroyed);
            Collider.all.RemoveAll(c => c.destroyed);
        }

        /// <summary>The top of the highest surface at point's x, z that is not above point.y; -infinity when none.</summary>
        private static float GroundBelow(List<(Collider collider, Bounds bounds)> solids, Vector3 point, Rigidbody ignore)
        {
            float best = float.NegativeInfinity;
            foreach ((Collider c, Bounds b) in solids)
            {
                float top;
                if (c is TerrainCollider terrain)
                {
                    if (terrain.HeightAt == null) continue;
                    top = terrain.HeightAt(point.x, point.z);
                }
                else
                {
                    Vector3 lo = b.min, hi = b.max;
                    if (point.x < lo.x || point.x > hi.x || point.z < lo.z || point.z > hi.z) continue;
                    top = hi.y;
                }
                if (top <= point.y && top > best && !ReferenceEquals(c.attachedRigidbody, ignore)) best = top;
            }
            return best;
        }
    }

    /// <summary>How a force changes a body's velocity.</summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    /// <summary>Whether a query hits trigger colliders.</summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    /// <summary>How two materials' friction combines.</summary>
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    /// <summary>A body moved by the physics step.</summary>
    public partial class Rigidbody : Component
    {
        [NonSerialized] internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        [NonSerialized] internal Vector3 velocityChange, acceleration;

        /// <summary>Registers the body for the physics step.</summary>
        public Rigidbody() => all.Add(this);

        /// <summary>Velocity in metres per second.</summary>
        public Vector3 linearVelocity { get; set; }
        /// <summary>Mass in kilograms.</summary>
        public float mass { get; set; } = 1f;
        /// <summary>Whether gravity pulls the body.</summary>
        public bool useGravity { get; set; } = true;
        /// <summary>A kinematic body is moved only by code.</summary>
        public bool isKinematic { get; set; }
        /// <summary>The body's world position.</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>Adds a force, applied at the next physics step as mode says.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: velocityChange += force / mass; break;
                default: velocityChange += force; break;
            }
        }

        internal void ClearForces() => velocityChange = acceleration = Vector3.zero;

        /// <summary>Height of the lowest point of the body's solid colliders relative to its position (0 without colliders).</summary>
        internal float FeetOffset()
        {
            float low = float.PositiveInfinity;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.Solid(false) && ReferenceEquals(c.attachedRigidbody, this)) low = Mathf.Min(low, c.bounds.min.y);
            }
            return float.IsPositiveInfinity(low) ? 0f : low - transform.position.y;
        }
    }

    /// <summary>Base of the components physics joins together (none are simulated).</summary>
    public partial class Joint : Component { }

    /// <summary>Base of the collider shapes.</summary>
    public partial class Collider : Component
    {
        [NonSerialized] internal static readonly List<Collider> all = new List<Collider>();
        private PhysicsMaterial sharedMaterialValue;
        [NonSerialized] private bool ownMaterial;

        /// <summary>Registers the collider for physics.</summary>
        public Collider() => all.Add(this);

        /// <summary>Disabled colliders take no part in physics.</summary>
        public bool enabled { get; set; } = true;
        /// <summary>A trigger is passed through.</summary>
        public bool isTrigger { get; set; }
        /// <summary>The material, shared with other colliders.</summary>
        public PhysicsMaterial sharedMaterial { get => sharedMaterialValue; set { sharedMaterialValue = value; ownMaterial = false; } }
        /// <summary>This collider's own material: the first read makes a copy of the shared one.</summary>
        public PhysicsMaterial material
        {
            get
            {
                if (!ownMaterial)
                {
                    PhysicsMaterial shared = sharedMaterialValue;
                    sharedMaterialValue = shared ? Object.Instantiate(shared) : new PhysicsMaterial();
                    sharedMaterialValue.name = (shared ? shared.name : "Default") + " (Instance)";
                    ownMaterial = true;
                }
                return sharedMaterialValue;
            }
            set { sharedMaterialValue = value; ownMaterial = true; }
        }
        /// <summary>The body this collider moves with, if any.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        /// <summary>World-space box around the shape (empty when disabled or inactive).</summary>
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds() : default;

        /// <summary>The shape's world box.</summary>
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>Enabled, on an active object, and not a trigger unless triggers count.</summary>
        internal bool Solid(bool triggers) => !destroyed && enabled && (triggers || !isTrigger) && gameObject.activeInHierarchy;

        /// <summary>Where a sphere of radius moving along dir from origin first touches the shape; a start inside does not count.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            Bounds b = bounds;
            b.Expand(radius * 2f);
            normal = Vector3.zero;
            if (!b.Enter(origin, dir, out distance) || distance > maxDistance) return false;
            // The face hit is the one the point lies furthest out on.
            Vector3 rel = origin + dir * distance - b.center;
            int axis = 0;
            float most = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = b.extents[i] > 0f ? Mathf.Abs(rel[i]) / b.extents[i] : 1f;
                if (f > most) { most = f; axis = i; }
            }
            normal[axis] = Mathf.Sign(rel[axis]);
            return true;
        }

        /// <summary>The world box around a local box given by center and size.</summary>
        internal Bounds Box(Vector3 center, Vector3 size)
        {
            // Each world extent is the sum of the local extents' absolute projections on that axis.
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = size * 0.5f;
            return new Bounds(m.MultiplyPoint3x4(center), 2f * new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z));
        }
    }

    /// <summary>A box collider.</summary>
    public partial class BoxCollider : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Size in local space.</summary>
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => Box(center, size);
    }

    /// <summary>A sphere collider.</summary>
    public partial class SphereCollider : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Radius in local space.</summary>
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }
    }

    /// <summary>A capsule collider.</summary>
    public partial class CapsuleCollider : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Radius in local space.</summary>
        public float radius { get; set; } = 0.5f;
        /// <summary>Full height, caps included, in local space.</summary>
        public float height { get; set; } = 2f;
        /// <summary>The axis of the height: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds WorldBounds()
        {
            Vector3 size = Vector3.one * (2f * radius);
            size[direction] = Mathf.Max(height, 2f * radius);
            return Box(center, size);
        }
    }

    /// <summary>A collider shaped by a mesh (its bounds box here).</summary>
    public partial class MeshCollider : Collider
    {
        /// <summary>The mesh.</summary>
        public Mesh sharedMesh { get; set; }
        internal override Bounds WorldBounds() => sharedMesh ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds();
    }

    /// <summary>The ground: a height field whose height the game supplies.</summary>
    public partial class TerrainCollider : Collider
    {
        /// <summary>Stand-in member: the ground height at world (x, z), set by the game.</summary>
        public Func<float, float, float> HeightAt;

        internal override Bounds WorldBounds()
        {
            Vector3 p = transform.position;
            float h = HeightAt?.Invoke(p.x, p.z) ?? p.y;
            return new Bounds(new Vector3(p.x, h, p.z), Vector3.zero);
        }

        /// <summary>Marches along the path until it comes within radius of the ground, then narrows down.</summary>
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            if (HeightAt == null) return false;
            float Above(float t)
            {
                Vector3 p = origin + dir * t;
                return p.y - radius - HeightAt(p.x, p.z);
            }
            if (Above(0f) <= 0f) return false;
            float limit = Mathf.Min(maxDistance, 5000f), step = Mathf.Abs(dir.y) > 0.999f ? limit : 0.5f;
            float lo = 0f;
            for (float hi = Mathf.Min(step, limit); ; hi = Mathf.Min(hi + step, limit))
            {
                if (Above(hi) <= 0f)
                {
                    for (int i = 0; i < 30; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Above(mid) > 0f) lo = mid; else hi = mid;
                    }
                    distance = hi;
                    Vector3 p = origin + dir * hi;
                    float e = 0.1f;
                    normal = new Vector3(HeightAt(p.x - e, p.z) - HeightAt(p.x + e, p.z), 2f * e, HeightAt(p.x, p.z - e) - HeightAt(p.x, p.z + e)).normalized;
                    return true;
                }
                if (hi >= limit) return false;
                lo = hi;
            }
        }
    }

    /// <summary>Friction and bounce of a collider.</summary>
    public partial class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    /// <summary>What a cast hit.</summary>
    public partial struct RaycastHit
    {
        /// <summary>The point of contact in the world.</summary>
        public Vector3 point { get; set; }
        /// <summary>The surface normal there.</summary>
        public Vector3 normal { get; set; }
        /// <summary>Distance travelled to the contact.</summary>
        public float distance { get; set; }
        /// <summary>The collider hit.</summary>
        public Collider collider { get; internal set; }
        /// <summary>The collider's transform.</summary>
        public Transform transform => collider ? collider.transform : null;
        /// <summary>The collider's body, if any.</summary>
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    /// <summary>A set of layers as bits; layer names come from a fixed table.</summary>
    public partial struct LayerMask
    {
        private static readonly string[] layerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "character", "piece", "terrain", "item", "static_solid", "", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        /// <summary>The bits.</summary>
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        /// <summary>The layer index of a name, or -1.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(layerNames, layerName);
        /// <summary>The name of a layer index ("" when unnamed).</summary>
        /// <summary>The mask of the named layers (unknown names add nothing).</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
