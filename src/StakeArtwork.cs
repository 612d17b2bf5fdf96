/*
 * Loads a hedgerow model, icon sprite and material from an art bundle embedded in the assembly for
 * the current OS, then rebuilds stake prefabs around them. Load picks the resource, checks the
 * bundle's contents, borrows the piece shader from an existing pole's materials, and unloads the
 * bundle before it returns or rethrows. The returned instance is then applied to inactive prefabs.
 * Apply swaps a placeable piece's visuals, collider and wear states for one shared model, and
 * ApplyItem rebuilds an inventory item under an offset attachment. Dispose destroys the single
 * material that every rebuilt renderer shares.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace HazelStakes
{
    /// <summary>
    /// Owns only _material, which Load creates; _visual and _icon are bundle assets that stay
    /// loaded after the bundle itself is unloaded.
    /// </summary>
    internal sealed class StakeArtwork : IDisposable
    {
        private const string PrefabPath = "assets/hazelstakes/generated/hedgerowvisual.prefab";
        private const string IconPath = "assets/hazelstakes/source/hedgerow-icon.png";
        private const string PieceShader = "Custom/Piece";

        private readonly GameObject _visual;
        private readonly Sprite _icon;
        /// <summary>
        /// A copy of the bundle material that every renderer set up by Apply and ApplyItem shares,
        /// so one Destroy removes it from all of them.
        /// </summary>
        private readonly Material _material;

        private StakeArtwork(GameObject visual, Sprite icon, Material material)
        {
            _visual = visual;
            _icon = icon;
            _material = material;
        }

        /// <summary>
        /// Throws on an unsupported platform, a missing resource, an unreadable bundle or malformed
        /// assets; pole must carry a Custom/Piece material unless the graphics device is null.
        /// </summary>
        internal static StakeArtwork Load(GameObject pole)
        {
            // Each OS gets its own bundle because Unity asset bundles are built per target
            // platform; Linux and Windows servers use the bundle for their OS.
            var resource = Application.platform switch
            {
                RuntimePlatform.OSXPlayer => "HazelStakes.Art.hazelstakes-osx",
                RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxServer => "HazelStakes.Art.hazelstakes-linux",
                RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsServer => "HazelStakes.Art.hazelstakes-windows",
                _ => throw new PlatformNotSupportedException($"Hazel Stakes artwork supports macOS, Linux and Windows; running on {Application.platform}")
            };
            AssetBundle bundle = null;
            Material material = null;
            try
            {
                byte[] data;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException($"Missing embedded artwork resource '{resource}'");
                    }
                    // The manifest stream is copied into a byte array because LoadFromMemory takes
                    // bytes rather than a stream; data.Length is also reported in the log below.
                    using var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    data = memory.ToArray();
                }
                bundle = AssetBundle.LoadFromMemory(data);
                // A Unity object converts to false when it is null or destroyed, so this catches a
                // failed load.
                if (!bundle)
                {
                    throw new InvalidOperationException($"Could not load artwork bundle '{resource}'");
                }
                var visual = bundle.LoadAsset<GameObject>(PrefabPath);
                var icon = bundle.LoadAsset<Sprite>(IconPath);
                // Validation runs before anything reads from visual, so the component lookups
                // further down can rely on its shape.
                ValidateVisual(visual);
                if (!icon || !icon.texture)
                {
                    throw new InvalidOperationException($"Artwork bundle has no usable Sprite at '{IconPath}'");
                }

                // The shader comes from the pole's existing materials rather than from the bundle,
                // so the hedgerow renders with the piece shader the game has already loaded; the
                // first matching material wins.
                var shader = pole.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .Where(candidate => candidate && candidate.shader && candidate.shader.name == PieceShader)
                    .Select(candidate => candidate.shader)
                    .FirstOrDefault();
                // With a null graphics device, as on a headless server, no shader may be loaded;
                // the copied material then keeps the bundle's own shader and loading still
                // succeeds.
                bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                if (!shader && !headless)
                {
                    throw new InvalidOperationException($"wood_pole2 has no loaded '{PieceShader}' shader");
                }

                var source = visual.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
                if (!source || !source.mainTexture)
                {
                    throw new InvalidOperationException("Hedgerow material has no colour atlas");
                }
                // Copying keeps the bundle material's textures and properties, including the
                // colour atlas checked above; emission is then forced to black and its keyword
                // turned off, so the new shader draws none.
                material = new Material(source) { name = "HazelStake_Hedgerow" };
                if (shader)
                {
                    material.shader = shader;
                }
                material.SetColor("_EmissionColor", Color.black);
                material.DisableKeyword("_EMISSION");

                // ValidateVisual guarantees exactly one MeshFilter with a non-empty mesh, so this
                // read and the logged mesh details cannot be null.
                var mesh = visual.GetComponentInChildren<MeshFilter>(true).sharedMesh;
                HazelStakesPlugin.Log.LogInfo(
                    $"[HazelStakes] artwork platform {Application.platform}, resource '{resource}' " +
                    $"({data.Length} bytes), shader '{material.shader?.name}', headless {headless}, " +
                    $"mesh '{mesh.name}' vertices {mesh.vertexCount}, local bounds {mesh.bounds}, " +
                    $"icon {icon.rect.width}x{icon.rect.height}");

                return new StakeArtwork(visual, icon, material);
            }
            catch
            {
                // Only the material needs cleanup on failure; the bundle is unloaded in finally on
                // both paths.
                if (material)
                {
                    UnityEngine.Object.Destroy(material);
                }
                throw;
            }
            finally
            {
                if (bundle)
                {
                    // Unload(false) frees the bundle but keeps the assets already loaded from it,
                    // so the returned visual and icon stay usable.
                    bundle.Unload(false);
                }
            }
        }

        /// <summary>
        /// Enforces the exact shape Apply and ApplyItem rely on: one MeshRenderer with one
        /// material, one non-empty MeshFilter, and one enabled, non-trigger BoxCollider on a child
        /// rather than the root, all active, with no scripts or rigidbodies.
        /// </summary>
        private static void ValidateVisual(GameObject visual)
        {
            if (!visual || visual.name != "HedgerowVisual")
            {
                throw new InvalidOperationException($"Artwork bundle has no HedgerowVisual at '{PrefabPath}'");
            }
            var renderers = visual.GetComponentsInChildren<Renderer>(true);
            var meshes = visual.GetComponentsInChildren<MeshFilter>(true);
            var colliders = visual.GetComponentsInChildren<Collider>(true);
            // Because of the short-circuit ORs, box is bound whenever this test fails to throw, so
            // the checks after it can use box.
            if (renderers.Length != 1 || renderers[0] is not MeshRenderer || meshes.Length != 1 ||
                !meshes[0].sharedMesh || meshes[0].sharedMesh.vertexCount == 0 ||
                renderers[0].sharedMaterials.Length != 1 || colliders.Length != 1 ||
                colliders[0] is not BoxCollider box || box.gameObject == visual || box.isTrigger || !box.enabled)
            {
                throw new InvalidOperationException("HedgerowVisual must have one mesh, one material and one solid child BoxCollider");
            }
            if (visual.GetComponentsInChildren<MonoBehaviour>(true).Length != 0 ||
                visual.GetComponentsInChildren<Rigidbody>(true).Length != 0)
            {
                throw new InvalidOperationException("HedgerowVisual must not contain scripts or rigidbodies");
            }
            if (!visual.activeSelf || !renderers[0].enabled || !renderers[0].gameObject.activeSelf ||
                !box.gameObject.activeSelf)
            {
                throw new InvalidOperationException("HedgerowVisual mesh and collider must be active");
            }
            // Both ends of the box are mapped through the collider's transform into the visual's
            // local space, so child offsets, rotation and scale count. Example: a child at the
            // origin with centre y 0.725 and size y 1.45 gives bottom 0 and top 1.45, which passes
            // the 0.001 tolerance.
            var bottom = visual.transform.InverseTransformPoint(box.transform.TransformPoint(box.center - Vector3.up * box.size.y * 0.5f));
            var top = visual.transform.InverseTransformPoint(box.transform.TransformPoint(box.center + Vector3.up * box.size.y * 0.5f));
            if (Mathf.Abs(bottom.y) > 0.001f || Mathf.Abs(top.y - 1.45f) > 0.001f || box.size.x <= 0f || box.size.z <= 0f)
            {
                throw new InvalidOperationException($"Hedgerow collider must run from ground 0 to 1.45 m; found {bottom.y} to {top.y}");
            }
        }

        /// <summary>
        /// The prefab must be inactive and must carry an ItemDrop, whose shared data receives the
        /// icon.
        /// </summary>
        internal void ApplyItem(GameObject prefab)
        {
            if (prefab.activeInHierarchy)
            {
                throw new InvalidOperationException("Item artwork must be applied before activation");
            }
            // DestroyImmediate is used because Destroy is deferred to the end of the frame, which
            // would leave the old LODs, children and colliders alongside the new model.
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            // Children are copied to an array first, since destroying them changes the transform's
            // child list while it is being enumerated.
            foreach (var child in prefab.transform.Cast<Transform>().ToArray())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            foreach (var collider in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            // Vanilla inventory depends on the prefab object's pivot. A neutral
            // child lets us preserve the stake origin while keeping its upper half visible.
            var attachment = new GameObject("attach");
            attachment.transform.SetParent(prefab.transform, false);
            var model = UnityEngine.Object.Instantiate(_visual, attachment.transform, false);
            // The model's 0 to 1.45 m span ends up at -0.65 to 0.8 m relative to the attach point.
            model.transform.localPosition = new Vector3(0f, -0.65f, 0f);
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;
            // Every part, including the child collider, is moved to the item layer, whatever
            // layers the bundle gave it.
            var itemLayer = LayerMask.NameToLayer("item");
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = itemLayer;
            }
            model.GetComponentInChildren<MeshRenderer>(true).sharedMaterial = _material;
            var drop = prefab.GetComponent<ItemDrop>();
            // The icon list is replaced by a single entry, so the item shows only the hedgerow
            // icon.
            drop.m_itemData.m_shared.m_icons = new[] { _icon };
        }

        /// <summary>
        /// Turns an inactive stake template into the hedgerow piece. The root keeps its Piece,
        /// WearNTear and ZNetView but loses every old renderer, filter, collider, LOD and child.
        /// </summary>
        internal void Apply(GameObject prefab)
        {
            if (prefab.activeInHierarchy)
            {
                throw new InvalidOperationException("Artwork must be applied before the stake prefab is activated");
            }
            var wear = prefab.GetComponent<WearNTear>();
            var piece = prefab.GetComponent<Piece>();
            if (!wear || !piece || !prefab.GetComponent<ZNetView>())
            {
                throw new InvalidOperationException("Stake behavior template is missing Piece, WearNTear or ZNetView");
            }
            // NameToLayer returns -1 for an unknown name, and -1 is not a valid layer to assign,
            // so a missing layer stops the process here.
            var pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0)
            {
                throw new InvalidOperationException("Valheim piece layer is unavailable");
            }

            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            foreach (var child in prefab.transform.Cast<Transform>().ToArray())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            foreach (var renderer in prefab.GetComponents<Renderer>())
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (var filter in prefab.GetComponents<MeshFilter>())
            {
                UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (var collider in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // The model's child BoxCollider becomes the piece's only collider, since the root's
            // own colliders were removed above.
            var model = UnityEngine.Object.Instantiate(_visual, prefab.transform, false);
            model.name = "HedgerowVisual";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = pieceLayer;
            }
            model.GetComponentInChildren<MeshRenderer>(true).sharedMaterial = _material;

            // One object serves as the new, worn and broken state, so damage never swaps the look.
            // The wet and snow variants are cleared, and the model becomes the only fragment root.
            wear.m_new = model;
            wear.m_worn = model;
            wear.m_broken = model;
            wear.m_wet = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            // Any renderers on this prefab that were listed here have been destroyed above.
            wear.m_nonSolidRenderers.Clear();
            wear.m_fragmentRoots = new[] { model };
            piece.m_icon = _icon;
        }

        /// <summary>
        /// Destroys only the shared material, so renderers given it by Apply or ApplyItem are left
        /// without it afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_material)
            {
                UnityEngine.Object.Destroy(_material);
            }
        }
    }
}
