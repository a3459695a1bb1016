/*
 * Places grinding mills on islands and turns goods handed to a mill into oatmeal, flour, rice,
 * spice bags or coconut crates. Bind creates the config entries and two one-shot switches; Mark
 * and Remove rewrite the Spots string, and Read lays it over the BuiltIn list to get the spots
 * that should stand. Tick runs at most every three seconds, finds each spot's scenery transform
 * (caching both hits and misses), and calls Build wherever no child named MillName exists. Grind
 * takes a MillButton and an item, classifies the item with WhatIs and makes output through Fill or
 * Crates.Spawn. The lathe-turned meshes and the wheel centre and thickness are static state made
 * once, on the first Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Vittles
{
    // One mill to an island: the built-in spots stand unless a spot of the same scenery is kept in the
    // config, which either moves that island's mill or marks it removed.
    internal static class Mill
    {
        /// <summary>
        /// Result of WhatIs; None means the item is refused and the out string says why. Grind
        /// handles Coconuts in its default branch.
        /// </summary>
        internal enum Grist
        {
            None = 0,
            Grain = 1,
            Oatmeal = 2,
            Rice = 3,
            Spices = 4,
            Coconuts = 5
        }

        /// <summary>
        /// One mill location. pos and yaw are in the scenery transform's local frame: Mark stores
        /// them with InverseTransform calls and Build applies them as localPosition and
        /// localRotation. A removed spot carries only its scenery key.
        /// </summary>
        struct Spot
        {
            public string scenery;
            public Vector3 pos;
            public float yaw;
            public bool removed;
        }

        /// <summary>
        /// These are null until Bind runs; Own and Tick check for that before reading them.
        /// </summary>
        internal static ConfigEntry<bool> MarkNow;
        internal static ConfigEntry<bool> RemoveNow;
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<string> Spots;

        /// <summary>
        /// The built root's name, which is also how Tick and Mark find an existing mill with
        /// scenery.Find, so it must stay the same in all three places.
        /// </summary>
        const string MillName = "Vittles mill";
        const float GrindSeconds = 4f;
        const string RemovedWord = "removed";
        const UISounds GrindSound = (UISounds)9;

        /// <summary>
        /// Assigned outside this class. Fill instantiates them for new sacks and bags; when one is
        /// null, Fill logs and stops early.
        /// </summary>
        internal static GameObject SackTemplate;
        internal static GameObject BagTemplate;

        /// <summary>
        /// Entries are separated by ';', and each is scenery|x,y,z|yaw in the scenery's local
        /// frame, parsed by Parse with the invariant culture. A key of the form scenery#N is looked
        /// up by island index in FindScenery, not by name.
        /// </summary>
        internal const string BuiltIn = "island 15 M (Fort) scenery|6.02353668,3.01047134,68.34412|107.372864;island 17 M (mount malefic) scenery|-415.564453,2.18153,309.14093|345.389984;island 9 E (dragon cliffs) scenery|-108.467468,1.99470139,-530.548462|126.141357;island 18 M (Oasis) scenery|-111.808319,2.971983,7.13494873|197.902924;island lagoon Temple scenery|0.357147217,0.03250894,-17.1318665|8.182137;scenery#35|-16.9630737,42.2230377,-259.765656|263.518372;island 20 A (oasis) scenery|15.9507446,15.2424088,-170.508118|2.17342138;island 25 (chronos) scenery|567.271,4.43748856,398.550446|206.788162;island 1 A (gold rock) scenery|1464.43372,3.63121414,-409.5478|268.649261;island 42 scenery|146.30014,7.75902367,154.226852|92.09005";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Cached scenery transforms by key. A destroyed transform compares equal to null under
        /// Unity's equality, so Tick looks it up again.
        /// </summary>
        static readonly Dictionary<string, Transform> _scen = new Dictionary<string, Transform>();
        /// <summary>
        /// The IslandSerial at which a key's lookup failed; Tick skips the search for that key
        /// until the serial changes.
        /// </summary>
        static readonly Dictionary<string, int> _missingAt = new Dictionary<string, int>();

        /// <summary>
        /// Time.time before which Tick returns at once. Mark sets it to 0 so the next Tick rebuilds
        /// the moved mill.
        /// </summary>
        static float _next;
        static bool _saidNoModel;
        /// <summary>
        /// Set before the lathe work is tried, so a failure is not retried and the bundle's own
        /// meshes stay in use.
        /// </summary>
        static bool _shapesMade;
        static Mesh _basinMade;
        static Mesh _stoneMade;
        static Mesh _pegMade;
        /// <summary>
        /// Stays Vector3.right unless Wheel picks the other axis. When _wheelCentre and _wheelThick
        /// are both zero, Wheel never ran and Build adds no peg.
        /// </summary>
        static Vector3 _axleMade = Vector3.right;
        static Vector3 _wheelCentre;
        static float _wheelThick;

        /// <summary>
        /// Must run before Tick, Mark or Remove read the entries. Each switch handler acts only
        /// when the value turns true, then sets it back to false; that write raises SettingChanged
        /// again, and the handler returns at its first check.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("Mills", "Mills stand", true, "The mills stand where they are marked. Hold a crate of grain and press use on a mill for a sack of oatmeal; a sack of oatmeal for flour; rice, spices, saffron and coconuts too.");
            MarkNow = cfg.Bind("Mills (for building the mod)", "Mark the mill spot where I stand", false, VittlesPlugin.Advanced("For setting up the mod. Stand where an island's mill should stand, facing the way it should face, and switch this on: the mill is put there and the spot kept. One mill to an island: marking again moves it. The switch goes off again."));
            RemoveNow = cfg.Bind("Mills (for building the mod)", "Remove the mill spot beside me", false, VittlesPlugin.Advanced("For setting up the mod. Stand beside a mill and switch this on: it goes and its spot is forgotten. The switch goes off again."));
            Spots = cfg.Bind("Mills (for building the mod)", "Mill spots", "", VittlesPlugin.Advanced("Kept by the switches above: one spot to an island. The built-in mills (Fort Aestrin, Mount Malefic, Dragon Cliffs, Happy Bay, Fire Fish Town, Fey Valley, Oasis, Chronos, Gold Rock City, Saffron) stand unless marked here or removed. A spot marked here moves that island's mill; a built-in mill removed is kept here as scenery|removed so it stays gone. Empty = the built-in mills alone."));

            MarkNow.SettingChanged += (s, e) =>
            {
                if (!MarkNow.Value)
                    return;
                try
                {
                    Mark();
                }
                catch (Exception ex)
                {
                    VittlesPlugin.Log.LogWarning("Vittles (mill mark): " + ex.Message);
                }
                // Reset even when Mark threw, so the switch always acts once and goes off.
                MarkNow.Value = false;
            };
            RemoveNow.SettingChanged += (s, e) =>
            {
                if (!RemoveNow.Value)
                    return;
                try
                {
                    Remove();
                }
                catch (Exception ex)
                {
                    VittlesPlugin.Log.LogWarning("Vittles (mill remove): " + ex.Message);
                }
                RemoveNow.Value = false;
            };
        }

        /// <summary>
        /// Malformed entries are dropped without notice. For example "A|1,2,3|90" gives a spot at
        /// (1,2,3) facing 90, "A|removed" gives a removed spot, and "A|1,2|90" is skipped because
        /// xyz has only two parts. Null or empty input gives an empty list.
        /// </summary>
        static List<Spot> Parse(string value)
        {
            var spots = new List<Spot>();
            if (string.IsNullOrEmpty(value))
                return spots;
            foreach (string entry in value.Split(';'))
            {
                string[] parts = entry.Split('|');
                // A two-part entry whose second part is not the removed word matches neither
                // branch and is ignored.
                if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Trim() == RemovedWord)
                {
                    spots.Add(new Spot { scenery = parts[0], removed = true });
                }
                else if (parts.Length == 3)
                {
                    string[] xyz = parts[1].Split(',');
                    float x, y, z, yaw;
                    if (xyz.Length == 3
                        && float.TryParse(xyz[0], NumberStyles.Float, Inv, out x)
                        && float.TryParse(xyz[1], NumberStyles.Float, Inv, out y)
                        && float.TryParse(xyz[2], NumberStyles.Float, Inv, out z)
                        && float.TryParse(parts[2], NumberStyles.Float, Inv, out yaw))
                    {
                        spots.Add(new Spot { scenery = parts[0], pos = new Vector3(x, y, z), yaw = yaw });
                    }
                }
            }
            return spots;
        }

        /// <summary>
        /// Empty when Bind has not run yet.
        /// </summary>
        static List<Spot> Own()
        {
            if (Spots != null)
                return Parse(Spots.Value);
            return new List<Spot>();
        }

        /// <summary>
        /// Parses BuiltIn again on each call; Remove is the only caller.
        /// </summary>
        static bool IsBuiltIn(string scenery)
        {
            foreach (Spot spot in Parse(BuiltIn))
            {
                if (spot.scenery == scenery)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any own entry for a key, moved or removed, hides the built-in spot with that key; only
        /// own entries that are not removed are then added. For example, own "island 42
        /// scenery|removed" drops the built-in island 42 and adds nothing in its place.
        /// </summary>
        static List<Spot> Read()
        {
            List<Spot> own = Own();
            var ownScenery = new HashSet<string>();
            foreach (Spot spot in own)
                ownScenery.Add(spot.scenery);

            var spots = new List<Spot>();
            foreach (Spot spot in Parse(BuiltIn))
            {
                if (!ownScenery.Contains(spot.scenery))
                    spots.Add(spot);
            }
            foreach (Spot spot in own)
            {
                if (!spot.removed)
                    spots.Add(spot);
            }
            return spots;
        }

        /// <summary>
        /// Inverse of Parse. The "R" round-trip format and invariant culture let Parse read back
        /// the same floats.
        /// </summary>
        static string Write(Spot s)
        {
            if (s.removed)
                return s.scenery + "|removed";
            return s.scenery + "|" + s.pos.x.ToString("R", Inv) + "," + s.pos.y.ToString("R", Inv) + "," + s.pos.z.ToString("R", Inv) + "|" + s.yaw.ToString("R", Inv);
        }

        /// <summary>
        /// Only root transforms count, named starting with "island" (any case) or carrying an
        /// IslandSceneryScene.
        /// </summary>
        static bool IsScenery(Transform t)
        {
            if (t == null || t.parent != null)
                return false;
            return t.name.StartsWith("island", StringComparison.OrdinalIgnoreCase) || t.GetComponent<IslandSceneryScene>() != null;
        }

        /// <summary>
        /// Key rules: an island-prefixed name is used as it is; other roots with an
        /// IslandSceneryScene become scenery#index; anything else uses its name. A null transform
        /// gives "", which Remove treats as no scenery.
        /// </summary>
        internal static string SceneryKey(Transform t)
        {
            if (t == null)
                return "";
            if (t.name.StartsWith("island", StringComparison.OrdinalIgnoreCase))
                return t.name;
            IslandSceneryScene scene = t.GetComponent<IslandSceneryScene>();
            if (scene == null)
                return t.name;
            return "scenery#" + scene.parentIslandIndex.ToString(Inv);
        }

        /// <summary>
        /// Name keys go through GameObject.Find, which finds only active objects. For scenery keys,
        /// Substring(8) drops the eight characters of "scenery#", so "scenery#35" looks for index
        /// 35 on a root IslandSceneryScene.
        /// </summary>
        static Transform FindScenery(string key)
        {
            if (!key.StartsWith("scenery#"))
            {
                GameObject found = GameObject.Find(key);
                return found != null ? found.transform : null;
            }
            int index;
            if (!int.TryParse(key.Substring(8), NumberStyles.Integer, Inv, out index))
                return null;
            foreach (IslandSceneryScene scene in Object.FindObjectsOfType<IslandSceneryScene>())
            {
                if (scene != null && scene.parentIslandIndex == index && scene.transform.parent == null)
                    return scene.transform;
            }
            return null;
        }

        /// <summary>
        /// Distance is the squared distance to the root or to its nearest direct child, whichever
        /// is less. best starts at 90000, which is 300 squared, so scenery with nothing within 300
        /// m is never chosen. Walks every Transform in the scene, so it is used only when marking.
        /// </summary>
        static Transform NearestScenery(Vector3 p)
        {
            Transform nearest = null;
            float best = 90000f;
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                if (!IsScenery(t))
                    continue;
                float dist = (t.position - p).sqrMagnitude;
                foreach (Transform child in t)
                {
                    if (child != null)
                        dist = Mathf.Min(dist, (child.position - p).sqrMagnitude);
                }
                if (dist < best)
                {
                    best = dist;
                    nearest = t;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The spot is 2.5 m ahead of the camera along its flattened facing; when looking straight
        /// up or down, world forward is used. Storing the position and yaw in the scenery's frame
        /// makes the mill follow the scenery when Build parents it there.
        /// </summary>
        static void Mark()
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;
            Vector3 facing = cam.transform.forward;
            facing.y = 0f;
            facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            Vector3 place = cam.transform.position + facing * 2.5f;

            Transform scenery = NearestScenery(place);
            if (scenery == null)
            {
                VittlesPlugin.Note("Stand on an island to mark its mill.");
                return;
            }

            Vector3 ground;
            // The player's own colliders are skipped. When no ground is hit within 8 m, the spot
            // is put 1.7 m below the camera point.
            if (!Ground(place, PlayerBody(), null, out ground))
                ground = new Vector3(place.x, place.y - 1.7f, place.z);

            var spot = new Spot
            {
                scenery = SceneryKey(scenery),
                pos = scenery.InverseTransformPoint(ground),
                yaw = Quaternion.LookRotation(scenery.InverseTransformDirection(facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward), Vector3.up).eulerAngles.y
            };

            // Keeps one entry per key: any earlier entry for this scenery, including a removed
            // marker, is replaced by the new spot.
            var kept = new List<string>();
            foreach (Spot own in Own())
            {
                if (own.scenery != spot.scenery)
                    kept.Add(Write(own));
            }
            kept.Add(Write(spot));
            Spots.Value = string.Join(";", kept.ToArray());

            // The old mill is destroyed now; the next Tick rebuilds it at the new spot because
            // _next was reset.
            Transform old = scenery.Find(MillName);
            if (old != null)
                Object.Destroy(old.gameObject);
            _next = 0f;

            VittlesPlugin.Note("Mill marked here.");
            VittlesPlugin.Log.LogInfo("Vittles: a mill marked at " + spot.scenery + " ('" + scenery.name + "'), " + spot.pos.ToString("F2") + " in its frame, facing " + spot.yaw.ToString("0") + " degrees.");
        }

        /// <summary>
        /// Returns null when Refs.charController is missing or reading it throws.
        /// </summary>
        internal static Transform PlayerBody()
        {
            try
            {
                return Refs.charController != null ? Refs.charController.transform : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Casts 8 m straight down on all layers, ignoring triggers. RaycastAll returns hits in no
        /// set order, so the nearest one is tracked by hand, skipping colliders under skipA or
        /// skipB and anything on a ShipItem. Returns false, with at left equal to from, when no hit
        /// qualifies.
        /// </summary>
        internal static bool Ground(Vector3 from, Transform skipA, Transform skipB, out Vector3 at)
        {
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, 8f, -1, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            at = from;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.distance >= best)
                    continue;
                Transform t = hit.collider.transform;
                if (skipA != null && t.IsChildOf(skipA))
                    continue;
                if (skipB != null && t.IsChildOf(skipB))
                    continue;
                if (t.GetComponentInParent<ShipItem>() != null)
                    continue;
                best = hit.distance;
                at = hit.point;
            }
            return best < float.MaxValue;
        }

        static void Remove()
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;

            Transform mill = null;
            // 36 is 6 squared: only MillButtons within 6 m of the camera count, and the nearest
            // wins.
            float best = 36f;
            foreach (MillButton button in Object.FindObjectsOfType<MillButton>())
            {
                float dist = (button.transform.position - cam.transform.position).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    // Build puts the MillButton on the basin under the mill root, so the parent is
                    // the whole mill and destroying it removes every piece.
                    mill = button.transform.parent != null ? button.transform.parent : button.transform;
                }
            }
            if (mill == null)
            {
                VittlesPlugin.Note("No mill within 6 m.");
                return;
            }

            // The root's parent is the scenery; a mill without a parent gives an empty key and no
            // entry is written for it.
            string key = mill.parent != null ? SceneryKey(mill.parent) : "";
            var kept = new List<string>();
            foreach (Spot own in Own())
            {
                if (own.scenery != key)
                    kept.Add(Write(own));
            }
            // A built-in mill gets a removed marker so Read does not bring it back; a mill that
            // was only marked in the config is simply forgotten.
            bool builtIn = key.Length > 0 && IsBuiltIn(key);
            if (builtIn)
                kept.Add(Write(new Spot { scenery = key, removed = true }));
            Spots.Value = string.Join(";", kept.ToArray());

            Object.Destroy(mill.gameObject);
            VittlesPlugin.Note("Mill removed.");
            VittlesPlugin.Log.LogInfo("Vittles: the mill at " + key + " removed, its spot forgotten" + (builtIn ? " (a built-in mill: kept as removed in F1 Mill spots)" : "") + ".");
        }

        /// <summary>
        /// The throttle comes before the On check, so with mills off this still runs at most once
        /// every three seconds and does nothing more.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _next)
                return;
            _next = Time.time + 3f;
            if (On == null || !On.Value)
                return;

            foreach (Spot spot in Read())
            {
                Transform scenery;
                _scen.TryGetValue(spot.scenery, out scenery);
                if (scenery == null)
                {
                    int serial;
                    // A key that failed at the current IslandSerial is not searched again until
                    // that serial changes.
                    if (_missingAt.TryGetValue(spot.scenery, out serial) && serial == VittlesPlugin.IslandSerial)
                        continue;
                    scenery = FindScenery(spot.scenery);
                    _scen[spot.scenery] = scenery;
                    if (scenery == null)
                    {
                        _missingAt[spot.scenery] = VittlesPlugin.IslandSerial;
                        continue;
                    }
                    _missingAt.Remove(spot.scenery);
                }
                // Build runs only when no child named MillName exists, so repeated ticks never
                // stack mills, and a destroyed mill whose spot still stands reappears within about
                // three seconds.
                if (scenery != null && scenery.Find(MillName) == null)
                {
                    try
                    {
                        Build(scenery, spot);
                    }
                    catch (Exception ex)
                    {
                        VittlesPlugin.Log.LogWarning("Vittles: the mill at " + spot.scenery + " could not be built - " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Without a basin mesh no mill is built; the warning is logged only once. Missing stone or
        /// beam meshes leave those pieces out.
        /// </summary>
        static void Build(Transform sc, Spot s)
        {
            Mesh basin = VittlesPlugin.MeshOf("mill_basin");
            Mesh stone = VittlesPlugin.MeshOf("mill_stone");
            Mesh beam = VittlesPlugin.MeshOf("mill_beam");
            if (basin == null)
            {
                if (!_saidNoModel)
                {
                    _saidNoModel = true;
                    VittlesPlugin.Log.LogWarning("Vittles: the bundle has no mill model - no mills stand.");
                }
                return;
            }

            // Turned and Wheel run only on the first Build, and every later mill shares the meshes
            // they make.
            if (!_shapesMade)
            {
                _shapesMade = true;
                _basinMade = basin;
                _stoneMade = stone;
                Vector3 axle = Vector3.right;
                try
                {
                    _basinMade = Turned(basin);
                    _stoneMade = Wheel(stone, out axle);
                }
                catch (Exception ex)
                {
                    VittlesPlugin.Log.LogWarning("Vittles: the mill's turned shapes - " + ex.Message);
                }
                _axleMade = axle;
            }
            basin = _basinMade;
            stone = _stoneMade;
            Vector3 axleDir = _axleMade;

            var root = new GameObject(MillName);
            root.transform.SetParent(sc, false);
            root.transform.localPosition = s.pos;
            root.transform.localRotation = Quaternion.Euler(0f, s.yaw, 0f);
            // The root's scale is the reciprocal of the scenery's world scale, so the mill keeps
            // full size. For example, scenery at scale 0.5 gives the root a scale of 2. The 0.001
            // floor avoids dividing by zero.
            Vector3 scale = sc.lossyScale;
            root.transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                1f / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                1f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));

            int layer = ButtonLayer();
            GameObject basinObj = Piece(root.transform, "basin", basin, VittlesPlugin.MillMat("basin"), layer);
            // The collider uses the same basin mesh that is drawn.
            basinObj.AddComponent<MeshCollider>().sharedMesh = basin;
            MillButton button = basinObj.AddComponent<MillButton>();
            button.description = "mill - hold a crate of grain and press use";
            // The bundle gives each piece an offset; stone and beam hang under the basin, so the
            // basin's offset is subtracted to keep them where they sit relative to it.
            Vector3 basinOffset = VittlesPlugin.OffsetOf("mill_basin");

            if (stone != null)
            {
                button.stone = Piece(basinObj.transform, "millstone", stone, VittlesPlugin.MillMat("stone"), layer).transform;
                button.stone.localPosition = VittlesPlugin.OffsetOf("mill_stone") - basinOffset;
            }
            if (beam != null)
            {
                button.beam = Piece(basinObj.transform, "beam", beam, VittlesPlugin.MillMat("wood"), layer).transform;
                button.beam.localPosition = VittlesPlugin.OffsetOf("mill_beam") - basinOffset;
            }
            if (button.stone != null)
            {
                button.stone.gameObject.AddComponent<MeshCollider>().sharedMesh = stone;
                // The peg is added only when Wheel ran. Its profile has a 0.035 m radius and a
                // length of the wheel thickness plus 0.1 m, so it stands out 5 cm on each side.
                // The lathe turns it around up, so it is rotated onto the axle.
                if (_wheelCentre != Vector3.zero || _wheelThick > 0f)
                {
                    if (_pegMade == null)
                    {
                        var profile = new[]
                        {
                            new Vector2(0f, -_wheelThick / 2f - 0.05f),
                            new Vector2(0.035f, -_wheelThick / 2f - 0.05f),
                            new Vector2(0.035f, _wheelThick / 2f + 0.05f),
                            new Vector2(0f, _wheelThick / 2f + 0.05f)
                        };
                        _pegMade = SailwindProvisions.Provisions.Lathe("mill peg", 16, profile, null, (r, u, p) => new Vector2(u, r / 3f));
                    }
                    GameObject peg = Piece(button.stone, "peg", _pegMade, VittlesPlugin.MillMat("wood"), layer);
                    peg.transform.localPosition = _wheelCentre;
                    peg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axleDir);
                }
            }
            button.root = root.transform;

            // A tent that fails to build is logged and the mill stands without it.
            string tent = "no tent";
            try
            {
                tent = MillTent.Build(root.transform);
            }
            catch (Exception ex)
            {
                VittlesPlugin.Log.LogWarning("Vittles: the mill's tent - " + ex.Message);
            }
            // The keeper is given the scenery transform the mill was built in.
            root.AddComponent<MillKeeper>().scenery = sc;

            VittlesPlugin.Log.LogInfo("Vittles: the mill stands at " + sc.name + " (" + root.transform.localPosition.ToString("F2") + " in its frame"
                + (Mathf.Abs(scale.x - 1f) > 0.01f ? ", the scenery kept at " + scale.x.ToString("0.##") + " size, the mill made full size in it" : "")
                + "), " + tent + ".");
        }

        // The basin turned round on a lathe from the model's bounds: a flat floor, a rounded rim and a shallow dish.
        static Mesh Turned(Mesh model)
        {
            Bounds bounds = model.bounds;
            // Radius comes from the wider horizontal extent. For bounds 1 m wide from y 0 to 0.4,
            // the outline runs from (0,0) to (0.48,0), rounds up to the rim at x 0.5, steps in
            // 0.07 m at the top, and dips 0.05 m into the dish.
            float radius = Mathf.Max(bounds.size.x, bounds.size.z) / 2f;
            float bottom = bounds.min.y;
            float top = bounds.max.y;
            float round = 0.02f;
            float rim = 0.07f;
            float dish = 0.05f;
            var profile = new[]
            {
                new Vector2(0f, bottom),
                new Vector2(radius - round, bottom),
                new Vector2(radius, bottom + round),
                new Vector2(radius, top - round),
                new Vector2(radius - round, top),
                new Vector2(radius - rim, top),
                new Vector2(radius - rim - 0.03f, top - dish),
                new Vector2(0f, top - dish)
            };
            // Running length along the outline, so dividing by total gives a v texture coordinate
            // from 0 at the floor centre to 1 at the dish centre, evenly spread by distance.
            var along = new float[profile.Length];
            for (int i = 1; i < profile.Length; i++)
                along[i] = along[i - 1] + Vector2.Distance(profile[i - 1], profile[i]);
            float total = along[along.Length - 1];

            Mesh mesh = SailwindProvisions.Provisions.Lathe("mill basin turned", 48, profile, null, (r, u, p) => new Vector2(u * 1.5f, along[r] / total));
            mesh.name = "mill_basin";
            return mesh;
        }

        // The millstone turned as a wheel about its thinnest horizontal axis.
        static Mesh Wheel(Mesh model, out Vector3 axle)
        {
            Bounds bounds = model.bounds;
            // The thinner horizontal extent becomes the axle. For size (0.3, 1.0, 1.0): alongX is
            // true, the axle is right, thick is 0.3 and R is 0.5.
            bool alongX = bounds.size.x <= bounds.size.z;
            axle = alongX ? Vector3.right : Vector3.forward;
            float thick = alongX ? bounds.size.x : bounds.size.z;
            float R = Mathf.Max(bounds.size.y, alongX ? bounds.size.z : bounds.size.x) / 2f;
            float round = 0.025f;
            // Read later by Build to place and size the peg.
            _wheelCentre = bounds.center;
            _wheelThick = thick;

            var profile = new[]
            {
                new Vector2(0f, -thick / 2f),
                new Vector2(R - round, -thick / 2f),
                new Vector2(R, -thick / 2f + round),
                new Vector2(R, thick / 2f - round),
                new Vector2(R - round, thick / 2f),
                new Vector2(0f, thick / 2f)
            };
            // The r argument indexes the profile points, as in Turned. Points 0, 1, 4 and 5 lie on
            // the flat faces and get planar coordinates from the vertex position; points 2 and 3
            // form the rim band, with v of 0.2 and 0.5.
            Mesh mesh = SailwindProvisions.Provisions.Lathe("mill wheel", 48, profile, null, (r, u, p) =>
                r <= 1 || r >= 4
                    ? new Vector2(0.5f + p.x / (2.2f * R), 0.5f + p.z / (2.2f * R))
                    : new Vector2(u * 1.5f, 0.2f + 0.3f * (r - 2)));

            // The lathe turns around up with the profile's y as thickness, so vertices and normals
            // are rotated onto the axle and moved to the model's centre; bounds are recalculated
            // after that.
            Quaternion turn = Quaternion.FromToRotation(Vector3.up, axle);
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = turn * vertices[i] + bounds.center;
                normals[i] = turn * normals[i];
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            mesh.name = "mill_stone";
            return mesh;
        }

        /// <summary>
        /// Parented with local values kept, with a shared mesh and material and the given layer.
        /// </summary>
        static GameObject Piece(Transform parent, string name, Mesh m, Material mat, int layer)
        {
            var piece = new GameObject(name) { layer = layer };
            piece.transform.SetParent(parent, false);
            piece.AddComponent<MeshFilter>().sharedMesh = m;
            piece.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return piece;
        }

        /// <summary>
        /// Uses the layer of a GPButtonDockMooring in the scene when it passes the mask test and is
        /// not layer 5; otherwise layer 0. Any exception in the lookup also gives 0.
        /// </summary>
        static int ButtonLayer()
        {
            Func<int, bool> usable = l => l != 5 && (-604165 & (1 << l)) != 0;
            try
            {
                GPButtonDockMooring mooring = Object.FindObjectOfType<GPButtonDockMooring>();
                if (mooring != null && usable(mooring.gameObject.layer))
                    return mooring.gameObject.layer;
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// The checks run in a set order: delivery cargo, then sacks, then things that are neither
        /// crate nor Good, then ready-to-eat crates, then opened crates, and only then the name and
        /// prefab tests.
        /// </summary>
        internal static Grist WhatIs(ShipItem it, out string why)
        {
            why = null;
            if (it == null)
                return Grist.None;

            Good good = it.GetComponent<Good>();
            if (good != null && good.GetMissionIndex() > -1)
            {
                why = "That is cargo for a delivery.";
                return Grist.None;
            }

            SackItem sack = it.GetComponent<SackItem>();
            if (sack != null)
            {
                ShipItemBottle bottle = it as ShipItemBottle;
                // The bottle's amount holds the contents kind and health the quantity; a health of
                // 0.001 or less counts as empty, so contents is 0.
                int contents = bottle != null && bottle.health > 0.001f ? Mathf.RoundToInt(bottle.amount) : 0;
                // Only a full sack, never a bag, of oatmeal can be ground further.
                if (!sack.bag && contents == Dry.Oatmeal)
                    return Grist.Oatmeal;
                if (contents == Dry.Flour)
                    why = "That is flour already.";
                else if (contents == 0)
                    why = "Set the empty " + (sack.bag ? "bag" : "sack") + " down by the mill: it is filled when something is ground.";
                else
                    why = "That does not grind finer.";
                return Grist.None;
            }

            if (it.GetComponent<ShipItemCrate>() == null && good == null)
            {
                why = "The mill grinds grain, a sack of oatmeal, rice, spices, saffron and coconuts - by the crate.";
                return Grist.None;
            }
            if (Crates.KindIn(it) >= 0)
            {
                why = "Those are ready to eat.";
                return Grist.None;
            }

            SaveablePrefab saveable = it.GetComponent<SaveablePrefab>();
            int prefab = saveable != null ? saveable.prefabIndex : -1;
            ShipItemCrate crate = it.GetComponent<ShipItemCrate>();
            if (crate != null)
            {
                CrateInventory inventory = it.GetComponent<CrateInventory>();
                GameObject original = prefab >= 0 && PrefabsDirectory.instance != null && prefab < PrefabsDirectory.instance.directory.Length
                    ? PrefabsDirectory.instance.directory[prefab]
                    : null;
                ShipItemCrate full = original != null ? original.GetComponent<ShipItemCrate>() : null;
                // A crate counts as opened when it holds items or its amount is more than 0.01
                // below the amount on the prefab it was made from.
                if ((inventory != null && inventory.containedItems.Count > 0)
                    || (full != null && full.amount > 0f && crate.amount < full.amount - 0.01f))
                {
                    why = "That crate has been opened - the mill takes a whole crate.";
                    return Grist.None;
                }
            }

            string name = (it.name ?? "").ToLowerInvariant();
            // Names are matched as lowercase substrings, in this order, so a name containing both
            // "grain" and "rice" counts as Grain.
            if (prefab == 25 || name.Contains("grain") || name.Contains("wheat"))
                return Grist.Grain;
            if (name.Contains("rice"))
                return Grist.Rice;
            if (prefab == 234 || name.Contains("saffron") || name.Contains("spice"))
                return Grist.Spices;
            if (name.Contains("coconut"))
                return Grist.Coconuts;

            why = "The mill grinds grain, a sack of oatmeal, rice, spices, saffron and coconuts - not " + (it.name ?? "that") + ".";
            return Grist.None;
        }

        /// <summary>
        /// Refuses when the mill is turning or the item is not sold, then classifies it. The output
        /// is placed 1.1 m to the mill's right and 0.4 m up.
        /// </summary>
        internal static void Grind(MillButton m, ShipItem it)
        {
            if (m.Turning)
            {
                VittlesPlugin.Note("The mill is turning.");
                return;
            }
            if (!it.sold)
            {
                VittlesPlugin.Note("Buy it first.");
                return;
            }

            string why;
            Grist grist = WhatIs(it, out why);
            if (grist == Grist.None)
            {
                VittlesPlugin.Note(why);
                return;
            }

            Transform t = m.transform;
            Vector3 beside = t.position + t.right * 1.1f + Vector3.up * 0.4f;
            string said;
            switch (grist)
            {
                // The oatmeal sack is turned into flour in place, so it is the one item not
                // destroyed below.
                case Grist.Oatmeal:
                    it.amount = Dry.Flour;
                    it.UpdateLookText();
                    said = "The oatmeal is ground into flour.";
                    break;
                case Grist.Grain:
                    // When Fill or Crates.Spawn fails, said stays null and the item given is kept.
                    said = Fill(beside, false, Dry.Oatmeal, 50f, 1) ? "A sack of oatmeal." : null;
                    break;
                case Grist.Rice:
                    said = Fill(beside, false, Dry.Rice, 50f, 1) ? "A sack of rice." : null;
                    break;
                case Grist.Spices:
                    said = Fill(beside, true, Dry.Spices, 10f, 2) ? "Two bags of spices." : null;
                    break;
                default:
                    said = Crates.Spawn(VFoods.Coconut, 12, beside, t.rotation) != null ? "A crate of coconuts to eat." : null;
                    break;
            }
            if (said == null)
            {
                VittlesPlugin.Note("The mill could not do it (see the log).");
                return;
            }

            // The input is destroyed only after its output has been made.
            if (grist != Grist.Oatmeal)
                it.DestroyItem();
            // The mill is set turning for GrindSeconds, which makes later calls refuse until it
            // stops. A sound that fails to play is ignored.
            m.Turn(GrindSeconds);
            try
            {
                UISoundPlayer.instance.PlayUISound(GrindSound, 0.6f, 0.6f);
            }
            catch (Exception)
            {
            }
            VittlesPlugin.Note(said);
        }

        // Fills empty sacks or bags lying by the mill first, then makes new ones for what is left.
        static bool Fill(Vector3 at, bool bag, int liquid, float units, int count)
        {
            int filled = 0;
            foreach (SackItem sack in Object.FindObjectsOfType<SackItem>())
            {
                if (filled >= count)
                    break;
                // An existing sack is reused only when it is the same kind (bag or sack), sold,
                // not held, empty, and within 2.5 m (6.25 squared) of the drop point.
                if (sack == null || sack.bag != bag)
                    continue;
                ShipItemBottle bottle = sack.GetComponent<ShipItemBottle>();
                if (bottle == null || !bottle.sold || bottle.held != null || bottle.health > 0.001f)
                    continue;
                if ((bottle.transform.position - at).sqrMagnitude > 6.25f)
                    continue;
                // amount takes the contents kind and health the quantity, matching how WhatIs
                // reads a sack.
                bottle.amount = liquid;
                bottle.health = units;
                bottle.UpdateLookText();
                try
                {
                    bottle.itemRigidbodyC.UpdateMass();
                }
                catch (Exception)
                {
                }
                filled++;
            }

            // New items are spaced along world right, 0.3 m for bags and 0.7 m for sacks, times
            // the count already filled. For two spice bags with one empty bag nearby, the single
            // new bag lands 0.3 m from the drop point.
            while (filled < count)
            {
                GameObject template = bag ? BagTemplate : SackTemplate;
                if (template == null)
                {
                    VittlesPlugin.Log.LogWarning("Vittles: no " + (bag ? "spice bag" : "sack") + " to fill at the mill (the item was not built).");
                    // Stops early; this still counts as success when at least one sack or bag was
                    // filled.
                    return filled > 0;
                }
                GameObject made = Object.Instantiate(template, at + Vector3.right * (bag ? 0.3f : 0.7f) * filled, Quaternion.identity);
                ShipItemBottle bottle = made.GetComponent<ShipItemBottle>();
                bottle.sold = true;
                bottle.amount = liquid;
                bottle.health = units;
                SaveablePrefab saveable = made.GetComponent<SaveablePrefab>();
                // Registered so the new item is kept when the game is saved.
                if (saveable != null)
                    saveable.RegisterToSave();
                try
                {
                    bottle.UpdateLookText();
                }
                catch (Exception)
                {
                }
                filled++;
            }
            return true;
        }
    }
}
