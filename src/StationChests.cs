/*
 * Finds storage chests standing against smelters, cooking stations and fermenters, and moves items
 * between them and the station: ore and fuel go in, finished products come out. Each station
 * prefab's footprint and openings are measured once into a Shape. Its Place entries give each
 * chest slot's wall axis, lateral spot and inset. SlotPose turns a Place into a world pose, and
 * Find matches standing chests back to those places, with the result cached per station for
 * CacheSeconds. While building, SnapGhost uses the same places to snap chest ghosts onto free
 * slots and station ghosts against standing chests. At run time Tick and TickCooking pull from the
 * attached chests through Writable, which hands out only a chest this peer owns, has loaded and
 * nobody has open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace JALVATOR.SmelterChests;

/// <summary>
/// All state here is static and shared by every station. Memos keyed by prefab hash (Shapes,
/// ChestSizes) survive Clear, while those keyed by a station component are dropped by Clear or when
/// the station's view is gone.
/// </summary>
internal static class StationChests
{
  // What one chest role does, as a bit so a combined station's single chest can do both.
  private const int RoleIn = 1, RoleFuel = 2, RoleOut = 4;

  /// <summary>
  /// Added between the wall face and the chest in SlotPose, Find and SnapStation, and between two
  /// side-by-side input chests in LateralFor.
  /// </summary>
  private const float Gap = 0.04f; // clearance between the chest's side and the station

  // How far past a station's footprint a chest ghost still snaps to its slots.
  private const float SnapReach = 2.8f;

  private const float FindRange = 7f;

  // How long the chests found at a station are trusted before the next search.
  private const float CacheSeconds = 1f;

  /// <summary>
  /// Stable hashes of the prefab names listed in the Chests setting. ChestPrefabs builds the set
  /// lazily, and ResetChests nulls it so the setting is read again.
  /// </summary>
  private static HashSet<int> _chestPrefabs;
  /// <summary>
  /// Layer masks are looked up lazily on first use; zero means not yet resolved.
  /// </summary>
  private static int _pieceMask, _groundMask;

  // How far a chest may stand off its slot and still count as attached.
  internal const float PlaceTolerance = 0.25f;

  // How far a chest may stand above or below the ground at its spot.
  internal const float PlaceHeight = 0.35f;

  // A chest turned further than this off the station's axes does not count as attached.
  internal const float PlaceTurn = 15f;
  /// <summary>
  /// Coloured check and cross marks that Describe puts in front of each role in the hover text.
  /// </summary>
  internal const string Yes = "<voffset=0.1em><size=35%><color=#7FD86A>✔</color></size></voffset> ",
    No = "<voffset=0.1em><size=35%><color=#E0605A>✖</color></size></voffset> ";
  /// <summary>
  /// Mask for the aim ray in LookHit, resolved lazily like the masks above.
  /// </summary>
  private static int _lookMask;
  /// <summary>
  /// Stations farther than MarkerRange from the aimed point get no slot markers. StationSnapRange
  /// is the starting limit a station ghost may move, turn cost included, to sit against a chest.
  /// </summary>
  private const float MarkerRange = 12f,
    StationSnapRange = 3.6f,
    TurnCost = 0.3f,        // snap penalty per quarter turn away from the ghost's own heading
    ArrivalSeconds = 10f,   // a remembered output chest may still be loading this long after the station was first seen
    MaxWaitSeconds = 120f;  // a busy output chest can't stall the station forever
  /// <summary>
  /// A station counts as combined, with one chest place per opening wall, when it is not a Smelter
  /// at all or is a Smelter that SmelterState marks chest-only. Cooking stations and fermenters are
  /// therefore always combined.
  /// </summary>
  private static bool Combined(Component station) => station is not Smelter smelter || SmelterState.IsChestOnly(smelter);

  // One chest for a combined station, three otherwise.
  private static int Sides(Component smelter)
  {
    return Combined(smelter) ? 1 : 3;
  }

  /// <summary>
  /// Null when the component is of another kind or its network view is missing or invalid. Every
  /// caller here treats null as "no chests, do nothing".
  /// </summary>
  internal static ZDO Zdo(Component station) => (station switch
  {
    Smelter s => s.m_nview,
    CookingStation c => c.m_nview,
    Fermenter f => f.m_nview,
    _ => null
  }) is var nv && nv != null && nv.IsValid() ? nv.GetZDO() : null;

  // The stations this mod reads chests for: handled smelters, fermenters, and cooking
  // stations of a chest-only kind.
  internal static bool TakesChests(Component station) => station switch
  {
    Smelter s => SmelterState.TakesChests(s),
    Fermenter f => Zdo(f) != null,
    CookingStation c => Zdo(c) is {} z && SmelterState.IsChestOnlyPrefab(z.GetPrefab()),
    _ => false
  };

  /// <summary>
  /// Null-safe transform lookup, so a missing switch or point gives a null opening rather than an
  /// exception.
  /// </summary>
  private static Transform Tr(Component c) => c != null ? c.transform : null;

  // Each opening, per station kind:
  //   smelter:         ore switch, fuel switch, output point;
  //   cooking station: food switch, fuel switch, spawn point.
  private static Transform InOpening(Component station) => station switch
  {
    Smelter s when s.m_maxOre > 0 => Tr(s.m_addOreSwitch),
    Smelter => null,
    CookingStation c => Tr(c.m_addFoodSwitch),
    _ => null
  };

  /// <summary>
  /// A fuel opening exists only when the station burns a configured fuel item: a smelter with fuel
  /// capacity and a fuel item, or a cooking station with m_useFuel set and a fuel item.
  /// </summary>
  private static Transform FuelOpening(Component station) => station switch
  {
    Smelter s when s.m_maxFuel > 0 && s.m_fuelItem != null => Tr(s.m_addWoodSwitch),
    Smelter => null,
    CookingStation { m_useFuel: true } c when c.m_fuelItem != null => Tr(c.m_addFuelSwitch),
    _ => null
  };

  private static Transform OutOpening(Component station) => station switch
  {
    Smelter s => s.m_outputPoint,
    CookingStation c => c.m_spawnPoint,
    _ => null
  };

  // Where a station's chests may sit. A combined station uses its measured openings; any
  // other has one place per side, plus a shared input place when ore and fuel share a side.
  private static Place[] Places(bool combined, Shape shape)
  {
    // For combined stations this returns the array built by OpeningsOf, which has one Place per
    // wall that holds at least one opening.
    if (combined)
      return shape.OpeningPlaces;
    // Both fixed arrays are shared static buffers that are overwritten on every call, so a caller
    // must finish with one result before calling again.
    if (shape.MergedInput)
    {
      // 0 = ore, 1 = fuel, 2 = bars, 3 = shared input; Place.Index is the side it fills
      FourPlaces[0] = new Place { Index = 3, Roles = RoleIn | RoleFuel, Axis = shape.Ore, Lateral = (shape.OreLateral + shape.FuelLateral) / 2f };
      // The two sideways places stand side by side on the ore wall, each chest turned a quarter
      // turn. LateralFor spreads their lateral spots so both fit.
      FourPlaces[1] = new Place { Index = 0, Roles = RoleIn, Axis = shape.Ore, Lateral = shape.OreLateral, Sideways = true };
      FourPlaces[2] = new Place { Index = 1, Roles = RoleFuel, Axis = shape.Ore, Lateral = shape.FuelLateral, Sideways = true };
      FourPlaces[3] = new Place { Index = 2, Roles = RoleOut, Axis = shape.Front, Lateral = shape.BarsLateral };
      return FourPlaces;
    }
    // 0 = ore, 1 = fuel, 2 = bars; Place.Index is the side it fills
    ThreePlaces[0] = new Place { Index = 0, Roles = RoleIn, Axis = shape.Ore, Lateral = shape.OreLateral };
    // Fuel gets its own wall here, because Ore and Fuel differ whenever MergedInput is false.
    ThreePlaces[1] = new Place { Index = 1, Roles = RoleFuel, Axis = shape.Fuel, Lateral = shape.FuelLateral };
    ThreePlaces[2] = new Place { Index = 2, Roles = RoleOut, Axis = shape.Front, Lateral = shape.BarsLateral };
    return ThreePlaces;
  }

  /// <summary>
  /// Makes the chest list be rebuilt from the setting on its next use.
  /// </summary>
  internal static void ResetChests() => _chestPrefabs = null;

  // World exit: every memo keyed on a world object must go.
  internal static void Clear()
  {
    // Shapes and ChestSizes are keyed by prefab hash rather than by a world object, so they are
    // kept.
    Cache.Clear();
    Known.Clear();
    FirstSeen.Clear();
    WaitingSince.Clear();
    SlotMarkers.Clear();
  }

  private static HashSet<int> ChestPrefabs()
  {
    if (_chestPrefabs != null) return _chestPrefabs;
    _chestPrefabs = new HashSet<int>();
    // Names may be separated by commas, semicolons or spaces, and a null setting gives an empty
    // set, so no chest qualifies. Example: "a,b c" yields three hashes.
    foreach (var name in (ModConfig.Chests.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      _chestPrefabs.Add(name.Trim().GetStableHashCode());
    return _chestPrefabs;
  }

  /// <summary>
  /// Both overloads compare stable name hashes, so a prefab name and a ZDO prefab id find the same
  /// entry.
  /// </summary>
  internal static bool IsChestPrefab(string name) => !string.IsNullOrEmpty(name) && ChestPrefabs().Contains(name.GetStableHashCode());
  internal static bool IsChestPrefab(int prefab) => ChestPrefabs().Contains(prefab);

  // Colliders of every placed piece near the point; the buffer grows until it holds them all.
  internal static int OverlapPieces(Vector3 center, float radius, out Collider[] hits)
  {
    if (_pieceMask == 0)
      _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
    int count;
    // A count equal to the buffer length may mean more hits than fit, so the shared buffer is
    // doubled and the query run again; only a count below the length is known complete. Example:
    // 256 hits in 256 slots reruns with 512.
    while ((count = Physics.OverlapSphereNonAlloc(center, radius, _hits, _pieceMask)) >= _hits.Length)
      _hits = new Collider[_hits.Length * 2];
    // The out array is the shared buffer, valid only until the next call; entries at or past count
    // are stale.
    hits = _hits;
    return count;
  }

  internal static void Remember(Component smelter)
  {
    // FirstSeen is set only on the first add, so ArrivalSeconds in MustWait counts from when the
    // station was first remembered.
    if (Known.Add(smelter))
      FirstSeen[smelter] = Time.time;
  }

  // Local-space bounds of a station's own colliders. Triggers, disabled colliders and the
  // "piece_nonsolid" layer are skipped.
  private static Bounds LocalBounds(Transform root, bool footprintOnly = false)
  {
    var nonsolid = LayerMask.NameToLayer("piece_nonsolid");
    var seeded = false;
    // box stays a zero-size bounds at the origin when no collider qualifies; seeded marks
    // whether the first corner has seeded it.
    var box = new Bounds();
    foreach (var collider in root.GetComponentsInChildren<Collider>())
    {
      if (collider.isTrigger || !collider.enabled || collider.gameObject.layer == nonsolid) continue;
      Bounds local;
      // Only box, sphere and capsule colliders, and mesh colliders that have a mesh, are measured;
      // any other collider type is passed over.
      switch (collider)
      {
        case BoxCollider b:
          local = new Bounds(b.center, b.size);
          break;
        case MeshCollider m when m.sharedMesh != null:
          local = m.sharedMesh.bounds;
          break;
        case SphereCollider s:
          local = new Bounds(s.center, Vector3.one * s.radius * 2f);
          break;
        case CapsuleCollider ca:
          local = new Bounds(ca.center, new Vector3(ca.radius * 2f, ca.height, ca.radius * 2f));
          break;
        default: continue;
      }
      // Footprint only: a collider whose lowest corner is more than a metre up is skipped.
      if (footprintOnly)
      {
        var from = local.min;
        var to = local.max;
        var bottom = float.MaxValue;
        // The eight corners of the collider's local box are carried into root space, and the
        // lowest resulting y decides whether the collider stands near the ground.
        for (var corner = 0; corner < 8; corner++)
        {
          Vector3 at = new((corner & 1) == 0 ? from.x : to.x, (corner & 2) == 0 ? from.y : to.y, (corner & 4) == 0 ? from.z : to.z);
          bottom = Mathf.Min(bottom, root.InverseTransformPoint(collider.transform.TransformPoint(at)).y);
        }
        // Example: a collider whose lowest corner is 1.4 above the root is left out, so the
        // footprint describes only the base.
        if (bottom > 1f) continue;
      }
      var min = local.min;
      var max = local.max;
      // Transforming every corner keeps rotated or scaled child colliders right. The result is a
      // root-aligned box that encloses all transformed corners.
      for (var corner = 0; corner < 8; corner++)
      {
        Vector3 at = new((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z);
        var p = root.InverseTransformPoint(collider.transform.TransformPoint(at));
        if (!seeded)
        {
          box = new Bounds(p, Vector3.zero);
          seeded = true;
        }
        else
          box.Encapsulate(p);
      }
    }
    return box;
  }

  // The prefab's shape, with the opening insets measured once on a live station.
  private static Shape ShapeOf(Component smelter, ZDO zdo)
  {
    // A prefab's shape is shared by every station of that prefab, so insets measured on the first
    // live instance serve all later ones.
    var shape = ShapeOf(smelter, zdo.GetPrefab());
    if (shape.InsetsDone || shape.OpeningPlaces == null) return shape;
    // The flag is set before measuring, so each prefab is measured only once even when the casts
    // find nothing.
    shape.InsetsDone = true;
    MeasureInsets(smelter, shape);
    return shape;
  }

  // Each opening's face sits where the station's own colliders begin along that side,
  // measured by a box cast inward from outside the footprint.
  private static void MeasureInsets(Component station, Shape shape)
  {
    var root = station.transform;
    var nonsolid = LayerMask.NameToLayer("piece_nonsolid");
    for (var i = 0; i < shape.OpeningPlaces.Length; i++)
    {
      var place = shape.OpeningPlaces[i];
      var axis = place.Axis;
      var reach = HalfAlong(shape, axis);
      var lateral = Vector3.Cross(Vector3.up, axis);
      // The cast starts half a metre beyond the footprint edge, at the place's lateral spot, at a
      // fixed height of 0.525 in station space.
      Vector3 outside = shape.Center + axis * (reach + 0.5f) + lateral * place.Lateral;
      outside.y = 0.525f;
      var from = root.TransformPoint(outside);
      var toward = -root.TransformVector(axis);
      toward.y = 0f;
      toward.Normalize();
      // A box 1.2 wide, 0.95 high and 0.1 deep sweeps inward across the whole footprint plus the
      // 0.5 start margin, on every layer, ignoring triggers.
      var half = new Vector3(0.6f, 0.475f, 0.05f);
      var rotation = Quaternion.LookRotation(toward, Vector3.up);
      var count = Physics.BoxCastNonAlloc(from, half, toward, InsetHits, rotation,
        reach * 2f + 0.5f, ~0, QueryTriggerInteraction.Ignore);
      var nearest = float.MaxValue;
      for (var j = 0; j < count; j++)
      {
        var hit = InsetHits[j].collider;
        // Only the station's own solid colliders count. A zero distance means the box started
        // inside something and gives no usable position.
        if (hit == null || hit.gameObject.layer == nonsolid ||
            !hit.transform.IsChildOf(root) || InsetHits[j].distance <= 0f) continue;
        nearest = Mathf.Min(nearest, InsetHits[j].distance);
      }
      // The inset is how far the first solid surface lies inside the footprint edge. Example:
      // reach 1.5 and a first hit at 0.9 give 0.9 - 0.5 = 0.4. No hit leaves 0.
      shape.OpeningPlaces[i].Inset = nearest < float.MaxValue
        ? Mathf.Clamp(nearest - 0.5f, 0f, reach)
        : 0f;
    }
    // A station with a convex hull collider gets a second pass over its render meshes, which can
    // only move each inset deeper.
    if (HullCollider(root))
      VisibleInsets(root, shape);
  }

  // A station's own convex hull: any convex mesh collider of its body.
  private static bool HullCollider(Transform t)
  {
    foreach (var c in t.GetComponentsInChildren<Collider>())
    {
      if (c is MeshCollider { convex: true } mesh && !mesh.isTrigger && mesh.enabled &&
          c.gameObject.layer != LayerMask.NameToLayer("piece_nonsolid"))
        return true;
    }
    return false;
  }

  // Behind a convex hull the visible meshes tell where each opening's wall is: the outermost
  // readable vertex near ground height and near the opening's lateral spot.
  private static void VisibleInsets(Transform t, Shape shape)
  {
    // float.MinValue marks a place for which no vertex qualified.
    var found = new float[shape.OpeningPlaces.Length];
    for (var i = 0; i < found.Length; ++i)
      found[i] = float.MinValue;
    foreach (var filter in t.GetComponentsInChildren<MeshFilter>())
    {
      var renderer = filter.GetComponent<Renderer>();
      var mesh = filter.sharedMesh;
      // Meshes that are hidden or not CPU-readable are skipped, since their vertices cannot be
      // read.
      if (renderer == null || !renderer.enabled || mesh == null || !mesh.isReadable) continue;
      // Matrix that carries mesh-local vertices into station space.
      var to = t.worldToLocalMatrix * filter.transform.localToWorldMatrix;
      foreach (var vertex in mesh.vertices)
      {
        var local = to.MultiplyPoint3x4(vertex);
        // Only vertices from 0.2 below to 0.5 above the station origin count as wall near the
        // ground.
        if (local.y is < -0.2f or > 0.5f) continue;
        var outward = local - shape.Center;
        for (var i = 0; i < found.Length; ++i)
        {
          var place = shape.OpeningPlaces[i];
          var lateral = Vector3.Dot(outward, Vector3.Cross(Vector3.up, place.Axis));
          // Vertices more than 0.8 to either side of the opening's lateral spot belong to other
          // parts of that wall.
          if (Mathf.Abs(lateral - place.Lateral) > 0.8f) continue;
          found[i] = Mathf.Max(found[i], Vector3.Dot(outward, place.Axis));
        }
      }
    }
    for (var i = 0; i < found.Length; ++i)
    {
      if (found[i] <= float.MinValue) continue;
      var reach = HalfAlong(shape, shape.OpeningPlaces[i].Axis);
      // The inset becomes the gap between the footprint edge and the outermost vertex, never less
      // than the box-cast inset nor more than reach. Example: reach 1.5, outermost vertex 1.0 and
      // cast inset 0.2 give Clamp(0.5, 0.2, 1.5) = 0.5.
      shape.OpeningPlaces[i].Inset =
        Mathf.Clamp(reach - found[i], shape.OpeningPlaces[i].Inset, reach);
    }
  }

  private static Shape ShapeOf(Component station, int key)
  {
    if (Shapes.TryGetValue(key, out var memo)) return memo;
    var t = station.transform;
    // Colliders that start more than a metre up are left out, so tall upper parts do not widen the
    // footprint.
    var box = LocalBounds(t, footprintOnly: true);
    var smelter = station as Smelter;
    // A Smelter uses its own ore and fuel switches; anything else its measured openings.
    var front = OutOpening(station);
    var oreT = smelter != null ? Tr(smelter.m_addOreSwitch) : InOpening(station);
    var fuelT = smelter != null ? Tr(smelter.m_addWoodSwitch) : FuelOpening(station);
    // Without an output transform, the front defaults to local +z.
    var toFront = front != null ? t.InverseTransformPoint(front.position) : Vector3.forward;
    var toward = toFront - box.center;
    // Front is the axis-aligned side nearest the output point, measured from the footprint centre.
    var outSide = NearestSide(toward);
    // Ore and fuel sides are judged along the axis across the front. An ore switch near the centre
    // line falls back to one side of that axis, and a fuel switch to the opposite side.
    var ore = SideOf(t, oreT, box.center, Vector3.Cross(Vector3.up, -outSide), -Vector3.Cross(Vector3.up, -outSide));
    var fuel = SideOf(t, fuelT, box.center, Vector3.Cross(Vector3.up, -outSide), Vector3.Cross(Vector3.up, -outSide));
    // Door is the side nearest the ore switch, or the front when there is none.
    var door = oreT != null ? NearestSide(t.InverseTransformPoint(oreT.position) - box.center) : outSide;
    var right = Vector3.Cross(Vector3.up, -outSide);
    var shape = new Shape
    {
      Center = new Vector3(box.center.x, 0f, box.center.z),
      Half = box.extents,
      Front = outSide,
      Right = right,
      Ore = ore,
      Fuel = fuel,
      Door = door
    };
    // Ore and fuel on the same side share one input place.
    shape.MergedInput = shape.Ore == shape.Fuel;
    // Each lateral is measured along Cross(up, side) for its own side, the same convention
    // SlotPose and SnapStation use when they rebuild a position from axis and lateral.
    shape.OreLateral = LateralOf(t, oreT, box.center, shape.Ore);
    shape.FuelLateral = LateralOf(t, fuelT, box.center, shape.Fuel);
    shape.BarsLateral = LateralOf(t, front, box.center, shape.Front);
    shape.DoorLateral = LateralOf(t, oreT, box.center, shape.Door);
    // OpeningPlaces is built for every prefab, but it serves as the chest slots only where the
    // station is combined.
    shape.OpeningPlaces = OpeningsOf(station, t, box.center);
    // The insets are measured later, on a live station.
    Shapes[key] = shape;
    return shape;
  }

  /// <summary>
  /// Front is a unit local axis, so an absolute x above 0.5 means the output faces local plus or
  /// minus x rather than z.
  /// </summary>
  internal static bool MirrorAlongZ(Component smelter, int prefabKey) => Mathf.Abs(ShapeOf(smelter, prefabKey).Front.x) > 0.5f;

  // The side an opening belongs to along the given axis, or the fallback when the opening
  // sits near the middle.
  private static Vector3 SideOf(Transform t, Transform sw, Vector3 center, Vector3 right, Vector3 fallback)
  {
    if (sw == null) return fallback;
    var offset = t.InverseTransformPoint(sw.position) - center;
    var lateral = Vector3.Dot(new Vector3(offset.x, 0, offset.z), right);
    // An opening belongs to a side only when it lies at least 0.15 off the centre along that axis.
    // Example: lateral -0.4 returns -right, while 0.1 returns the fallback.
    return Mathf.Abs(lateral) >= 0.15f ? right * Mathf.Sign(lateral) : fallback;
  }
  private static Place[] OpeningsOf(Component station, Transform t, Vector3 center)
  {
    var places = new List<Place>(3);
    var outT = OutOpening(station);
    // Each opening is assigned to the footprint side it lies nearest. Openings that land on the
    // same side merge into one place, whose Roles are ORed together.
    void Add(Transform opening, int role, int index)
    {
      if (opening == null) return;
      var offset = t.InverseTransformPoint(opening.position) - center;
      var axis = NearestSide(offset);
      var lateral = LateralOf(t, opening, center, axis);
      // An opening near the middle belongs to the side opposite the exit.
      var across = new Vector2(offset.x, offset.z);
      if (across.magnitude < PlaceHeight && opening != outT)
      {
        var away = outT != null ? t.InverseTransformPoint(outT.position) - center : Vector3.forward;
        axis = -NearestSide(away);
        lateral = 0f;
      }
      for (var i = 0; i < places.Count; i++)
        if (places[i].Axis == axis)
        {
          var merged = places[i];
          merged.Roles |= role;
          // Averaging is pairwise, so with three openings on one wall the last one weighs half.
          // Example: laterals 0.2 and 0.4 give 0.3, and then 1.0 gives 0.65.
          merged.Lateral = (merged.Lateral + lateral) / 2f;
          places[i] = merged;
          return;
        }
      // Index comes from the first opening added on that side, so a merged fuel-and-output place
      // keeps index 1, and its chest is stored and looked up at that index.
      places.Add(new Place { Index = index, Roles = role, Axis = axis, Lateral = lateral });
    }
    Add(InOpening(station), RoleIn, 0);
    Add(FuelOpening(station), RoleFuel, 1);
    Add(outT, RoleOut, 2);
    // A station with no opening at all, such as a fermenter, still gets one forward place that
    // takes both input and output.
    if (places.Count == 0)
      places.Add(new Place { Index = 0, Roles = RoleIn | RoleOut, Axis = Vector3.forward });
    return places.ToArray();
  }

  // Lateral offset of an opening along the given side; zero without an opening.
  private static float LateralOf(Transform t, Transform opening, Vector3 center, Vector3 axis)
  {
    if (opening == null) return 0f;
    var offset = t.InverseTransformPoint(opening.position) - center;
    // Projects the horizontal offset onto Cross(up, axis); the height difference is dropped.
    return Vector3.Dot(new Vector3(offset.x, 0f, offset.z), Vector3.Cross(Vector3.up, axis));
  }

  private static float LateralFor(Shape shape, Place place, Vector3 chestSize)
  {
    if (!place.Sideways)
    {
      // Along the wall: the opening's lateral spot, kept within the wall's own reach.
      var reach = Mathf.Max(0f, HalfAlong(shape, Vector3.Cross(Vector3.up, place.Axis)) - chestSize.x / 2f + 0.15f);
      return Mathf.Clamp(place.Lateral, -reach, reach);
    }
    var ore = shape.OreLateral;
    var fuel = shape.FuelLateral;
    // Two chests side by side on the shared input side are pushed apart until they fit.
    var needed = chestSize.z + Gap;
    if (Mathf.Abs(ore - fuel) < needed)
    {
      var middle = (ore + fuel) / 2f;
      var step = ore <= fuel ? -1f : 1f;
      ore = middle + step * needed / 2f;
      fuel = middle - step * needed / 2f;
    }
    // Only the two sideways places reach this line; index 0 takes the ore spot and the other the
    // fuel spot.
    return place.Index == (int)Side.Ore ? ore : fuel;
  }

  /// <summary>
  /// Snaps a direction to its dominant local axis. Ties go to x, and a zero vector gives +x, since
  /// Mathf.Sign(0) is 1.
  /// </summary>
  private static Vector3 NearestSide(Vector3 toward) =>
    Mathf.Abs(toward.x) >= Mathf.Abs(toward.z)
      ? new Vector3(Mathf.Sign(toward.x), 0, 0)
      : new Vector3(0, 0, Mathf.Sign(toward.z));

  // Where the wall is along a place's axis: the footprint's half extent, less the inset.
  private static float FaceAt(Shape shape, Place place)
  {
    return HalfAlong(shape, place.Axis) - place.Inset;
  }

  // Distance from the center to the station's footprint boundary along an axis.
  private static float HalfAlong(Shape shape, Vector3 axis) =>
    Mathf.Abs(axis.x) * shape.Half.x + Mathf.Abs(axis.z) * shape.Half.z;

  internal static float ChestHeight(GameObject chest, int key) => ChestSize(chest, key).y;

  internal static IEnumerable<Component> KnownStations => Known;

  /// <summary>
  /// Measured once per prefab hash from the chest's own solid colliders, unrotated, and kept across
  /// worlds.
  /// </summary>
  internal static Vector3 ChestSize(GameObject chest, int key)
  {
    if (ChestSizes.TryGetValue(key, out var size)) return size;
    size = LocalBounds(chest.transform).size;
    ChestSizes[key] = size;
    return size;
  }

  // Where a chest belongs at one place of a station: against the wall, at the place's
  // lateral spot, on the ground there.
  private static void SlotPose(Component smelter, Shape shape, Place place, Vector3 chestSize, out Vector3 position, out Quaternion rotation)
  {
    var axis = place.Axis;
    // Depth along the wall normal: the chest's length, or its width when turned sideways.
    var along = place.Sideways ? chestSize.x : chestSize.z;
    Vector3 lateral = Vector3.Cross(Vector3.up, axis);
    // Example: face 1.2 and chest depth 0.8 put the chest centre 1.2 + 0.4 + 0.04 = 1.64 out along
    // the axis from the footprint centre.
    Vector3 offset = shape.Center + axis * (FaceAt(shape, place) + along / 2 + Gap) + lateral * LateralFor(shape, place, chestSize);
    var t = smelter.transform;
    // Height is dropped and then taken from the ground under the slot, so the chest stands on the
    // floor rather than at the station's origin height.
    position = t.TransformPoint(new Vector3(offset.x, 0, offset.z));
    position.y = GroundAt(smelter, position);
    var normal = t.TransformVector(axis);
    normal.y = 0f;
    // The chest faces outward along the flattened wall normal; a sideways chest is turned a
    // further quarter turn.
    rotation = Quaternion.LookRotation(normal.normalized, Vector3.up);
    if (place.Sideways) rotation *= Quaternion.Euler(0f, 90f, 0f);
  }

  // Standing height for a chest slot: the highest surface under the point that belongs to
  // neither the station nor a container, or the point's own height when there is none.
  internal static float GroundAt(Component smelter, Vector3 at)
  {
    if (_groundMask == 0)
      _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    // The ray starts a metre above the point and runs 3 metres, so it finds surfaces from 1 above
    // to 2 below.
    var count = Physics.RaycastNonAlloc(at + Vector3.up, Vector3.down, GroundHits, 3f, _groundMask, QueryTriggerInteraction.Ignore);
    var highest = float.MinValue;
    for (var i = 0; i < count; i++)
    {
      var hit = GroundHits[i].collider;
      // The station's own parts and any container, including a chest already standing there, are
      // ignored so the slot height does not depend on them.
      if (hit == null || hit.transform.IsChildOf(smelter.transform) ||
          hit.GetComponentInParent<Container>() != null) continue;
      highest = Mathf.Max(highest, GroundHits[i].point.y);
    }
    return highest > float.MinValue ? highest : at.y;
  }

  // The pose a chest of this prefab would take at the given side; false when the station
  // has no such place.
  internal static bool TrySlot(Component smelter, Side side, GameObject chestPrefab, out Vector3 position, out Quaternion rotation)
  {
    position = default;
    rotation = default;
    var zdo = Zdo(smelter);
    if (zdo == null || chestPrefab == null) return false;
    var shape = ShapeOf(smelter, zdo);
    var chest = ChestSize(chestPrefab, chestPrefab.name.GetStableHashCode());
    var combined = Combined(smelter);
    // Matches Place.Index against the side number. On a combined station that is the index of
    // whichever opening was added first on that wall.
    foreach (var place in Places(combined, shape))
      if (place.Index == (int)side) { SlotPose(smelter, shape, place, chest, out position, out rotation); return true; }
    return false;
  }

  // The chest serving a side: at a combined station the first place holding that role, at
  // any other the side's own chest or, for ore and fuel, the shared input chest.
  internal static Container Attached(Component smelter, Side side)
  {
    if (Combined(smelter))
    {
      var zdo = Zdo(smelter);
      if (zdo == null) return null;
      // Side.Door has the same value as Ore, and Input falls to the default, so both ask for the
      // input role here.
      var role = side switch { Side.Bars => RoleOut, Side.Fuel => RoleFuel, _ => RoleIn };
      foreach (var place in ShapeOf(smelter, zdo).OpeningPlaces)
        if ((place.Roles & role) != 0) return Raw(smelter, place.Index);
      return null;
    }
    // A separate ore or fuel chest wins over the shared input chest; index 3 is read only when
    // that side has none.
    var chest = Raw(smelter, (int)side);
    if (chest == null && (side == Side.Ore || side == Side.Fuel) && !Combined(smelter))
      chest = Raw(smelter, (int)Side.Input);
    return chest;
  }

  private static Container Raw(Component smelter, int index)
  {
    var zdo = Zdo(smelter);
    if (zdo == null) return null;
    // A new entry starts 100 seconds in the past, so the first call always searches.
    if (!Cache.TryGetValue(smelter, out var entry))
      Cache[smelter] = entry = new Found { Time = -100f };
    // Found chests are reused for up to CacheSeconds, so a chest placed or removed within that
    // window is noticed on the next search.
    if (Time.time - entry.Time > CacheSeconds)
    {
      entry.Time = Time.time;
      Find(smelter, zdo, entry.Chests);
    }
    var found = entry.Chests[index];
    // A chest whose view has gone invalid since the search is reported as absent.
    return found != null && found.m_nview != null && found.m_nview.IsValid() ? found : null;
  }

  private static void Find(Component smelter, ZDO zdo, Container[] into)
  {
    // The five entries cover every Place.Index used, 0 to 3.
    Array.Clear(into, 0, into.Length);
    var shape = ShapeOf(smelter, zdo);
    var t = smelter.transform;
    // best keeps the winning score per index, so when two chests claim one slot the closer fit
    // stays.
    var best = new[] { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
    var places = Places(Combined(smelter), shape);
    var center = t.TransformPoint(shape.Center);
    // The search radius covers the footprint's longer half extent plus 2.5.
    var count = OverlapPieces(center, Mathf.Max(shape.Half.x, shape.Half.z) + 2.5f, out var hits);
    for (var i = 0; i < count; i++)
    {
      var container = hits[i] != null ? hits[i].GetComponentInParent<Container>() : null;
      var chestZdo = container != null && container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
      if (chestZdo == null || !ChestPrefabs().Contains(chestZdo.GetPrefab())) continue;
      var ct = container.transform;
      // On the same floor, and square to the station within PlaceTurn.
      var offset = t.InverseTransformPoint(ct.position) - shape.Center;
      // turn is the yaw difference folded into 0 to 90, and Min(turn, 90 - turn) is how far the
      // chest is off any of the station's four axes. Example: 100 degrees gives 10, which passes
      // the 15 limit.
      var turn = Mathf.Abs(Mathf.DeltaAngle(ct.eulerAngles.y, t.eulerAngles.y)) % 90f;
      // More than 1.5 above or below the footprint centre counts as another floor.
      if (Mathf.Abs(offset.y) > 1.5f || Mathf.Min(turn, 90f - turn) > PlaceTurn) continue;
      var chest = ChestSize(container.gameObject, chestZdo.GetPrefab());
      // The closest slot wins a chest that could be claimed by more than one.
      var bestIndex = -1;
      var bestScore = float.MaxValue;
      foreach (var place in places)
      {
        var axis = place.Axis;
        var lateral = Vector3.Cross(Vector3.up, axis);
        var normal = t.TransformVector(axis);
        normal.y = 0f;
        normal.Normalize();
        // reachOut is the chest's depth along the wall normal in its actual rotation: its width
        // when it stands turned to the wall, its length when square. reachAlong is its extent along
        // the wall.
        var reachOut = Mathf.Abs(Vector3.Dot(normal, ct.right)) * chest.x + Mathf.Abs(Vector3.Dot(normal, ct.forward)) * chest.z;
        var reachAlong = Mathf.Abs(Vector3.Dot(normal, ct.forward)) * chest.x + Mathf.Abs(Vector3.Dot(normal, ct.right)) * chest.z;
        // wall measures how far the chest centre is from where a chest of that depth would stand
        // against the face.
        var wall = Mathf.Abs(Vector3.Dot(offset, axis) - (FaceAt(shape, place) + reachOut / 2 + Gap));
        var along = Vector3.Dot(offset, lateral);
        // across rebuilds a size in the convention LateralFor expects, so the chest's extent along
        // the wall lands in x for normal places and in z for sideways ones.
        var across = place.Sideways ? new Vector3(reachOut, chest.y, reachAlong) : new Vector3(reachAlong, chest.y, reachOut);
        // The lateral error accepts either the spot LateralFor computes or the raw opening spot,
        // whichever is closer.
        var side = Mathf.Min(Mathf.Abs(along - LateralFor(shape, place, across)), Mathf.Abs(along - place.Lateral));
        // A place accepts the chest only within PlaceTolerance on both errors and with the chest
        // within PlaceHeight of the ground under it.
        if (wall > PlaceTolerance || side > PlaceTolerance || Mathf.Abs(ct.position.y - GroundAt(smelter, ct.position)) > PlaceHeight) continue;
        else
        {
          var score = wall + side;
          if (score < bestScore) { bestScore = score; bestIndex = place.Index; }
        }
      }
      // A chest goes to at most one index, its lowest-scoring place, and replaces the chest held
      // there only with a lower score.
      if (bestIndex >= 0 && bestScore < best[bestIndex]) { best[bestIndex] = bestScore; into[bestIndex] = container; }
    }
  }

  // The hover line listing which chests are attached.
  internal static string Describe(Component smelter)
  {
    var line = Translations.Text("$jalvator_sw_chests");
    if (Combined(smelter))
    {
      var zdo = Zdo(smelter);
      var places = zdo != null ? ShapeOf(smelter, zdo).OpeningPlaces : null;
      // A combined station with at most one place shows a single mark without role words.
      if (places == null || places.Length <= 1)
        return (Attached(smelter, Side.Ore) != null ? Yes : No) + line;
      for (var i = 0; i < places.Length; i++)
        line += (i == 0 ? ": " : ", ") + (Raw(smelter, places[i].Index) != null ? Yes : No) + RoleWords(smelter, places[i].Roles);
      return line;
    }
    // Other stations always list ore, fuel and bars, where ore and fuel also count the shared
    // input chest through Attached.
    for (var i = 0; i < 3; i++)
    {
      var role = Translations.Text(i == 0 ? "$jalvator_sw_roleore" : i == 1 ? "$jalvator_sw_rolefuel" : "$jalvator_sw_rolebars");
      line += (i == 0 ? ": " : ", ") + (Attached(smelter, (Side)i) != null ? Yes : No) + role;
    }
    return line;
  }

  private static string RoleWords(Component station, int roles)
  {
    var words = "";
    // Item names are localized and lower-cased, and a missing item adds nothing.
    void Add(ItemDrop item) { if (item != null) AddText(Localization.instance.Localize(item.m_itemData.m_shared.m_name).ToLowerInvariant()); }
    void AddText(string text) => words += (words.Length > 0 ? " + " : "") + text;
    if (station is CookingStation cooking)
    {
      if ((roles & RoleIn) != 0) AddText(Translations.Text("$jalvator_sw_roleblanks"));
      if ((roles & RoleFuel) != 0) Add(cooking.m_fuelItem);
      if ((roles & RoleOut) != 0) AddText(Translations.Text("$jalvator_sw_roledone"));
      return words;
    }
    // A fermenter has no openings, so it gets a single place and Describe returns before reaching
    // this cast.
    var smelter = (Smelter)station;
    // Input and output words come from the first conversion only.
    var conversion = smelter.m_conversion is { Count: > 0 } c ? c[0] : null;
    if ((roles & RoleIn) != 0) Add(conversion?.m_from);
    if ((roles & RoleFuel) != 0) Add(smelter.m_fuelItem);
    if ((roles & RoleOut) != 0) Add(conversion?.m_to);
    return words;
  }

  // Snaps the ghost of a chest to the nearest free slot of a known station, and the ghost of
  // a station to the chests already standing, then lets it be placed there.
  internal static void SnapGhost(Player player)
  {
    var ghost = player.m_placementGhost;
    var piece = player.GetSelectedPiece();
    if (ghost == null || !ghost.activeSelf || piece == null) return;
    // Chest ghosts go through PickChestPlace, fermenter ghosts through FermenterChests, and
    // smelter or cooking station ghosts through SnapStation.
    if (FermenterChests.IsChest(piece.gameObject.name))
    {
      // Markers added during the pick below are bracketed by Begin and End.
      SlotMarkers.Begin();
      // Aim from the camera; what it hits decides the point looked at from above.
      var camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
      // Without a camera, the look ray points straight down from 20 above the ghost.
      var look = camera != null ? new Ray(camera.position, camera.forward) : new Ray(ghost.transform.position + Vector3.up * 20f, Vector3.down);
      var aimed = LookHit(look, ghost.transform);
      // When the camera ray hits something, the pick uses a vertical ray above that point, so the
      // aimed spot rather than the camera angle decides where the chest goes.
      if (aimed.HasValue)
        look = new Ray(aimed.Value + Vector3.up * 20f, Vector3.down);
      if (PickChestPlace(look, aimed ?? ghost.transform.position, piece.gameObject,
            StationMirror.AltHeld(), out var at, out var turned, out var chosen))
      {
        ghost.transform.SetPositionAndRotation(at, turned);
        SlotMarkers.Highlight(chosen);
        // Validity is forced only after a snap; otherwise the game's own placement check stands.
        MakePlaceable(player);
      }
      SlotMarkers.End();
      return;
    }
    if (piece.GetComponent<Fermenter>() != null)
    {
      if (FermenterChests.SnapFermenter(ghost))
        MakePlaceable(player);
      return;
    }
    Component station = piece.GetComponent<Smelter>();
    if (station == null)
      station = piece.GetComponent<CookingStation>();
    if (station != null && SnapStation(ghost, piece, station))
      MakePlaceable(player);
  }

  // Nearest surface under the aim line — colliders of the ghost itself don't count.
  private static readonly RaycastHit[] LookHits = new RaycastHit[32];

  private static Vector3? LookHit(Ray look, Transform ghost)
  {
    if (_lookMask == 0)
      _lookMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
    var count = Physics.RaycastNonAlloc(look, LookHits, 30f, _lookMask, QueryTriggerInteraction.Ignore);
    var nearest = float.MaxValue;
    Vector3? hit = null;
    for (var i = 0; i < count; i++)
    {
      var c = LookHits[i].collider;
      // Hits on the ghost's own colliders are skipped. RaycastNonAlloc returns hits in no set
      // order, so the nearest is tracked by distance.
      if (c == null || c.transform.IsChildOf(ghost) || LookHits[i].distance >= nearest) continue;
      nearest = LookHits[i].distance;
      hit = LookHits[i].point;
    }
    return hit;
  }

  // Shows a marker on every free chest slot of the stations near the point and picks the
  // nearest one within snap reach. Returns false when none is in reach.
  internal static bool PickChestPlace(Vector3 at, GameObject chestPrefab, bool free,
    out Vector3 bestPosition, out Quaternion bestRotation, out int bestMarker) =>
    PickChestPlace(new Ray(at + Vector3.up * 20f, Vector3.down), at, chestPrefab, free,
      out bestPosition, out bestRotation, out bestMarker);

  internal static bool PickChestPlace(Ray look, Vector3 at, GameObject chestPrefab, bool free,
    out Vector3 bestPosition, out Quaternion bestRotation, out int bestMarker)
  {
    // The point overload stands a vertical ray 20 above its point and calls this one.
    var chest = ChestSize(chestPrefab, chestPrefab.name.GetStableHashCode());
    var best = float.MaxValue;
    bestPosition = default;
    bestRotation = default;
    bestMarker = -1;
    // markers counts every marker added across all stations, fermenter ones included through the
    // ref, so bestMarker is the winner's position in that sequence.
    var markers = 0;
    // Stations whose view is gone are forgotten here.
    Stale.Clear();
    foreach (var station in Known)
    {
      var zdo = Zdo(station);
      if (zdo == null) { Stale.Add(station); continue; }
      var t = station.transform;
      // Stations farther than MarkerRange from the point, or not taking chests, get no markers.
      if ((t.position - at).sqrMagnitude > MarkerRange * MarkerRange || !TakesChests(station)) continue;
      // A fermenter has its own chest places.
      if (station is Fermenter vat)
      {
        FermenterChests.Places(vat, at, chest, free, SnapReach, ref best, ref bestPosition, ref bestRotation, ref bestMarker, ref markers);
        continue;
      }
      // Stations other than fermenters accept only prefabs in the chest list.
      if (!IsChestPrefab(chestPrefab.name)) continue;
      var shape = ShapeOf(station, zdo);
      var combined = Combined(station);
      var anchor = t.TransformPoint(shape.Center);
      // Where the aim line crosses the station's base height.
      var vertical = look.direction.y < -0.02f ? (float?)((t.position.y - look.origin.y) / look.direction.y) : null;
      var chestAt = vertical is > 0f and < 40f ? look.origin + look.direction * vertical.Value : at;
      var away = chestAt - anchor;
      away.y = 0f;
      // Free mode only shows the markers; snapping needs the point within reach.
      var near = !free && away.magnitude <= Mathf.Max(shape.Half.x, shape.Half.z) + SnapReach;
      foreach (var place in Places(combined, shape))
      {
        // Slots already taken get no marker.
        if (!Free(station, shape, place)) continue;
        SlotPose(station, shape, place, chest, out var position, out var rotation);
        SlotMarkers.Add(position, rotation, place.Sideways ? new Vector3(chest.x, chest.y, chest.z) : chest,
          PlaceColor(combined, place), false);
        if (near)
        {
          // Distance is measured flat from the aimed point to each slot's pose, and the nearest
          // slot across all nearby stations wins.
          var distance = position - chestAt;
          distance.y = 0f;
          var dist = distance.magnitude;
          if (dist < best)
          {
            best = dist;
            bestPosition = position;
            bestRotation = rotation;
            bestMarker = markers;
          }
        }
        // The counter advances for every marker, near or not, so indexes match the order in which
        // markers were added.
        markers++;
      }
    }
    // Removes each stale station from every per-station memo.
    foreach (var station in Stale)
    {
      Known.Remove(station);
      Cache.Remove(station);
      FirstSeen.Remove(station);
      WaitingSince.Remove(station);
    }
    return bestMarker >= 0;
  }

  // A place is free when no chest holds it; on a shared input side the shared place and
  // the two side places exclude each other.
  private static bool Free(Component smelter, Shape shape, Place place)
  {
    // The place's own index must be empty. On a split-input station's ore wall the shared place
    // also needs both side chests absent, and a side place needs the shared chest absent.
    if (Raw(smelter, place.Index) != null) return false;
    if (Combined(smelter) || !shape.MergedInput || place.Axis != shape.Ore) return true;
    if (!place.Sideways) return Raw(smelter, (int)Side.Ore) == null && Raw(smelter, (int)Side.Fuel) == null;
    return Raw(smelter, (int)Side.Input) == null;
  }

  private static Color PlaceColor(bool combined, Place place)
  {
    // A combined place is coloured by its single role, and a place carrying two or more roles gets
    // the door colour.
    if (combined) return place.Roles switch
    {
      RoleIn => SlotMarkers.OreColor,
      RoleFuel => SlotMarkers.FuelColor,
      RoleOut => SlotMarkers.BarsColor,
      _ => SlotMarkers.DoorColor
    };
    switch ((Side)place.Index)
    {
      case Side.Ore: return SlotMarkers.OreColor;
      case Side.Fuel: return SlotMarkers.FuelColor;
      case Side.Input: return Color.Lerp(SlotMarkers.OreColor, SlotMarkers.FuelColor, PlaceHeight);
      default: return SlotMarkers.BarsColor;
    }
  }

  // Free to be built wherever the snap put it
  private static void MakePlaceable(Player player)
  {
    // Only Invalid and NoRayHits are overridden; any other status is left as the game set it.
    if (player.m_placementStatus == Player.PlacementStatus.Invalid ||
        player.m_placementStatus == Player.PlacementStatus.NoRayHits)
    {
      player.m_placementStatus = Player.PlacementStatus.Valid;
      player.SetPlacementGhostValid(true);
    }
  }

  // Returns true when the station ghost was moved against a standing chest
  private static bool SnapStation(GameObject ghost, Piece piece, Component prefab)
  {
    // Only prefabs SmelterState handles are snapped. The memoized shape carries whatever insets a
    // live station has already supplied.
    var key = piece.gameObject.name.GetStableHashCode();
    if (!SmelterState.IsHandledPrefab(key)) return false;
    var chestOnly = SmelterState.IsChestOnlyPrefab(key);
    var shape = ShapeOf(prefab, key);
    var position = ghost.transform.position;
    // A mirrored ghost mirrors its openings too.
    var flip = new Vector3(ghost.transform.localScale.x < 0 ? -1f : 1f, 1f, ghost.transform.localScale.z < 0 ? -1f : 1f);
    var look = ghost.transform.eulerAngles.y;
    var reach = StationSnapRange;
    Vector3 best = default;
    Quaternion bestRotation = default;
    var located = false;
    // The search radius covers the snap range, the footprint and a metre of margin.
    var count = OverlapPieces(position, StationSnapRange + Mathf.Max(shape.Half.x, shape.Half.z) + 1f, out var hits);
    // A copy, since FeedsOreOrTakesBars below may search again with the shared buffer.
    hits = (Collider[])hits.Clone();
    for (var i = 0; i < count; i++)
    {
      var container = hits[i] != null ? hits[i].GetComponentInParent<Container>() : null;
      var chestZdo = container != null && container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
      // A container that the ghost itself sits under is skipped.
      if (chestZdo == null || !ChestPrefabs().Contains(chestZdo.GetPrefab()) || ghost.transform.IsChildOf(container.transform)) continue;
      // A chest-only station does not snap to a chest that already feeds ore or takes bars
      // at another station.
      if (chestOnly && FeedsOreOrTakesBars(container)) continue;
      var t = container.transform;
      var turn = t.eulerAngles.y;
      var chest = ChestSize(container.gameObject, chestZdo.GetPrefab());
      // The station is tried at the chest's yaw and its three quarter turns, each costing TurnCost
      // per quarter turn away from the ghost's heading. Example: ghost 0 and chest 100 give turns
      // 100, 190, 280 and 10, costing 0.3, 0.6, 0.3 and 0.
      for (var quarter = 0; quarter < 4; quarter++)
      {
        var chestTurn = turn + quarter * 90f;
        // Turning away from the ghost's own heading costs a little.
        var cost = TurnCost * Mathf.Round(Mathf.Abs(Mathf.DeltaAngle(chestTurn, look)) / 90f);
        var rotation = Quaternion.Euler(0f, chestTurn, 0f);
        var center = rotation * new Vector3(flip.x * shape.Center.x, 0f, flip.z * shape.Center.z);
        // A chest-only prefab uses its opening places, while other stations use their side places.
        foreach (var place in Places(chestOnly, shape))
        {
          if (place.Sideways) continue;
          var axis = place.Axis;
          var normal = rotation * new Vector3(flip.x * axis.x, 0f, flip.z * axis.z);
          var reachOut = Mathf.Abs(Vector3.Dot(normal, t.right)) * chest.x + Mathf.Abs(Vector3.Dot(normal, t.forward)) * chest.z;
          // The chest keeps the place's lateral spot.
          var lateral = Vector3.Cross(Vector3.up, axis) * place.Lateral;
          var slide = rotation * new Vector3(flip.x * lateral.x, 0f, flip.z * lateral.z);
          // face is where the station origin would go so that this chest sits at the place. It
          // steps back from the chest along the normal by the face distance, half the chest depth
          // and Gap, less the rotated centre and lateral offsets.
          var face = t.position - normal * (FaceAt(shape, place) + reachOut / 2 + Gap) - center - slide;
          face.y = t.position.y;
          var distance = face - position;
          distance.y = 0f;
          var dist = distance.magnitude + cost;
          // Each accepted candidate lowers reach, so a later one must come closer, turn cost
          // included. It must also stay within 3 vertically and not land on a known station.
          if (dist < reach && Mathf.Abs(face.y - position.y) < 3f && !Occupied(face))
          {
            reach = dist;
            best = face;
            bestRotation = rotation;
            located = true;
          }
        }
      }
    }
    if (located)
      ghost.transform.SetPositionAndRotation(best, bestRotation);
    return located;
  }

  // Whether the chest already serves another non-combined station as its ore-only chest or
  // its bars chest.
  private static bool FeedsOreOrTakesBars(Container chest)
  {
    // A chest attached as both ore and fuel, a shared input, does not count as ore-only.
    foreach (var station in Known)
      if (station != null && Zdo(station) != null && !Combined(station) &&
          (Attached(station, Side.Ore) == chest && Attached(station, Side.Fuel) != chest ||
           Attached(station, Side.Bars) == chest))
        return true;
    return false;
  }

  // Any known station body already standing here
  private static bool Occupied(Vector3 position)
  {
    foreach (var station in Known)
    {
      if (station == null) continue;
      var offset = station.transform.position - position;
      offset.y = 0f;
      // Any known station origin within 1.2 on the flat counts, whatever the station's size.
      if (offset.sqrMagnitude < 1.2f * 1.2f)
        return true;
    }
    return false;
  }

  private static Container Writable(Component smelter, Side side) => Writable(Attached(smelter, side));

  internal static Container Writable(Container chest)
  {
    // A chest someone has open is left alone; one owned elsewhere is claimed and tried
    // again next pass.
    if (chest == null || chest.IsInUse()) return null;
    if (!chest.m_nview.IsOwner())
    {
      chest.m_nview.ClaimOwnership();
      return null;
    }
    // Load brings the inventory up to date from the chest's ZDO before it is read or changed.
    chest.Load();
    return chest;
  }

  // Whether the station should hold its output while its output chest is busy, owned
  // elsewhere or not yet loaded; gives up after MaxWaitSeconds.
  internal static bool WaitForOutChest(Component station, ZDO zdo)
  {
    // Leaving the wait state clears the timer, so the next wait starts a fresh MaxWaitSeconds.
    if (!MustWait(station, zdo))
    {
      WaitingSince.Remove(station);
      return false;
    }
    // The first busy pass records when waiting began. Example: waiting since 10 s, at 130 s the
    // difference of 120 is not below 120, so the station stops waiting even if the chest is still
    // busy.
    if (!WaitingSince.TryGetValue(station, out var since))
    {
      WaitingSince[station] = Time.time;
      return true;
    }
    return Time.time - since < MaxWaitSeconds;
  }

  private static bool MustWait(Component station, ZDO zdo)
  {
    // The output chest's position is stored in the station's ZDO under OutChestKey, so a chest not
    // yet found after loading can still be recognised.
    var chest = Attached(station, Side.Bars);
    if (chest == null && zdo.GetVec3(OutChestKey, out var remembered))
    {
      // A remembered output chest may just not be found yet: search again.
      Cache.Remove(station);
      chest = Attached(station, Side.Bars);
      if (chest == null)
      {
        // Shortly after the station appears, or while the chest's object is not loaded,
        // wait for it; otherwise forget it.
        var seen = FirstSeen.TryGetValue(station, out var first) ? first : 0f;
        if (Time.time - seen < ArrivalSeconds || UnloadedChestAt(remembered)) return true;
        // Otherwise the remembered position is erased and the station stops waiting for that
        // chest.
        zdo.RemoveVec3(OutChestKey);
        return false;
      }
    }
    if (chest == null) return false;
    var at = chest.transform.position;
    // The position is rewritten only when it moved more than 0.1 (0.01 squared), which avoids a
    // ZDO write on every pass.
    if (!zdo.GetVec3(OutChestKey, out var remembered2) || (remembered2 - at).sqrMagnitude > 0.01f)
      zdo.Set(OutChestKey, at);
    // An open chest or one owned elsewhere means wait, and ownership is claimed so a later pass
    // can write.
    if (chest.IsInUse()) return true;
    if (!chest.m_nview.IsOwner())
    {
      chest.m_nview.ClaimOwnership();
      return true;
    }
    return false;
  }

  // Whether a chest stands at the point in the world data but has no loaded instance.
  private static bool UnloadedChestAt(Vector3 at)
  {
    if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) return false;
    SectorZdos.Clear();
    SectorsSeen.Clear();
    // Collects the ZDOs of the zone holding the point; the shared lists are cleared first.
    ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), SectorZdos, SectorsSeen);
    foreach (var z in SectorZdos)
    {
      if (z == null || !ChestPrefabs().Contains(z.GetPrefab())) continue;
      // The first listed chest within 0.25 decides: it counts as unloaded when the scene has no
      // instance of it.
      if ((z.GetPosition() - at).sqrMagnitude < 0.25f * 0.25f) return !ZNetScene.instance.HaveInstance(z);
    }
    return false;
  }

  private static readonly List<ZDO> SectorZdos = new();
  private static readonly HashSet<ZoneSystem.SectorIndex> SectorsSeen = new();

  internal static void Tick(Smelter smelter, ZDO zdo)
  {
    // When SmelterState.AutoStart is false for this ZDO, no ore or fuel is fed and only held
    // products move to the bars chest.
    if (!SmelterState.AutoStart(zdo)) { MoveKeptBars(zdo, smelter); return; }

    FeedOre(smelter, zdo, Writable(smelter, Side.Ore));
    FeedFuel(smelter, Writable(smelter, Side.Fuel));
    MoveKeptBars(zdo, smelter);
  }

  private static readonly Dictionary<Component, float> WaitingSince = new();

  // Only ore the station accepts and only into a queue with room
  private static void FeedOre(Smelter smelter, ZDO zdo, Container chest)
  {
    var batching = SmelterState.HasCells(smelter);
    // With cells, the bars still held count against ore capacity. Example: max 10, 4 queued and 3
    // held bars leave room for 3.
    var room = smelter.m_maxOre - smelter.GetQueueSize() - (batching ? StationCells.Bars(zdo) : 0);
    if (room <= 0 || chest == null) return;
    // Without cells the queue holds one kind at a time: what is loaded, else the first fed
    var type = batching ? null : StationOutput.Loaded(zdo);
    var inv = chest.GetInventory();
    foreach (var item in inv.GetAllItemsInGridOrder())
    {
      if (room <= 0) return;
      // The prefab comes from the item's drop prefab or, failing that, from the object database by
      // shared data.
      var prefab = item.m_dropPrefab != null ? item.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(item.m_shared);
      var name = prefab != null ? prefab.name : null;
      if (name == null || !smelter.IsItemAllowed(name) || type != null && name != type) continue;
      if (!batching)
        type = name;
      var amount = Mathf.Min(room, item.m_stack);
      var cheated = item.m_cheated;
      var added = 0;
      // Each unit goes through the station's own add-ore handler. A call that does not grow the
      // queue ends the loop, so only units actually accepted are removed from the chest.
      for (var moved = 0; moved < amount; moved++)
      {
        var before = smelter.GetQueueSize();
        smelter.RPC_AddOre(0, name, cheated);
        if (smelter.GetQueueSize() <= before) break;
        added++;
      }
      if (added > 0) inv.RemoveItem(item, added);
      // A full queue stays full all pass
      if (added < amount) return;
      room -= added;
    }
  }

  // Fuel up to the station's maximum
  private static void FeedFuel(Smelter smelter, Container chest)
  {
    if (chest == null || smelter.m_fuelItem == null || smelter.m_maxFuel <= 0) return;
    var burning = smelter.GetFuel();
    var cap = smelter.m_maxFuel - 1;
    // Fuel is topped up to the largest whole amount that stays within the maximum. Example: max 20
    // and fuel 17.4 give cap 19 and wanted floor(1.6) + 1 = 2, ending at 19.4; fuel above 19 wants
    // nothing.
    var wanted = burning > cap ? 0 : Mathf.FloorToInt(cap - burning) + 1;
    if (wanted <= 0) return;
    var inv = chest.GetInventory();
    var name = smelter.m_fuelItem.m_itemData.m_shared.m_name;
    // Counting and removal go by shared item name, so stacks of the fuel anywhere in the chest are
    // used.
    var available = inv.CountItems(name);
    var amount = Mathf.Min(wanted, available);
    if (amount <= 0) return;
    var added = 0;
    for (var moved = 0; moved < amount; moved++)
    {
      var before = smelter.GetFuel();
      smelter.RPC_AddFuel(0);
      if (smelter.GetFuel() <= before) break;
      added++;
    }
    if (added > 0) inv.RemoveItem(name, added);
  }

  // Products the station is holding go into the bars chest when it can take them
  private static void MoveKeptBars(ZDO zdo, Smelter smelter)
  {
    if (!SmelterState.HasCells(smelter))
    {
      if (StationOutput.Kept(zdo, out _) <= 0) return;
      StationOutput.MoveInto(zdo, Writable(smelter, Side.Bars)?.GetInventory());
      return;
    }
    // With cells, held bars move only when a writable bars chest exists.
    if (StationCells.Bars(zdo) == 0) return;
    var chest = Writable(smelter, Side.Bars);
    if (chest == null) return;
    StationCells.MoveBarsInto(zdo, chest.GetInventory());
  }

  internal static bool StoreProduct(Smelter smelter, string barPrefab, int stack)
  {
    // Returns false when the product prefab is unknown or the bars chest cannot take the whole
    // stack, leaving the product with the caller.
    var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(barPrefab) : null;
    if (go == null) return false;
    return Store(Writable(smelter, Side.Bars), go, stack);
  }

  // The crafter recorded per cooking slot: the player ID and the name.
  private static int CrafterKey(int slot) => ("jalvator.smelterwindow.crafter." + slot).GetStableHashCode();
  private static int CrafterNameKey(int slot) => ("jalvator.smelterwindow.crafter.name." + slot).GetStableHashCode();

  // A cooking station's pass: fuel, collect what is done, then feed raw items while it burns
  internal static void TickCooking(CookingStation station, ZDO zdo)
  {
    FeedCookingFuel(station, Writable(station, Side.Fuel));
    TakeDone(station, zdo, Writable(station, Side.Bars));
    // Raw items are fed only while fuel burns, or always on a station that uses no fuel. Fuelling
    // first lets fresh fuel admit items in the same pass.
    if (!station.m_useFuel || station.GetFuel() > 0) FeedBlanks(station, zdo, Writable(station, Side.Ore));
  }

  // Fuel up to the station's maximum
  private static void FeedCookingFuel(CookingStation station, Container chest)
  {
    if (chest == null || !station.m_useFuel || station.m_fuelItem == null || station.m_maxFuel <= 0) return;
    var burning = station.GetFuel();
    var cap = station.m_maxFuel - 1;
    // Same top-up rule as FeedFuel. When nothing is wanted, amount is zero and the loop does not
    // run.
    var wanted = burning > cap ? 0 : Mathf.FloorToInt(cap - burning) + 1;
    var inv = chest.GetInventory();
    var name = station.m_fuelItem.m_itemData.m_shared.m_name;
    var amount = Mathf.Min(wanted, inv.CountItems(name));
    var added = 0;
    for (var moved = 0; moved < amount; moved++)
    {
      var before = station.GetFuel();
      station.RPC_AddFuel(0);
      if (station.GetFuel() <= before) break;
      added++;
    }
    if (added > 0) inv.RemoveItem(name, added);
  }

  // Raw items into the free slots, one per slot, each remembering its crafter.
  private static void FeedBlanks(CookingStation station, ZDO zdo, Container chest)
  {
    if (chest == null) return;
    var inv = chest.GetInventory();
    foreach (var item in inv.GetAllItemsInGridOrder())
    {
      // The free slot is read before the add, so the check afterwards can see whether that slot
      // took the item.
      var free = station.GetFreeSlot();
      if (free < 0) return;
      var prefab = item.m_dropPrefab != null ? item.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(item.m_shared);
      var name = prefab != null ? prefab.name : null;
      if (name == null || !station.IsItemAllowed(name)) continue;
      // Each inventory entry feeds one unit per pass, so one stack of five fills only one slot per
      // pass even when more slots are free.
      station.RPC_AddItem(0, name, item.m_cheated);
      station.GetSlot(free, out var slotItem, out _, out _, out _);
      if (slotItem != name) return; // nothing fit the slot
      // The item's crafter is written under the slot's own keys, so TakeDone can stamp it back
      // onto the finished item.
      zdo.Set(CrafterKey(free), item.m_crafterID);
      zdo.Set(CrafterNameKey(free), item.m_crafterName ?? "");
      inv.RemoveItem(item, 1);
    }
  }

  // Done items leave their slots as one-item stacks stamped with the slot's crafter. An item
  // that does not fit the chest stays in its slot.
  private static void TakeDone(CookingStation station, ZDO zdo, Container chest)
  {
    var inv = chest != null ? chest.GetInventory() : null;
    if (inv == null || ObjectDB.instance == null) return;
    // Slots are scanned in order, and the first done item the chest cannot take ends the pass,
    // leaving it and later slots in place.
    for (var slot = 0; slot < station.m_slots.Length; slot++)
    {
      station.GetSlot(slot, out var item, out var time, out var status, out var cheated);
      if (string.IsNullOrEmpty(item) || !station.IsItemDone(item)) continue;
      var go = ObjectDB.instance.GetItemPrefab(item);
      var drop = go != null ? go.GetComponent<ItemDrop>() : null;
      if (drop == null) continue;
      // Each output is a fresh clone of the prefab's item data, set to one unit with the current
      // world level and the slot's cheated flag.
      var data = drop.m_itemData.Clone();
      data.m_dropPrefab = go;
      data.m_stack = 1;
      data.m_worldLevel = (byte)Game.m_worldLevel;
      data.m_cheated = cheated;
      if (station.m_spawnFullDurability) data.m_durability = data.GetMaxDurability();
      if (station.m_recordCrafter) Crafter(station, zdo, slot, out data.m_crafterID, out data.m_crafterName);
      if (!inv.CanAddItem(data, 1)) return;
      if (!inv.AddItem(data)) return;
      // The slot is cleared, every peer is told to clear its visual, and the slot's crafter keys
      // are reset to empty.
      station.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false, 0);
      station.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
      zdo.Set(CrafterKey(slot), 0L);
      zdo.Set(CrafterNameKey(slot), "");
    }
  }

  // Reads the slot's recorded crafter, falling back to the game's own record of the slot's
  // player and then to the local player.
  private static void Crafter(CookingStation station, ZDO zdo, int slot, out long id, out string name)
  {
    id = zdo.GetLong(CrafterKey(slot), 0L);
    name = zdo.GetString(CrafterNameKey(slot), "");
    // The recorded crafter is used only when both the id and the name are present.
    if (id != 0L && !string.IsNullOrEmpty(name)) return;
    // Next comes the game's per-slot player id, matched against the connected player list. If that
    // player is not listed or nothing is recorded, the local peer's id and player name are used.
    var crafter = zdo.GetLong(ZDOVars.s_playerID + slot, 0L);
    if (crafter != 0L && ZNet.instance != null)
      foreach (var info in ZNet.instance.GetPlayerList())
        if (info.m_characterID.UserID == crafter)
        {
          id = crafter;
          name = info.m_name;
          return;
        }
    id = ZNet.GetUID();
    name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
  }

  // The whole stack or nothing
  private static bool Store(Container chest, GameObject go, int stack)
  {
    var inv = chest != null ? chest.GetInventory() : null;
    // CanAddItem checks room for the whole stack first, so nothing is ever added in part.
    return inv != null && inv.CanAddItem(go, stack) && inv.AddItem(go, stack);
  }

  /// <summary>
  /// Shared result buffers for Places; see the note there on reuse.
  /// </summary>
  private static readonly Place[] ThreePlaces = new Place[3];
  private static readonly Place[] FourPlaces = new Place[4];
  private static readonly Dictionary<int, Shape> Shapes = new();
  private static readonly Dictionary<int, Vector3> ChestSizes = new();
  /// <summary>
  /// Per-station search results. The keys are live components, so Clear must drop them when the
  /// world ends.
  /// </summary>
  private static readonly Dictionary<Component, Found> Cache = new();
  /// <summary>
  /// Stations registered through Remember, which snapping, marking and chest checks iterate.
  /// </summary>
  private static readonly HashSet<Component> Known = new();
  private static readonly List<Component> Stale = new();
  private static Collider[] _hits = new Collider[256];
  private static readonly Dictionary<Component, float> FirstSeen = new();
  private static readonly RaycastHit[] InsetHits = new RaycastHit[32];
  private static readonly RaycastHit[] GroundHits = new RaycastHit[16];
  /// <summary>
  /// ZDO key under which a station remembers its output chest's position across loads.
  /// </summary>
  private static readonly int OutChestKey = "jalvator.smelterwindow.outchest".GetStableHashCode();

  /// <summary>
  /// One prefab's measured layout in station-local space: footprint centre (y zero) and half
  /// extents, side axes as unit local vectors, lateral spots along each side, and the opening
  /// places with their insets.
  /// </summary>
  private sealed class Shape
  {
    internal Vector3 Center;
    internal Vector3 Half;
    internal Vector3 Front;
    internal Vector3 Right;
    internal Vector3 Ore;
    internal Vector3 Fuel;
    internal Vector3 Door;
    internal bool MergedInput;
    internal float OreLateral;
    internal float FuelLateral;
    internal float BarsLateral;
    internal float DoorLateral;
    internal Place[] OpeningPlaces;
    internal bool InsetsDone;
  }

  /// <summary>
  /// One station's last search: when it ran and the chest found for each place index.
  /// </summary>
  private sealed class Found
  {
    internal float Time;
    internal readonly Container[] Chests = new Container[5];
  }

  /// <summary>
  /// A chest slot. Index selects the Found.Chests entry, Roles holds role bits, Axis is the outward
  /// local wall normal, Lateral the offset along the wall, Sideways a chest turned a quarter turn,
  /// and Inset how far the wall sits inside the footprint.
  /// </summary>
  private struct Place
  {
    internal int Index;
    internal int Roles;
    internal Vector3 Axis;
    internal float Lateral;
    internal bool Sideways;
    internal float Inset;
  }

  /// <summary>
  /// The values double as Place.Index and Found.Chests indexes; Door shares 0 with Ore, and Input
  /// is the shared ore-and-fuel place.
  /// </summary>
  internal enum Side
  {
    Ore = 0,
    Fuel = 1,
    Bars = 2,
    Door = 0,
    Input = 3
  }
}
