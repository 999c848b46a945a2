/*
 * Builds and checks a stone gateway's visuals: it finds a masonry material among the game's stone
 * prefabs, rebuilds its texture into a repaired repeating tile, and bakes each rune surface read
 * from an embedded resource into its own material. The mask channels darken, blacken and heat the
 * stone. At run time NinefoldRuneLighting scales an emission colour on the rune renderers by the
 * portal's own blend value. NinefoldModelState forces the model renderers on and a frame set off,
 * then logs counts of renderers, vertices, colours and solid colliders against expected totals.
 * SurfaceBaker caches readable copies of donor textures and owns every texture it creates until
 * Dispose.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace NinefoldGateMod
{
    /// <summary>
    /// Keeps the gate model visible and logs whether its renderers, meshes and colliders match the
    /// expected totals. Visibility is restored in both Awake and Start, and Start logs a "start"
    /// report only while the object is active.
    /// </summary>
    public sealed class NinefoldModelState : MonoBehaviour
    {
        /// <summary>
        /// Unity does not serialize this field, so an instantiated copy starts with "instance"
        /// again. Report tests for the values "preview" and "loaded".
        /// </summary>
        [System.NonSerialized] public string Context = "instance";
        public GameObject Visual;
        public MeshRenderer[] ModelRenderers;
        /// <summary>
        /// These renderers are switched off and force-hidden on every restore, the reverse of
        /// ModelRenderers.
        /// </summary>
        public MeshRenderer[] HiddenFrame;
        public Transform Solids;
        /// <summary>
        /// ExpectedSolids and ExpectedVertices are the totals that Report's solid-collider and
        /// vertex sums must equal exactly for a report to be valid.
        /// </summary>
        public int ExpectedSolids;
        public int ExpectedVertices;
        void Awake() => RestoreVisibility();
        IEnumerator Start()
        {
            RestoreVisibility();
            // A preview waits one frame before it reports, so the placement marker read in Report
            // has a frame to update first.
            if (Context == "preview") yield return null;
            if (gameObject.activeInHierarchy) Report("start");
        }
        /// <summary>
        /// Turns on every model renderer's object, component and rendering flag, and suppresses the
        /// hidden frame. Null entries and null arrays are skipped.
        /// </summary>
        internal void RestoreVisibility()
        {
            if (Visual != null) Visual.SetActive(true);
            if (ModelRenderers != null)
                foreach (var r in ModelRenderers)
                    if (r != null)
                    {
                        r.gameObject.SetActive(true);
                        r.enabled = true;
                        r.forceRenderingOff = false;
                    }
            if (HiddenFrame != null)
                foreach (var r in HiddenFrame)
                    if (r != null)
                    {
                        r.enabled = false;
                        r.forceRenderingOff = true;
                    }
        }
        /// <summary>
        /// Sums renderer state and mesh data over ModelRenderers, counts usable solid colliders
        /// under Solids, then logs one line. The log level follows whether every check passed.
        /// </summary>
        internal void Report(string phase)
        {
            var model = ModelRenderers ?? new MeshRenderer[0];
            var camera = Utils.GetMainCamera();
            int active = 0, enabled = 0, suppressed = 0, cameraCulled = 0, missing = 0;
            int vertices = 0, colors = 0;
            var bounds = new Bounds(transform.position, Vector3.zero);
            bool haveBounds = false;
            foreach (var r in model)
            {
                // A null renderer and a renderer without a mesh both count as missing, so either
                // one makes the report invalid.
                if (r == null) { missing++; continue; }
                if (r.gameObject.activeInHierarchy) active++;
                if (r.enabled) enabled++;
                if (r.forceRenderingOff) suppressed++;
                // Counts renderers whose layer bit is set in the main camera's culling mask, that
                // is, layers the camera draws. With layer 9 the test is mask & 512.
                if (camera != null && (camera.cullingMask & (1 << r.gameObject.layer)) != 0) cameraCulled++;
                var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) { missing++; continue; }
                vertices += mesh.vertexCount;
                // colors32 is empty when a mesh has no vertex colours, so the later colors ==
                // vertices check requires every mesh to carry them.
                colors += mesh.colors32.Length;
                // The first renderer's bounds seed the union. Seeding from the zero-size box at
                // the root would drag the centre towards the root.
                if (!haveBounds) { bounds = r.bounds; haveBounds = true; }
                else bounds.Encapsulate(r.bounds);
            }
            bool template = phase == "template";
            int solids = 0;
            if (Solids != null)
                foreach (var c in Solids.GetComponentsInChildren<Collider>(true))
                {
                    // Disabled colliders and triggers never count. Colliders on inactive objects
                    // count only in a "template" report.
                    if (!c.enabled || c.isTrigger || (!template && !c.gameObject.activeInHierarchy)) continue;
                    // Only box colliders and convex mesh colliders that have a mesh count as
                    // solids, so concave or empty mesh colliders are ignored.
                    if (!(c is BoxCollider || c is MeshCollider m && m.convex && m.sharedMesh != null)) continue;
                    solids++;
                }
            string prefix = "Ninefold Gate [" + (template ? phase : Context + "/" + phase) + "] ";
            string detail = "root=" + transform.position.ToString() + " center=" + bounds.center.ToString();
            if (Context == "preview" && Player.m_localPlayer != null)
            {
                // The placement marker is read by reflection on every preview report. If the field
                // is absent, field is null and the aim check is skipped.
                var field = typeof(Player).GetField("m_placementMarkerInstance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field?.GetValue(Player.m_localPlayer) is GameObject marker && marker != null && marker.activeInHierarchy)
                {
                    float offset = Vector3.Distance(transform.position, marker.transform.position);
                    detail += " aim=" + marker.transform.position + " offset=" + offset.ToString("F3");
                    // A marker more than 9 units from the gate root gets a separate warning. The
                    // main report still follows.
                    if (offset > 9F) NinefoldGatePlugin.Log.LogWarning(prefix + "Preview beyond gate footprint. " + detail);
                }
            }
            detail += " solids=" + solids + "/" + ExpectedSolids + " active=" + active + "/" + model.Length
                + " enabled=" + enabled + " suppressed=" + suppressed + " meshesMissing=" + missing
                + " vertices=" + vertices + "/" + ExpectedVertices + " colors=" + colors
                + " cameraLayers=" + (camera == null ? "n/a" : cameraCulled + "/" + model.Length);
            // Valid needs at least one solid and exact solid and vertex totals, no missing meshes,
            // vertex colours on all vertices, and every renderer enabled and unsuppressed. Outside
            // template reports it also needs every renderer active and, when a camera exists,
            // every layer drawn by it.
            bool valid = solids != 0 && solids == ExpectedSolids && haveBounds && missing == 0 && vertices == ExpectedVertices
                && colors == vertices && enabled == model.Length && suppressed == 0
                && (template || active == model.Length && (camera == null || cameraCulled == model.Length));
            if (!valid) NinefoldGatePlugin.Log.LogWarning(prefix + detail);
            else if (!template && Context == "loaded") NinefoldGatePlugin.Log.LogDebug(prefix + detail);
            else NinefoldGatePlugin.Log.LogInfo(prefix + detail);
        }
    }

    /// <summary>
    /// Each LateUpdate, writes an emission colour to every rune face through a shared property
    /// block, scaled by the portal's blend value and the configured intensity.
    /// </summary>
    public sealed class NinefoldRuneLighting : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection. If the field is not found, the runes stay dark because the blend
        /// falls back to 0.
        /// </summary>
        static readonly FieldInfo NativeBlend = AccessTools.Field(typeof(TeleportWorld), "m_colorAlpha");
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        public MeshRenderer[] RuneFaces;
        public TeleportWorld Portal;
        MaterialPropertyBlock block;
        void Awake() => block = new MaterialPropertyBlock();
        void LateUpdate()
        {
            if (Portal == null || RuneFaces == null) return;
            if (block == null) block = new MaterialPropertyBlock();
            // Clamped to 0..1. With a blend of 0.5 and an intensity of 2, the factor is 1 and the
            // colour is (1, .135, .018, 1); with a blend of 0 it is all zero.
            float active = NativeBlend != null ? Mathf.Clamp01((float)NativeBlend.GetValue(Portal)) : 0F;
            Color emission = new Color(1F, .135F, .018F, 1F)
                           * (active * NinefoldGatePlugin.RuneIntensity.Value);
            foreach (var face in RuneFaces)
            {
                if (face == null) continue;
                // Fetching the renderer's current block first keeps any other per-renderer
                // overrides, and only _EmissionColor is replaced.
                face.GetPropertyBlock(block);
                block.SetColor(Emission, emission);
                face.SetPropertyBlock(block);
            }
        }
    }

    /// <summary>
    /// Finds a donor masonry material and derives plain stone clones from it.
    /// </summary>
    static class MaterialFactory
    {
        /// <summary>
        /// Tries the prefabs in order and, within each, prefers a material named "stonewall" over
        /// any using the Custom/StaticRock shader. It throws rather than return another material
        /// when none matches.
        /// </summary>
        internal static Material ResolveStone(ZNetScene scene, TeleportWorld portal)
        {
            string[] prefabs = { "stonewall_2", "stone_floor_2x2", "stone_wall_2x1", "stone_wall_4x2" };
            foreach (string name in prefabs)
            {
                var prefab = scene.GetPrefab(name);
                if (prefab == null) continue;
                var materials = prefab.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(x => x.sharedMaterials).Where(x => x != null).ToArray();
                // Splitting at '(' drops suffixes such as " (Instance)", so copies of the same
                // material still match.
                var stone = materials.FirstOrDefault(x => x.name.Split('(')[0].Trim() == "stonewall")
                    ?? materials.FirstOrDefault(x => x.shader.name == "Custom/StaticRock");
                if (stone != null)
                {
                    NinefoldGatePlugin.Log.LogInfo("Stone material: " + name + " / " + stone.name + " / " + stone.shader.name);
                    return stone;
                }
            }
            throw new InvalidDataException("No vanilla masonry material found; refusing a metal or untextured substitute.");
        }

        /// <summary>
        /// Copies the donor with triplanar and LOD fade keywords off, tints _Color by tone while
        /// keeping alpha at 1, and makes the surface non-metallic with low gloss. For example, tone
        /// .8 on white gives (.8, .8, .8, 1).
        /// </summary>
        internal static Material CloneStone(Material donor, string name, float tone)
        {
            var material = new Material(donor) { name = "Ninefold_" + name };
            Set(material, "_TriplanarMap", 0F);
            foreach (string keyword in material.shaderKeywords.Where(k =>
                         k.IndexOf("TRIPLANAR", StringComparison.OrdinalIgnoreCase) >= 0
                         || k.StartsWith("LOD_FADE_", StringComparison.Ordinal)).ToArray())
                material.DisableKeyword(keyword);
            if (material.HasProperty("_Color"))
            {
                Color c = donor.GetColor("_Color") * new Color(tone, tone, tone, 1F);
                c.a = 1F;
                material.SetColor("_Color", c);
            }
            Set(material, "_Metallic", 0F);
            Set(material, "_Glossiness", .08F);
            Set(material, "_MetalGloss", 0F);
            // Emission starts black, so the surface only glows where a property block, such as
            // NinefoldRuneLighting's, overrides _EmissionColor.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            return material;
        }

        /// <summary>
        /// Skips properties the shader lacks, so one call list works across differing stone
        /// shaders.
        /// </summary>
        internal static void Set(Material m, string property, float value)
        { if (m.HasProperty(property)) m.SetFloat(property, value); }
    }

    /// <summary>
    /// One engraved surface: its size in world units, a tone passed to CloneStone, a seed that
    /// shifts texture sampling, and an encoded mask image.
    /// </summary>
    sealed class RuneSurface
    {
        internal string Name;
        internal float Width;
        internal float Height;
        internal float Tone;
        internal uint Seed;
        internal byte[] Mask;
        /// <summary>
        /// Reads the embedded resource: a 4-character header, a count that must be 10, then for
        /// each entry a UInt16-length UTF-8 name, width, height, tone, seed and a length-prefixed
        /// mask. A duplicate name makes Dictionary.Add throw, and a short mask read throws
        /// EndOfStreamException.
        /// </summary>
        internal static Dictionary<string, RuneSurface> ReadAll()
        {
            var result = new Dictionary<string, RuneSurface>();
            using (var r = new BinaryReader(NinefoldGatePlugin.Resource("NinefoldGate.Runes")))
            {
                if (new string(r.ReadChars(4)) != "NFRS") throw new InvalidDataException("Bad rune surface header.");
                uint count = r.ReadUInt32();
                if (count != 10U) throw new InvalidDataException("Expected nine keystones and one rune dial.");
                for (int i = 0; i < count; i++)
                {
                    string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
                    var surface = new RuneSurface { Name = name, Width = r.ReadSingle(), Height = r.ReadSingle(),
                        Tone = r.ReadSingle(), Seed = r.ReadUInt32() };
                    // checked turns a length above int.MaxValue into an OverflowException;
                    // otherwise the length must lie between 1 and 2 MiB.
                    int bytes = checked((int)r.ReadUInt32());
                    if (bytes < 1 || bytes > 2097152) throw new InvalidDataException("Bad rune mask length.");
                    surface.Mask = r.ReadBytes(bytes);
                    if (surface.Mask.Length != bytes) throw new EndOfStreamException();
                    result.Add(name, surface);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Holds readable texture copies, the repaired stone tiles and the masonry material built from
    /// them. PrepareStone must set masonry before any tile is installed, and Dispose releases what
    /// was made here.
    /// </summary>
    sealed class SurfaceBaker : IDisposable
    {
        /// <summary>
        /// Keyed by source texture, so each donor texture is read back from the GPU only once per
        /// baker.
        /// </summary>
        readonly Dictionary<Texture, Texture2D> copies = new Dictionary<Texture, Texture2D>();
        readonly List<Texture2D> tiles = new List<Texture2D>();
        Material masonry;

        /// <summary>
        /// Rebuilds the donor's diffuse and normal maps into repeating tiles after StoneTile.Remap
        /// picks a source texel for each target texel, and returns a new material using them. On a
        /// null graphics device it returns the donor untouched and masonry stays null.
        /// </summary>
        internal Material PrepareStone(Material donor)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return donor;
            Texture2D albedo = Readable(donor.GetTexture("_MainTex"), false);
            if (albedo == null) throw new InvalidDataException("Vanilla stone has no diffuse texture.");
            int width = albedo.width, height = albedo.height;
            var colors = albedo.GetPixels32();
            var luminance = new byte[colors.Length];
            // Brightness here is the largest of the three channels; (200, 90, 40) gives 200.
            for (int i = 0; i < colors.Length; i++)
                luminance[i] = Math.Max(colors[i].r, Math.Max(colors[i].g, colors[i].b));
            int[] remap = StoneTile.Remap(luminance, width, height, out int changed);
            masonry = new Material(donor);
            for (int i = 0; i < colors.Length; i++)
            {
                // With a null remap only alpha changes; otherwise each texel takes the colour of
                // the texel remap names.
                if (remap != null) colors[i] = colors[remap[i]];
                colors[i].a = 255;
            }
            InstallTile("_MainTex", width, height, colors, false);

            Texture2D normal = donor.HasProperty("_BumpMap") ? Readable(donor.GetTexture("_BumpMap"), true) : null;
            int invalid = 0;
            if (normal != null)
            {
                int nw = normal.width, nh = normal.height;
                var source = normal.GetPixels32();
                var fixedNormals = new Color32[source.Length];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                    {
                        // The normal map may differ in size from the diffuse map, so each normal
                        // texel is scaled into diffuse coordinates, remapped, and scaled back.
                        int i = y * nw + x;
                        int pair = i;
                        if (remap != null)
                        {
                            int a = (y * height / nh) * width + x * width / nw;
                            int b = remap[a];
                            // With a 1024-wide diffuse and a 512-wide normal, texel (10,20) gives
                            // a = 40×1024+20. If remap sends it to 41000 (row 40, column 40), pair
                            // becomes 20×512+20 = 10260.
                            if (a != b) pair = b / width * nh / height * nw + b % width * nw / width;
                        }
                        Color32 c = source[pair];
                        // X comes from red times alpha and Y from green, both mapped to -1..1. If
                        // X²+Y² exceeds 1.08 no valid Z remains, so the texel becomes the neutral
                        // (128,128,255,255) and is counted.
                        float nx = c.r * c.a * (2F / 65025F) - 1F, ny = c.g * (2F / 255F) - 1F;
                        if (nx * nx + ny * ny > 1.08F)
                        {
                            c = new Color32(128, 128, 255, 255);
                            invalid++;
                        }
                        fixedNormals[i] = c;
                    }
                InstallTile("_BumpMap", nw, nh, fixedNormals, true);
            }
            NinefoldGatePlugin.Log.LogInfo("Stone tile " + donor.GetTexture("_MainTex").name
                + " " + width + "x" + height + ", repaired texels=" + changed
                + ", invalid normals=" + invalid + ", wrap=Repeat.");
            return masonry;
        }

        /// <summary>
        /// Creates a mipmapped repeating RGBA32 tile, assigns it to masonry under the same property
        /// and records it in tiles. Readable then returns it as is.
        /// </summary>
        void InstallTile(string key, int width, int height, Color32[] data, bool linear)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true, linear) { name = "Ninefold_Stone" + key };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 4;
            texture.SetPixels32(data);
            texture.Apply(true, false); // keep tiled CPU pixels for the baker
            masonry.SetTexture(key, texture);
            tiles.Add(texture);
        }

        /// <summary>
        /// Resamples the donor's textures across the surface's area and combines them with the
        /// mask. Mask green darkens the stone, red blends towards a near-black glyph colour, and
        /// blue becomes the emission map. Without a graphics device it returns the plain stone
        /// clone.
        /// </summary>
        internal Material Bake(Material donor, RuneSurface surface)
        {
            var target = MaterialFactory.CloneStone(donor, surface.Name, surface.Tone);
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return target;
            var mask = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            if (!ImageConversion.LoadImage(mask, surface.Mask)) throw new InvalidDataException("Rune mask decoding failed.");
            try
            {
                Texture2D source = Readable(donor.GetTexture("_MainTex"), false);
                if (source == null) throw new InvalidDataException("Vanilla stone has no diffuse texture.");
                Texture2D sourceNormal = donor.HasProperty("_BumpMap") ? Readable(donor.GetTexture("_BumpMap"), true) : null;
                int w = mask.width, h = mask.height;
                var maskPixels = mask.GetPixels();
                var albedo = new Color[w * h];
                var ember = new Color[w * h];
                var normal = sourceNormal != null ? new Color[w * h] : null;
                // The seed shifts where sampling starts, so surfaces with different seeds show
                // different patches of stone. For seed 2048 the shift is 54/137 ≈ .394 in U and
                // 1/179 ≈ .0056 in V.
                float ox = (surface.Seed % 997U) / 137F, oy = ((surface.Seed >> 11) % 991U) / 179F;
                Vector2 albedoScale = donor.GetTextureScale("_MainTex"), albedoOffset = donor.GetTextureOffset("_MainTex");
                Vector2 normalScale = sourceNormal != null ? donor.GetTextureScale("_BumpMap") : Vector2.one;
                Vector2 normalOffset = sourceNormal != null ? donor.GetTextureOffset("_BumpMap") : Vector2.zero;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        // Sampling at texel centres, scaled by the surface size, makes larger
                        // surfaces cover more stone repeats instead of stretching one.
                        float u = (x + .5F) / w * surface.Width * .9F + ox;
                        float v = (y + .5F) / h * surface.Height * .9F + oy;
                        Color c = source.GetPixelBilinear(
                            Mathf.Repeat(u * albedoScale.x + albedoOffset.x, 1F),
                            Mathf.Repeat(v * albedoScale.y + albedoOffset.y, 1F));
                        // Green 1 keeps 38% of the stone's brightness. Red 1 replaces the colour
                        // fully with the glyph colour, and values in between blend.
                        float engrave = maskPixels[i].g * .62F, rune = maskPixels[i].r;
                        c.r *= 1F - engrave; c.g *= 1F - engrave; c.b *= 1F - engrave;
                        float glyphTone = .75F + .25F * c.grayscale;
                        Color glow = new Color(.015F * glyphTone, .0135F * glyphTone, .012F * glyphTone, 1F);
                        albedo[i] = Color.Lerp(c, glow, Mathf.Clamp01(rune));
                        albedo[i].a = 1F;
                        // The exponent darkens mid values: blue .5 gives about .42 emission.
                        float heat = Mathf.Pow(maskPixels[i].b, 1.25F);
                        ember[i] = new Color(heat, heat, heat, 1F);
                        if (normal != null)
                            normal[i] = sourceNormal.GetPixelBilinear(
                                Mathf.Repeat(u * normalScale.x + normalOffset.x, 1F),
                                Mathf.Repeat(v * normalScale.y + normalOffset.y, 1F));
                    }
                // The baked textures already include the donor's tiling and offset, so Assign
                // resets both to identity on the target.
                Assign(target, "_MainTex", Texture(surface.Name + "_stone_char", w, h, albedo, false));
                string emissionProperty = target.HasProperty("_EmissiveTex")
                    ? "_EmissiveTex" : "_EmissionMap";
                if (!target.HasProperty(emissionProperty))
                    throw new InvalidDataException("Vanilla stone shader does not expose emission texture.");
                Assign(target, emissionProperty, Texture(surface.Name + "_ember", w, h, ember, true));
                if (normal != null) Assign(target, "_BumpMap", Texture(surface.Name + "_native_normal", w, h, normal, true));
                foreach (string prop in new[] { "_MossTex", "_GlossMap", "_MetalTex" })
                {
                    if (!donor.HasProperty(prop) || donor.GetTexture(prop) == null) continue;
                    // Gloss and metal are read and written as linear data, while moss stays in
                    // sRGB like the diffuse map.
                    var src = Readable(donor.GetTexture(prop), prop != "_MossTex");
                    var pixels = new Color[w * h];
                    Vector2 scale = donor.GetTextureScale(prop), offset = donor.GetTextureOffset(prop);
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            float u = (x + .5F) / w * surface.Width * .9F + ox;
                            float v = (y + .5F) / h * surface.Height * .9F + oy;
                            Color cc = src.GetPixelBilinear(Mathf.Repeat(u * scale.x + offset.x, 1F), Mathf.Repeat(v * scale.y + offset.y, 1F));
                            if (prop == "_MossTex") // no vegetation on the rune glyphs
                            {
                                float stone = 1F - maskPixels[i].r;
                                cc.r *= stone; cc.g *= stone; cc.b *= stone; cc.a *= stone;
                            }
                            pixels[i] = cc;
                        }
                    Assign(target, prop, Texture(surface.Name + prop, w, h, pixels, prop != "_MossTex"));
                }
                target.EnableKeyword("_EMISSION");
                return target;
            }
            finally { UnityEngine.Object.Destroy(mask); }
        }

        /// <summary>
        /// Returns a CPU-readable copy of a texture by blitting it into a temporary render target
        /// and reading the pixels back. Sides above 1024 are scaled down, the previous active
        /// target is restored, and the copy is cached.
        /// </summary>
        Texture2D Readable(Texture source, bool linear)
        {
            if (source == null) return null;
            // Tiles installed by PrepareStone are already readable at full size and are returned
            // without copying.
            if (source is Texture2D t && tiles.Contains(t)) return t;
            if (copies.TryGetValue(source, out var copy)) return copy;
            int w = Math.Min(source.width, 1024), h = Math.Min(source.height, 1024);
            var temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                var output = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
                output.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                output.Apply(false, false);
                output.wrapMode = TextureWrapMode.Repeat;
                copies.Add(source, output);
                return output;
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); }
        }

        /// <summary>
        /// Baked textures clamp instead of repeating because each one covers exactly one surface.
        /// Apply with true, true builds mipmaps and drops the CPU copy.
        /// </summary>
        static Texture2D Texture(string name, int w, int h, Color[] pixels, bool linear)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = "Ninefold_" + name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            t.SetPixels(pixels);
            t.Apply(true, true);
            return t;
        }

        static void Assign(Material m, string prop, Texture tex)
        {
            m.SetTexture(prop, tex);
            m.SetTextureScale(prop, Vector2.one);
            m.SetTextureOffset(prop, Vector2.zero);
        }

        /// <summary>
        /// Destroys the cached copies and the masonry material. Tiles are only made unreadable,
        /// which frees their CPU pixels while any material using them keeps its GPU copy.
        /// </summary>
        public void Dispose()
        {
            foreach (var t in copies.Values) UnityEngine.Object.Destroy(t);
            copies.Clear();
            foreach (var t in tiles) t.Apply(false, true);
            if (masonry != null) UnityEngine.Object.Destroy(masonry);
        }
    }
}
