/*
 * Draws the spots where a chest could go as a square on the ground with a beam above it, using
 * line renderers from a reused pool. Each frame, callers run Begin, then Add (and possibly
 * Highlight), then End; End draws every collected spot and hides the pool entries it did not use.
 * Tick hides everything when End has not run for more than two frames. One material, made on first
 * use, is shared by every line, and Clear destroys the markers and that material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    /// <summary>
    /// Where a chest could go, while one is being placed: a square on the ground with a beam over it per spot, drawn with line renderers; the chosen one is drawn bolder.
    /// </summary>
    internal static class SlotMarkers
    {
        /// <summary>
        /// Colors that callers pass to tell the roles apart; FermenterChests uses OreColor for the
        /// top spot and BarsColor for the front spot.
        /// </summary>
        internal static readonly Color OreColor = new Color(1f, 0.55f, 0.15f);
        internal static readonly Color FuelColor = new Color(0.35f, 0.75f, 1f);
        internal static readonly Color BarsColor = new Color(1f, 0.86f, 0.3f);
        internal static readonly Color DoorColor = new Color(0.55f, 1f, 0.45f);

        private sealed class Marker
        {
            internal GameObject Root;
            internal LineRenderer Frame;
            internal LineRenderer Beam;
        }

        /// <summary>
        /// Entries past _used are hidden, not destroyed, and are reused by the next End.
        /// </summary>
        private static readonly List<Marker> Pool = new List<Marker>();
        private static Material _material;
        private static int _used;
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Together with _visible, this lets Tick notice when End has stopped being called.
        /// </summary>
        private static int _shownFrame = -100;
        private static bool _visible;

        private struct Place
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Size;
            internal Color Color;
        }

        private static readonly List<Place> Places = new List<Place>();
        /// <summary>
        /// -1 means no square is bold.
        /// </summary>
        private static int _chosen = -1;

        /// <summary>
        /// Start collecting: every spot handed to Add gets a square when End is called.
        /// </summary>
        internal static void Begin()
        {
            Places.Clear();
            _chosen = -1;
        }

        /// <summary>
        /// One collected square: a sized chest at a spot in a color, bold when chosen (a second chosen one lets the later one win).
        /// </summary>
        internal static void Add(Vector3 position, Quaternion rotation, Vector3 chestSize, Color color, bool chosen)
        {
            if (chosen)
            {
                // The index the place is about to take.
                _chosen = Places.Count;
            }

            Places.Add(new Place { Position = position, Rotation = rotation, Size = chestSize, Color = color });
        }

        /// <summary>
        /// Makes the square at the given index the bold one.
        /// </summary>
        internal static void Highlight(int index)
        {
            // The index counts Add calls since Begin; an index with no place makes no square bold.
            _chosen = index;
        }

        private static void Draw(Vector3 position, Quaternion rotation, Vector3 chestSize, Color color, bool chosen)
        {
            Marker marker = Next();
            if (marker == null)
            {
                return;
            }

            // The square covers the chest's width (x) by its depth (z), turned by the rotation and
            // lifted slightly above the spot.
            float half = chestSize.x / 2f;
            float back = chestSize.z / 2f;
            Vector3 lift = Vector3.up * 0.06f;
            Corners[0] = position + rotation * new Vector3(-half, 0f, -back) + lift;
            Corners[1] = position + rotation * new Vector3(half, 0f, -back) + lift;
            Corners[2] = position + rotation * new Vector3(half, 0f, back) + lift;
            Corners[3] = position + rotation * new Vector3(-half, 0f, back) + lift;
            marker.Frame.positionCount = 4;
            marker.Frame.SetPositions(Corners);
            // The chosen square is wider, lighter and opaque.
            float width = chosen ? 0.10f : 0.055f;
            marker.Frame.startWidth = marker.Frame.endWidth = width;
            Color frame = chosen ? Color.Lerp(color, Color.white, 0.35f) : color;
            frame.a = chosen ? 1f : 0.85f;
            marker.Frame.startColor = marker.Frame.endColor = frame;

            marker.Beam.SetPosition(0, position + lift);
            // The beam rises 1.1, or 1.6 when chosen, and fades from partly opaque at the ground
            // to clear at the top.
            marker.Beam.SetPosition(1, position + Vector3.up * (chosen ? 1.6f : 1.1f));
            marker.Beam.startWidth = chosen ? 0.09f : 0.06f;
            marker.Beam.endWidth = 0.01f;
            Color faded = color;
            faded.a = 0f;
            Color bright = color;
            bright.a = chosen ? 0.9f : 0.6f;
            marker.Beam.startColor = bright;
            marker.Beam.endColor = faded;
            if (!marker.Root.activeSelf)
            {
                marker.Root.SetActive(true);
            }
        }

        internal static void End()
        {
            // Resetting the count makes Next hand out the pool from its start.
            _used = 0;
            for (int i = 0; i < Places.Count; i++)
            {
                Place place = Places[i];
                Draw(place.Position, place.Rotation, place.Size, place.Color, i == _chosen);
            }

            // Markers left over from an earlier, longer frame are hidden.
            for (int i = _used; i < Pool.Count; i++)
            {
                if (Pool[i].Root != null && Pool[i].Root.activeSelf)
                {
                    Pool[i].Root.SetActive(false);
                }
            }

            _shownFrame = Time.frameCount;
            _visible = _used > 0;
        }

        /// <summary>
        /// Hides the squares once more than two frames have passed without them being drawn again.
        /// </summary>
        internal static void Tick()
        {
            if (_visible && Time.frameCount - _shownFrame > 2)
            {
                // With no places, End hides every marker.
                Begin();
                End();
                _visible = false;
            }
        }

        internal static void Clear()
        {
            foreach (Marker marker in Pool)
            {
                if (marker.Root != null)
                {
                    Object.Destroy(marker.Root);
                }
            }

            Pool.Clear();
            _used = 0;
            if (_material != null)
            {
                Object.Destroy(_material);
                _material = null;
            }
        }

        private static Marker Next()
        {
            // A pool entry is reused unless its object has been destroyed, in which case a new
            // marker takes its index.
            if (_used < Pool.Count && Pool[_used].Root != null)
            {
                return Pool[_used++];
            }

            Material material = Material();
            // With no shader found, the marker is skipped and Draw does nothing.
            if (material == null)
            {
                return null;
            }

            GameObject root = new GameObject("JALVATOR_SmelterChests_Slot");
            // Kept across scene loads, so only Clear removes it.
            Object.DontDestroyOnLoad(root);
            Marker marker = new Marker { Root = root, Frame = Line(root, "Frame", material, true), Beam = Line(root, "Beam", material, false) };
            marker.Beam.positionCount = 2;
            if (_used < Pool.Count)
            {
                Pool[_used] = marker;
            }
            else
            {
                Pool.Add(marker);
            }

            _used++;
            return marker;
        }

        private static LineRenderer Line(GameObject root, string name, Material material, bool loop)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.loop = loop;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static Material Material()
        {
            if (_material != null)
            {
                return _material;
            }

            // Tries each shader in turn and uses the first one found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                return null;
            }

            // 3100 places the lines after Unity's default transparent queue of 3000.
            _material = new Material(shader) { renderQueue = 3100 };
            return _material;
        }
    }
}
