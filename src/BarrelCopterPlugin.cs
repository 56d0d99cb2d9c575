/*
 * Builds a wearable utility item at runtime by cloning an existing item prefab, stripping its
 * visuals and attaching a barrel-and-rotor model generated from code, then gives it an equip
 * status effect. EnsureItems adds the prefab, its localized strings, the status effect and a
 * recipe parsed from config to an ObjectDB. RegisterInScene adds the same prefab to the ZNetScene
 * lookup. Meshes, materials, the icon and the rotor sound are built once, cached in static fields
 * and shared by every visual. Awake must run before the rest, because it sets Dir and the config
 * entries that the other methods read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BarrelCopterMod
{
    [BepInPlugin(Guid, "Barrel Copter", "1.0.0")]
    public class BarrelCopterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id. Prefab is both the clone's GameObject name and the string
        /// whose stable hash keys the ObjectDB and ZNetScene dictionaries.
        /// </summary>
        public const string Guid = "neck.valheim.barrelcopter";
        public const string Prefab = "BarrelCopter";
        /// <summary>
        /// Localization token for the item. The "$item_barrelcopter" strings set in BuildPrefab
        /// resolve through the words that EnsureItems registers under this key.
        /// </summary>
        private const string Key = "item_barrelcopter";

        /// <summary>
        /// Set by SE_BarrelCopter.Setup when the effect starts on a Player, and cleared in its
        /// Stop.
        /// </summary>
        internal static bool SeActive;
        internal static string Dir;
        internal static HashSet<Character> Riders = new HashSet<Character>();

        // config
        internal static ConfigEntry<float> cfgFlySpeed;
        internal static ConfigEntry<float> cfgBoostSpeed;
        internal static ConfigEntry<float> cfgVertSpeed;
        internal static ConfigEntry<float> cfgStamina;
        internal static ConfigEntry<float> cfgMaxHeight;
        internal static ConfigEntry<float> cfgVolume;
        internal static ConfigEntry<float> cfgScale;
        internal static ConfigEntry<float> cfgOffsetY;
        internal static ConfigEntry<float> cfgRotorHeight;
        private static ConfigEntry<string> cfgRecipe;
        private static ConfigEntry<float> cfgFall;
        /// <summary>
        /// Reflected handle to Character's private Rigidbody field. SE_BarrelCopter.Stop checks it
        /// for null before using it.
        /// </summary>
        internal static readonly FieldInfo fBody = AccessTools.Field(typeof(Character), "m_body");

        // runtime
        private static GameObject container;
        /// <summary>
        /// Each of these is created on first need and then reused for the whole session.
        /// </summary>
        private static GameObject itemPrefab;
        private static SE_BarrelCopter effect;
        private static Sprite icon;
        private static List<Mesh> bodyMeshes = new List<Mesh>();
        private static List<Material> bodyMats = new List<Material>();
        private static Mesh rotorMesh;
        private static Material rotorMat;
        private static AudioClip rotorClip;

        private void Awake()
        {
            // Folder of the plugin assembly. LoadIcon looks for the PNG here.
            Dir = Path.GetDirectoryName(Info.Location);

            cfgFlySpeed = Config.Bind("Flight", "FlySpeed", 12f, "Cruise speed in m/s (a running player is ~7)");
            cfgBoostSpeed = Config.Bind("Flight", "BoostSpeed", 26f, "Speed in m/s while holding Run (Shift)");
            cfgVertSpeed = Config.Bind("Flight", "VerticalSpeed", 9f, "Climb (Space) / descend (Ctrl) speed in m/s");
            cfgStamina = Config.Bind("Flight", "StaminaPerSecond", 0f, "Stamina drained per second of flight (0 = free). When empty the copter only descends");
            cfgMaxHeight = Config.Bind("Flight", "MaxHeightAboveGround", 0f, "Ceiling above the terrain in meters (0 = unlimited)");
            // Read only in BuildPrefab, so the effect keeps whatever value was set when the prefab
            // was first built.
            cfgFall = Config.Bind("Flight", "FallDamageReductionPercent", 100f, "Fall damage reduction while the copter is equipped");
            cfgVolume = Config.Bind("Sound", "Volume", 0.35f, "Rotor volume 0..1 (0 = silent)");
            cfgRecipe = Config.Bind("Recipe", "Resources", "Wood:20,Resin:10,Flax:5", "Crafting cost as Prefab:Amount,Prefab:Amount");
            cfgScale = Config.Bind("Model", "Scale", 1f, "Model scale");
            cfgOffsetY = Config.Bind("Model", "OffsetY", 0f, "Move the barrel up/down (meters)");
            // Used both for the strut tops in BuildMeshes and for the rotor position in
            // CreateVisual. The strut meshes are cached, so they keep the value from the first
            // build.
            cfgRotorHeight = Config.Bind("Model", "RotorHeight", 2.35f, "Height of the rotor above the feet");

            Harmony harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Patches));
        }

        // --- item setup ---------------------------------------------------
        private static GameObject FindItem(ObjectDB db, string name)
        {
            // Linear scan by GameObject name that skips null entries. It returns the first match,
            // or null.
            for (int i = 0; i < db.m_items.Count; i++)
                if (db.m_items[i] != null && db.m_items[i].name == name) return db.m_items[i];
            return null;
        }

        private static void AddWord(string key, string value)
        {
            // Looked up by reflection on every call. If the method isn't found, the word is
            // silently not added.
            MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord");
            if (add != null) add.Invoke(Localization.instance, new object[] { key, value });
        }

        private static bool RussianUi()
        {
            // Returns false when Localization isn't ready yet, so English text is used in that
            // case.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";
        }

        private static Sprite LoadIcon()
        {
            // Only a successful load is cached. A missing or unreadable file returns null and is
            // tried again on the next call.
            if (icon != null) return icon;
            string path = Path.Combine(Dir, "BarrelCopterIcon.png");
            if (!File.Exists(path)) return null;
            // The 2x2 size is only a starting point; LoadImage resizes the texture to the PNG's
            // real dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
            icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            return icon;
        }

        private static void BuildPrefab(ObjectDB db)
        {
            // Wishbone is the template, with BeltStrength as the fallback. If neither exists,
            // itemPrefab stays null and EnsureItems quits, retrying on its next call.
            GameObject src = FindItem(db, "Wishbone");
            if (src == null) src = FindItem(db, "BeltStrength");
            if (src == null) return;

            if (container == null)
            {
                // The holder is inactive, so the clone parented under it is inactive in the
                // hierarchy and serves only as a template. DontDestroyOnLoad keeps it alive across
                // scene loads.
                container = new GameObject("BarrelCopterContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
            }

            GameObject go = UnityEngine.Object.Instantiate(src, container.transform);
            go.name = Prefab;

            // Iterates backwards because DestroyImmediate removes the child at once, which would
            // shift the indices of a forward loop.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            // Also removes any renderer or mesh filter on the root, so only the procedural model
            // is drawn.
            foreach (Renderer r in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter f in go.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(f);

            // procedural barrel copter model
            CreateVisual(go.transform, true);

            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Points the drop prefab at the clone itself, so dropped copies spawn this item and
            // not the template.
            drop.m_itemData.m_dropPrefab = go;
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "$item_barrelcopter";
            s.m_description = "$item_barrelcopter_description";
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_maxStackSize = 1;
            s.m_weight = 4f;
            // Clears any set-bonus effect inherited from the template.
            s.m_setStatusEffect = null;

            Sprite sprite = LoadIcon();
            // If the icon can't be loaded, the template's icons stay in place.
            if (sprite != null) s.m_icons = new Sprite[] { sprite };

            effect = ScriptableObject.CreateInstance<SE_BarrelCopter>();
            effect.name = "SE_BarrelCopter";
            effect.m_name = "$item_barrelcopter";
            effect.m_tooltip = "$item_barrelcopter_description";
            effect.m_icon = s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null;
            // Maps a percent to a negative fraction. 100 gives -1, 50 gives -0.5, 150 is clamped
            // to -1, and any negative value gives 0.
            effect.m_fallDamageModifier = -Mathf.Clamp01(cfgFall.Value / 100f);
            effect.m_jumpStaminaUseModifier = -1f;
            effect.m_runStaminaDrainModifier = -1f;
            // Equipping the item applies this effect, which sets SeActive for a player.
            s.m_equipStatusEffect = effect;

            itemPrefab = go;
        }

        internal static void EnsureItems(ObjectDB db)
        {
            // An empty item list means the database isn't populated yet, and the template lookup
            // in BuildPrefab would fail.
            if (db == null || db.m_items.Count == 0) return;

            // If the private hash dictionary can't be found, only the list is updated below.
            FieldInfo byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
            Dictionary<int, GameObject> itemByHash = byHash != null ? byHash.GetValue(db) as Dictionary<int, GameObject> : null;

            if (itemPrefab == null) BuildPrefab(db);
            if (itemPrefab == null) return;

            // Words are registered again on each call, so the language selected at that moment
            // wins.
            bool ru = RussianUi();
            AddWord(Key, ru ? "Бочка-вертолёт" : "Barrel Copter");
            AddWord(Key + "_description",
                ru ? "Наденьте, чтобы взлететь. Пробел - вверх, Ctrl - вниз, Shift - ускорение. Без урона от падения."
                   : "Equip to take off. Space = up, Ctrl = down, Shift = boost. No fall damage.");

            // Guards against duplicates when EnsureItems runs more than once on the same database.
            if (FindItem(db, Prefab) == null)
            {
                db.m_items.Add(itemPrefab);
                if (itemByHash != null) itemByHash[Prefab.GetStableHashCode()] = itemPrefab;
            }

            // Registered once per database.
            if (effect != null && !db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);

            // AddRecipe has its own name check, so repeated calls add at most one recipe.
            AddRecipe(db);
        }

        private static void AddRecipe(ObjectDB db)
        {
            // Match by name, so a recipe is added at most once per database.
            for (int i = 0; i < db.m_recipes.Count; i++)
                if (db.m_recipes[i] != null && db.m_recipes[i].name == "Recipe_BarrelCopter") return;

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // "Wood:20,Resin:10,Flax:5" yields three requirements. Entries such as "Wood",
            // "Wood:0" or "Wood:x" are skipped silently, and an unknown prefab name is logged and
            // skipped.
            string[] pairs = cfgRecipe.Value.Split(',');
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] kv = pairs[i].Trim().Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out int amount) || amount <= 0) continue;
                GameObject prefab = FindItem(db, kv[0].Trim());
                if (prefab == null) { Debug.LogWarning("BarrelCopter: unknown recipe item " + kv[0]); continue; }

                Piece.Requirement req = new Piece.Requirement();
                req.m_resItem = prefab.GetComponent<ItemDrop>();
                req.m_amount = amount;
                req.m_amountPerLevel = 0;
                req.m_recover = true;
                reqs.Add(req);
            }

            // If every entry is invalid, no recipe is added. The name check then never matches, so
            // the string is parsed again on the next call.
            if (reqs.Count == 0) return;

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_BarrelCopter";
            recipe.m_item = itemPrefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // No crafting station is required.
            recipe.m_craftingStation = null;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = reqs.ToArray();
            db.m_recipes.Add(recipe);
        }

        internal static void RegisterInScene(ZNetScene scene)
        {
            // Needs the prefab that EnsureItems built. Until then this does nothing.
            if (scene == null || itemPrefab == null) return;

            FieldInfo named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            Dictionary<int, GameObject> namedPrefabs = named != null ? named.GetValue(scene) as Dictionary<int, GameObject> : null;

            // If the private dictionary can't be read, the prefab is added to neither the
            // dictionary nor m_prefabs.
            if (namedPrefabs != null)
            {
                int hash = Prefab.GetStableHashCode();
                // The stable hash keeps both collections from gaining duplicates on repeated
                // calls.
                if (!namedPrefabs.ContainsKey(hash))
                {
                    scene.m_prefabs.Add(itemPrefab);
                    namedPrefabs[hash] = itemPrefab;
                }
            }
        }

        // --- visual: barrel body + rotor, rebuilt from code ---------------
        private static Material NewMaterial(Color color)
        {
            // Fallback chain: the Standard shader, then a copy of the Wood item's material, then
            // Sprites/Default. The color is applied to whichever material is found.
            Shader shader = Shader.Find("Standard");
            Material m = null;
            if (shader != null) m = new Material(shader);
            else if (ObjectDB.instance != null)
            {
                GameObject wood = FindItem(ObjectDB.instance, "Wood");
                MeshRenderer wr = wood != null ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
                if (wr != null && wr.sharedMaterial != null) m = new Material(wr.sharedMaterial);
            }
            if (m == null) m = new Material(Shader.Find("Sprites/Default"));
            m.color = color;
            return m;
        }

        /// <summary>
        /// Collects triangles that don't share vertices. Each triangle gets its own three vertices,
        /// so RecalculateNormals produces flat, faceted shading.
        /// </summary>
        internal class MeshBuilder
        {
            public List<Vector3> V = new List<Vector3>();
            public List<int> T = new List<int>();

            private void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
            {
                // flip the winding when needed so the face points along outward
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) { var t = b; b = c; c = t; }
                // The new indices point at the three vertices just appended.
                int i = V.Count;
                V.Add(a); V.Add(b); V.Add(c);
                T.Add(i); T.Add(i + 1); T.Add(i + 2);
            }

            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
            {
                // The quad is split along its a–c diagonal. Tri orients each half on its own.
                Tri(a, b, c, outward);
                Tri(a, c, d, outward);
            }

            // vertical cylinder from y0 to y1 with a (possibly bulging) radius profile
            public void Tube(float y0, float y1, int segs, Func<float, float> profile, bool inside)
            {
                // The height is cut into six rings. The profile receives the ring fraction t from
                // 0 to 1 and returns the radius at that height.
                int rings = 6;
                for (int r = 0; r < rings; r++)
                {
                    float ta = (float)r / rings, tb = (float)(r + 1) / rings;
                    float ya = Mathf.Lerp(y0, y1, ta), yb = Mathf.Lerp(y0, y1, tb);
                    float ra = profile(ta), rb = profile(tb);
                    for (int i = 0; i < segs; i++)
                    {
                        float a0 = Mathf.PI * 2f * i / segs, a1 = Mathf.PI * 2f * (i + 1) / segs;
                        Vector3 v00 = new Vector3(Mathf.Cos(a0) * ra, ya, Mathf.Sin(a0) * ra);
                        Vector3 v01 = new Vector3(Mathf.Cos(a1) * ra, ya, Mathf.Sin(a1) * ra);
                        Vector3 v10 = new Vector3(Mathf.Cos(a0) * rb, yb, Mathf.Sin(a0) * rb);
                        Vector3 v11 = new Vector3(Mathf.Cos(a1) * rb, yb, Mathf.Sin(a1) * rb);
                        // Horizontal outward direction at the middle angle of the segment. It is
                        // used only to choose the winding.
                        Vector3 n = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0f, Mathf.Sin((a0 + a1) * 0.5f));
                        Quad(v00, v01, v11, v10, n);
                        // With inside set, a second copy faces inward, so the inner wall is
                        // visible too.
                        if (inside) Quad(v00, v01, v11, v10, -n);
                    }
                }
            }

            // filled disc at height y (both sides so it shows from every angle)
            public void Disc(float y, float radius, int segs)
            {
                for (int i = 0; i < segs; i++)
                {
                    float a0 = Mathf.PI * 2f * i / segs, a1 = Mathf.PI * 2f * (i + 1) / segs;
                    // Each segment adds one fan triangle facing up and an identical one facing
                    // down.
                    Vector3 center = new Vector3(0f, y, 0f);
                    Vector3 v0 = new Vector3(Mathf.Cos(a0) * radius, y, Mathf.Sin(a0) * radius);
                    Vector3 v1 = new Vector3(Mathf.Cos(a1) * radius, y, Mathf.Sin(a1) * radius);
                    Tri(center, v0, v1, Vector3.up);
                    Tri(center, v0, v1, Vector3.down);
                }
            }

            /// <summary>
            /// Walks all three axes with both signs, giving six faces. u and w are the other two
            /// axes, taken by cycling the axis index.
            /// </summary>
            public void Box(Vector3 center, Vector3 half, Quaternion rot)
            {
                Vector3[] n = { Vector3.right, Vector3.up, Vector3.forward };
                for (int axis = 0; axis < 3; axis++)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 normal = n[axis] * side;
                        Vector3 u = n[(axis + 1) % 3], w = n[(axis + 2) % 3];
                        Vector3 a = center + rot * Corner(normal, -u, -w, half);
                        Vector3 b = center + rot * Corner(normal, u, -w, half);
                        Vector3 c = center + rot * Corner(normal, u, w, half);
                        Vector3 d = center + rot * Corner(normal, -u, w, half);
                        Quad(a, b, c, d, rot * normal);
                    }
                }
            }

            /// <summary>
            /// Example: normal (1,0,0) with -u (0,-1,0) and -w (0,0,-1) gives p (1,-1,-1), and the
            /// corner is (half.x, -half.y, -half.z).
            /// </summary>
            private static Vector3 Corner(Vector3 n, Vector3 u, Vector3 w, Vector3 half)
            {
                Vector3 p = n + u + w;
                return new Vector3(p.x * half.x, p.y * half.y, p.z * half.z);
            }

            public void Beam(Vector3 a, Vector3 b, float thick)
            {
                Vector3 d = b - a;
                // The box is centred on the midpoint, and its local z runs along the segment with
                // half-length |d|/2. thick is a half-extent, so the cross-section is 2*thick wide.
                Box((a + b) * 0.5f, new Vector3(thick, thick, d.magnitude * 0.5f), Quaternion.LookRotation(d.normalized));
            }

            public Mesh ToMesh(string name)
            {
                Mesh m = new Mesh();
                m.name = name;
                m.SetVertices(V);
                m.SetTriangles(T, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }

        private static void BuildMeshes()
        {
            // Height is in model units, before CreateVisual scales the visual.
            float height = 0.8f;

            // the barrel: body that bulges in the middle, a bottom disc
            // and four iron hoops
            MeshBuilder body = new MeshBuilder();
            // The radius is 0.4 at both ends and 0.47 at mid-height (t=0.5 gives sin=1). With no
            // top disc, the barrel is open, so inside faces are added.
            body.Tube(0f, height, 20, t => 0.4f + 0.07f * Mathf.Sin(Mathf.PI * t), true);
            body.Disc(0.02f, 0.37f, 20);

            MeshBuilder ring = new MeshBuilder();
            float[] bandY = { 0.08f, 0.30f, 0.52f, 0.74f };
            for (int b = 0; b < bandY.Length; b++)
            {
                float y0 = bandY[b];
                // Samples the barrel profile at the hoop's mid-height and adds 0.012 so the hoop
                // sits just outside the wood. For y0=0.30: proj≈0.406, sin(π·0.406)≈0.957, so
                // r0≈0.479.
                float proj = (y0 + 0.025f) / height;
                float r0 = 0.4f + 0.07f * Mathf.Sin(Mathf.PI * proj) + 0.012f;
                ring.Tube(y0, y0 + 0.05f, 12, _ => r0, false);
            }

            // frame: four struts up to the rotor hub, the hub and a cross on the lid
            MeshBuilder frame = new MeshBuilder();
            float ry = cfgRotorHeight.Value;
            float strutRadius = 0.40f;
            for (int i = 0; i < 4; i++)
            {
                // Angles are 45, 135, 225 and 315 degrees. The strut feet sit on the lid rim just
                // below its top edge.
                float a = (i * 90f + 45f) * Mathf.Deg2Rad;
                Vector3 tip = new Vector3(Mathf.Cos(a) * strutRadius, height - 0.02f, Mathf.Sin(a) * strutRadius);
                // The struts end at ry-0.12, inside the hub box, which spans ry-0.13 to ry+0.05.
                frame.Beam(tip, new Vector3(0f, ry - 0.12f, 0f), 0.022f);
            }
            frame.Box(new Vector3(0f, ry - 0.04f, 0f), new Vector3(0.05f, 0.09f, 0.05f), Quaternion.identity);
            // Two bars crossing at the centre, each 0.86 long, just above the lid.
            frame.Box(new Vector3(0f, height + 0.02f, 0f), new Vector3(0.43f, 0.015f, 0.015f), Quaternion.identity);
            frame.Box(new Vector3(0f, height + 0.02f, 0f), new Vector3(0.015f, 0.015f, 0.43f), Quaternion.identity);

            // Meshes and materials are added in pairs at the same indices, and CreateVisual pairs
            // them by index.
            bodyMeshes.Add(body.ToMesh("BarrelWood"));
            bodyMats.Add(NewMaterial(new Color(0.45f, 0.28f, 0.13f)));
            bodyMeshes.Add(ring.ToMesh("BarrelIron"));
            bodyMats.Add(NewMaterial(new Color(0.16f, 0.16f, 0.18f)));
            bodyMeshes.Add(frame.ToMesh("CopterFrame"));
            bodyMats.Add(NewMaterial(new Color(0.30f, 0.30f, 0.33f)));

            // The rotor is a hub box plus four blades 90° apart. Each blade is centred 1.15 out
            // with a half-length of 1.05, so it reaches from 0.10 to 2.20, and it is tilted 10°
            // about its x axis.
            MeshBuilder blade = new MeshBuilder();
            blade.Box(Vector3.zero, new Vector3(0.09f, 0.04f, 0.09f), Quaternion.identity);
            for (int i = 0; i < 4; i++)
            {
                Quaternion spin = Quaternion.Euler(0f, i * 90f, 0f);
                Quaternion tilt = Quaternion.Euler(10f, 0f, 0f);
                Vector3 o = spin * new Vector3(0f, 0f, 1.15f);
                blade.Box(o, new Vector3(0.10f, 0.012f, 1.05f), spin * tilt);
            }
            rotorMesh = blade.ToMesh("CopterRotor");
            rotorMat = NewMaterial(new Color(0.62f, 0.50f, 0.34f));
        }

        private static AudioClip BuildRotorClip()
        {
            if (rotorClip != null) return rotorClip;

            // a looping chop: a 14 Hz gate over two tones and noise
            float seconds = 1f, rate = 22050f;
            // One second of mono audio at 22050 Hz, which is 22050 samples.
            int n = (int)(seconds * rate);
            float[] data = new float[n];
            // The fixed seed makes the noise identical on every build.
            System.Random r = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                float t = i / rate;
                // The sine is shifted into 0..1 and cubed, giving 14 sharp pulses per second. The
                // later factor 0.25+0.75*gate then swings between 0.25 and 1.
                float gate = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 14f * t), 3f);
                float tone = Mathf.Sin(2f * Mathf.PI * 56f * t) * 0.5f + Mathf.Sin(2f * Mathf.PI * 112f * t) * 0.25f;
                float noise = (float)(r.NextDouble() * 2.0 - 1.0);
                // Peak bound: tone at most 0.75×0.7=0.525, plus noise 0.5, times 1 and then 0.6,
                // gives about 0.615, which stays inside -1..1.
                data[i] = (tone * 0.7f + noise * 0.5f) * (0.25f + 0.75f * gate) * 0.6f;
            }
            rotorClip = AudioClip.Create("BarrelCopterRotor", n, 1, (int)rate, false);
            rotorClip.SetData(data, 0);
            return rotorClip;
        }

        /// <summary>
        /// The first access builds the clip, and later accesses return the cached one.
        /// </summary>
        internal static AudioClip RotorClip { get { return BuildRotorClip(); } }

        internal static GameObject CreateVisual(Transform parent, bool asItem)
        {
            if (parent == null) return null;
            try
            {
                // Meshes are built on the first call and shared by every visual. No copies are
                // made.
                if (bodyMeshes.Count == 0) BuildMeshes();

                GameObject visual = new GameObject("BarrelCopterVisual");
                visual.transform.SetParent(parent, false);
                // The ground and item form uses a fixed 0.22 scale. Other visuals read offset and
                // scale from config on every call.
                if (asItem) { visual.transform.localPosition = new Vector3(0f, 0.05f, 0f); visual.transform.localScale = Vector3.one * 0.22f; }
                else { visual.transform.localPosition = new Vector3(0f, cfgOffsetY.Value, 0f); visual.transform.localScale = Vector3.one * cfgScale.Value; }

                for (int i = 0; i < bodyMeshes.Count; i++)
                {
                    GameObject part = new GameObject("part" + i);
                    part.transform.SetParent(visual.transform, false);
                    part.AddComponent<MeshFilter>().sharedMesh = bodyMeshes[i];
                    part.AddComponent<MeshRenderer>().sharedMaterial = bodyMats[i];
                }

                GameObject rotor = new GameObject("Rotor");
                rotor.transform.SetParent(visual.transform, false);
                // The rotor is a separate child at the configured height, apart from the body
                // parts.
                rotor.transform.localPosition = new Vector3(0f, cfgRotorHeight.Value, 0f);
                rotor.AddComponent<MeshFilter>().sharedMesh = rotorMesh;
                rotor.AddComponent<MeshRenderer>().sharedMaterial = rotorMat;

                return visual;
            }
            catch (Exception e)
            {
                // Any exception is logged and null is returned, so callers must handle a missing
                // visual.
                Debug.LogWarning("BarrelCopter: visual failed: " + e);
                return null;
            }
        }
    }
}
