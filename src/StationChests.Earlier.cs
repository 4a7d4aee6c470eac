using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    // Storage chests standing against a station feed it ore and fuel and take its bars.
    // The chest's SIDE names what it serves, not where it stands: a chest counts as long as it
    // leans against the matching wall of the station.
    internal static class StationChests
    {
        /// <summary>
        /// Door shares index 0 with Ore, so on a combined station the door chest sits in the Ore
        /// slot and Describe, StoreProduct and Tick reach it through that index.
        /// </summary>
        internal enum Side { Ore, Fuel, Bars, Door = 0 }
        /// <summary>
        /// Dropping the set makes the next ChestPrefabs call rebuild it from the config.
        /// </summary>
        internal static void ResetChests() { _chestPrefabs = null; }

        internal static void Clear()
        {
            Cache.Clear();
            Known.Clear();
        }

        const float Gap = 0.04f;
        const float SnapRange = 1.6f;
        const float FindRange = 7.0f;
        const float CacheSeconds = 1.0f;
        static HashSet<int> _chestPrefabs;
        static int _pieceMask;
        static int _groundMask;

        // One combined side on an unhandled station, three on a handled one.
        static bool Combined(Smelter smelter) { return !SmelterState.IsHandled(smelter); }
        static int Sides(Smelter smelter) { return Combined(smelter) ? 1 : 3; }

        // The chest prefabs named in the config, as stable hashes.
        static HashSet<int> ChestPrefabs()
        {
            // Built once and kept until ResetChests, so later config edits take effect only after
            // a reset.
            if (_chestPrefabs != null) return _chestPrefabs;
            _chestPrefabs = new HashSet<int>();
            // Names may be split by comma, semicolon or space. An empty or missing setting gives
            // an empty set, and then no piece counts as a chest.
            foreach (string name in (ModConfig.Chests.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                _chestPrefabs.Add(name.Trim().GetStableHashCode());
            return _chestPrefabs;
        }

        static bool IsChestPrefab(string name)
        {
            return !string.IsNullOrEmpty(name) && ChestPrefabs().Contains(name.GetStableHashCode());
        }

        // Footprint in local space from the actual part geometry (so it holds on
        // non-uniform station scales) plus the outward heading of each slot.
        sealed class Shape
        {
            internal Vector3 Center;     // mean footprint centre
            internal Vector3 Half;       // footprint extents along the local axes
            internal Vector3 Front;      // outward heading of the output point (nose)
            internal Vector3 Right;      // sideways heading
            internal Vector3 Door;       // outward heading of the station's door
        }

        static readonly Dictionary<int, Shape> Shapes = new Dictionary<int, Shape>();
        static readonly Dictionary<int, Vector3> ChestSizes = new Dictionary<int, Vector3>();
        static readonly Dictionary<Smelter, Found> Cache = new Dictionary<Smelter, Found>();
        static readonly HashSet<Smelter> Known = new HashSet<Smelter>();
        static readonly List<Smelter> Stale = new List<Smelter>();
        /// <summary>
        /// These buffers are shared by every query. Any overlaps or hits beyond their length are
        /// simply not seen.
        /// </summary>
        static readonly Collider[] Hits = new Collider[64];
        static readonly RaycastHit[] GroundHits = new RaycastHit[16];
        static readonly Collider[] ChestHits = new Collider[64];

        internal static void Remember(Smelter smelter) { Known.Add(smelter); }

        /// <summary>
        /// The footprint of the solid colliders, expressed in the root's local space. If no
        /// collider qualifies, the result is a zero-size box at the origin.
        /// </summary>
        static Bounds LocalBounds(Transform root)
        {
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            bool any = false;
            Bounds bounds = new Bounds();
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                // Triggers, disabled colliders and non-solid decoration are left out, so only
                // parts that block the chest count.
                if (collider.isTrigger || !collider.enabled || collider.gameObject.layer == nonsolid) continue;
                Bounds local;
                switch (collider)
                {
                    case BoxCollider b: local = new Bounds(b.center, b.size); break;
                    case MeshCollider m when m.sharedMesh != null: local = m.sharedMesh.bounds; break;
                    case SphereCollider s: local = new Bounds(s.center, Vector3.one * s.radius * 2f); break;
                    case CapsuleCollider c: local = new Bounds(c.center, new Vector3(c.radius * 2f, c.height, c.radius * 2f)); break;
                    default: continue;
                }
                Vector3 min = local.min, max = local.max;
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, which walks all 8 corners.
                // Each collider's own rotation and scale are therefore enclosed.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                    Vector3 p = root.InverseTransformPoint(collider.transform.TransformPoint(corner));
                    // The box is started at the first corner rather than at the origin, so the
                    // origin is not pulled into it.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        static Shape ShapeOf(Smelter smelter, ZDO zdo) { return ShapeOf(smelter, zdo.GetPrefab()); }

        /// <summary>
        /// Shapes are cached per prefab key, so the first instance's geometry stands for every
        /// station of that prefab.
        /// </summary>
        static Shape ShapeOf(Smelter smelter, int key)
        {
            if (Shapes.TryGetValue(key, out Shape shape)) return shape;
            Transform t = smelter.transform;
            Bounds bounds = LocalBounds(t);

            // The output point's bearing, snapped to the nearest side, is the nose, and the
            // sideways heading is taken from it.
            Vector3 output = smelter.m_outputPoint != null
                ? t.InverseTransformPoint(smelter.m_outputPoint.position) : Vector3.forward;
            // An output point at local (0.2, 0, 1.5) with the centre at the origin snaps to (0, 0,
            // 1).
            Vector3 front = NearestSide(output - bounds.center);

            // The door is the "Add Ore" switch's own bearing, or the nose when there is none.
            Vector3 door = smelter.m_addOreSwitch != null
                ? NearestSide(t.InverseTransformPoint(smelter.m_addOreSwitch.transform.position) - bounds.center)
                : front;

            // Center drops its height because the slot height comes from GroundAt instead.
            shape = new Shape
            {
                Center = new Vector3(bounds.center.x, 0f, bounds.center.z),
                Half = bounds.extents,
                Front = front,
                Right = Vector3.Cross(Vector3.up, -front),
                Door = door
            };
            Shapes[key] = shape;
            return shape;
        }

        // True when this station is mirrored along z, otherwise it is mirrored along x.
        internal static bool MirrorAlongZ(Smelter smelter, int prefabKey)
        {
            // The mirror runs across the nose so the nose stays in place while the ore and fuel
            // sides trade places.
            return Mathf.Abs(ShapeOf(smelter, prefabKey).Front.x) > 0.5f;
        }

        // The horizontal side (of four) a direction points toward.
        static Vector3 NearestSide(Vector3 toward)
        {
            // Ties go to x, and Mathf.Sign(0) is +1, so a direction of zero gives (1, 0, 0).
            return Mathf.Abs(toward.x) >= Mathf.Abs(toward.z)
                ? new Vector3(Mathf.Sign(toward.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(toward.z));
        }

        // The outward heading of the chest serving a side: the door on a combined station,
        // otherwise ore and fuel to either side and bars at the front.
        static Vector3 Axis(Smelter smelter, Shape shape, Side side)
        {
            return Axis(Combined(smelter), shape, side);
        }
        static Vector3 Axis(bool combined, Shape shape, Side side)
        {
            // A combined station has a single slot, and every side resolves to the door.
            if (combined) return shape.Door;
            switch (side)
            {
                case Side.Ore: return -shape.Right;
                case Side.Fuel: return shape.Right;
                default: return shape.Front;
            }
        }

        // How far out from the middle an outward heading reaches, given the footprint's
        // extents.
        static float HalfAlong(Shape shape, Vector3 axis)
        {
            // With Half (1.2, _, 0.8), the heading (0, 0, 1) reaches 0.8 and (1, 0, 0) reaches
            // 1.2.
            return Mathf.Abs(axis.x) * shape.Half.x + Mathf.Abs(axis.z) * shape.Half.z;
        }

        static Vector3 ChestSize(GameObject chest, int key)
        {
            if (!ChestSizes.TryGetValue(key, out Vector3 size))
            {
                size = LocalBounds(chest.transform).size;
                ChestSizes[key] = size;
            }
            return size;
        }

        static void SlotPose(Smelter smelter, Shape shape, Side side, float chestDepth,
            out Vector3 position, out Quaternion rotation)
        {
            Vector3 axis = Axis(smelter, shape, side);
            // With a reach of 0.8 and a chest depth of 1.0, the chest centre lands 0.8 + 0.5 +
            // 0.04 = 1.34 out from the centre.
            Vector3 local = shape.Center + axis * (HalfAlong(shape, axis) + chestDepth / 2f + Gap);
            Transform t = smelter.transform;
            position = t.TransformPoint(new Vector3(local.x, 0f, local.z));
            position.y = GroundAt(smelter, position);
            Vector3 forward = t.TransformDirection(axis);
            // The height is dropped so the chest stays upright even when the station is tilted.
            forward.y = 0f;
            rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        // The highest floor under a point, leaving out the station itself and chests; the ray
        // is dropped from a metre above the point.
        static float GroundAt(Smelter smelter, Vector3 at)
        {
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The ray runs from 1 m above the point to 2 m below it, so only floors in that band
            // are found.
            int count = Physics.RaycastNonAlloc(
                at + Vector3.up * 1.0f, Vector3.down, GroundHits, 3f, _groundMask, QueryTriggerInteraction.Ignore);
            float floor = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                Collider co = GroundHits[i].collider;
                if (co == null || co.transform.IsChildOf(smelter.transform)) continue;
                if (co.GetComponentInParent<Container>() != null) continue; // a chest or cart sits on top
                floor = Mathf.Max(floor, GroundHits[i].point.y);
            }
            // When no floor is hit, the point keeps its own height.
            return floor > float.MinValue ? floor : at.y;
        }

        internal static bool TrySlot(Smelter smelter, Side side, GameObject chestPrefab,
            out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null || chestPrefab == null) return false;
            float depth = ChestSize(chestPrefab, chestPrefab.name.GetStableHashCode()).z;
            SlotPose(smelter, ShapeOf(smelter, zdo), side, depth, out position, out rotation);
            return true;
        }

        sealed class Found { internal float Time; internal readonly Container[] Chests = new Container[4]; }

        // The nearest standing chest serving each side, looked up again at most once a second.
        // A chest close to two sides counts toward the nearer.
        internal static Container Attached(Smelter smelter, Side side)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null) return null;
            // A time of -100 forces a lookup on the very first call.
            if (!Cache.TryGetValue(smelter, out Found found)) { found = new Found { Time = -100f }; Cache[smelter] = found; }
            if (Time.time - found.Time > CacheSeconds)
            {
                found.Time = Time.time;
                Find(smelter, zdo, found.Chests);
            }
            Container chest = found.Chests[(int)side];
            // A chest gone since the last lookup is filtered out here, up to a second before the
            // next Find.
            return chest != null && chest.m_nview != null && chest.m_nview.IsValid() ? chest : null;
        }

        static void Find(Smelter smelter, ZDO zdo, Container[] into)
        {
            // Cleared first so a chest that has since moved away does not linger in a slot.
            Array.Clear(into, 0, into.Length);
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            Shape shape = ShapeOf(smelter, zdo);
            Transform smelterTransform = smelter.transform;
            float[] distance = { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
            int sides = Sides(smelter);
            Vector3 middle = smelterTransform.TransformPoint(shape.Center);
            // The search reaches 2.5 m beyond the widest half extent.
            float radius = Mathf.Max(shape.Half.x, shape.Half.z) + 2.5f;
            int count = Physics.OverlapSphereNonAlloc(middle, radius, Hits, _pieceMask);
            for (int i = 0; i < count; i++)
            {
                Container chest = Hits[i] != null ? Hits[i].GetComponentInParent<Container>() : null;
                ZDO chestZdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid()
                    ? chest.m_nview.GetZDO() : null;
                if (chestZdo == null || !ChestPrefabs().Contains(chestZdo.GetPrefab())) continue;
                Vector3 offset = smelterTransform.InverseTransformPoint(chest.transform.position) - shape.Center;
                // A chest more than 1.5 local units above or below the station base is skipped.
                if (Mathf.Abs(offset.y) > 1.5f) continue;
                // A combined station checks only index 0, its door.
                for (int side = 0; side < sides; side++)
                {
                    Vector3 axis = Axis(smelter, shape, (Side)side);
                    Vector3 across = Vector3.Cross(Vector3.up, axis);
                    // A chest may sit from 0.3 inside the wall to SnapRange outside it, and no
                    // more than 0.2 past the wall's half width to the side. For Half (1.2, _,
                    // 0.8), front (0, 0, 1) and a chest at local (0.5, _, 1.5): along = 0.7,
                    // sideways = 0.5, score = 1.2.
                    float along = Vector3.Dot(offset, axis) - HalfAlong(shape, axis);
                    float sideways = Mathf.Abs(Vector3.Dot(offset, across));
                    if (along < -0.3f || along > SnapRange) continue;
                    if (sideways > HalfAlong(shape, across) + 0.2f) continue;
                    float score = along + sideways;
                    if (score >= distance[side]) continue;
                    distance[side] = score;
                    into[side] = chest;
                }
            }
        }

        // What the info panel should say about the stations: one combined row for ore and
        // fuel together, or a row each when the chests are apart.
        internal static string Describe(Smelter smelter)
        {
            string chests = Translations.Text("$jalvator_sw_chests");
            if (Combined(smelter))
                return (Attached(smelter, Side.Ore) != null ? Yes : No) + chests;
            string text = chests;
            for (int side = 0; side < 3; side++)
                text += (side == 0 ? ": " : ", ")
                    + (Attached(smelter, (Side)side) != null ? Yes : No)
                    + Translations.Text(side == 0 ? "$jalvator_sw_roleore" : side == 1 ? "$jalvator_sw_rolefuel" : "$jalvator_sw_rolebars");
            return text;
        }

        /// <summary>
        /// These are TextMeshPro rich-text tags, and the trailing space separates the mark from its
        /// label.
        /// </summary>
        const string Yes = "<voffset=0.1em><size=35%><color=#7FD86A>✔</color></size></voffset> ";
        const string No = "<voffset=0.1em><size=35%><color=#E0605A>✖</color></size></voffset> ";

        const float StationSnapRange = 2.2f;
        const float TurnCost = 0.6f; // a quarter-turn costs this much distance, so straight-on wins near-ties

        static bool Occupied(Vector3 position)
        {
            foreach (Smelter smelter in Known)
            {
                if (smelter == null) continue;
                Vector3 d = smelter.transform.position - position;
                d.y = 0f;
                // 1.44 is 1.2 squared, so no other station may stand within 1.2 m horizontally.
                if (d.sqrMagnitude < 1.44f) return true;
            }
            return false;
        }

        // Chests currently serving an ore/bar side are taken by that station, so they are no
        // snap targets for another one.
        static bool FeedsOreOrTakesBars(Container chest)
        {
            foreach (Smelter smelter in Known)
            {
                // Combined stations are skipped, so a chest used only by a combined station stays
                // a snap target.
                if (smelter == null || SmelterState.Zdo(smelter) == null || Combined(smelter)) continue;
                if (Attached(smelter, Side.Ore) == chest || Attached(smelter, Side.Bars) == chest) return true;
            }
            return false;
        }

        // A held station snaps to stand squarely against a nearby chest; turning it by a
        // quarter turn away from the held rotation adds to the distance it is judged by.
        static void SnapStation(GameObject ghost, Piece piece, Smelter prefab)
        {
            int key = piece.gameObject.name.GetStableHashCode();
            bool handled = SmelterState.IsHandledPrefab(key);
            // Only handled stations and chest-only prefabs snap, and only those that take ore.
            if (!handled && !SmelterState.IsChestOnlyPrefab(key)) return;
            if (prefab.m_maxOre <= 0) return;
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");

            // An unhandled station lines up its door and skips chests that a handled station
            // already feeds from or fills with bars.
            bool beside = !handled;
            Shape shape = ShapeOf(prefab, key);
            Vector3 held = ghost.transform.position;
            // A negative preview scale mirrors the centre and heading offsets so the snapped spot
            // matches the mirrored footprint.
            Vector3 flip = new Vector3(ghost.transform.localScale.x < 0f ? -1f : 1f, 1f,
                ghost.transform.localScale.z < 0f ? -1f : 1f);
            float turn = ghost.transform.eulerAngles.y;
            // Only a candidate scoring under StationSnapRange, turn cost included, can win.
            float best = StationSnapRange;
            Vector3 position = default;
            Quaternion rotation = default;
            bool any = false;
            int count = Physics.OverlapSphereNonAlloc(held, StationSnapRange
                + Mathf.Max(shape.Half.x, shape.Half.z) + 1f, ChestHits, _pieceMask);
            for (int i = 0; i < count; i++)
            {
                Container chest = ChestHits[i] != null ? ChestHits[i].GetComponentInParent<Container>() : null;
                ZDO chestZdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid()
                    ? chest.m_nview.GetZDO() : null;
                if (chestZdo == null || !ChestPrefabs().Contains(chestZdo.GetPrefab())
                    || ghost.transform.IsChildOf(chest.transform)) continue;
                if (beside && FeedsOreOrTakesBars(chest)) continue;
                Transform t = chest.transform;
                float chestTurn = t.eulerAngles.y;
                Vector3 chestSize = ChestSize(chest.gameObject, chestZdo.GetPrefab());
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    float stand = chestTurn + quarter * 90f;
                    // For a chest at 30° and the preview held at 200°, the stands are 210° (cost
                    // 0), 120° (0.6), 30° (1.2) and 300° (0.6).
                    float turnCost = TurnCost * Mathf.Round(Mathf.Abs(Mathf.DeltaAngle(stand, turn)) / 90f);
                    Quaternion whole = Quaternion.Euler(0f, stand, 0f);
                    var center = whole * new Vector3(flip.x * shape.Center.x, 0f, flip.z * shape.Center.z);
                    int sides = beside ? 1 : 3;
                    for (int side = 0; side < sides; side++)
                    {
                        Vector3 axis = Axis(beside, shape, (Side)side);
                        Vector3 local = whole * new Vector3(flip.x * axis.x, 0f, flip.z * axis.z);
                        // The chest's thickness along the heading is its width when the heading
                        // runs along the chest's right axis, and its depth when it runs along its
                        // forward axis.
                        float depth = Mathf.Abs(Vector3.Dot(local, t.right)) * chestSize.x
                            + Mathf.Abs(Vector3.Dot(local, t.forward)) * chestSize.z;
                        // The station's origin is placed so the chosen wall faces the chest with
                        // Gap between them.
                        Vector3 p = t.position - local * (HalfAlong(shape, axis) + depth / 2f + Gap) - center;
                        // The station stands at the chest's height.
                        p.y = t.position.y;
                        Vector3 d = p - held;
                        d.y = 0f;
                        float score = d.magnitude + turnCost;
                        if (score >= best) continue;
                        if (Mathf.Abs(p.y - held.y) >= 2f) continue;
                        if (Occupied(p)) continue;
                        best = score;
                        position = p;
                        rotation = whole;
                        any = true;
                    }
                }
            }
            // With no winner, the preview keeps the game's own placement.
            if (any) ghost.transform.SetPositionAndRotation(position, rotation);
        }

        internal static void SnapGhost(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            Piece piece = player.GetSelectedPiece();
            if (ghost == null || !ghost.activeSelf || piece == null) return;

            if (!IsChestPrefab(piece.gameObject.name))
            {
                Smelter station = piece.GetComponent<Smelter>();
                if (station != null) SnapStation(ghost, piece, station);
                return;
            }
            // With no known stations, a chest has nothing to snap to.
            if (Known.Count == 0) return;

            Vector3 held = ghost.transform.position;
            float best = SnapRange;
            Vector3 position = default;
            Quaternion rotation = default;
            bool any = false;
            // Gone stations are only collected during the loop and removed afterwards, because
            // removing from the HashSet while enumerating it throws.
            Stale.Clear();
            foreach (Smelter smelter in Known)
            {
                ZDO zdo = SmelterState.Zdo(smelter);
                if (zdo == null) { Stale.Add(smelter); continue; } // Valheim removed it
                // Only stations within 7 m of the held chest are snap targets.
                if ((smelter.transform.position - held).sqrMagnitude > 7f * 7f) continue;
                if (!SmelterState.TakesChests(smelter)) continue;
                Shape shape = ShapeOf(smelter, zdo);
                float chestDepth = ChestSize(piece.gameObject, piece.gameObject.name.GetStableHashCode()).z;
                int sides = Sides(smelter);
                for (int side = 0; side < sides; side++)
                {
                    // Taken slots are skipped so a held chest snaps only into a free one.
                    if (Attached(smelter, (Side)side) != null) continue;
                    SlotPose(smelter, shape, (Side)side, chestDepth, out Vector3 p, out Quaternion r);
                    Vector3 d = p - held;
                    d.y = 0f;
                    if (d.magnitude >= best) continue;
                    if (Mathf.Abs(p.y - held.y) >= 2f) continue;
                    best = d.magnitude;
                    position = p;
                    rotation = r;
                    any = true;
                }
            }
            foreach (Smelter gone in Stale) { Known.Remove(gone); Cache.Remove(gone); }
            if (any) ghost.transform.SetPositionAndRotation(position, rotation);
        }

        // --- Automatic feeding -------------------------

        internal static bool StoreProduct(Smelter smelter, string barPrefab, int stack)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(barPrefab) : null;
            if (go == null) return false;
            // A handled station stores bars only in its bar chest. A missing or full chest gives
            // false.
            if (!Combined(smelter)) return Store(Writable(smelter, Side.Bars), go, stack);
            // The whole stack goes into the first chest that can take all of it.
            for (int side = 0; side < Sides(smelter); side++)
                if (Store(Writable(smelter, (Side)side), go, stack)) return true;
            return false;
        }

        static bool Store(Container chest, GameObject go, int stack)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            // CanAddItem is checked first, so a stack that does not fit whole is left out entirely
            // rather than split.
            return inventory != null && inventory.CanAddItem(go, stack) && inventory.AddItem(go, stack);
        }

        internal static void Tick(Smelter smelter, ZDO zdo)
        {
            // A combined station takes ore and fuel from its door chest and never moves bars.
            if (Combined(smelter))
            {
                for (int side = 0; side < Sides(smelter); side++)
                {
                    Container chest = Writable(smelter, (Side)side);
                    if (chest == null) continue;
                    FeedOre(smelter, zdo, chest);
                    FeedFuel(smelter, chest);
                }
                return;
            }
            // Ore and fuel are fed only under auto start, but held bars move out regardless.
            if (SmelterState.AutoStart(zdo))
            {
                FeedOre(smelter, zdo, Writable(smelter, Side.Ore));
                FeedFuel(smelter, Writable(smelter, Side.Fuel));
            }
            MoveKeptBars(zdo, smelter);
        }

        // The free space counts the queue and the bars the station still holds.
        static void FeedOre(Smelter smelter, ZDO zdo, Container chest)
        {
            // Max 10, queue 4 and 3 held bars leave space for 3.
            int space = smelter.m_maxOre - smelter.GetQueueSize() - StationCells.Bars(zdo);
            if (space <= 0 || chest == null) return;
            Inventory inventory = chest.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItemsInGridOrder();
            foreach (ItemDrop.ItemData item in items)
            {
                if (space <= 0) return;
                GameObject prefab = item.m_dropPrefab != null ? item.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(item.m_shared);
                string name = prefab != null ? prefab.name : null;
                if (name == null || !smelter.IsItemAllowed(name)) continue;
                int amount = Mathf.Min(space, item.m_stack);
                bool cheated = item.m_cheated;
                int accepted = 0;
                // One ore goes in per call. A queue that does not grow means it was refused, and
                // no more are tried.
                for (int i = 0; i < amount; i++)
                {
                    int before = smelter.GetQueueSize();
                    smelter.RPC_AddOre(0L, name, cheated); // guarded by the game; cheated state is preserved
                    if (smelter.GetQueueSize() <= before) break; // station upgraded away or queue capped
                    accepted++;
                }
                if (accepted > 0) inventory.RemoveItem(item, accepted); // remove exactly what was accepted
                if (accepted < amount) return; // the station is full now, nothing more can be given
                space -= accepted;
            }
        }

        // Top up until the fuel reaches the station's maximum.
        static void FeedFuel(Smelter smelter, Container chest)
        {
            if (chest == null || smelter.m_fuelItem == null || smelter.m_maxFuel <= 0) return;
            float fuel = smelter.GetFuel();
            float cap = smelter.m_maxFuel - 1;
            // Max 20 and fuel 12.5 give a cap of 19 and a need of floor(6.5) + 1 = 7, ending at
            // 19.5. At fuel 19.5 the need is 0.
            int need = fuel > cap ? 0 : Mathf.FloorToInt(cap - fuel) + 1;
            if (need <= 0) return;
            Inventory inventory = chest.GetInventory();
            // Fuel is counted by shared name, across every matching stack in the chest.
            string name = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            int have = inventory.CountItems(name);
            int count = Mathf.Min(need, have);
            if (count <= 0) return;
            int added = 0;
            for (int i = 0; i < count; i++)
            {
                float before = smelter.GetFuel();
                smelter.RPC_AddFuel(0L); // guarded by the game; keeps vanilla behaviour
                if (smelter.GetFuel() <= before) break; // smelter full or upgraded away mid-loop
                added++;
            }
            if (added > 0) inventory.RemoveItem(name, added);
        }

        // Bars the station holds go into the bar chest.
        static void MoveKeptBars(ZDO zdo, Smelter smelter)
        {
            // Nothing held means no chest is looked up or claimed.
            if (StationCells.Bars(zdo) == 0) return;
            Container chest = Writable(smelter, Side.Bars);
            if (chest == null) return;
            StationCells.MoveBarsInto(zdo, chest.GetInventory());
        }

        // Only touch a chest nobody is using and that we own; claim it otherwise and try
        // again later.
        static Container Writable(Smelter smelter, Side side)
        {
            Container chest = Attached(smelter, side);
            if (chest == null || chest.IsInUse()) return null;
            if (!chest.m_nview.IsOwner())
            {
                // Claiming only asks for ownership. The chest is used on a later tick once
                // ownership has arrived.
                chest.m_nview.ClaimOwnership();
                return null;
            }
            chest.Load(); // make sure the contents are loaded before feeding
            return chest;
        }
    }
}
