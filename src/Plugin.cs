/*
 * Turns a bundled prefab into a selectable suit model and animates it each frame. Plugin.Awake
 * loads embedded textures and an asset bundle, then registers BunnyBody. BunnyBody's LateUpdate
 * runs after the base replacement update. It gives the body, shadow, first-person and dead-body
 * models runtime HDRP materials once per new object. It drives mouth and blinks from voice
 * amplitude and, in the hangar ship room, shifts the body and shadow vertically onto the floor. It
 * also swings the tail and ears from their parent bones' motion. Each helper keeps per-model state
 * and resets it whenever it is handed a different GameObject.
 */
using BepInEx;
using UnityEngine;
using ModelReplacement;
using System.IO;
using System;

namespace VarkaBunnyMod
{
    /// <summary>
    /// Swings one tail bone from the acceleration and turning of its parent bone, with one instance
    /// per model; all state is rebuilt whenever Frame receives a different GameObject.
    /// </summary>
    internal sealed class TailSpring
    {
        private GameObject model;
        private Transform joint;
        private Transform hip;
        /// <summary>
        /// Parent position and rotation from the last frame, used to derive velocity and turn rate.
        /// </summary>
        private Vector3 previous;
        private Vector3 previousVelocity;
        /// <summary>
        /// Current swing in degrees, with x as pitch, y as yaw and z unused, layered on rest; speed
        /// is SmoothDamp's velocity and must persist between calls.
        /// </summary>
        private Vector3 angles;
        private Vector3 speed;
        /// <summary>
        /// Local rotation of the tail bone when it was found; every frame writes rest times the
        /// swing, so offsets never accumulate.
        /// </summary>
        private Quaternion rest;
        private Quaternion previousRot;

        internal void Frame(GameObject next, float dt)
        {
            // A new model, including null, resets state; that first frame only records the parent
            // pose and returns, so no velocity is computed against a different skeleton.
            if (!ReferenceEquals(model, next))
            {
                model = next;
                joint = hip = null;
                angles = speed = previousVelocity = Vector3.zero;
                if (!next)
                    return;
                // Searches inactive children too, and the first transform with this exact name
                // wins; without one, joint stays null and later frames return early.
                foreach (Transform candidate in next.GetComponentsInChildren<Transform>(true))
                {
                    if (candidate.name == "VB_TailSwing")
                    {
                        joint = candidate;
                        break;
                    }
                }
                if (joint)
                {
                    hip = joint.parent;
                    rest = joint.localRotation;
                    previous = hip.position;
                    previousRot = hip.rotation;
                }
                return;
            }
            if (!joint || !hip || dt <= 0f)
                return;
            // Clamping keeps hitches and tiny steps from blowing up the divisions below; a 0.2 s
            // hitch is treated as 0.033 s.
            dt = Mathf.Clamp(dt, 0.001f, 0.033f);
            Vector3 position = hip.position;
            Quaternion rotation = hip.rotation;
            Vector3 delta = position - previous;
            // Ignore remote smoothing and sequential model swaps; otherwise the
            // bridge itself becomes a large incorrect velocity impulse.
            if (delta.sqrMagnitude > 0.36f)
            {
                // A move of more than 0.6 m (0.36 is its square) clears the swing and snaps the
                // bone back to rest instead of reacting.
                angles = speed = previousVelocity = Vector3.zero;
                joint.localRotation = rest;
                previous = position;
                previousRot = rotation;
                return;
            }
            Vector3 velocity = delta / dt;
            // Acceleration is taken into the parent's local axes, so the target below does not
            // depend on which way the model faces.
            Vector3 acceleration = hip.InverseTransformDirection((velocity - previousVelocity) / dt);
            // The relative rotation is read as Euler angles in 0..360, and DeltaAngle wraps each
            // to -180..180, so a one degree turn back reads -1 rather than 359; dividing by dt
            // gives degrees per second.
            Vector3 turnRate = (Quaternion.Inverse(previousRot) * rotation).eulerAngles;
            turnRate = new Vector3(Mathf.DeltaAngle(0f, turnRate.x), Mathf.DeltaAngle(0f, turnRate.y), Mathf.DeltaAngle(0f, turnRate.z)) / dt;
            // Example: a yaw of 1 degree in a 0.016 s frame is 62.5 deg/s and adds -0.048 * 62.5 =
            // -3 degrees to y; x is clamped to 24 degrees and y to 22 degrees either way.
            Vector3 target = new Vector3(
                Mathf.Clamp(acceleration.y * 0.31f - acceleration.z * 0.19f - turnRate.x * 0.038f, -24f, 24f),
                Mathf.Clamp(acceleration.x * 0.37f - turnRate.y * 0.048f, -22f, 22f),
                0f);
            // Eases toward the target with a smoothing time of 0.078 s and at most 340 degrees per
            // second, using the clamped dt.
            angles = Vector3.SmoothDamp(angles, target, ref speed, 0.078f, 340f, dt);
            joint.localRotation = rest * Quaternion.Euler(angles);
            // The pose is stored only after the bone is set, for next frame's differences.
            previous = position;
            previousRot = rotation;
            previousVelocity = velocity;
        }
    }

    /// <summary>
    /// Shifts a model vertically so its lowest sole marker sits just above the floor found under
    /// the player's contact point, and undoes that shift before the next measurement; one instance
    /// per model.
    /// </summary>
    internal sealed class DeckAlign
    {
        /// <summary>
        /// Model whose sole markers are cached in soles; the search reruns only when a different
        /// model is passed.
        /// </summary>
        private GameObject prior;
        private Transform[] soles;
        /// <summary>
        /// Record of the last shift: the moved transform, its parent at that time, and its local
        /// position before and after; Restore uses them to undo it.
        /// </summary>
        private Transform visual, parent;
        private Vector3 saved, applied;

        internal void Restore()
        {
            // The shift is undone only if the parent is unchanged and the local position is still
            // within 0.0001 m of what was set (0.00000001 is that distance squared); if other code
            // moved it meanwhile, that newer position is kept. Clearing visual makes repeat calls
            // do nothing.
            if (visual && ReferenceEquals(visual.parent, parent) && (visual.localPosition - applied).sqrMagnitude < 0.00000001f)
                visual.localPosition = saved;
            visual = parent = null;
        }

        internal float Frame(GameObject model, Transform player, Vector3 contact)
        {
            // Undoing first means each frame measures from the unshifted pose, so corrections
            // never stack.
            Restore();
            // Skips a model that is the player transform or one of its ancestors, since moving it
            // would move the player with it.
            if (!model || !player || ReferenceEquals(model.transform, player) || player.IsChildOf(model.transform))
                return 0f;
            if (!ReferenceEquals(prior, model))
            {
                prior = model;
                // Sole markers are found by name prefix, inactive children included.
                soles = Array.FindAll(model.GetComponentsInChildren<Transform>(true),
                    t => t.name.StartsWith("VB_Sole_", StringComparison.Ordinal));
            }
            // Exactly four markers and an accepted floor hit are required, otherwise no shift is
            // made.
            if (soles.Length != 4 || !TryDeck(contact, player, model.transform, out float floor))
                return 0f;

            // The measured pivot and mesh origin are on the same XZ
            // line, so a pure Y translation preserves yaw, lean and breathing.
            float gap = float.PositiveInfinity;
            // gap becomes the height of the lowest remaining marker above the floor; destroyed
            // markers are skipped, and if all are gone it stays infinite and Correction rejects
            // it.
            foreach (Transform sole in soles)
                if (sole) gap = Mathf.Min(gap, sole.position.y - floor);
            float correction = Correction(gap);
            if (correction == 0f)
                return 0f;
            // Only transform, parent and local positions are recorded, so a later Restore can undo
            // the shift.
            visual = model.transform;
            parent = visual.parent;
            saved = visual.localPosition;
            // Moving in world space keeps the shift straight up even under a rotated parent; the
            // resulting local position is stored for Restore.
            visual.position += Vector3.up * correction;
            applied = visual.localPosition;
            // Returned in metres; positive raises the model.
            return correction;
        }

        /// <summary>
        /// Returns the vertical move that leaves a gap of 0.009 m. Non-finite gaps, gaps outside
        /// -0.62..0.72 m and gaps already within 4 mm of the target give 0. Example: gap 0.1 gives
        /// 0.009 - 0.1 = -0.091, lowering the model 9.1 cm; gap 0.011 is 2 mm off and gives 0.
        /// Results are clamped to -0.65..0.56 m.
        /// </summary>
        internal static float Correction(float gap)
        {
            if (float.IsNaN(gap) || float.IsInfinity(gap) || gap > 0.72f || gap < -0.62f || Mathf.Abs(gap - 0.009f) < 0.004f)
                return 0f;
            return Mathf.Clamp(0.009f - gap, -0.65f, 0.56f);
        }

        /// <summary>
        /// Reused hit buffer so the raycast does not allocate each frame; at most 40 hits are seen
        /// per cast.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[40];

        /// <summary>
        /// Finds the floor height under contact: the ray starts 0.27 m above it and runs 0.49 m
        /// down, reaching 0.22 m below. Returns false when no hit survives the filters.
        /// </summary>
        private bool TryDeck(Vector3 contact, Transform player, Transform model, out float floor)
        {
            floor = 0f;
            const float rayOffset = 0.27f, maxDistance = 0.49f;
            float best = float.PositiveInfinity;
            int count = Physics.RaycastNonAlloc(contact + Vector3.up * rayOffset, Vector3.down,
                hits, maxDistance, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                Collider c = hit.collider;
                // Rejects missing colliders, surfaces whose normal has y below 0.72, character
                // controllers, colliders under the player or the model, and non-kinematic
                // rigidbodies.
                if (!c || hit.normal.y < 0.72f || c is CharacterController || c.transform.IsChildOf(player)
                    || c.transform.IsChildOf(model)
                    || (c.attachedRigidbody && !c.attachedRigidbody.isKinematic))
                    continue;
                // Only hits from 0.105 m below to 0.1 m above the contact count.
                float y = hit.point.y - contact.y;
                if (y > 0.1f || y < -0.105f)
                    continue;
                // Ceilings within collision range can still yield weak footstep
                // rays. Exclude implausibly overhead impact points, then prefer
                // the highest surface reachable from the foot contact.
                float score = Mathf.Abs(y) + (y > 0.04f ? 0.07f : 0f);
                // The lowest score wins; for example hits at y = 0.02 and -0.03 score 0.02 and
                // 0.03, so the first is chosen.
                if (score < best)
                {
                    best = score;
                    floor = hit.point.y;
                }
            }
            return !float.IsPositiveInfinity(best);
        }
    }

    /// <summary>
    /// Finds mouth and eye blend shapes on one model and writes weights to them; Bind picks the
    /// renderer and Apply sets the weights.
    /// </summary>
    internal sealed class VarkaExpressions
    {
        private GameObject root;
        private SkinnedMeshRenderer face;
        /// <summary>
        /// Blend shape indices; -1 means not found, and that shape is then never written.
        /// </summary>
        private int mouthDefault = -1, mouthOpen = -1, mouthRound = -1, eyeDefault = -1, blinkLeft = -1, blinkRight = -1, blinkBoth = -1;
        /// <summary>
        /// Weights of the default mouth and eye shapes at bind time; Apply scales them down as
        /// other shapes take over.
        /// </summary>
        private float baseMouth, baseEye;

        internal void Bind(GameObject model)
        {
            // The same object keeps its binding; a different one, including null, clears face and
            // searches again.
            if (ReferenceEquals(root, model))
                return;
            root = model;
            face = null;
            if (!model)
                return;
            foreach (SkinnedMeshRenderer candidate in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = candidate.sharedMesh;
                if (!mesh)
                    continue;
                // Each candidate list is tried in order, as Shape describes.
                int mouth = Shape(mesh, "Mouth_A01", "Mouth_Open01", "JawOpen", "jaw_open");
                int left = Shape(mesh, "Eye_WinkA_L", "Eye_WinkB_L", "eyeBlinkLeft", "Eye_Close_L");
                int right = Shape(mesh, "Eye_WinkA_R", "Eye_WinkB_R", "eyeBlinkRight", "Eye_Close_R");
                int both = Shape(mesh, "Eye_WinkA", "Eye_Close", "Eye_Blink");
                // A renderer qualifies with a mouth shape plus either both per-eye shapes or one
                // both-eye shape; the first qualifying renderer in hierarchy order is used.
                if (mouth < 0 || ((left < 0 || right < 0) && both < 0))
                    continue;
                face = candidate;
                mouthOpen = mouth;
                blinkLeft = left;
                blinkRight = right;
                blinkBoth = both;
                mouthDefault = Shape(mesh, "Mouth_Default");
                mouthRound = Shape(mesh, "Mouth_O01", "Mouth_Open01", "Mouth_O");
                // Mouth_Open01 is in both lists; sharing an index would let the round weight
                // overwrite the open weight in Apply, so round is dropped.
                if (mouthRound == mouthOpen) mouthRound = -1;
                eyeDefault = Shape(mesh, "Eye_Default");
                // Base weights are read from the renderer at bind time.
                baseMouth = mouthDefault >= 0 ? face.GetBlendShapeWeight(mouthDefault) : 0f;
                baseEye = eyeDefault >= 0 ? face.GetBlendShapeWeight(eyeDefault) : 0f;
                return;
            }
        }

        /// <summary>
        /// Returns the index of the first candidate that matches, trying the exact name and then
        /// any shape whose name ends in a dot plus the candidate, ignoring case, such as
        /// Face.JawOpen. An earlier candidate's suffix match beats a later candidate's exact match.
        /// Returns -1 if none match.
        /// </summary>
        private static int Shape(Mesh mesh, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                int exact = mesh.GetBlendShapeIndex(candidate);
                if (exact >= 0)
                    return exact;
                for (int i = 0; i < mesh.blendShapeCount; i++)
                    if (mesh.GetBlendShapeName(i).EndsWith("." + candidate, StringComparison.OrdinalIgnoreCase))
                        return i;
            }
            return -1;
        }

        /// <summary>
        /// True once a face renderer is bound and still exists.
        /// </summary>
        internal bool Ready => face;

        internal void Apply(float open, float round, float blink)
        {
            if (!face)
                return;
            // Inputs are 0..1 fractions, and round is limited to what open leaves, so their sum
            // never exceeds 1. Example: open 0.3 and round 0.9 give o = 0.7 and a default mouth
            // weight of 0.
            float mouth = Mathf.Clamp01(open), o = Mathf.Clamp(round, 0f, 1f - mouth), closed = Mathf.Clamp01(blink);
            if (mouthDefault >= 0) face.SetBlendShapeWeight(mouthDefault, (1f - mouth - o) * baseMouth);
            // Blend shape weights use a 0..100 scale.
            face.SetBlendShapeWeight(mouthOpen, mouth * 100f);
            if (mouthRound >= 0) face.SetBlendShapeWeight(mouthRound, o * 100f);
            if (eyeDefault >= 0) face.SetBlendShapeWeight(eyeDefault, (1f - closed) * baseEye);
            // Separate left and right shapes are preferred; the shared shape is used only when
            // either side is missing.
            if (blinkLeft >= 0 && blinkRight >= 0) { face.SetBlendShapeWeight(blinkLeft, closed * 100f); face.SetBlendShapeWeight(blinkRight, closed * 100f); }
            else if (blinkBoth >= 0) face.SetBlendShapeWeight(blinkBoth, closed * 100f);
        }
    }

    /// <summary>
    /// Builds opaque HDRP materials textured with embedded atlases and assigns them to a model's
    /// renderers by mesh or renderer name. The textures are static and shared, while the materials
    /// belong to one instance and are destroyed by Dispose.
    /// </summary>
    internal sealed class VarkaMaterials : IDisposable
    {
        /// <summary>
        /// Each name's position here is also its material index, as named by the constants below,
        /// and its atlas index.
        /// </summary>
        internal static readonly string[] Names = { "varkahair", "varkaface", "body1_albd", "body1stockings_albd",
            "shoes_albd", "torso_albd", "varkaeyes", "tail", "varkaear" };
        private const int Hair = 0, Face = 1, Skin = 2, Stockings = 3, Shoes = 4, Outfit = 5, Eyes = 6, Tail = 7, NativeEar = 8;
        /// <summary>
        /// Null until every atlas has loaded; shared by all instances.
        /// </summary>
        private static Texture2D[] atlases;
        private Material[] materials;

        internal static void LoadAtlases()
        {
            // Loads once; later calls return at once.
            if (atlases != null)
                return;
            var loaded = new Texture2D[Names.Length];
            try
            {
                var assembly = typeof(VarkaMaterials).Assembly;
                for (int i = 0; i < Names.Length; i++)
                {
                    // Each embedded resource name wraps the atlas name in a VarkaBunny prefix and
                    // a .png suffix.
                    string resource = "VarkaBunny." + Names[i] + ".png";
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream == null)
                            throw new FileNotFoundException("Missing Varka Bunny embedded atlas: " + resource);
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            // LoadImage replaces the 2x2 size with the image's own; mipmaps are on
                            // and the texture is sRGB since linear is false.
                            var atlas = new Texture2D(2, 2, TextureFormat.RGB24, true, false);
                            // Stored before decoding so the catch block can destroy it if decoding
                            // fails.
                            loaded[i] = atlas;
                            atlas.name = Names[i] + " Runtime";
                            atlas.wrapMode = TextureWrapMode.Repeat;
                            atlas.anisoLevel = 4;
                            // The final argument makes the texture non-readable after upload,
                            // releasing its CPU copy.
                            if (!ImageConversion.LoadImage(atlas, memory.ToArray(), true))
                                throw new InvalidDataException("Unable to decode Varka Bunny atlas: " + resource);
                        }
                    }
                }
                // Published only after all loaded, so a failure leaves atlases null and the next
                // call tries again.
                atlases = loaded;
            }
            catch
            {
                // Destroys textures made before the failure, then rethrows to the caller.
                foreach (Texture2D atlas in loaded)
                    if (atlas) UnityEngine.Object.Destroy(atlas);
                throw;
            }
        }

        /// <summary>
        /// A material counts as native when its shader is supported and named exactly HDRP/Lit.
        /// </summary>
        internal static bool IsNative(Material native) => native && native.shader
            && native.shader.isSupported && string.Equals(native.shader.name, "HDRP/Lit", StringComparison.Ordinal);

        /// <summary>
        /// Builds the materials once and returns false if no supported HDRP/Lit shader is found,
        /// leaving materials null so a later call retries; LoadAtlases may throw from here.
        /// </summary>
        private bool Ensure(Material native)
        {
            if (materials != null)
                return true;
            if (atlases == null)
                LoadAtlases();
            // The native material's shader is preferred; otherwise the shader is looked up by
            // name.
            Shader fallback = IsNative(native) ? native.shader : Shader.Find("HDRP/Lit");
            if (!fallback || !fallback.isSupported)
                return false;
            // These lists reset what a copied template may carry: extra texture maps, transparency
            // and blending keywords, and properties forced to zero, one or a depth comparison.
            var clearTextures = new[] { "_MaskMap", "_NormalMap", "_NormalMapOS", "_DetailMap", "_BentNormalMap",
                "_BentNormalMapOS", "_EmissiveColorMap", "_AnisotropyMap", "_CoatMaskMap", "_HeightMap",
                "_DistortionVectorMap" };
            var clearKeywords = new[] { "_SURFACE_TYPE_TRANSPARENT", "_ALPHATEST_ON", "_BLENDMODE_ALPHA",
                "_BLENDMODE_ADD", "_BLENDMODE_PRE_MULTIPLY", "_ENABLE_FOG_ON_TRANSPARENT",
                "_TRANSPARENT_WRITES_MOTION_VEC", "_MASKMAP", "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_DETAIL_MAP",
                "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP", "_HEIGHTMAP", "_MATERIAL_FEATURE_SUBSURFACE_SCATTERING",
                "_MATERIAL_FEATURE_TRANSMISSION", "_ENABLE_GEOMETRIC_SPECULAR_AA" };
            var zeroProperties = new[] { "_SurfaceType", "_AlphaCutoffEnable", "_TransparentZWrite",
                "_TransparentDepthPrepassEnable", "_TransparentDepthPostpassEnable", "_BlendMode", "_CullMode",
                "_CullModeForward", "_CullModeForDepth", "_OpaqueCullMode", "_Metallic",
                "_EnableBlendModePreserveSpecularLighting", "_EnableFogOnTransparent", "_UseEmissiveIntensity",
                "_EmissiveIntensity", "_EnableSpecularOcclusion", "_CoatMask", "_DstBlend", "_AlphaDstBlend" };
            var oneProperties = new[] { "_ZWrite", "_AlphaDstBlendIgnored", "_SrcBlend", "_AlphaSrcBlend",
                "_DoubleSidedEnable" };
            var depthProperties = new[] { "_ZTestDepthEqualForOpaque", "_ZTestGBuffer", "_ZTestTransparent" };
            var activePasses = new[] { "Forward", "ForwardOnly", "GBuffer", "DepthOnly", "DepthForwardOnly", "ShadowCaster" };
            var disabledPasses = new[] { "TransparentDepthPrepass", "TransparentDepthPostpass", "TransparentBackface",
                "DistortionVectors" };
            materials = new Material[Names.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                // A native template is copied with all its properties, which is why the resets
                // below are needed.
                Material material = IsNative(native) ? new Material(native) : new Material(fallback);
                materials[i] = material;
                material.name = "VB_" + Names[i] + " Runtime";
                foreach (string property in clearTextures)
                    if (material.HasProperty(property)) material.SetTexture(property, null);
                foreach (string property in new[] { "_BaseColorMap", "_MainTex" })
                    if (material.HasProperty(property))
                    {
                        // Atlas i pairs with material i, with no tiling or offset.
                        material.SetTexture(property, atlases[i]);
                        material.SetTextureScale(property, Vector2.one);
                        material.SetTextureOffset(property, Vector2.zero);
                    }
                foreach (string property in new[] { "_BaseColor", "_Color", "_UnlitColor" })
                    if (material.HasProperty(property))
                        material.SetColor(property, Color.white);
                foreach (string keyword in clearKeywords)
                    material.DisableKeyword(keyword);
                foreach (string property in zeroProperties)
                    if (material.HasProperty(property))
                        material.SetFloat(property, 0f);
                foreach (string property in oneProperties)
                    if (material.HasProperty(property))
                        material.SetFloat(property, 1f);
                // 4 is LessEqual in Unity's CompareFunction.
                foreach (string property in depthProperties)
                    if (material.HasProperty(property))
                        material.SetFloat(property, 4f);
                // Outfit and Shoes get 0.63, Tail 0.15, Skin and Face 0.22, and every other atlas
                // 0.3.
                if (material.HasProperty("_Smoothness"))
                    material.SetFloat("_Smoothness", i == Outfit || i == Shoes ? 0.63f : i == Tail ? 0.15f
                        : i == Skin || i == Face ? 0.22f : 0.3f);
                material.EnableKeyword("_DOUBLESIDED_ON");
                material.SetOverrideTag("RenderType", "Opaque");
                // 2000 is the opaque Geometry queue.
                material.renderQueue = 2000;
                // Opaque, depth and shadow passes are enabled, and the transparent and distortion
                // passes are turned off.
                foreach (string pass in activePasses)
                    material.SetShaderPassEnabled(pass, true);
                foreach (string pass in disabledPasses)
                    material.SetShaderPassEnabled(pass, false);
            }
            return true;
        }

        /// <summary>
        /// Removes every "(Clone)" and surrounding whitespace so instanced names match the table;
        /// null gives an empty string.
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Maps a cleaned mesh or renderer name to an atlas index; unknown names give -1.
        /// </summary>
        private static int Atlas(string name)
        {
            switch (Clean(name))
            {
                case "Bunny_50_ArmorCotton_Big_Mat": return Tail;
                case "EyeStar":
                case "EyeStarOriginal": return Face;
                case "Bunny_VarkaNeck":
                case "VarkaNeck":
                case "Bunny_40_BodyCloth_Mat":
                case "Bunny_02_HandL_Mat":
                case "Bunny_01_HandR_Mat": return Skin;
                case "Bunny_50_BodyCloth_Mat": return Stockings;
                case "Bunny_50_GloveLeather_Mat": return Shoes;
                case "Bunny_50_ArmorRubberBelt_Mat":
                case "Bunny_40_ArmorRubberBelt_Mat":
                case "Bunny_ea_BunnyEars_Mat":
                case "Bunny_VarkaEarBaseL":
                case "Bunny_VarkaEarBaseR":
                case "Bunny_40_Sleeve_Mat":
                case "Bunny_40_ArmorCotton_Small_Mat":
                case "Bunny_40_ArmorMetal_Mat":
                case "Bunny_40_ArmorMagicTape_Mat": return Outfit;
                default: return -1;
            }
        }

        /// <summary>
        /// Returns how many renderers got new materials, or 0 when the model is missing or no
        /// materials could be built; one material object is shared by all renderers using that
        /// atlas.
        /// </summary>
        internal int Apply(GameObject model, Material native = null)
        {
            if (!model || !Ensure(native))
                return 0;
            int changed = 0;
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = renderer.sharedMesh;
                if (!mesh)
                    continue;
                string meshName = Clean(mesh.name);
                // A mesh with exactly 8 submeshes that has at least 40 blend shapes or is named
                // Body gets one material per submesh in a fixed order.
                if (mesh.subMeshCount == 8 && (mesh.blendShapeCount >= 40 || meshName == "Body" || Clean(renderer.name) == "Body"))
                {
                    renderer.sharedMaterials = new[] { materials[Hair], materials[NativeEar], materials[Hair], materials[Hair],
                        materials[Eyes], materials[Face], materials[Face], materials[Face] };
                    changed++;
                    continue;
                }
                // Other meshes are matched by mesh name, then by renderer name; unmatched
                // renderers keep their materials.
                int selected = Atlas(meshName);
                if (selected < 0)
                    selected = Atlas(renderer.name);
                if (selected < 0)
                    continue;
                // Every submesh gets the same material, and Max ensures at least one slot.
                var replacement = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < replacement.Length; i++)
                    replacement[i] = materials[selected];
                renderer.sharedMaterials = replacement;
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Destroys only this instance's materials; the static atlases stay for other instances,
        /// and nulling materials lets Ensure rebuild them.
        /// </summary>
        public void Dispose()
        {
            if (materials == null) return;
            foreach (Material material in materials)
                if (material) UnityEngine.Object.Destroy(material);
            materials = null;
        }
    }

    /// <summary>
    /// Turns a voice amplitude into smoothed mouth-open and mouth-round amounts in 0..1.
    /// </summary>
    internal sealed class VoiceEnvelope
    {
        public float Open { get; private set; }
        public float Round { get; private set; }

        public void Step(bool active, float amplitude, float dt)
        {
            // Non-finite amplitude counts as silence.
            if (float.IsNaN(amplitude) || float.IsInfinity(amplitude)) amplitude = 0f;
            // 0.006 or less maps to 0 and 0.111 or more to 1, linearly between; 0.0585 gives 0.5.
            // While not speaking the level is 0.
            float level = active ? Mathf.Clamp01((amplitude - 0.006f) / 0.105f) : 0f;
            // The exponent makes low levels open less than linearly: level 0.5 targets 0.5^1.35 *
            // 0.68, about 0.27, with 0.68 as the maximum.
            Open = Smooth(Open, Mathf.Pow(level, 1.35f) * 0.68f, dt, 0.035f, 0.095f);
            // Round is 0 at silence and at full level, peaking near level 1/3 at about 0.058;
            // level 0.5 gives about 0.053.
            Round = Smooth(Round, Mathf.Sqrt(level) * (1f - level) * 0.15f, dt, 0.05f, 0.11f);
        }

        /// <summary>
        /// Moves a toward b exponentially, with time constant attack when rising and release when
        /// falling, and dt capped at 0.1 s. Example: dt 0.016 with attack 0.035 covers about 37% of
        /// the gap. Results under 0.001 snap to 0.
        /// </summary>
        private static float Smooth(float a, float b, float dt, float attack, float release)
        {
            float next = Mathf.Lerp(a, b, 1f - Mathf.Exp(-Mathf.Clamp(dt, 0f, 0.1f) / (b > a ? attack : release)));
            return next < 0.001f ? 0f : next;
        }
    }

    /// <summary>
    /// Moves the mouth and eyes of the body, shadow and view models from the player's voice. One
    /// envelope and one blink clock serve all three, so they stay in step.
    /// </summary>
    internal sealed class VoiceFace
    {
        /// <summary>
        /// One binding per model, each ready or not on its own.
        /// </summary>
        private readonly VarkaExpressions body = new VarkaExpressions(), shadow = new VarkaExpressions(), view = new VarkaExpressions();
        private readonly VoiceEnvelope envelope = new VoiceEnvelope();
        private float blinkClock;

        internal void Frame(GameObject model, GameObject shadowModel, GameObject viewModel, GameNetcodeStuff.PlayerControllerB controller)
        {
            body.Bind(model);
            shadow.Bind(shadowModel);
            view.Bind(viewModel);
            // With no face on any model, the envelope and blink clock are not advanced.
            if (!body.Ready && !shadow.Ready && !view.Ready)
                return;
            // A missing controller or voice state counts as silent with amplitude 0.
            Dissonance.VoicePlayerState state = controller ? controller.voicePlayerState : null;
            envelope.Step(state != null && state.IsSpeaking, state != null ? state.Amplitude : 0f, Time.deltaTime);
            // The eyes close for the last 0.15 s of every 4 s.
            blinkClock = (blinkClock + Time.deltaTime) % 4f;
            // The blink is either fully open or fully shut, with no ramp.
            float blink = blinkClock >= 3.85f ? 1f : 0f;
            body.Apply(envelope.Open, envelope.Round, blink);
            shadow.Apply(envelope.Open, envelope.Round, blink);
            view.Apply(envelope.Open, envelope.Round, blink);
        }
    }

    /// <summary>
    /// Loads assets in Awake and registers the suit only when all of them loaded.
    /// </summary>
    [BepInPlugin("calrizo.varkabunny", "Varka Bunny", "0.1.7")]
    [BepInDependency("meow.ModelReplacementAPI")]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and returned by every BunnyBody.
        /// </summary>
        internal static GameObject Prefab;
        private AssetBundle bundle;
        private void Awake()
        {
            // Atlases load first; on failure the error is logged and nothing is registered.
            try { VarkaMaterials.LoadAtlases(); }
            catch (Exception e) { Logger.LogError(e); return; }
            // The bundle file named varkabunny is read from the plugin assembly's folder.
            bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "varkabunny"));
            if (!bundle) { Logger.LogError("Varka Bunny bundle missing."); return; }
            Prefab = bundle.LoadAsset<GameObject>("assets/varkabunny017/varkabunny.prefab");
            if (!Prefab) { Logger.LogError("Varka Bunny prefab missing."); return; }
            // Registration comes last, so the suit is offered only after atlases, bundle and
            // prefab all loaded.
            ModelReplacement.ModelReplacementAPI.RegisterSuitModelReplacement("Varka Bunny", typeof(BunnyBody));
            Logger.LogInfo("Registered separate suit Varka Bunny with embedded diffuse textures.");
        }
    }

    /// <summary>
    /// Per-player replacement body that each frame rebinds materials, moves the faces, corrects
    /// floor height and animates tail and ears on its models.
    /// </summary>
    public class BunnyBody : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel()
        {
            // The scale is reset on the shared prefab itself before it is returned.
            Plugin.Prefab.transform.localScale = Vector3.one;
            return Plugin.Prefab;
        }
        private readonly VoiceFace voice = new VoiceFace();
        private readonly VarkaMaterials materials = new VarkaMaterials();
        private readonly EarMotion bodyEars = new EarMotion();
        private readonly EarMotion shadowEars = new EarMotion();
        private readonly EarMotion viewEars = new EarMotion();
        /// <summary>
        /// Each model has its own helper because each resets whenever handed a different object;
        /// one shared instance would reset on every call.
        /// </summary>
        private readonly TailSpring tail = new TailSpring(), shadowTail = new TailSpring();
        private readonly DeckAlign deck = new DeckAlign(), shadowDeck = new DeckAlign();
        /// <summary>
        /// Keeps the floor correction log to at most one line per body.
        /// </summary>
        private bool deckLogged;
        /// <summary>
        /// Last object each slot got materials for.
        /// </summary>
        private GameObject main, hands, dead, shadow;
        public override void LateUpdate()
        {
            // Undoing last frame's vertical shift before base.LateUpdate lets it work from the
            // unshifted local position; the shift is reapplied below.
            deck.Restore(); shadowDeck.Restore();
            base.LateUpdate();
            voice.Frame(replacementModel, replacementModelShadow, replacementViewModel, controller);
            // The player's own renderer material is the template for the runtime materials; null
            // falls back to a shader lookup.
            SkinnedMeshRenderer playerRenderer = controller && controller.thisPlayerModel
                ? controller.thisPlayerModel.GetComponent<SkinnedMeshRenderer>() : null;
            Material native = playerRenderer ? playerRenderer.sharedMaterial : null;
            Bind(ref main, replacementModel, native);
            Bind(ref hands, replacementViewModel, native);
            Bind(ref dead, replacementDeadBody, native);
            Bind(ref shadow, replacementModelShadow, native);
            // The floor correction runs only for a living player in the hangar ship room;
            // elsewhere the Restore calls above leave the models unshifted.
            if (controller && !controller.isPlayerDead && controller.isInHangarShipRoom)
            {
                var cc = controller.GetComponent<CharacterController>();
                Vector3 contact = controller.transform.position;
                // The CharacterController's bottom centre becomes the contact point when within
                // 1.1 m of the transform's height; otherwise the transform position is used.
                if (cc && cc.enabled)
                {
                    Bounds bounds = cc.bounds;
                    if (Mathf.Abs(bounds.min.y - contact.y) < 1.1f)
                        contact = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                }
                float error = deck.Frame(replacementModel, controller.transform, contact);
                shadowDeck.Frame(replacementModelShadow, controller.transform, contact);
                // Only the body's correction is logged, once, when it exceeds 6 mm.
                if (!deckLogged && Mathf.Abs(error) > 0.006f)
                {
                    deckLogged = true;
                    Debug.Log($"[Varka Bunny] Deck visual correction {error:F3}m.");
                }
            }
            // Only the body and shadow have tails, while all three visible models get ears.
            tail.Frame(replacementModel, Time.deltaTime);
            shadowTail.Frame(replacementModelShadow, Time.deltaTime);
            bodyEars.Update(replacementModel);
            shadowEars.Update(replacementModelShadow);
            viewEars.Update(replacementViewModel);
        }
        /// <summary>
        /// Applies materials once per new object in a slot; prior changes only when a renderer
        /// changed, so an object with no matching renderers is tried again next frame.
        /// </summary>
        private void Bind(ref GameObject prior, GameObject next, Material native)
        {
            if (!next || ReferenceEquals(next, prior))
                return;
            int changed = materials.Apply(next, native);
            if (changed <= 0)
                return;
            prior = next;
            if (ReferenceEquals(next, replacementModel))
                Debug.Log($"[Varka Bunny] Applied native HDRP materials to {changed} renderers.");
        }
        /// <summary>
        /// Undoes any floor shift and destroys the runtime materials before the base cleanup.
        /// </summary>
        protected override void OnDestroy()
        {
            deck.Restore();
            shadowDeck.Restore();
            materials.Dispose();
            base.OnDestroy();
        }
    }

    /// <summary>
    /// Swings two ear bones with a damped spring driven by the acceleration and turning of the left
    /// ear's parent; like TailSpring, state resets when a different model is given.
    /// </summary>
    internal sealed class EarMotion
    {
        private GameObject previous;
        private Transform left, right, head;
        private Quaternion leftRest, rightRest, oldRot;
        /// <summary>
        /// swing is the current offset in degrees and velocity its rate; oldPos, oldRot and
        /// oldSpeed are last frame's head pose and velocity.
        /// </summary>
        private Vector3 oldPos, oldSpeed, swing, velocity;

        internal void Update(GameObject model)
        {
            if (!ReferenceEquals(model, previous))
            {
                previous = model;
                left = right = head = null;
                swing = velocity = oldSpeed = Vector3.zero;
                if (!model)
                    return;
                // The last transforms with these exact names win, and both ears are required.
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "VB_EarL") left = t;
                    else if (t.name == "VB_EarR") right = t;
                }
                if (!left || !right)
                    return;
                // The head is taken to be the left ear's parent.
                head = left.parent;
                leftRest = left.localRotation;
                rightRest = right.localRotation;
                oldPos = head.position;
                oldRot = head.rotation;
                return;
            }
            if (!head || !left || !right)
                return;
            // Reads Time.deltaTime itself and clamps it to 0.001..0.033 s.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.033f);
            Vector3 position = head.position;
            Quaternion rotation = head.rotation;
            Vector3 delta = position - oldPos;
            // A move above about 1.14 m (1.3 is its square) resets the spring and snaps both ears
            // to rest.
            if (delta.sqrMagnitude > 1.3f)
            {
                oldPos = position;
                oldRot = rotation;
                oldSpeed = swing = velocity = Vector3.zero;
                left.localRotation = leftRest;
                right.localRotation = rightRest;
                return;
            }
            Vector3 speed = delta / dt;
            Vector3 acceleration = head.InverseTransformDirection((speed - oldSpeed) / dt);
            Vector3 turnRate = (Quaternion.Inverse(oldRot) * rotation).eulerAngles;
            turnRate = new Vector3(Mathf.DeltaAngle(0f, turnRate.x), Mathf.DeltaAngle(0f, turnRate.y), Mathf.DeltaAngle(0f, turnRate.z)) / dt;
            // Targets in degrees: x from local z acceleration and x turn rate, y from y turn rate,
            // z from local x acceleration and z turn rate, each clamped.
            Vector3 target = new Vector3(
                Mathf.Clamp(-acceleration.z * 0.38f - turnRate.x * 0.044f, -21f, 21f),
                Mathf.Clamp(-turnRate.y * 0.037f, -14f, 14f),
                Mathf.Clamp(acceleration.x * 0.37f - turnRate.z * 0.043f, -21f, 21f));
            // Stiffness 114 pulls the velocity toward the target, exp(-11 dt) damps it, then swing
            // integrates it. Example: from rest with target 10 and dt 0.016, velocity gains 18.24,
            // decays to about 15.3, and swing moves about 0.25 degrees.
            velocity += (target - swing) * (114f * dt);
            velocity *= Mathf.Exp(-11f * dt);
            swing += velocity * dt;
            // The total swing is capped at 26 degrees.
            swing = Vector3.ClampMagnitude(swing, 26f);
            // The ears use slightly different factors per axis, so they do not move identically.
            left.localRotation = leftRest * Quaternion.Euler(swing.x * 0.95f, swing.y, swing.z * 0.88f);
            right.localRotation = rightRest * Quaternion.Euler(swing.x * 1.12f, swing.y * 0.91f, swing.z * 1.12f);
            oldPos = position;
            oldRot = rotation;
            oldSpeed = speed;
        }
    }
}
