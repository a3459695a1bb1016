using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
	public partial class VittlesPlugin : BaseUnityPlugin
	{
		// Lays out the spots the player marked by hand, once per shop and group.
		private void ApplyMarks()
		{
			List<Mark> marks = Marks();
			if (marks.Count == 0) { return; }
			// Destroyed shops compare equal to null in Unity, so their entries are dropped here
			// and the list does not keep dead keys.
			_marked.RemoveAll(kv => kv.Key == null);

			// the first spawner of each shop, by the shop's path
			Dictionary<string, ShopItemSpawner> byPath = new Dictionary<string, ShopItemSpawner>();
			foreach (ShopItemSpawner s in Spawners())
			{
				// Spawners that OursSpot accepts are skipped, so a shop is only found through its
				// own stock.
				if (s == null || s.transform.parent == null || OursSpot(s.name)) { continue; }
				string path = PathOf(s.transform.parent);
				// Several spawners can share one shop path. Only the first one met is kept as the
				// anchor for marks.
				if (!byPath.ContainsKey(path)) { byPath[path] = s; }
			}

			foreach (Mark mark in marks)
			{
				ShopItemSpawner found;
				if (!byPath.TryGetValue(mark.path, out found)) { continue; }
				Transform parent = found.transform.parent;
				string group = GroupOf(mark.key);
				// The pair is recorded before the setting and template checks. A group that is
				// switched off or cannot be had is therefore not tried again at that shop.
				if (_marked.Exists(kv => kv.Key == parent && kv.Value == group)) { continue; }
				_marked.Add(new KeyValuePair<Transform, string>(parent, group));
				if (group == "skillet" && !SellSkillets.Value) { continue; }
				if (group == "bowl" && !SellBowls.Value) { continue; }
				GameObject template = TemplateFor(mark.key);
				if (template == null)
				{
					Logger.LogInfo("Vittles: a spot marked at " + ShopName(parent) + " is for '" + mark.key
						+ "', which cannot be had this run (its mod not installed?) - left empty.");
				}
				else
				{
					// Any existing spot with the same name is removed first, so the hand mark
					// replaces it and does not add a second one.
					RemoveSpots(parent, SpotNameOf(mark.key));
					MakeMarked(parent, mark, found);
					Logger.LogInfo("Vittles: a " + NameOf(template) + " spot set at " + ShopName(parent) + " where it was marked by hand.");
				}
			}
		}

		// ---- laying the stock out on the shelf -------------------------------

		// Half the footprint, taken off the 3D model's mesh bounds.
		private static float HalfOf(GameObject prefab)
		{
			MeshFilter mf = prefab != null ? prefab.GetComponent<MeshFilter>() : null;
			// A prefab with no mesh counts as 0.15 m half-wide.
			if (mf == null || mf.sharedMesh == null) { return 0.15f; }
			var b = mf.sharedMesh.bounds;
			// Both axes include the mesh's offset and the larger one is used, so a quarter turn
			// still fits. For example, extents.x 0.1 and center.x -0.05 give 0.15; z gives 0.08;
			// the result is 0.15.
			return Mathf.Max(b.extents.x + Mathf.Abs(b.center.x),
				b.extents.z + Mathf.Abs(b.center.z));
		}

		private static bool HasChild(Transform parent, string name)
		{
			foreach (Transform child in parent) { if (child.name == name) { return true; } }
			return false;
		}

		// The region a shop is at, from its own name ("island <n> A ..."), else from where it stands.
		private static PortRegion RegionOfShop(Transform parent)
		{
			string[] words = ShopName(parent).Split(' ');
			// Only the third word holds the region letter, as in "island 3 A ...". Any other
			// letter falls back to the position.
			if (words.Length > 2 && words[0] == "island")
			{
				if (words[2] == "A") { return PortRegion.alankh; }
				if (words[2] == "M") { return PortRegion.medi; }
				if (words[2] == "E") { return PortRegion.emerald; }
			}
			return RegionOf(parent.position);
		}

		// The region of the nearest port within 600 m, skipping ports that have none.
		private static PortRegion RegionOf(Vector3 p)
		{
			// Starting at 600 means farther ports never win. The comparison is strict, so on a tie
			// the first port met is kept.
			Port near = null; float best = 600f;
			if (Port.ports != null) { foreach (Port port in Port.ports)
			{
				if (port == null || port.region == PortRegion.none) { continue; }
				float d = Vector3.Distance(port.transform.position, p);
				if (d < best) { best = d; near = port; }
			}}
			return near != null ? near.region : PortRegion.none;
		}

		// Lays `template` on a free, level and supported place inside the shop near
		// its own stock: on the floor beside it, on the stock's shelf, or on any
		// clear top nearby.
		private bool TrySpot(Transform parent, List<ShopItemSpawner> near,
			GameObject template, string spotName, bool floor = false, bool quiet = false)
		{
			MeshFilter mf = template.GetComponent<MeshFilter>();
			if (mf == null || mf.sharedMesh == null) { return false; }
			Bounds b = mf.sharedMesh.bounds;
			float ours = HalfOf(template);

			// anchors in name order
			near.Sort((x, y) => string.CompareOrdinal(x.name, y.name));

			// every spawner already in the shop, with its half footprint: one item is never
			// allowed nearer by centre than both their own half-widths put together
			List<KeyValuePair<Vector3, float>> others = new List<KeyValuePair<Vector3, float>>();
			// This includes inactive spawners and spots this code added earlier, so a new spot
			// keeps clear of those too.
			foreach (ShopItemSpawner o in parent.GetComponentsInChildren<ShopItemSpawner>(true))
			{
				if (o != null) { others.Add(new KeyValuePair<Vector3, float>(o.transform.position, HalfOf(o.itemPrefab))); }
			}

			int[] why = new int[7]; // 0 no surface, 1 off the counter, 2 over an edge, 3 blocked, 4 outside the shop, 5 too near the product already there, 6 behind a wall
			System.Func<Vector3, Quaternion, float, float?, Transform, bool> fits = (c, rot, y, sy, from) =>
			{
				// sy is the anchor's shelf height. On the shelf pass the spot must be within 3 cm
				// of it.
				if (sy.HasValue && Mathf.Abs(y - sy.Value) > 0.03f) { why[1]++; return false; }
				if (!Supported(c, rot, b, y)) { why[2]++; return false; }
				if (!Free(c, rot, b, y)) { why[3]++; return false; }
				if (!InsideShop(c)) { why[4]++; return false; }
				// This is the pivot height the spot would get. Stock whose pivot is more than 30
				// cm higher or lower is on another shelf and is ignored.
				float pivotY = y - b.min.y;
				foreach (KeyValuePair<Vector3, float> other in others)
				{
					if (Mathf.Abs(other.Key.y - pivotY) > 0.3f) { continue; }
					Vector3 d = other.Key - c; d.y = 0f;
					// For example, half-widths of 0.15 and 0.10 need centres at least 0.27 m
					// apart.
					if (d.magnitude < ours + other.Value + 0.02f) { why[5]++; return false; }
				}
				// the line from the anchor, 4 cm up, must reach the spot without meeting
				// anything but ship items and physics crates
				if (from != null)
				{
					Vector3 from0 = from.position + Vector3.up * 0.04f;
					Vector3 to0 = new Vector3(c.x, from.position.y + 0.04f, c.z);
					if (Physics.Linecast(from0, to0, out RaycastHit wall, ~0, QueryTriggerInteraction.Ignore)
						&& wall.collider != null
						&& wall.collider.GetComponentInParent<ShipItem>() == null
						&& wall.collider.GetComponentInParent<ItemRigidbody>() == null)
					{ why[6]++; return false; }
				}
				return true;
			};
			System.Action<Vector3, Quaternion, float, ShopItemSpawner, string> setSpot = (c, rot, y, s, how) =>
			{
				GameObject go = new GameObject(spotName);
				go.transform.SetParent(parent, false);
				go.transform.localScale = s.transform.localScale;
				// This sets the pivot so that the mesh bottom sits 3 mm above the surface. For
				// example, y 1.0 and b.min.y -0.05 give 1.053.
				go.transform.position = new Vector3(c.x, y - b.min.y + 0.003f, c.z);
				go.transform.rotation = rot;
				go.AddComponent<MeshFilter>();
				// The spot itself stays invisible. Only the spawner on it matters.
				go.AddComponent<MeshRenderer>().enabled = false;
				ShopItemSpawner spawner = go.AddComponent<ShopItemSpawner>();
				spawner.itemPrefab = template;
				spawner.priceMult = 1f;
				spawner.availableAtNight = s.availableAtNight;
				Logger.LogInfo("Vittles: a " + template.name + " spot set at " + ShopName(parent) + ", " + how
					+ " (at " + go.transform.position.ToString("F2") + ", in '" + parent.name + "').");
			};

			if (floor)
			{
				for (int n = 0; n < 4 && n < near.Count; n++)
				{
					Transform anchor = near[n].transform;
					// With no surface found, the anchor's own height stands in for the top.
					float top = Surface(anchor.position) ?? anchor.position.y;
					// This looks from 5 cm below the stock's surface for something lower
					// underneath.
					float? under = LowerTop(anchor.position, top - 0.05f);
					// the stock stands on a counter when there is a drop of over 30 cm below it
					bool below = under.HasValue && top - under.Value > 0.3f;
					List<Vector3> candidates = new List<Vector3>();
					// The grid uses 15 cm steps within a 2.2 m circle, since 4.84 is 2.2 squared.
					for (float f = -2.2f; f <= 2.2f; f += 0.15f)
					for (float g = -2.2f; g <= 2.2f; g += 0.15f)
					{
						if (f * f + g * g > 4.84f) { continue; }
						candidates.Add(anchor.position + anchor.right * f + anchor.forward * g);
					}
					// nearest the stock first
					candidates.Sort((p, q) => (p - anchor.position).sqrMagnitude.CompareTo((q - anchor.position).sqrMagnitude));
					Quaternion[] floorRots = { anchor.rotation, anchor.rotation * Quaternion.Euler(0f, 90f, 0f) };
					foreach (Vector3 fc in candidates)
					{
						// For stock on a counter, the cast starts 30 cm under the top so the
						// counter itself is not hit. Otherwise it starts 5 cm above.
						float? ft = LowerTop(fc, below ? top - 0.3f : top + 0.05f);
						if (!ft.HasValue) { why[0]++; continue; }            // no floor at all here
						// For stock on a counter, the floor must lie 0.3 to 1.4 m below the top.
						// Otherwise it must be within 6 cm of the stock's level.
						if (below ? ft.Value > top - 0.3f || top - ft.Value > 1.4f
							: Mathf.Abs(ft.Value - top) > 0.06f) { why[1]++; continue; }
						Vector3 c = fc; c.y = ft.Value;
						// nothing solid may hang over the item
						if (Overhead(c, ft.Value + b.size.y + 0.02f, 0.6f)) { why[3]++; continue; }
						foreach (Quaternion rot in floorRots)
						{
							if (fits(c, rot, ft.Value, null, anchor))
							{
								setSpot(c, rot, ft.Value, near[n], ((c - anchor.position).magnitude).ToString("0.0") + " m from '"
									+ near[n].itemPrefab.name + "', on the floor beside it");
								return true;
							}
						}
					}
				}
				// report (once per item and shop): what stopped the places looked at
				if (!quiet) { SayOnce("tried floor|" + template.name + "|" + ShopName(parent), "Vittles: places tried on the floor for the " + template.name
					+ " at " + ShopName(parent) + " - no surface " + why[0] + ", not the floor " + why[1]
					+ ", over an edge " + why[2] + ", blocked or roofed " + why[3]
					+ ", outside the shop " + why[4] + ", too near other stock " + why[5]
					+ ", behind a wall " + why[6] + "."); }
				return false;
			}

			// on the shelf of each of the first six stock items, beside it
			for (int n = 0; n < 6 && n < near.Count; n++)
			{
				Transform anchor = near[n].transform;
				float? top = Surface(anchor.position);
				if (!top.HasValue) { why[0]++; continue; }
				// This is the half footprint of the anchor's own item, not of the template.
				float anchorHalf = HalfOf(near[n].itemPrefab);
				Quaternion[] shelfRots = { anchor.rotation, anchor.rotation * Quaternion.Euler(0f, 90f, 0f) };
				Vector3[] offsets = { anchor.right, -anchor.right, anchor.forward, -anchor.forward,
					(anchor.right + anchor.forward).normalized, (anchor.right - anchor.forward).normalized,
					(-anchor.right + anchor.forward).normalized, (-anchor.right - anchor.forward).normalized };
				// the smallest gap that clears first
				foreach (float extra in new[] { 0.03f, 0.08f, 0.15f, 0.25f, 0.40f })
				foreach (Vector3 away in offsets)
				foreach (Quaternion rot in shelfRots)
				{
					// For example, 0.15 + 0.12 + 0.03 gives 0.30 m from the anchor's centre.
					float reach = ours + anchorHalf + extra;
					// The anchor's height is kept because Surface only counts hits up to 2 cm
					// above the point, which rules out a shelf overhead.
					Vector3 c = anchor.position + away * reach; c.y = anchor.position.y;
					float? top2 = Surface(c);
					if (!top2.HasValue) { why[0]++; continue; }
					if (fits(c, rot, top2.Value, top, anchor))
					{
						setSpot(c, rot, top2.Value, near[n], reach.ToString("0.00") + " m from '" + near[n].itemPrefab.name + "' on its shelf");
						return true;
					}
				}
			}

			// last: any clear top near the first stock item, no more than 60 cm below its own
			if (near.Count > 0)
			{
				ShopItemSpawner anchor0 = near[0];
				Transform anchor = anchor0.transform;
				float? top = Surface(anchor.position);
				// Surface counts hits up to 2 cm above this foot, so tops up to about 32 cm above
				// the anchor's surface qualify.
				float foot = (top ?? anchor.position.y) + 0.3f;
				List<Vector3> candidates = new List<Vector3>();
				for (float f = -2.2f; f <= 2.2f; f += 0.2f)
				for (float g = -2.2f; g <= 2.2f; g += 0.2f)
				{
					if (f * f + g * g > 4.84f) { continue; }
					candidates.Add(anchor.position + anchor.right * f + anchor.forward * g);
				}
				candidates.Sort((p, q) => (p - anchor.position).sqrMagnitude.CompareTo((q - anchor.position).sqrMagnitude));
				Quaternion[] flats = { anchor.rotation, anchor.rotation * Quaternion.Euler(0f, 90f, 0f) };
				foreach (Vector3 raw in candidates)
				{
					Vector3 c = raw; c.y = foot;
					float? groundHit = Surface(c);
					if (!groundHit.HasValue) { why[0]++; continue; }
					if (top.HasValue && groundHit.Value < top.Value - 0.6f) { why[1]++; continue; }
					foreach (Quaternion rot in flats)
					{
						// With no anchor passed there is no shelf-level check and no wall check.
						if (fits(c, rot, groundHit.Value, null, null))
						{
							setSpot(c, rot, groundHit.Value, anchor0, ((c - anchor.position).magnitude).ToString("0.0") + " m from '"
								+ anchor0.itemPrefab.name + "', on a clear top nearby");
							return true;
						}
					}
				}
			}

			// The key includes spotName, unlike the floor report, so each spot name is logged
			// once.
			SayOnce("tried|" + template.name + "|" + ShopName(parent) + "|" + spotName, "Vittles: places tried for the " + template.name
				+ " at " + ShopName(parent) + " - no surface " + why[0] + ", off the shelf "
				+ why[1] + ", over an edge " + why[2] + ", blocked " + why[3] + ", outside the shop " + why[4]
				+ ", too near other stock " + why[5] + ", behind a wall " + why[6] + ".");
			return false;
		}

		// The highest surface under a point (at most 2 cm above it), not counting
		// ship items or physics crates.
		private static float? Surface(Vector3 p)
		{
			float? best = null;
			// The ray runs from 35 cm above the point to 85 cm below it. Hits more than 2 cm above
			// the point are ignored.
			foreach (RaycastHit o in Physics.RaycastAll(p + Vector3.up * 0.35f, Vector3.down, 1.2f, ~0, QueryTriggerInteraction.Ignore))
			{
				if (o.collider != null && o.point.y <= p.y + 0.02f && o.collider.GetComponentInParent<ShipItem>() == null
					&& o.collider.GetComponentInParent<ItemRigidbody>() == null && (best == null || o.point.y > best.Value)) { best = o.point.y; }
			}
			return best;
		}

		// The highest surface within 1.6 m below the height `from` at a point, not
		// counting ship items or physics crates.
		private static float? LowerTop(Vector3 p, float from)
		{
			float? best = null;
			foreach (RaycastHit o in Physics.RaycastAll(new Vector3(p.x, from, p.z), Vector3.down, 1.6f, ~0, QueryTriggerInteraction.Ignore))
			{
				if (o.collider != null && o.collider.GetComponentInParent<ShipItem>() == null
					&& o.collider.GetComponentInParent<ItemRigidbody>() == null && (best == null || o.point.y > best.Value)) { best = o.point.y; }
			}
			return best;
		}

		// Anything solid (not a ship item or a physics crate) no more than `room`
		// above the height `top` at a point.
		private static bool Overhead(Vector3 p, float top, float room)
		{
			foreach (RaycastHit o in Physics.RaycastAll(new Vector3(p.x, top, p.z), Vector3.up, room, ~0, QueryTriggerInteraction.Ignore))
			{
				if (o.collider != null && o.collider.GetComponentInParent<ShipItem>() == null
					&& o.collider.GetComponentInParent<ItemRigidbody>() == null) { return true; }
			}
			return false;
		}

		private static Vector3 Foot(Vector3 c, Quaternion rot, Bounds b, float fx, float fz)
		{
			return c + rot * new Vector3(b.center.x + b.extents.x * fx, 0f, b.center.z + b.extents.z * fz);
		}

		private static bool Supported(Vector3 c, Quaternion rot, Bounds b, float y)
		{
			// The four corners sit at 80% of the mesh extents, plus the centre. All five must find
			// a surface within 2 cm of y.
			float[,] feet = { { 0.8f, 0.8f }, { -0.8f, 0.8f }, { 0.8f, -0.8f }, { -0.8f, -0.8f }, { 0f, 0f } };
			for (int i = 0; i < 5; i++)
			{
				// Probing 1 cm above y lets Surface accept tops up to 3 cm above y.
				Vector3 p = Foot(c, rot, b, feet[i, 0], feet[i, 1]); p.y = y + 0.01f;
				float? s = Surface(p);
				if (s == null || Mathf.Abs(s.Value - y) > 0.02f) { return false; }
			}
			return true;
		}

		private static bool Free(Vector3 c, Quaternion rot, Bounds b, float y)
		{
			Vector3 cen = Foot(c, rot, b, 0f, 0f);
			// The box is lifted 6 mm off the surface and padded 1 cm sideways.
			cen.y = y + 0.006f + b.size.y * 0.5f;
			Vector3 half = new Vector3(b.extents.x + 0.01f, b.extents.y, b.extents.z + 0.01f);
			foreach (Collider col in Physics.OverlapBox(cen, half, rot, ~0, QueryTriggerInteraction.Ignore))
			{
				// Colliders that end below y + 12 mm are the surface itself and do not block.
				if (col == null || col.bounds.max.y < y + 0.012f) { continue; }
				return false;
			}
			return true;
		}

		// The name of the island or shipyard a shop sits under, else its own name.
		private static string ShopName(Transform parent)
		{
			for (Transform t = parent; t != null; t = t.parent)
			{
				// The nearest ancestor that matches wins, checking the shop itself first.
				if (t.name.StartsWith("island") || t.name.Contains("Shipyard")) { return t.name; }
			}
			return parent.name;
		}

		// Whether a point is inside any shop area: by the bounds of a non-convex
		// mesh collider, or exactly by any other collider.
		private static bool InsideShop(Vector3 p)
		{
			foreach (ShopArea area in UnityEngine.Object.FindObjectsOfType<ShopArea>())
			{
				foreach (Collider col in area.GetComponents<Collider>())
				{
					if (col == null || !col.enabled) { continue; }
					// ClosestPoint only works on convex mesh colliders, so the looser
					// world-aligned bounds are used here instead.
					if (col is MeshCollider && !((MeshCollider)col).convex)
					{
						if (col.bounds.Contains(p)) { return true; }
					}
					else if ((col.ClosestPoint(p) - p).sqrMagnitude < 1e-6f) { return true; }
				}
			}
			return false;
		}

		private readonly List<Transform> _laidOut = new List<Transform>();
		private readonly List<Transform> _twins = new List<Transform>();
		private readonly List<Transform> _skDone = new List<Transform>();
		private readonly List<Transform> _bowlDone = new List<Transform>();
		private readonly Dictionary<string, List<Transform>> _moreDone = new Dictionary<string, List<Transform>>();
		private readonly Dictionary<string, float> _floorRetry = new Dictionary<string, float>();
		private readonly HashSet<ShopItemSpawner> _meatsDone = new HashSet<ShopItemSpawner>();
		private readonly List<Transform>[] _foodDone = { new List<Transform>(), new List<Transform>(), new List<Transform>(), new List<Transform>() };
		// shops and groups already laid out from the hand-made marks
		private readonly List<KeyValuePair<Transform, string>> _marked = new List<KeyValuePair<Transform, string>>();
	}
}
