/*
 * Replaces the stock of chosen island shops with the plugin's own goods, and holds the plugin's
 * identity, item indices, config entries and shared assets. ShopSwaps scans the shop spawners and
 * gathers the island shop roots that a Layout matches. It keeps one root per shop name, the one
 * carrying the most of that layout's spots, and passes each to LayOut once. LayOut then deletes
 * the layout's take spots, moves its move spots, clears old spots of each placed kind and builds
 * new ShopItemSpawner objects at fixed local points. Placement relies on downward raycasts that
 * skip items. Per-root results are cached in _passLayout, and roots already handled or skipped are
 * remembered in _laidOut and _twins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    [BepInPlugin(Guid, "Vittles", Version)]
    [BepInDependency("com.pridalio.hookshangmore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alsatra.sailwind.betterstoves", "1.0.20")]
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid names this plugin in the BepInPlugin attribute; BetterStovesGuid is the same id as
        /// the hard dependency declared above it.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.vittles";
        internal const string BetterStovesGuid = "com.alsatra.sailwind.betterstoves";
        public const string Version = "1.0.64";

        internal const int SkilletIndex   = 32707;
        internal const int WoodBowlIndex  = 32708;
        internal const int MetalBowlIndex = 32709;
        internal const int PorcelainBowlIndex = 32710;
        internal const int WokIndex = 32711;
        internal const int SheetIndex = 32712;
        internal const int SackIndex = 32713;
        internal const int BagIndex = 32716;
        internal const int JarIndex = 32719;
        internal const int PorkCaskIndex  = 32720;
        internal const int BeefCaskIndex  = 32721;
        internal const int EmptyCaskIndex = 32722;
        internal const int CoopIndex = 32725;
        internal const int LastIndex      = 32751;
        /// <summary>
        /// Stock game item indices: the two pots and the four mugs, which BowlDonor and ID draw on.
        /// </summary>
        internal const int SmallPot = 156;
        internal const int BigPot   = 157;
        internal const int MugWood  = 100;
        internal const int MugClay  = 101;
        internal const int MugMetal = 102;
        internal const int MugGold  = 103;
        internal const int LiquidStirFry = 17;
        internal const int LiquidSoup    = 18;
        // The scan bound of the game's item list, as in the other scans.
        internal const int MAX_ITEMS = 32000;
        // The jar is made from the clay mug, or the wooden one when that is missing.
        internal static class ID
        {
            internal const int Mug = MugClay, Mug2 = MugWood, Jar = JarIndex;
        }

        internal static VittlesPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Sold reads SellSkillets, SellBowls and SellMore to decide which placed items get a spot.
        /// </summary>
        internal static ConfigEntry<int>   SkilletPrice;
        internal static ConfigEntry<int>   WokPrice;
        internal static ConfigEntry<int>   BowlPrice;
        internal static ConfigEntry<float> Holds;
        internal static ConfigEntry<float> CookSpeed;
        internal static ConfigEntry<float> Bonus;
        internal static ConfigEntry<float> GrillSpeed;
        internal static ConfigEntry<float> BiteEnergy;
        internal static ConfigEntry<float> BakeMinutes;
        internal static ConfigEntry<float> RiceMinutes;
        internal static ConfigEntry<bool>  Burns;
        internal static ConfigEntry<bool>  KeepProtein;
        internal static ConfigEntry<bool>  SellSkillets;
        internal static ConfigEntry<bool>  SellBowls;
        internal static ConfigEntry<bool>  CheckVittles;
        internal static ConfigEntry<bool>  MarkSpotNow;
        internal static ConfigEntry<bool>  RemoveSpotNow;
        internal static ConfigEntry<bool>  KitNow;
        internal static ConfigEntry<bool>  LogItems;
        internal static ConfigEntry<bool>  SellMore;
        internal static ConfigEntry<bool>  SellGreens;
        internal static ConfigEntry<bool>  SellLimes;
        internal static ConfigEntry<bool>  SellBiscuits;
        internal static ConfigEntry<bool>  CookNow;
        internal static ConfigEntry<KeyCode> VittlesKey;
        internal static ConfigEntry<KeyCode> BookKey;
        internal static ConfigEntry<string>  MarkedSpots;

        private const string BundleFile = "vittles";
        private const string OldBundleFile = "stirfry";
        private static AssetBundle _bundle;
        internal static GameObject SkilletTemplate;
        internal static GameObject WokTemplate;
        internal static GameObject SheetTemplate;
        /// <summary>
        /// One template per bowl, in the order wood, metal, porcelain; BowlIndex, BowlDonor and
        /// BowlOf all use this same order.
        /// </summary>
        internal static readonly GameObject[] BowlTemplates = new GameObject[3];
        private static GameObject _pieces;
        private static readonly List<GameObject> _models = new List<GameObject>();
        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        internal static readonly int[]    BowlIndex = { WoodBowlIndex, MetalBowlIndex, PorcelainBowlIndex };
        private static readonly int[]    BowlDonor = { MugWood, MugMetal, MugClay };
        private static bool _repopulating;

        private static bool _built;
        internal static Material Seasoned, CarbonSteel, Wood, Metal, Porcelain, Biscuit, SoupSurface;

        /// <summary>
        /// A hand-made shop plan: shop is matched as a substring of the lowercased shop name, name
        /// is only used in the log, take lists spots to delete, move lists spots to shift and put
        /// lists new spots to build.
        /// </summary>
        private sealed class Layout
        {
            internal string shop, name;
            internal FixedPut[]  put = new FixedPut[0];
            internal FixedMove[] move = new FixedMove[0];
            internal string[]    take = new string[0];
        }
        /// <summary>
        /// what is the item key read by TemplateOf, SpotOf and Sold; like names an existing stand
        /// whose scale and night flag are copied; x, y, z is a point in the shop root's local
        /// space; yaw is in degrees.
        /// </summary>
        private sealed class FixedPut { public string what, like; public float x, y, z, yaw; }
        /// <summary>
        /// spot is the child to move, x and z are local coordinates, and table chooses sliding
        /// along its table over dropping to the floor.
        /// </summary>
        private sealed class FixedMove { public string spot; public float x, z; public bool table; }


        private static Transform _holder;

        private const int NoteWidth = 56;
        private static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();

        private static readonly Dictionary<int, Texture2D> _dryTex = new Dictionary<int, Texture2D>();
        private static readonly HashSet<int> _heldWarned = new HashSet<int>();

        private float _nextCheck;
        private float _nextShops;
        private bool _lateArmed;

        private const string SkilletSpot = "cast-iron skillet (shop spot)";
        private const string BowlSpot    = "bowl (shop spot)";

        private const float ShopWindowSeconds = 30f;
        private const float ShopRetrySeconds  = 20f;
        private static float _shopRetryAt;
        internal static int IslandSerial;
        private static bool _shopsWaiting;
        private static ShopItemSpawner[] _spawners;

        private static readonly Dictionary<Transform, PortRegion> _passRegion = new Dictionary<Transform, PortRegion>();
        /// <summary>
        /// Keyed by shop root; a destroyed root stays as a key, but the cached value is only ever
        /// read back for the same root.
        /// </summary>
        private static readonly Dictionary<Transform, Layout> _passLayout = new Dictionary<Transform, Layout>();
        private static readonly Dictionary<int, string> _lowerNames = new Dictionary<int, string>();
        private static readonly HashSet<string> _said = new HashSet<string>();
        private static GameObject _lambChop;
        private static GameObject _porkChop;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string FoodSpotPrefix = "marked shop spot ";

        /// <summary>
        /// Finds the Layout for a shop root; the first entry in Layouts whose shop text occurs in
        /// the lowercased shop name wins, so more specific entries have to come first.
        /// </summary>
        private static Layout LayoutFor(Transform parent)
        {
            Layout hit;
            // A null result is cached as well, so a shop without a layout is not searched for
            // again.
            if (parent != null && _passLayout.TryGetValue(parent, out hit)) return hit;
            string shop = ShopName(parent).ToLowerInvariant();
            hit = null;
            foreach (Layout l in Layouts) if (shop.Contains(l.shop)) { hit = l; break; }
            if (parent != null) _passLayout[parent] = hit;
            return hit;
        }
        /// <summary>
        /// Gives the BowlTemplates index for a region, or -1 when that region sells no bowl.
        /// </summary>
        private static int BowlOf(PortRegion r)
        {
            switch (r)
            {
                case PortRegion.medi: return 1;     // metal
                case PortRegion.alankh:  return 0;  // wood
                case PortRegion.emerald: return 2;  // porcelain
                default: return -1;
            }
        }
        /// <summary>
        /// Emerald shops get the wok and every other region gets the skillet.
        /// </summary>
        private static GameObject PanFor(Transform parent)
        {
            return RegionOfShop(parent) == PortRegion.emerald ? WokTemplate : SkilletTemplate;
        }
        /// <summary>
        /// BowlFor returns null in regions without a bowl; TemplateOf passes that null on, and
        /// LayOut then skips the put.
        /// </summary>
        private static GameObject BowlFor(Transform parent)
        {
            int i = BowlOf(RegionOfShop(parent));
            return i < 0 ? null : BowlTemplates[i];
        }
        // did the file lay this stand out by hand?
        private bool Covered(Transform parent, string what)
        {
            // With no matching layout this is false, so shops without a layout never count as
            // covered.
            Layout l = LayoutFor(parent);
            if (l == null) return false;
            foreach (FixedPut fp in l.put) if (fp.what == what) return true;
            return false;
        }
        /// <summary>
        /// Maps a put's item key to the prefab its spawner copies; an unknown key returns null.
        /// </summary>
        private static GameObject TemplateOf(Transform root, string what)
        {
            // Lamb and pork come from the game's prefab directory, so they yield null until
            // PrefabsDirectory has an instance.
            GameObject[] prefabs = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            switch (what)
            {
                case "pan":
                    return PanFor(root);
                case "bowl":
                    return BowlFor(root);
                case "sheet":
                    return SheetTemplate;
                case "coop":
                    return Hens.Template;
                case "jar":
                    return Jars.Template;
                case "beef":
                    return VFoods.Template(VFoods.Beef);
                case "lamb":
                    return prefabs == null ? null : GameMeat(true);
                case "pork":
                    return prefabs == null ? null : GameMeat(false);
                case "porkcask":
                    return SaltMeat.PorkCask;
                case "beefcask":
                    return SaltMeat.BeefCask;
                case "emptycask":
                    return SaltMeat.EmptyCask;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives the name a spawner object gets for an item key; keys without their own name fall
        /// back to the key plus " (shop spot)", e.g. "rope" becomes "rope (shop spot)".
        /// </summary>
        private static string SpotOf(string what)
        {
            switch (what)
            {
                case "pan": return SkilletSpot;
                case "bowl": return BowlSpot;
                case "sheet":  return SheetSpot;
                case "coop":   return CoopSpot;
                case "jar":    return JarSpot;
                case "beef":   return BeefSpot;
                case "lamb":   return LambSpot;
                case "pork":   return PorkSpot;
                case "porkcask":  return PorkCaskSpot;
                case "beefcask":  return BeefCaskSpot;
                case "emptycask": return EmptyCaskSpot;
                default: return what + " (shop spot)";
            }
        }
        private const string SheetSpot = "baking sheet (shop spot)", CoopSpot = "chicken coop (shop spot)", JarSpot = "preserving jar (shop spot)", BeefSpot = "beef (shop spot)", LambSpot = "lamb (shop spot)", PorkSpot = "pork (shop spot)";
        private const string PorkCaskSpot = "cask of salt pork (shop spot)", BeefCaskSpot = "cask of salt beef (shop spot)", EmptyCaskSpot = "re-sealable cask (shop spot)";
        /// <summary>
        /// Skillets and bowls have their own switches; lamb and pork are always sold, and every
        /// other key follows SellMore.
        /// </summary>
        private static bool Sold(string what)
        {
            if (what == "pan") return SellSkillets.Value;
            return what == "bowl" ? SellBowls.Value : what == "lamb" || what == "pork" || SellMore.Value;
        }
        /// <summary>
        /// Lays out at most one shop per name, and only while no living shop of that name has
        /// already been done.
        /// </summary>
        private bool ShopSwaps()
        {
            // Entries whose shop has been destroyed (Unity null) are dropped, so a shop that
            // reloads can be laid out again.
            _laidOut.RemoveAll(delegate(Transform t) { return t == null; });
            List<Transform> fresh = new List<Transform>();
            foreach (ShopItemSpawner sp in Spawners())
            {
                // Spots the plugin made itself are skipped, so its own spawners never bring a shop
                // in.
                if (sp == null || sp.transform.parent == null || OursSpot(sp.name)) continue;
                Transform parent = sp.transform.parent;
                // Only island roots whose ShopName is their own name are taken; nested objects are
                // left out.
                if (!parent.name.StartsWith("island") || ShopName(parent) != parent.name) continue;
                if (fresh.Contains(parent) || _laidOut.Contains(parent)) continue;
                if (LayoutFor(parent) != null) fresh.Add(parent);
            }
            _twins.RemoveAll(delegate(Transform t) { return t == null; });
            Dictionary<string, Transform> rich = new Dictionary<string, Transform>();   // one shop to a name, the one with the most stock spots
            for (int i = 0; i < fresh.Count; i++)
            {
                Transform candidate = fresh[i];
                // A root with a layout but none of that layout's spots is treated as a second copy
                // and left alone; _twins makes sure it is logged only once.
                if (StockSpots(candidate) == 0) { if (!_twins.Contains(candidate)) { _twins.Add(candidate); Logger.LogInfo("Vittles: a second '" + candidate.name + "' (none of the stock spots its layout names) is left as it is."); } continue; }
                Transform kept;
                // When two roots share a name, the one with more spots wins; with 5 against 3, the
                // root with 5 is kept, and on a tie the first one found stays.
                if (!rich.TryGetValue(candidate.name, out kept) || StockSpots(candidate) > StockSpots(kept)) rich[candidate.name] = candidate;
            }
            List<Transform> take = new List<Transform>();
            // A name already in _laidOut is not laid out again, even if the root carrying it is a
            // different object.
            foreach (Transform pick in rich.Values) if (!_laidOut.Exists(delegate(Transform t) { return t != null && t.name == pick.name; })) take.Add(pick);
            foreach (Transform parent in take)
            {
                // The root is marked before LayOut runs, so a layout that throws part way is not
                // tried again on every pass.
                _laidOut.Add(parent);
                try { LayOut(parent, LayoutFor(parent)); }
                catch (Exception x) { Logger.LogWarning("Vittles (shop layout at " + ShopName(parent) + "): " + x.Message); }
            }
            // The result is always false here.
            return false;
        }
        // How many of a layout's own spots this shop is actually carrying.
        private static int StockSpots(Transform root)
        {
            // Spots are looked up with Transform.Find under the root; a put counts through its
            // like stand, so one stand named by several puts counts once for each.
            Layout l = LayoutFor(root);
            if (l == null) return 0;
            int n = 0;
            foreach (string t in l.take) if (root.Find(t) != null) n++;
            foreach (FixedMove m in l.move) if (root.Find(m.spot) != null) n++;
            foreach (FixedPut p in l.put) if (root.Find(p.like) != null) n++;
            return n;
        }

        /// <summary>
        /// Works in a fixed order: record the put stands, delete the take spots, move the move
        /// spots, clear the old spots, then build the new ones. The stands are recorded first so
        /// their scale and night flag survive even when the same stand is later taken away.
        /// </summary>
        private void LayOut(Transform root, Layout l)
        {
            List<string> skipped = new List<string>(), done = new List<string>();
            Dictionary<string, KeyValuePair<Vector3, bool>> stand = new Dictionary<string, KeyValuePair<Vector3, bool>>();
            foreach (FixedPut fp in l.put)
            {
                Transform st = root.Find(fp.like);
                ShopItemSpawner spn = st != null ? st.GetComponent<ShopItemSpawner>() : null;
                if (spn != null) stand[fp.like] = new KeyValuePair<Vector3,bool>(st.localScale, spn.availableAtNight);
            }
            // Names missing from the root, or carrying no spawner, are noted as skipped and do not
            // stop the rest.
            foreach (string name in l.take)
            {
                Transform t = root.Find(name);
                if (t == null || t.GetComponent<ShopItemSpawner>() == null) { skipped.Add(name); continue; }
                ShopItemSpawner sp = t.GetComponent<ShopItemSpawner>();
                // Items already sold are left in place; each unsold item is destroyed on its own,
                // so one failure cannot stop the others or the removal of the spot.
                foreach (ShipItem held in t.GetComponentsInChildren<ShipItem>(true))
                    try { if (!held.sold) held.DestroyItem(); }
                    catch (Exception) {}
                done.Add(NameOf(sp.itemPrefab) + " off");
                UnityEngine.Object.Destroy(t.gameObject);
            }
            foreach (FixedMove m in l.move)
            {
                Transform t = root.Find(m.spot);
                if (t == null || t.GetComponent<ShopItemSpawner>() == null) { skipped.Add(m.spot); continue; }
                // A table move keeps the spot's local height and always succeeds; a floor move can
                // fail when no floor is found.
                if (m.table) { MoveOnTable(root, t, m.x, m.z);
                    done.Add(NameOf(t.GetComponent<ShopItemSpawner>().itemPrefab) + " along its table"); continue; }
                if (MoveToFloor(root, t, m.x, m.z)) done.Add(NameOf(t.GetComponent<ShopItemSpawner>().itemPrefab) + " onto the floor (at " + t.position.ToString("F2") + ")");
                else skipped.Add(m.spot + " (no floor there)");
            }
            // RemoveSpots runs once per distinct spot name, and all clearing ends before any spot
            // is built, so two puts of the same item both survive.
            List<string> wiped = new List<string>();
            foreach (FixedPut fp in l.put)
            {
                string nm = SpotOf(fp.what);
                if (wiped.Contains(nm)) continue;
                wiped.Add(nm);
                RemoveSpots(root, nm);
            }
            foreach (FixedPut fp in l.put)
            {
                bool sell = Sold(fp.what);
                GameObject tpl = TemplateOf(root, fp.what);
                string spotName = SpotOf(fp.what);
                // An item switched off in the config is dropped without a note; a sold item with
                // no template is noted as having nothing to copy.
                if (!sell || tpl == null) { if (sell) skipped.Add(fp.what + " (nothing to copy)"); continue; }
                Vector3 where = root.TransformPoint(new Vector3(fp.x, fp.y, fp.z));
                Vector3 hitp, hitn;
                if (!SurfaceHit(where, out hitp, out hitn))
                { skipped.Add(fp.what + " (no table under " + where.ToString("F2") + ")"); continue; }
                // Uses the template's unscaled mesh bounds; lifting by -min.y plus 0.003 puts the
                // mesh bottom 3 mm above the surface, so a min.y of -0.05 lifts the spot by 0.053
                // along the normal.
                Bounds ib = tpl.GetComponent<MeshFilter>().sharedMesh.bounds;
                KeyValuePair<Vector3,bool> st; bool sc = stand.TryGetValue(fp.like, out st);
                GameObject made = new GameObject(spotName);
                made.transform.SetParent(root, false);
                // Without a matching like stand the spot gets unit scale and is closed at night.
                made.transform.localScale = sc ? st.Key : Vector3.one;
                // Tilts the spot to the surface normal, then applies the shop's rotation and the
                // layout's yaw.
                made.transform.rotation = Quaternion.FromToRotation(Vector3.up, hitn) * root.rotation * Quaternion.Euler(0f, fp.yaw, 0f);
                made.transform.position = new Vector3(where.x, hitp.y, where.z) + hitn * (-ib.min.y + 0.003f);
                // The spot gets an empty MeshFilter and a disabled renderer, so the spot object
                // itself draws nothing.
                made.AddComponent<MeshFilter>(); MeshRenderer mr = made.AddComponent<MeshRenderer>(); mr.enabled = false;
                ShopItemSpawner s = made.AddComponent<ShopItemSpawner>();
                s.itemPrefab = tpl;
                s.priceMult = 1f;
                s.availableAtNight = sc && st.Value;
                done.Add(NameOf(tpl) + " set (at " + made.transform.position.ToString("F2") + ")");
            }
            // Gives one log line per shop with everything done, then everything left out.
            Logger.LogInfo("Vittles: " + l.name + " laid out by hand - " + string.Join("; ", done.ToArray()) + (skipped.Count > 0 ? ". NOT FOUND (left out): " + string.Join(", ", skipped.ToArray()) : "") + ".");
        }

        // Raycast DOWN from just above a point. Items never count.
        private static bool SurfaceHit(Vector3 p, out Vector3 point, out Vector3 normal)
        {
            // Defaults to the given point and straight up when nothing is hit; the caller only
            // uses them when the result is true.
            point = p; normal = Vector3.up;
            bool any = false;
            // The ray runs from 0.35 above the point down to 0.85 below it and ignores triggers.
            foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 0.35f, Vector3.down, 1.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Anything more than 0.02 above the point is skipped, so a shelf or awning over
                // the spot is not picked; for a point at y 1.0, a hit at 1.05 is dropped and one
                // at 0.98 is kept.
                if (hit.collider == null || hit.point.y > p.y + 0.02f) continue;
                if (hit.collider.GetComponentInParent<ShipItem>() != null || hit.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                // The highest remaining hit wins, so a tabletop is chosen over the floor beneath
                // it.
                if (!any || hit.point.y > point.y) { point = hit.point;
                        // A normal with y of 0.5 or less (steeper than 60 degrees) is replaced by
                        // straight up so the item is not set on a slope.
                        normal = hit.normal.y > 0.5f ? hit.normal : Vector3.up; any = true; }
            }
            return any;
        }
        /// <summary>
        /// Slides a spot to new local x and z at its current local height.
        /// </summary>
        private static void MoveOnTable(Transform root, Transform t, float x, float z)
        {
            t.position = root.TransformPoint(new Vector3(x, t.localPosition.y, z));
            bool off = false;
            foreach (ShipItem held in t.GetComponentsInChildren<ShipItem>(true))
                if (held != null && !held.sold) { try { held.DestroyItem(); off = true; } catch (Exception) {} }
            // When an item was removed, the spawner's private fields are cleared through Harmony's
            // Traverse, so it no longer points at the destroyed item and its timers start from
            // zero.
            if (off)
            {
                Traverse sp = Traverse.Create(t.GetComponent<ShopItemSpawner>());
                sp.Field("item").SetValue(null);
                sp.Field("itemAvailableAtShop").SetValue(false);
                sp.Field("timer").SetValue(0f);
                sp.Field("respawnTimer").SetValue(0f);
            }
        }
        /// <summary>
        /// Moves a spot off its table onto the floor at new local x and z, keeping its height above
        /// whatever surface it stood on.
        /// </summary>
        private static bool MoveToFloor(Transform root, Transform t, float x, float z)
        {
            Vector3 from = t.position;
            // low is the surface height Surface gives for the spot's current place; without one
            // the move fails and the spot stays put.
            float? low = Surface(from);
            if (low == null) return false;
            Vector3 to = root.TransformPoint(new Vector3(x, t.localPosition.y, z));
            float? hi = null;
            // The cast starts 0.05 below that surface and runs 3 units down, so the old tabletop
            // is passed over and the highest non-item hit below it is taken.
            foreach (RaycastHit h in Physics.RaycastAll(new Vector3(to.x, low.Value - 0.05f, to.z), Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.GetComponentInParent<ShipItem>() != null || h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (!hi.HasValue || h.point.y > hi.Value) hi = h.point.y;
            }
            if (hi == null) return false;
            // The old gap above the surface is kept: a spot at y 1.1 over a surface at 1.0,
            // dropped to a floor at 0.2, lands at 0.3.
            t.position = new Vector3(to.x, hi.Value + (from.y - low.Value), to.z);
            // Only the yaw is kept, so the spot stands level on the floor.
            t.rotation = Quaternion.Euler(0f, t.rotation.eulerAngles.y, 0f);
            bool off = false;
            foreach (ShipItem held in t.GetComponentsInChildren<ShipItem>(true))
                if (held != null && !held.sold) { try { held.DestroyItem(); off = true; } catch (Exception) {} }
            if (off)
            {
                Traverse sp = Traverse.Create(t.GetComponent<ShopItemSpawner>());
                sp.Field("item").SetValue(null);
                sp.Field("itemAvailableAtShop").SetValue(false);
                sp.Field("timer").SetValue(0f);
                sp.Field("respawnTimer").SetValue(0f);
            }
            // Returns true once the spot has moved, whether or not any item had to be cleared.
            return true;
        }
    }
}
