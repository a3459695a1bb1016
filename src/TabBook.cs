/*
 * Puts a Victualling Book tab on the game's wrist menu by cloning one of the menu's own tab
 * buttons once the menu exists. Tick is called over and over: it tries Build every five seconds
 * until the tab stands, giving up after six counted failures. Build first tries FromWordTab, which
 * makes a narrower copy of the Log tab. Otherwise it sets a copy one step past the end of the row
 * of tabs and repaints the copy's picture through BookMaterial. The static fields _tab, _label and
 * _iconDone carry what Build made over to later Ticks, which add the AddIcon quad beside the words
 * when no picture was painted. A VittlesButton on the copy runs Click, and LateTick closes the
 * book on the Tab key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    /// <summary>The Victualling Book as a tab on the wrist menu, standing in the row of its tab buttons.</summary>
    /// <remarks>An existing tab is cloned, set one step past the end of the row (or beside the Log tab when
    /// the tabs carry words) and given the Victualling Book's own picture and words, and a button that opens
    /// the book is put on it.</remarks>
    internal static class TabBook
    {
        /// <summary>
        /// The finished copy; once it is set, Tick stops building and only looks after the icon.
        /// </summary>
        private static GameObject _tab;
        /// <summary>
        /// The words on the new tab, set by Build or FromWordTab; AddIcon sets the icon beside
        /// them, and while this is null no icon is tried.
        /// </summary>
        private static TextMesh _label;
        /// <summary>
        /// Time.time before which Tick will not try again.
        /// </summary>
        private static float _nextTry;
        /// <summary>
        /// Failed tries; Tick stops at six, and Build sets it to 99 to stop for good.
        /// </summary>
        private static int _tries;
        /// <summary>
        /// True once a book is painted on the tab itself, once FromWordTab has made the tab, or
        /// once AddIcon has been tried; so the icon is tried at most once.
        /// </summary>
        private static bool _iconDone;
        /// <summary>
        /// The icon mesh, made once by Quad and shared.
        /// </summary>
        private static Mesh _quad;

        /// <summary>Puts a tab on the menu - trying every few seconds, a limited number of times - and adds
        /// the book icon beside its words once it stands.</summary>
        internal static void Tick()
        {
            if (_tab != null)
            {
                if (!_iconDone && _label != null)
                {
                    // Set before the call, so an icon that throws is not tried again every frame.
                    _iconDone = true;
                    try
                    {
                        AddIcon();
                    }
                    catch (Exception e)
                    {
                        VittlesPlugin.Log.LogWarning("Vittles (tab icon): " + e.Message);
                    }
                }
                return;
            }
            // After six failures nothing more is tried; otherwise a try at Time.time 3 means the
            // next one comes no sooner than 8.
            if (_tries >= 6 || Time.time < _nextTry) return;
            _nextTry = Time.time + 5f;
            // A try made before the needs UI exists is spent without counting against the six.
            if (PlayerNeedsUI.instance == null) return;
            try
            {
                Build();
            }
            catch (Exception e)
            {
                // A throw counts as a failed try, and the next one comes five seconds later.
                _tries++;
                VittlesPlugin.Log.LogWarning("Vittles: the Victualling Book tab could not be made - " + e.Message);
            }
        }

        /// <summary>The book takes Tab off. Run after the game's own updates, which would otherwise use it.</summary>
        internal static void LateTick()
        {
            // The book closes only when it is open and not Naming.
            if (VictuallingBook.Open && !VictuallingBook.Naming && Input.GetKeyDown(KeyCode.Tab))
                VictuallingBook.Close();
        }

        private static void Build()
        {
            List<GPButtonExtraMenus> tabs = new List<GPButtonExtraMenus>();
            // FindObjectsOfTypeAll also returns prefabs and assets outside any scene; the scene
            // check keeps only placed buttons, and the Renderer check keeps only drawn ones.
            foreach (GPButtonExtraMenus t in Resources.FindObjectsOfTypeAll<GPButtonExtraMenus>())
            {
                if (t != null && t.gameObject.scene.IsValid() && t.GetComponent<Renderer>() != null)
                    tabs.Add(t);
            }
            // With fewer than two tabs no step between them can be measured.
            if (tabs.Count < 2)
            {
                _tries++;
                return;                                                        // the menu is not there (yet)
            }
            // When a Log tab with words is found, the tab is made there and the row method below
            // is skipped.
            if (FromWordTab(tabs)) return;

            Transform parent = tabs[0].transform.parent;
            // Only tabs under the same parent are kept, so their local positions can be compared.
            tabs.RemoveAll(t => t.transform.parent != parent);
            if (tabs.Count < 2)
            {
                // 99 is past the limit of six, so Tick never tries again.
                _tries = 99;
                VittlesPlugin.Log.LogWarning("Vittles: the Tab panel's tab buttons are not side by side - no Victualling Book tab.");
                return;
            }

            // span holds the largest distance from the first tab along each axis. For tabs at x 0,
            // 0.1 and 0.2 with equal y and z, it comes to (0.2, 0, 0).
            Vector3 a = tabs[0].transform.localPosition;
            Vector3 span = Vector3.zero;
            foreach (GPButtonExtraMenus t in tabs)
            {
                Vector3 d = t.transform.localPosition - a;
                span = new Vector3(Mathf.Max(span.x, Mathf.Abs(d.x)), Mathf.Max(span.y, Mathf.Abs(d.y)),
                    Mathf.Max(span.z, Mathf.Abs(d.z)));
            }
            // The axis with the greatest span is the row's direction; on a tie x wins over y, and
            // y over z.
            int axis = span.x >= span.y && span.x >= span.z ? 0 : (span.y >= span.z ? 1 : 2);
            // Sorted from low to high along that axis, so the last tab is at the high end and the
            // step below points outward.
            tabs.Sort((p, q) => p.transform.localPosition[axis].CompareTo(q.transform.localPosition[axis]));
            // the new tab stands one step past the last one, as far from it as it is from the one before
            GPButtonExtraMenus last = tabs[tabs.Count - 1];
            GPButtonExtraMenus before = tabs[tabs.Count - 2];
            // With the last tab at 0.2 and the one before at 0.1, the step is 0.1 and the copy
            // stands at 0.3.
            Vector3 step = last.transform.localPosition - before.transform.localPosition;
            Renderer lastRenderer = last.GetComponent<Renderer>();

            // the words nearest the last tab - inside it or beside it
            TextMesh word = null;
            float best = float.MaxValue;
            // reach is one and a half times the half-diagonal of the last tab's bounds; squared
            // distances are compared against reach squared.
            float reach = lastRenderer.bounds.extents.magnitude * 1.5f;
            foreach (TextMesh t in Resources.FindObjectsOfTypeAll<TextMesh>())
            {
                if (t == null || !t.gameObject.scene.IsValid()) continue;
                Renderer tr = t.GetComponent<Renderer>();
                if (tr == null) continue;
                float distance = (tr.bounds.center - lastRenderer.bounds.center).sqrMagnitude;
                if (distance < best && distance < reach * reach)
                {
                    best = distance;
                    word = t;
                }
            }
            // When the words are a child of the last tab, the copy carries its own clone of them;
            // otherwise they are copied on their own further down.
            bool wordInside = word != null && word.transform.IsChildOf(last.transform);

            // Passing false keeps the local values, and position, rotation and scale are then set
            // from the last tab.
            GameObject copy = UnityEngine.Object.Instantiate(last.gameObject, parent, false);
            copy.name = "Victualling Book tab";
            copy.transform.localPosition = last.transform.localPosition + step;
            copy.transform.localRotation = last.transform.localRotation;
            copy.transform.localScale = last.transform.localScale;
            // Strip runs before the VittlesButton is added, so that the new button is not taken
            // off with the game's behaviours.
            Strip(copy);

            Renderer r = copy.GetComponent<Renderer>();
            // The copy starts from the last tab's off paint rather than whatever it wore when it
            // was copied.
            if (last.offMat != null) r.sharedMaterial = last.offMat;
            string how = "";
            try
            {
                Material book = BookMaterial(r.sharedMaterial, out how);
                // When the copy's paint gives no picture, the last tab's present paint is tried
                // too, if it is a different material.
                if (book == null && lastRenderer.sharedMaterial != r.sharedMaterial)
                {
                    string h2;
                    book = BookMaterial(lastRenderer.sharedMaterial, out h2);
                    if (book != null) how = h2 + " (from the tab's own paint)";
                }
                if (book != null)
                {
                    r.sharedMaterial = book;
                    // A book painted on the button itself means no separate icon is added.
                    _iconDone = true;
                }
                else
                {
                    // no picture on the button itself - look for one on its pieces
                    List<string> bits = new List<string>();
                    // Inactive pieces are searched too; the first piece that yields a book gets
                    // it, and every piece goes into the log text.
                    foreach (Renderer q in copy.GetComponentsInChildren<Renderer>(true))
                    {
                        if (q == null || q == r) continue;
                        string h2;
                        Material bm = BookMaterial(q.sharedMaterial, out h2);
                        bits.Add(q.name + ": " + h2);
                        if (bm != null && !_iconDone)
                        {
                            q.sharedMaterial = bm;
                            _iconDone = true;
                            how = $"the picture on its piece '{q.name}' {h2}";
                        }
                    }
                    // When nothing could be painted, the materials seen are gathered into the log
                    // text to show why.
                    if (!_iconDone)
                        how += "; the tab's own paint: " + (lastRenderer.sharedMaterial != null ? lastRenderer.sharedMaterial.name : "-")
                            + ", off paint " + (last.offMat != null ? last.offMat.name : "-") + ", on paint "
                            + (last.onMat != null ? last.onMat.name : "-") + "; its pieces: " + (bits.Count == 0 ? "none" : string.Join(" | ", bits.ToArray()));
                }
            }
            catch (Exception e)
            {
                // A drawing failure leaves the tab plain; building carries on and the message goes
                // to the log.
                how = "the book picture could not be drawn - " + e.Message;
            }

            // its words - the copy's own when the tab carries them, otherwise a copy of those beside it
            if (word != null)
            {
                if (wordInside)
                {
                    // The clone's words are found by the same path of names under the copy as the
                    // original words had under the last tab.
                    string p = PathUnder(word.transform, last.transform);
                    Transform q = p == null ? null : copy.transform.Find(p);
                    _label = q != null ? q.GetComponent<TextMesh>() : null;
                }
                else
                {
                    GameObject wordCopy = UnityEngine.Object.Instantiate(word.gameObject, word.transform.parent, false);
                    wordCopy.name = "text victualling book";
                    // The words' offset from the last tab is turned by the difference between the
                    // two tabs' rotations and applied from the copy, so the clone stands in the
                    // same place relative to it.
                    Vector3 offset = word.transform.position - last.transform.position;
                    wordCopy.transform.position = copy.transform.position
                        + copy.transform.rotation * Quaternion.Inverse(last.transform.rotation) * offset;
                    // Passing true keeps the world position just set while the words become a
                    // child of the copy, so they move with it.
                    wordCopy.transform.SetParent(copy.transform, true);
                    Strip(wordCopy);
                    _label = wordCopy.GetComponent<TextMesh>();
                }
            }
            if (_label != null)
            {
                // The old text's length sets the new size: length divided by 11, clamped to 0.55
                // to 1. A three-letter word gives 0.27, which is clamped to 0.55. An eleven-letter
                // word keeps its size, which suits the eleven letters of "Victualling".
                int len = Mathf.Max(1, (_label.text ?? "").Length);
                _label.text = "Victualling\nBook";
                _label.characterSize *= Mathf.Clamp(len / 11f, 0.55f, 1f);
                _label.lineSpacing = 0.9f;
            }

            VittlesButton b = copy.AddComponent<VittlesButton>();
            b.description = "Victualling Book";
            b.click = Click;
            // _tab is set last, so a throw before this point leaves it null and a later Tick tries
            // again.
            _tab = copy;

            VittlesPlugin.Log.LogInfo("Vittles: the Victualling Book tab made from '" + last.name + "' (" + tabs.Count
                + " tabs, step " + step.ToString("F3") + " along " + "xyz"[axis] + "), words "
                + (word == null ? "none found" : "'" + word.name + "' (" + (wordInside ? "inside the button" : "beside it") + ", was \"" + word.text + "\")")
                + ", button bounds " + r.bounds.size.ToString("F3") + "; " + how + ".");
        }

        /// <summary>A copy of the tab's paint with its picture replaced by a book drawn in the picture's own
        /// colours, or null when there is no picture to draw on.</summary>
        private static Material BookMaterial(Material src, out string how)
        {
            // how is always set, and it describes the outcome for the log.
            how = "no picture on the tab";
            if (src == null) return null;
            // mainTexture comes first. Failing that, the first texture property holding a texture
            // is used, and its name is kept so the drawing replaces that same property.
            Texture picture = src.mainTexture;
            string property = "_MainTex";
            List<string> seen = new List<string>();
            try
            {
                foreach (string prop in src.GetTexturePropertyNames())
                {
                    Texture tex = src.GetTexture(prop);
                    seen.Add(prop + (tex != null ? "=" + tex.name + " " + tex.width + "x" + tex.height : "=none"));
                    if (picture == null && tex != null)
                    {
                        picture = tex;
                        property = prop;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (picture == null)
            {
                how = "no picture on the tab (shader '" + (src.shader != null ? src.shader.name : "-") + "', textures: "
                    + string.Join(", ", seen.ToArray()) + ", colour " + (src.HasProperty("_Color") ? src.color.ToString() : "-") + ")";
                return null;
            }

            // The size is clamped to between 32 and 256 per side; a 512x128 picture is drawn at
            // 256x128, and the Blit scales it to fit.
            int w = Mathf.Clamp(picture.width, 32, 256);
            int h = Mathf.Clamp(picture.height, 32, 256);
            // The picture is read through a temporary render texture rather than directly, and the
            // finally block restores the active target and releases the temporary one even if
            // reading throws.
            RenderTexture target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Texture2D drawn = new Texture2D(w, h, TextureFormat.RGBA32, false);
            drawn.wrapMode = TextureWrapMode.Clamp;
            drawn.filterMode = FilterMode.Bilinear;
            drawn.name = "victualling book tab";
            try
            {
                Graphics.Blit(picture, target);
                RenderTexture.active = target;
                drawn.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                drawn.Apply();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }

            Color[] px = drawn.GetPixels();
            // The ground colour is sampled at pixel (1,1), one pixel in from the corner.
            Color ground = px[w + 1];
            bool clearGround = ground.a < 0.5f;
            // On a clear ground, ink is any pixel more than half opaque. Otherwise ink is any
            // pixel whose summed RGB difference from the ground passes 0.45. Against a ground of
            // (0.2,0.2,0.2), the colour (0.5,0.4,0.3) differs by 0.6 and counts as ink.
            Func<Color, bool> isInk = c => clearGround
                ? c.a > 0.5f
                : Mathf.Abs(c.r - ground.r) + Mathf.Abs(c.g - ground.g) + Mathf.Abs(c.b - ground.b) > 0.45f;

            // where the picture's own mark stands, and its colour
            int minX = w, minY = h, maxX = -1, maxY = -1;
            Color sum = Color.clear;
            int count = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = px[y * w + x];
                    if (!isInk(c)) continue;
                    sum += c;
                    count++;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            // Fewer than eight ink pixels counts as a blank picture.
            if (count < 8)
            {
                how = "the tab's picture is blank";
                return null;
            }
            // The ink is the mark's average colour, made fully opaque.
            Color ink = sum / count;
            ink.a = 1f;

            // the old mark goes, and a book is drawn in its place
            for (int y = Mathf.Max(0, minY - 1); y <= Mathf.Min(h - 1, maxY + 1); y++)
                for (int x = Mathf.Max(0, minX - 1); x <= Mathf.Min(w - 1, maxX + 1); x++)
                    px[y * w + x] = ground;

            int size = Mathf.Min(maxX - minX, maxY - minY) + 1;
            int centreX = (minX + maxX) / 2;
            int centreY = (minY + maxY) / 2;
            int line = Mathf.Max(1, size / 20);
            int left = centreX - (int)(size * 0.36f);
            int right = centreX + (int)(size * 0.36f);
            int bottom = centreY - (int)(size * 0.46f);
            int top = centreY + (int)(size * 0.46f);
            int spine = left + (int)(size * 0.16f);
            int band = bottom + (int)(size * 0.13f);
            // Points outside the picture are dropped, so the drawing cannot write past the pixel
            // array.
            Action<int, int, Color> plot = (x, y, c) =>
            {
                if (x >= 0 && x < w && y >= 0 && y < h) px[y * w + x] = c;
            };
            // From the band upward the whole width is cover in ink. Below it, the part up to the
            // spine stays ink, and the part past the spine is pages. The pages are outlined in ink
            // with a ground-coloured inside and one ink line across their middle.
            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    bool cover = y >= band;
                    bool pages = y < band && x > spine;
                    if (!cover && !pages && x > spine) continue;
                    Color paint = ink;
                    // A ground-coloured gap, line pixels wide, is left just right of the spine.
                    if (x > spine && x <= spine + line) paint = ground;
                    if (pages && y > bottom + line && y < band - line && x < right - line) paint = ground;
                    if (pages && y == bottom + (band - bottom) / 2 && x > spine + line * 2 && x < right - line * 2) paint = ink;
                    int titleLeft = spine + (int)(size * 0.14f);
                    int titleRight = right - (int)(size * 0.1f);
                    int titleBottom = centreY + (int)(size * 0.08f);
                    int titleTop = centreY + (int)(size * 0.24f);
                    // On the cover, a ring line pixels thick is cleared to ground colour, leaving
                    // a title frame above the centre.
                    if (cover && x >= titleLeft && x <= titleRight && y >= titleBottom && y <= titleTop
                        && (x < titleLeft + line || x > titleRight - line || y < titleBottom + line || y > titleTop - line))
                        paint = ground;
                    plot(x, y, paint);
                }
            }
            drawn.SetPixels(px);
            drawn.Apply();

            // new Material(src) makes a copy, so the game's own material keeps its picture.
            Material bookMaterial = new Material(src) { name = "victualling book tab" };
            bookMaterial.SetTexture(property, drawn);
            // When the picture came from another property, _MainTex is set too, so shaders that
            // read it show the book.
            if (property != "_MainTex" && bookMaterial.HasProperty("_MainTex"))
                bookMaterial.mainTexture = drawn;
            how = "its picture drawn as a book (" + w + "x" + h + ", " + (clearGround ? "on a clear ground" : "on its coloured ground") + ")";
            return bookMaterial;
        }

        /// <summary>When the tabs carry their own words, the book's tab is a narrower copy of the Log tab set
        /// beside it, on the side away from the Inventory tab.</summary>
        private static bool FromWordTab(List<GPButtonExtraMenus> all)
        {
            // A word tab is active, is not the Help tab, and has a TextMesh somewhere beneath it,
            // inactive ones included.
            List<GPButtonExtraMenus> words = all.FindAll(t => t != null && t.gameObject.activeSelf
                && t.type != GPButtonExtraMenus.ExtraMenusType.Help && t.GetComponentInChildren<TextMesh>(true) != null);
            if (words.Count == 0) return false;
            GPButtonExtraMenus log = words.Find(t => t.type == GPButtonExtraMenus.ExtraMenusType.Log);
            // The Inventory tab is only taken when it shares the Log tab's parent, so the
            // direction between them is measured in the same space.
            GPButtonExtraMenus inventory = words.Find(t => t.type == GPButtonExtraMenus.ExtraMenusType.Inventory
                && (log == null || t.transform.parent == log.transform.parent));
            if (log == null) return false;

            Transform parent = log.transform.parent;
            Vector3 at = log.transform.localPosition;
            // away points from the Inventory tab toward the Log tab; with no Inventory tab, the
            // new tab goes toward negative x.
            Vector3 away = inventory != null ? at - inventory.transform.localPosition : Vector3.left;
            int axis = Mathf.Abs(away.x) >= Mathf.Abs(away.y) && Mathf.Abs(away.x) >= Mathf.Abs(away.z) ? 0
                : (Mathf.Abs(away.y) >= Mathf.Abs(away.z) ? 1 : 2);
            float sign = Mathf.Sign(away[axis]);
            MeshFilter filter = log.GetComponent<MeshFilter>();
            // The width is the mesh's size along the axis times the tab's scale, or 0.1 times the
            // scale when there is no mesh.
            float width = (filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds.size[axis] : 0.1f)
                * Mathf.Abs(log.transform.localScale[axis]);
            Vector3 place = at;
            // The gap between centres is half the Log tab plus half the new one (0.85 as wide)
            // plus 0.04, which is 0.965 widths; a width of 0.2 puts the new tab 0.193 away.
            place[axis] += sign * (width * 0.5f + width * 0.85f * 0.5f + width * 0.04f);

            GameObject copy = UnityEngine.Object.Instantiate(log.gameObject, parent, false);
            copy.name = "Victualling Book tab";
            copy.transform.localPosition = place;
            copy.transform.localRotation = log.transform.localRotation;
            Vector3 scale = log.transform.localScale;
            scale[axis] *= 0.85f;
            copy.transform.localScale = scale;
            Strip(copy);
            if (!copy.activeSelf) copy.SetActive(true);

            Renderer r = copy.GetComponent<Renderer>();
            if (r != null && log.offMat != null) r.sharedMaterial = log.offMat;
            _label = copy.GetComponentInChildren<TextMesh>(true);
            string was = "";
            if (_label != null)
            {
                was = _label.text ?? "";
                _label.text = "Victualling\nBook";
                _label.characterSize *= Mathf.Clamp(Mathf.Max(1, was.Length) / 11f, 0.55f, 1f);
                _label.lineSpacing = 0.9f;
                // the words keep their breadth on the narrower tab
                Vector3 labelScale = _label.transform.localScale;
                // A label scale of 1 becomes about 1.176, which the 0.85 of its parent brings back
                // to 1.
                labelScale[axis] /= 0.85f;
                _label.transform.localScale = labelScale;
            }
            // The copied Log tab keeps its own picture, so no separate icon is added beside its
            // words.
            _iconDone = true;

            VittlesButton b = copy.AddComponent<VittlesButton>();
            b.description = "Victualling Book";
            b.click = Click;
            _tab = copy;

            VittlesPlugin.Log.LogInfo("Vittles: the Victualling Book tab made from the Log tab '" + log.name + "' (" + words.Count
                + " word tab(s); " + (inventory != null ? "along from '" + inventory.name + "'" : "no Inventory tab found")
                + "), set " + (width * 0.965f).ToString("F3") + " past it along " + "xyz"[axis]
                + " (the tab " + width.ToString("F3") + " wide, ours " + 0.85f.ToString("F2") + " of it), its words "
                + (_label != null ? "'" + _label.name + "' (were \"" + was + "\")" : "NOT found") + ".");
            return true;
        }

        /// <summary>The path from root down to t, or null when t is not under root.</summary>
        private static string PathUnder(Transform t, Transform root)
        {
            List<string> names = new List<string>();
            // Walking up from t, each name is put in front, so root/Frame/Text gives "Frame/Text";
            // if t is root itself, the result is an empty string.
            for (; t != null && t != root; t = t.parent)
                names.Insert(0, t.name);
            // Reaching the top without meeting root means t is not under it.
            if (t != root) return null;
            return string.Join("/", names.ToArray());
        }

        /// <summary>Takes the game's behaviours off a copy, so that it is no longer one of the game's tabs.</summary>
        private static void Strip(GameObject g)
        {
            // A second pass gives another go to any behaviour the first pass could not remove;
            // failures are passed over.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MonoBehaviour m in g.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null) continue;
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(m);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>A small book drawn to the left of the tab's words.</summary>
        private static void AddIcon()
        {
            Renderer r = _label.GetComponent<Renderer>();
            if (r == null) return;
            // Bounds of zero size give height zero and no icon; otherwise the height is kept above
            // 0.001 so a flat label still counts.
            float height = r.bounds.size.magnitude > 0f ? Mathf.Max(r.bounds.size.y, 0.001f) : 0f;
            if (height <= 0f) return;

            GameObject icon = new GameObject("victualling book icon");
            icon.layer = _label.gameObject.layer;
            icon.transform.SetParent(_label.transform, false);
            // The icon gets the label's rotation, so the quad faces the same way as the words.
            icon.transform.rotation = _label.transform.rotation;
            float size = height * 0.9f;
            Vector3 leftward = -_label.transform.right;
            // The icon's centre is set half the label's width plus 0.65 of its size to the left of
            // the label's centre, leaving a gap of 0.15 of its size before the words.
            icon.transform.position = r.bounds.center + leftward * (HalfWidth(r, _label.transform) + size * 0.65f);
            icon.AddComponent<MeshFilter>().sharedMesh = Quad();
            MeshRenderer iconRenderer = icon.AddComponent<MeshRenderer>();
            // Render queue 3100 is drawn after Unity's usual transparent queue of 3000, so the
            // icon comes after the tab.
            Material material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent"))
            {
                mainTexture = BookTexture(),
                renderQueue = 3100
            };
            iconRenderer.sharedMaterial = material;
            Vector3 lossy = icon.transform.lossyScale;
            // The icon sits under the label and inherits its scale, so the wanted world size is
            // divided by the lossy scale; a lossy scale of 0.01 and a size of 0.05 give a local
            // scale of 5.
            icon.transform.localScale = new Vector3(size / Mathf.Max(1e-05f, lossy.x) * icon.transform.localScale.x,
                size / Mathf.Max(1e-05f, lossy.y) * icon.transform.localScale.y, 1f);
            VittlesPlugin.Log.LogInfo("Vittles: the tab's book icon set, " + size.ToString("F3") + " high.");
        }

        /// <summary>Half the renderer's breadth along the transform's right.</summary>
        private static float HalfWidth(Renderer r, Transform t)
        {
            Vector3 extents = r.bounds.extents;
            Vector3 right = t.right;
            // Each extent is weighted by the matching part of the right direction, giving half the
            // breadth of the axis-aligned bounds along that direction.
            return Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.y) * extents.y + Mathf.Abs(right.z) * extents.z;
        }

        /// <summary>A unit quad seen from both sides, made once.</summary>
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "book icon quad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // Both windings of the two triangles are given, so the quad is drawn from either side.
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            return _quad;
        }

        /// <summary>A 64x64 picture of a leather-bound book with a spine, bands, page edges and a title frame.</summary>
        private static Texture2D BookTexture()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color leather = new Color(0.42f, 0.21f, 0.12f, 1f);
            Color spine = new Color(0.3f, 0.14f, 0.08f, 1f);
            Color gold = new Color(0.62f, 0.48f, 0.22f, 1f);
            Color pages = new Color(0.9f, 0.85f, 0.7f, 1f);
            // Later rules paint over earlier ones, in this order: leather body, darker spine, page
            // edge at the right, two gold bands across rows 18-19 and 45-46, and a gold frame
            // outline from 26 to 44 by 28 to 36. The rest stays clear.
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Color c = clear;
                    if (x >= 12 && x <= 52 && y >= 6 && y <= 58) c = leather;
                    if (x >= 12 && x <= 18 && y >= 6 && y <= 58) c = spine;
                    if (x >= 50 && x <= 54 && y >= 9 && y <= 55) c = pages;
                    if (x >= 12 && x <= 52 && (y == 18 || y == 19 || y == 45 || y == 46)) c = gold;
                    if (x >= 26 && x <= 44 && y >= 28 && y <= 36
                        && (x == 26 || x == 44 || y == 28 || y == 36))
                        c = gold;
                    pixels[y * 64 + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>Opens the book from the menu, unless it is open or the player's hands are full.</summary>
        private static void Click()
        {
            if (VictuallingBook.Open) return;
            if (VictuallingBook.Holding())
            {
                VittlesPlugin.Note("Put down what you are holding first, then open the Victualling Book.");
                return;
            }
            try
            {
                // A failure to close the needs UI is ignored, so the book still opens.
                PlayerNeedsUI.instance.CloseNeedsUI();
            }
            catch (Exception)
            {
            }
            VictuallingBook.OpenFromCard();
        }
    }

    /// <summary>The tab's own click - with the game's click sound, like any button of the menu. A second
    /// call the same frame is ignored.</summary>
    internal class VittlesButton : GoPointerButton
    {
        /// <summary>
        /// What the button does when fired; in TabBook it is Click.
        /// </summary>
        internal Action click;
        /// <summary>
        /// While this is true, Fire does nothing.
        /// </summary>
        internal bool off;

        public override void OnActivate()
        {
            Fire();
        }

        public override void OnActivate(GoPointer activatingPointer)
        {
            Fire();
        }

        private void Fire()
        {
            // Both OnActivate overloads call Fire; the frame stamp lets only the first call in any
            // frame through.
            if (off || _fired == Time.frameCount) return;
            _fired = Time.frameCount;
            try
            {
                // The game's click sound plays before the action runs, and a throw from either
                // goes to the log.
                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                click?.Invoke();
            }
            catch (Exception e)
            {
                VittlesPlugin.Log.LogWarning("Vittles: a book button - " + e.Message);
            }
        }

        /// <summary>
        /// Starts at -1, so a press on frame 0 still fires.
        /// </summary>
        private int _fired = -1;

        public VittlesButton()
        {
        }
    }
}
