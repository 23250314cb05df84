/*
 * Rebuilds an arena's placement from the numbers saved on its building table: the segment, row and
 * station counts, a center and a yaw. ToWorld and ToLocal convert points between the arena's frame
 * and the world, and Contains and InArmory use them to test world positions against the layout.
 * The lookup methods scan networked views within Radius of the center. They key arena pieces by
 * the role string in each piece's ZDO, and the stand finders read from that map.
 */
using System.Collections.Generic;
using UnityEngine;
using ValhallaGauntlet.Arena;

namespace ValhallaGauntlet.Run
{
    // An arena as stored on its table: its layout, center and facing. It converts between the arena's own coordinates and the world.
    //
    // A site is read from the table as it is now, so it's found anew each time rather than kept as a reference.
    internal sealed class ArenaSite
    {
        public readonly Vector3 Center;
        public readonly Quaternion Facing;
        public readonly ArenaLayout Layout;

        /// <summary>
        /// Yaw is in degrees about the world up axis; the arena frame has no pitch or roll.
        /// </summary>
        private ArenaSite(ArenaLayout layout, Vector3 center, float yaw)
        {
            Layout = layout;
            Center = center;
            Facing = Quaternion.Euler(0f, yaw, 0f);
        }

        // The arena around the table near this point, or null when there is none.
        public static ArenaSite Find(Vector3 near) =>
            FromTable(ArenaBuilder.FindTable(near, out _));
        public static ArenaSite FromTable(ZNetView table)
        {
            if (!table || !table.IsValid()) return null;
            var zdo = table.GetZDO();
            // A table with no geometry isn't one of ours to build around.
            if (zdo.GetInt(ArenaPieces.SegmentsKey) == 0) return null;
            return new ArenaSite(
                new ArenaLayout(
                    zdo.GetInt(ArenaPieces.SegmentsKey),
                    zdo.GetInt(ArenaPieces.RowsKey),
                    zdo.GetInt(ArenaPieces.StationsKey)
                ),
                zdo.GetVec3(ArenaPieces.CenterKey, table.transform.position),
                zdo.GetFloat(ArenaPieces.YawKey)
            );
        }

        // From the arena's own coordinates to the world and back.
        public Vector3 ToWorld(Vector3 local) => Center + Facing * local;
        /// <summary>
        /// Undoes ToWorld: subtract the center, then rotate by the inverse facing.
        /// </summary>
        public Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(Facing) * (world - Center);
        /// <summary>
        /// The direction is given in arena coordinates and turned into a world rotation that stays
        /// upright.
        /// </summary>
        public Quaternion Rotation(Vector3 localDirection) => Quaternion.LookRotation(Facing * localDirection, Vector3.up);

        // Inside the arena's footprint, or within `margin` of it.
        public bool Contains(Vector3 world, float margin = 0f)
        {
            var local = ToLocal(world);
            if (Layout.Covers(local)) return true;
            if (margin <= 0f) return false;
            // Pull the point `margin` closer to the center and check it again.
            float distance = new Vector2(local.x, local.z).magnitude;
            // Only the horizontal distance is used. For a point 10 units from the center with a
            // margin of 2, the point is scaled by 0.8 to 8 units and tested again. Points within
            // the margin of the center pass outright, which also keeps the division away from
            // zero.
            return distance <= margin || Layout.Covers(local * ((distance - margin) / distance));
        }

        public bool InArmory(Vector3 world) => Layout.InArmory(ToLocal(world));

        // How much of the world around the table can hold the arena: a generous upper bound.
        public float Radius => Layout.Footprint + 5f;

        // Every arena piece around the table, by its role.
        public Dictionary<string, ZNetView> FindRoles()
        {
            var roles = new Dictionary<string, ZNetView>();
            // Walks every view within Radius of the center, so the whole map is rebuilt on each
            // call.
            foreach (var view in ArenaBuilder.Within(Center, Radius))
            {
                if (!ArenaPieces.IsArena(view)) continue;
                string role = view.GetZDO().GetString(ArenaPieces.RoleKey, "");
                if (string.IsNullOrEmpty(role)) continue;
                // Two pieces with the same role leave only the later one in the map.
                roles[role] = view;
            }
            return roles;
        }

        public ZNetView FindTable() => Find("table");

        public ArmorStand FindArmorStand(Dictionary<string, ZNetView> roles, int station)
        {
            // Armor stands are keyed as "armor:<station>", and item stands as
            // "item:<station>:<slot>" below.
            if (!roles.TryGetValue($"armor:{station}", out var view) || !view)
                return null;
            return view.GetComponent<ArmorStand>();
        }

        public ItemStand FindItemStand(Dictionary<string, ZNetView> roles, int station, int slot)
        {
            if (!roles.TryGetValue($"item:{station}:{slot}", out var view) || !view)
                return null;
            // Looks in children too, since the stand's component may sit below the networked
            // object.
            return view.GetComponentInChildren<ItemStand>();
        }

        // The arena door near the gate's front.
        public Door FindGate()
        {
            // Searches within 6 units of the gate front in world space and returns the first arena
            // door found.
            foreach (var view in ArenaBuilder.Within(ToWorld(Layout.GateFront), 6f))
            {
                if (!ArenaPieces.IsArena(view)) continue;
                var door = view.GetComponent<Door>();
                if (door) return door;
            }
            return null;
        }

        private ZNetView Find(string role)
        {
            // Builds the full role map just to read one entry; a missing role yields null.
            FindRoles().TryGetValue(role, out var view);
            return view;
        }
    }
}
