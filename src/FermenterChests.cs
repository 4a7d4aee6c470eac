/*
 * Finds and works the chests around a fermenter: one centred on its lid feeds it, and one on the
 * ground in front of it, or one right under it, takes the finished product. The fermenter's shape
 * is measured once, from the colliders of the first fermenter passed to Lid, and kept in static
 * fields shared by every fermenter until Reset clears the flag. Tick, Hover and ServesFermenter
 * all find their chests through Attached. While a chest is being placed, Places and Offer hand the
 * free spots to SlotMarkers, and SnapFermenter stacks the ghost on a chest that no fermenter uses.
 */
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    /// <summary>
    /// Chests on a fermenter: one on top of it for the ingredients, one in front of it for the finished product.
    /// </summary>
    internal static class FermenterChests
    {
        /// <summary>
        /// Counted as a chest on top of the chests StationChests accepts; BarrelHash is taken from
        /// this name.
        /// </summary>
        internal const string Barrel = "piece_chest_barrel";

        // The fermenter's measured shape, taken once from the first one seen.
        private static bool _measured;
        private static Vector3 _lid;            // The top of the fermenter in its local space.
        private static float _halfWidth;        // Half its smaller horizontal span.
        private static float _front;            // The fermenter's local z of its front face, the tap left out.

        private const float Gap = 0.04f;               // From the front face to a chest's back.
        private const float FermenterSnapRange = 1.6f; // Search reach around a fermenter, and how far a ghost snaps onto a chest.

        /// <summary>
        /// Rich-text marks put before each role in the hover line, Yes when that chest is attached
        /// and No when it is not.
        /// </summary>
        private const string Yes = "<voffset=0.1em><size=35%><color=#7FD86A>✔</color></size></voffset> ";
        private const string No = "<voffset=0.1em><size=35%><color=#E0605A>✖</color></size></voffset> ";

        /// <summary>
        /// Compares a ZDO prefab hash against the barrel and the chests StationChests accepts.
        /// </summary>
        internal static bool IsChest(int prefab)
        {
            return prefab == BarrelHash || StationChests.IsChestPrefab(prefab);
        }

        /// <summary>
        /// The same test for a prefab name.
        /// </summary>
        internal static bool IsChest(string name)
        {
            return name == Barrel || StationChests.IsChestPrefab(name);
        }

        /// <summary>
        /// Returns the lid point in fermenter-local space. Only the first call measures, using the
        /// fermenter it is given, and it also fills _halfWidth and _front; later calls return the
        /// cached point for any fermenter until Reset.
        /// </summary>
        private static Vector3 Lid(Fermenter fermenter)
        {
            if (!_measured)
            {
                _measured = true;
                Transform root = fermenter.transform;
                // Colliders on this layer are skipped along with triggers and disabled ones, so
                // only the solid body is measured.
                int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
                Bounds lid = new Bounds();
                bool found = false;
                // Starts below any real value so the first counted corner sets it; if every solid
                // corner belongs to the tap, it stays here and the fallback is used.
                float front = float.MinValue;
                Transform tap = fermenter.m_tapSwitch != null ? fermenter.m_tapSwitch.transform : null; // The tap; it does not count toward the front face.
                foreach (Collider collider in fermenter.GetComponentsInChildren<Collider>(true))
                {
                    if (collider == null || collider.isTrigger || !collider.enabled || collider.gameObject.layer == nonsolid)
                    {
                        continue;
                    }

                    // Bounds in the collider's own space: a box from its centre and size, a mesh
                    // from its shared mesh, and any other collider shrunk to one point at the
                    // centre of its world bounds.
                    Bounds local = collider is BoxCollider box ? new Bounds(box.center, box.size) : collider is MeshCollider mesh && mesh.sharedMesh != null ? mesh.sharedMesh.bounds : new Bounds(collider.transform.InverseTransformPoint(collider.bounds.center), Vector3.zero);
                    bool onTap = tap != null && collider.transform.IsChildOf(tap);
                    // Each corner index picks min or max per axis by its bits: bit 0 picks x, bit
                    // 1 picks y and bit 2 picks z, so corner 5 (binary 101) is max x, min y, max
                    // z.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = new Vector3((corner & 1) == 0 ? local.min.x : local.max.x, (corner & 2) == 0 ? local.min.y : local.max.y, (corner & 4) == 0 ? local.min.z : local.max.z);
                        // From collider space to world and then into the fermenter's space, so
                        // rotated or scaled children line up.
                        Vector3 inFermenter = root.InverseTransformPoint(collider.transform.TransformPoint(point));
                        // Tap corners still widen the lid bounds, but they do not push the front
                        // face forward.
                        if (!onTap)
                        {
                            front = Mathf.Max(front, inFermenter.z);
                        }

                        // The first corner seeds the bounds, because a default Bounds sits at the
                        // origin and would pull the origin in.
                        if (!found)
                        {
                            lid = new Bounds(inFermenter, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            lid.Encapsulate(inFermenter);
                        }
                    }
                }

                // Only the top height is kept, centred on the fermenter's axis; the numbers are
                // the fallbacks used when no solid collider was found.
                _lid = found ? new Vector3(0f, lid.max.y, 0f) : new Vector3(0f, 2.2f, 0f);
                // Half the smaller of the x and z extents, at least 0.5: extents of 0.9 and 0.7
                // give 0.7, and extents of 0.3 give 0.5.
                _halfWidth = found ? Mathf.Max(0.5f, Mathf.Min(lid.extents.x, lid.extents.z)) : 0.8f;
                _front = front > float.MinValue ? front : 0.73f;
            }

            return _lid;
        }

        /// <summary>
        /// Makes the next Lid call measure again; the old values stay until that call.
        /// </summary>
        internal static void Reset()
        {
            _measured = false;
        }

        /// <summary>
        /// Returns the chest that serves as the top chest (top true) or the front chest, picking
        /// the one with the lowest placement error, or null when none fits.
        /// </summary>
        internal static Container Attached(Fermenter fermenter, bool top)
        {
            if (fermenter == null || fermenter.m_nview == null || !fermenter.m_nview.IsValid())
            {
                return null;
            }

            Transform root = fermenter.transform;
            Vector3 lid = Lid(fermenter);
            // A sphere at half the lid height, with a radius of that height plus the snap range,
            // covers the lid and the ground in front. A lid at 2.2 gives a centre 1.1 up and a
            // radius of 2.7.
            int count = StationChests.OverlapPieces(root.position + Vector3.up * (lid.y / 2f), lid.y / 2f + FermenterSnapRange, out Collider[] hits);
            Container best = null;
            float bestError = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Container chest = hits[i] != null ? hits[i].GetComponentInParent<Container>() : null;
                ZDO zdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid() ? chest.m_nview.GetZDO() : null;
                // The current best is skipped when another of its colliders is hit, so it is not
                // scored twice.
                if (zdo == null || chest == best || !IsChest(zdo.GetPrefab()))
                {
                    continue;
                }

                Transform t = chest.transform;
                // The yaw difference is folded into 0–90, so the chest must sit within 15° of a
                // quarter turn: 100° folds to 10 and passes, while 45° fails.
                float turn = Mathf.Abs(Mathf.DeltaAngle(t.eulerAngles.y, root.eulerAngles.y)) % 90f;
                if (Mathf.Min(turn, 90f - turn) > StationChests.PlaceTurn)
                {
                    continue;
                }

                // The chest's position in the fermenter's space; across is its horizontal distance
                // from the fermenter's axis.
                Vector3 inFermenter = root.InverseTransformPoint(t.position);
                float across = new Vector2(inFermenter.x, inFermenter.z).magnitude;
                float error;
                if (top)
                {
                    // On top of the fermenter, centred.
                    if (across > StationChests.PlaceTolerance || Mathf.Abs(inFermenter.y - lid.y) > 0.15f)
                    {
                        continue;
                    }

                    // The sum of the horizontal and vertical offsets from the centred lid point.
                    error = across + Mathf.Abs(inFermenter.y - lid.y);
                }
                else
                {
                    Vector3 size = StationChests.ChestSize(chest.gameObject, zdo.GetPrefab());
                    // The chest's top relative to the fermenter's base, which is zero for a chest
                    // sitting just under it.
                    float bottom = inFermenter.y + size.y;
                    // The chest's depth along the fermenter's forward axis: its width when it is
                    // turned a quarter, its depth when it is straight.
                    float back = Mathf.Abs(Vector3.Dot(root.forward, t.right)) * size.x + Mathf.Abs(Vector3.Dot(root.forward, t.forward)) * size.z;
                    if (across <= StationChests.PlaceTolerance && Mathf.Abs(bottom) <= 0.15f)
                    {
                        // Right underneath, its top at the fermenter's base.
                        error = across + Mathf.Abs(bottom);
                    }
                    else if (Mathf.Abs(inFermenter.x) <= StationChests.PlaceTolerance && Mathf.Abs(inFermenter.z - (_front + Gap + back / 2f)) <= StationChests.PlaceTolerance && Mathf.Abs(t.position.y - StationChests.GroundAt(fermenter, t.position)) <= StationChests.PlaceHeight)
                    {
                        // Starting at 1 makes a front chest always lose to one underneath, which
                        // scores at most 0.25 + 0.15 = 0.4. A front chest must be centred, sit
                        // just past the front face, and stand within 0.35 of the ground.
                        error = 1f + Mathf.Abs(inFermenter.x) + Mathf.Abs(inFermenter.z - (_front + Gap + back / 2f));
                    }
                    else
                    {
                        continue;
                    }
                }

                // Strictly less, so the first chest found wins a tie.
                if (error < bestError)
                {
                    bestError = error;
                    best = chest;
                }
            }

            return best;
        }

        /// <summary>
        /// A fermenter ready to tap puts its product into the front chest; an empty one under a roof takes one allowed item from the chest on top. Whatever does not fit stays where it is.
        /// </summary>
        internal static void Tick(Fermenter fermenter)
        {
            ZDO zdo = fermenter.m_nview.GetZDO();
            // The status is read again before feeding, because Tap may have cleared the content.
            if (fermenter.GetStatus() == Fermenter.Status.ReadyToTap)
            {
                Tap(fermenter, zdo, StationChests.Writable(Attached(fermenter, false)));
            }

            // The fermenter is fed only while it is empty, roofed and not exposed.
            if (fermenter.GetStatus() == Fermenter.Status.Empty && fermenter.m_hasRoof && !fermenter.m_exposed)
            {
                Feed(fermenter, StationChests.Writable(Attached(fermenter, true)));
            }
        }

        /// <summary>
        /// Moves the whole product stack into the chest, and empties the fermenter only when the
        /// add succeeds.
        /// </summary>
        private static void Tap(Fermenter fermenter, ZDO zdo, Container chest)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            Fermenter.ItemConversion mead = fermenter.GetItemConversion(fermenter.GetContent());
            if (inventory == null || mead == null || mead.m_to == null || mead.m_producedItems <= 0)
            {
                return;
            }

            // Carries the fermenter's cheat marks onto the product, unless cheat checks are
            // bypassed.
            bool cheated = (zdo.GetBool(ZDOVars.s_cheatedQueued, false) || CheatUtils.IsCheated(zdo)) && !PlayerProfile.s_bypassCheatChecks;
            // A clone keeps the prefab's own item data untouched; the stack is then set to the
            // produced count.
            ItemDrop.ItemData product = mead.m_to.m_itemData.Clone();
            product.m_dropPrefab = mead.m_to.gameObject;
            product.m_stack = mead.m_producedItems;
            product.m_worldLevel = (byte)Game.m_worldLevel;
            product.m_cheated = cheated;
            if (!inventory.CanAddItem(product, product.m_stack) || !inventory.AddItem(product))
            {
                return; // Stays in the fermenter until there is room.
            }

            fermenter.m_tapEffects.Create(fermenter.transform.position, fermenter.transform.rotation);
            // These are cleared only after the add has succeeded, so a full chest leaves the brew
            // where it is.
            zdo.Set(ZDOVars.s_content, 0);
            zdo.Set(ZDOVars.s_startTime, 0);
            zdo.Set(ZDOVars.s_cheatedQueued, false);
        }

        /// <summary>
        /// Takes the first item, in grid order, that the fermenter allows.
        /// </summary>
        private static void Feed(Fermenter fermenter, Container chest)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder())
            {
                // Falls back to ObjectDB when the item holds no drop prefab; items with neither
                // are skipped.
                GameObject prefab = item.m_dropPrefab != null ? item.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(item.m_shared);
                if (prefab == null)
                {
                    continue;
                }

                int hash = prefab.name.GetStableHashCode();
                if (!fermenter.IsItemAllowed(hash))
                {
                    continue;
                }

                // The add is made directly, and one item is removed only if the content now
                // matches, so a refused add costs nothing. Either way, the loop stops after the
                // first allowed item.
                fermenter.RPC_AddItem(0L, hash, item.m_cheated);
                if (fermenter.GetContent() == hash)
                {
                    inventory.RemoveItem(item, 1);
                }

                return; // One item at a time.
            }
        }

        /// <summary>
        /// Adds a line after the first line of the fermenter's hover text telling whether its top and front chests are attached.
        /// </summary>
        internal static string Hover(Fermenter fermenter, string text)
        {
            // Empty text, or no localization yet, is returned unchanged.
            if (string.IsNullOrEmpty(text) || Localization.instance == null)
            {
                return text;
            }

            // The added line shows the chests label, a mark and the ingredient role for the top
            // chest, then a mark and the product role for the front chest.
            string added = "\n" + Translations.Text("$jalvator_sw_chests") + ": " + (Attached(fermenter, true) != null ? Yes : No) + Translations.Text("$jalvator_sw_rolebases") + ", " + (Attached(fermenter, false) != null ? Yes : No) + Translations.Text("$jalvator_sw_rolemeads");

            int newline = text.IndexOf('\n');
            // "Barrel\nRest" becomes "Barrel" + line + "\nRest"; text with no newline gets the
            // line at its end.
            return newline >= 0 ? text.Substring(0, newline) + added + text.Substring(newline) : text + added;
        }

        /// <summary>
        /// Offers the free chest spots of a fermenter while a chest is being placed: on top of it, and on the ground in front of it.
        /// </summary>
        internal static void Places(Fermenter fermenter, Vector3 aim, Vector3 chestSize, bool free, float reach, ref float bestScore, ref Vector3 bestPosition, ref Quaternion bestRotation, ref int bestMarker, ref int markers)
        {
            Transform t = fermenter.transform;
            Vector3 across = aim - t.position;
            across.y = 0f;
            // Spots are always marked, but they only compete when the aim is within the half width
            // plus the reach, measured horizontally, and the placement is not free.
            bool inReach = !free && across.magnitude <= _halfWidth + reach;

            if (Attached(fermenter, true) == null)
            {
                // The top spot is the lid point in world space, turned only by the fermenter's
                // yaw.
                Offer(t.TransformPoint(Lid(fermenter)), Quaternion.Euler(0f, t.eulerAngles.y, 0f), SlotMarkers.OreColor, aim, inReach, chestSize, ref bestScore, ref bestPosition, ref bestRotation, ref bestMarker, ref markers);
            }

            if (Attached(fermenter, false) == null)
            {
                // The front spot's centre sits one gap plus half the chest's depth past the front
                // face: a face at 0.73 and a depth of 0.8 give 0.73 + 0.04 + 0.4 = 1.17, then it
                // is dropped to the ground.
                Vector3 point = t.TransformPoint(new Vector3(0f, 0f, _front + Gap + chestSize.z / 2f));
                point.y = StationChests.GroundAt(fermenter, point);
                Vector3 faces = t.forward;
                faces.y = 0f;
                Offer(point, Quaternion.LookRotation(faces.normalized, Vector3.up), SlotMarkers.BarsColor, aim, inReach, chestSize, ref bestScore, ref bestPosition, ref bestRotation, ref bestMarker, ref markers);
            }
        }

        /// <summary>
        /// Adds one marker for every spot, and makes the spot the best one when it is in reach and
        /// horizontally closer to the aim than the current best. bestMarker records the marker's
        /// index before markers is counted up.
        /// </summary>
        private static void Offer(Vector3 position, Quaternion rotation, Color color, Vector3 aim, bool inReach, Vector3 chestSize, ref float bestScore, ref Vector3 bestPosition, ref Quaternion bestRotation, ref int bestMarker, ref int markers)
        {
            SlotMarkers.Add(position, rotation, chestSize, color, false);
            Vector3 across = position - aim;
            across.y = 0f;
            if (inReach && across.magnitude < bestScore)
            {
                bestScore = across.magnitude;
                bestPosition = position;
                bestRotation = rotation;
                bestMarker = markers;
            }

            markers++;
        }

        /// <summary>
        /// Sets a chest ghost on top of the nearest chest in reach that serves no fermenter, turned by whole quarter turns against it. False when there is none.
        /// </summary>
        internal static bool SnapFermenter(GameObject ghost)
        {
            // A chest qualifies only within the snap range horizontally and 3 vertically; best
            // starts at the snap range and shrinks, so the nearest chest wins.
            Vector3 point = ghost.transform.position;
            float turn = ghost.transform.eulerAngles.y;
            float best = FermenterSnapRange;
            Vector3 position = new Vector3();
            Quaternion rotation = new Quaternion();
            bool moved = false;

            int count = StationChests.OverlapPieces(point, 3.1f, out Collider[] hits);
            // A copy, since ServesFermenter below searches again with the shared buffer.
            hits = (Collider[])hits.Clone();
            for (int i = 0; i < count; i++)
            {
                Container chest = hits[i] != null ? hits[i].GetComponentInParent<Container>() : null;
                ZDO zdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid() ? chest.m_nview.GetZDO() : null;
                // The ghost's own chest and chests that already serve a fermenter are skipped.
                if (zdo == null || !IsChest(zdo.GetPrefab()) || ghost.transform.IsChildOf(chest.transform) || ServesFermenter(chest))
                {
                    continue;
                }

                Transform t = chest.transform;
                // The target is the top of the chest.
                Vector3 to = t.position + Vector3.up * StationChests.ChestHeight(chest.gameObject, zdo.GetPrefab());
                Vector3 across = to - point;
                across.y = 0f;
                if (across.magnitude >= best || Mathf.Abs(to.y - point.y) > 3f)
                {
                    continue;
                }

                // The ghost's yaw is rounded to the nearest quarter turn from the chest: a chest
                // at 10° and a ghost at 130° give a difference of 120, which rounds to 1 turn, so
                // the ghost is set to 100°.
                float turns = Mathf.Round(Mathf.DeltaAngle(t.eulerAngles.y, turn) / 90f);
                best = across.magnitude;
                position = to;
                rotation = Quaternion.Euler(0f, t.eulerAngles.y + turns * 90f, 0f);
                moved = true;
            }

            if (moved)
            {
                ghost.transform.SetPositionAndRotation(position, rotation);
            }

            return moved;
        }

        /// <summary>
        /// True when a known fermenter has this chest as its top chest or its front chest.
        /// </summary>
        private static bool ServesFermenter(Container chest)
        {
            foreach (Component component in StationChests.KnownStations)
            {
                // The null test is Unity's, so fermenters that have been destroyed are passed
                // over.
                if (component is Fermenter fermenter && fermenter != null && (Attached(fermenter, true) == chest || Attached(fermenter, false) == chest))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compared in IsChest against the prefab hashes that ZDOs hold.
        /// </summary>
        private static readonly int BarrelHash = Barrel.GetStableHashCode();
    }
}
