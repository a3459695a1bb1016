/*
 * Keeps a jar item's contents aging and its visible fill in step with what it holds. Each frame
 * Update ages the bottle through Jars.Age, and about once a second it re-reads how well the jar
 * keeps, refreshes the look text and redraws the fill. Fill scales the contents child to the fill
 * level and toggles the wax seal. It prefers a mesh built from the dish's food pieces and
 * otherwise shows the plain contents with a dish or soup material. Describe writes a sold jar's
 * description, caching the dish name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    public class JarItem : MonoBehaviour
    {
        void Update()
        {
            try
            {
                if (_b == null) _b = GetComponent<ShipItemBottle>();
                ShipItemBottle b = _b;
                // Aging gets game time scaled by the sun's timescale plus the raw frame time, and
                // the keeping factor from the last check, which is 1 until the first check.
                Jars.Age(b, Time.deltaTime * Sun.sun.timescale, _kept, Time.deltaTime);
                if (Time.time >= _nextLook)
                {
                    // Throttles the costlier work to once per second, so aging can use a keeping
                    // factor up to a second old.
                    _nextLook = Time.time + 1f;
                    _kept = Jars.JarKeeps(this);
                    b.UpdateLookText();
                    Fill();
                }
            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// Redraws the fill at once instead of waiting for the next one-second tick; _b is fetched
        /// first because Fill reads it.
        /// </summary>
        internal void Refresh()
        {
            try
            {
                if (_b == null) _b = GetComponent<ShipItemBottle>();
                Fill();
            }
            catch (System.Exception) { }
        }

        float _kept = 1f;
        ShipItemBottle _b;
        float _nextLook;
        Transform _in;
        Transform _wax;
        /// <summary>
        /// The child lookups happen only once, so a child missing then stays null for good.
        /// </summary>
        bool _looked;

        Transform _bits;
        /// <summary>
        /// Once set, this jar never tries to build bits again; the static _toldBits makes the info
        /// log appear once across all jars.
        /// </summary>
        bool _bitsFailed;
        static bool _toldBits;
        string _bitsSig = "";

        void Fill()
        {
            if (!_looked)
            {
                _looked = true;
                _in = transform.Find("jar contents");
                _wax = transform.Find("jar wax");
            }
            // The fill counts as the bottle's health only when health is above 0.001 and the
            // rounded amount equals Jars.Liquid; anything else is drawn as empty.
            float n = _b.health > 0.001f && Mathf.RoundToInt(_b.amount) == Jars.Liquid ? _b.health : 0f;
            Jars.Content c = Jars.Of(this);
            // The wax is updated even when the contents child is missing.
            bool seal = n > 0f && c != null && c.sealedJar;
            if (_wax != null && _wax.gameObject.activeSelf != seal) _wax.gameObject.SetActive(seal);
            if (_in == null) return;
            if (!(n > 0f))
            {
                if (_in.gameObject.activeSelf) _in.gameObject.SetActive(false);
                ShowBits(false);
                return;
            }
            float frac = Mathf.Clamp01(n / Jars.Holds);
            // The height scale runs from 0.12 when nearly empty to 0.80 when full; half full gives
            // 0.12 + 0.68 * 0.5 = 0.46.
            float sy = 0.12f + 0.68f * frac;
            _in.localScale = new Vector3(1f, sy, 1f);
            if (c != null && Bits(c, n, sy))
            {
                if (_in.gameObject.activeSelf) _in.gameObject.SetActive(false);
                return;
            }
            ShowBits(false);
            if (!_in.gameObject.activeSelf) _in.gameObject.SetActive(true);
            MeshRenderer rend = _in.GetComponent<MeshRenderer>();
            // A dish that is not soup gets the dish material; soup, or no known content, gets the
            // soup surface.
            Material want = c != null && !c.soup ? VittlesPlugin.DishInJar() : VittlesPlugin.SoupSurface;
            if (rend != null && want != null && rend.sharedMaterial != want) rend.sharedMaterial = want;
        }

        void ShowBits(bool on)
        {
            if (_bits != null && _bits.gameObject.activeSelf != on) _bits.gameObject.SetActive(on);
        }

        // The jar's dish, drawn from the dish's own food pieces rather than a flat disc.
        // False if it could not be built, so the plain jar contents take over.
        bool Bits(Jars.Content c, float n, float sy)
        {
            if (_bitsFailed) return false;
            try
            {
                MeshFilter f0 = _in.GetComponent<MeshFilter>();
                Mesh liquid = f0 != null ? f0.sharedMesh : null;
                if (liquid == null) return false;
                bool rot = c.spoil > 0.9f;
                bool cured = Jars.Brined(this, c);
                int ribbonLook = cured ? Ribbons.Brined : c.method != (int)Dishes.Method.Cold ? Ribbons.Cooked : Ribbons.Raw;
                List<KeyValuePair<string, float>> foods = JarBits.Foods(this);
                // Quantizes the fill to quarter units, so n = 2.3 gives 9 and the mesh is rebuilt
                // only when a quarter step is crossed.
                int steps = Mathf.RoundToInt(n * 4f);
                // Packs the ribbon look and method together; cured with method 3 gives 43.
                string sig = JarBits.Sig(foods, steps, c.soup, cured, rot, ribbonLook * 10 + c.method);
                // An unchanged signature reuses the mesh already built.
                if (sig == _bitsSig && _bits != null) { ShowBits(true); return true; }
                Bounds lb = liquid.bounds;
                Vector3 lo = _in.localPosition;
                // The radius is the smaller horizontal extent less 2 mm; floor and top follow the
                // scaled liquid bounds, so the bits fill the same height as the plain contents.
                float r = Mathf.Min(lb.extents.x, lb.extents.z) - 0.002f;
                float floor = lo.y + lb.min.y * sy, top = lo.y + lb.max.y * sy;
                Material[] mats;
                Mesh m = JarBits.Build(foods, r, floor, top, c.soup, cured, rot, ribbonLook, c.method == (int)Dishes.Method.Oven, MindVittles.IdOf(this), out mats);
                if (m == null) return false;
                if (_bits == null)
                {
                    GameObject g = new GameObject("jar bits");
                    g.layer = gameObject.layer;
                    g.transform.SetParent(transform, false);
                    g.AddComponent<MeshFilter>();
                    g.AddComponent<MeshRenderer>();
                    g.AddComponent<OwnedMesh>();
                    _bits = g.transform;
                }
                // The y is 0 because floor and top already include the contents' local y.
                _bits.localPosition = new Vector3(lo.x + lb.center.x, 0f, lo.z + lb.center.z);
                OwnedMesh own = _bits.GetComponent<OwnedMesh>();
                // The mesh this jar made earlier is destroyed before the new one replaces it.
                if (own.mesh != null) Destroy(own.mesh);
                own.mesh = m;
                _bits.GetComponent<MeshFilter>().sharedMesh = m;
                _bits.GetComponent<MeshRenderer>().sharedMaterials = mats;
                _bitsSig = sig;
                ShowBits(true);
                if (!_toldBits)
                {
                    _toldBits = true;
                    int tris = 0;
                    // Triangles are counted as each submesh's index count divided by three.
                    for (int s = 0; s < m.subMeshCount; s++) tris += (int)m.GetIndexCount(s) / 3;
                    VittlesPlugin.Log.LogInfo("Vittles (jars): a jar's dish is drawn as its bits - " + tris + " triangles, " + mats.Length + " paints, " + (r * 200f).ToString("F1") + " cm across, " + ((top - floor) * 100f).ToString("F1") + " cm deep.");
                }
                return true;
            }
            catch (System.Exception e)
            {
                // Any failure turns bits off for this jar and falls back to the plain contents.
                _bitsFailed = true;
                VittlesPlugin.Log.LogWarning("Vittles (jars): a jar's bits could not be drawn - it shows the old liquid. " + e.Message);
                return false;
            }
        }

        string _name;
        int _nameVer = -1, _nameKey = -1;
        string DishWord(Jars.Content c)
        {
            // The key packs method and soup together; method 2 with soup gives 5.
            int key = c.method * 2 + (c.soup ? 1 : 0);
            if (_name == null || _nameVer != MindVittles.Version || _nameKey != key)
            {
                _name = Jars.DishName(this, c);
                _nameVer = MindVittles.Version;
                _nameKey = key;
            }
            return _name;
        }

        internal void Describe()
        {
            ShipItemBottle sb = GetComponent<ShipItemBottle>();
            // Only sold bottles are described, and their look text is cleared.
            if (sb == null || !sb.sold) return;
            sb.lookText = "";
            Jars.Content c = Jars.Of(this);
            if (sb.health <= 0.001f || c == null || Mathf.RoundToInt(sb.amount) != Jars.Liquid)
            {
                sb.description = "preserving jar";
                return;
            }
            string things = DishWord(c);
            float cure, raw;
            string cured = !c.soup && MindVittles.CureOf(this, out cure, out raw) ? Dishes.CuringWords(cure) : "";
            // Freshness gets spoil divided by 0.9, so the rot threshold reads as 1.
            sb.description = "jar of " + (c.spoil > 0.9f ? "rotten " : "") + things + cured
                + (c.sealedJar ? " (sealed)" : "") + "\n" + Mathf.RoundToInt(sb.health) + " / " + Mathf.RoundToInt(sb.GetCapacity())
                + CookReadout.Freshness(c.spoil / 0.9f);
        }
    }
}
