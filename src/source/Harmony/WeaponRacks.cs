/*
 * Registers Harmony patches that tie weapon racks into the game's tile-entity, item-mod event and
 * tinting code. InitMod patches every HarmonyPatch class in this assembly, so the classes below
 * take effect at load. When a secure loot container backing a BlockWeaponRack notifies listeners,
 * the rack's WeaponRackManager is asked to update its grid. Two event-action prefixes take over
 * when the params carry seed 402398, which ModUtils.EnableModTransforms sets, and apply mod
 * transforms to a rack's display model instead of a held item. The last two prefixes keep tint
 * colors off the renderer named WeaponRackBaseMesh.
 */
using HarmonyLib;
using Plawius.NonConvexCollider;
using System;
using System.Reflection;
using UnityEngine;

namespace Harmony
{
    public class WeaponRacks : IModApi
    {
        /// <summary>
        /// PatchAll scans the executing assembly, so each class below with HarmonyPatch attributes
        /// is applied here; none of the patches is active until this runs.
        /// </summary>
        public void InitMod(Mod _modInstance)
        {

            Log.Out(" Loading Patch: " + GetType().ToString());

            var harmony = new HarmonyLib.Harmony(GetType().ToString());
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
    }

    [HarmonyPatch(typeof(TileEntity))]
    [HarmonyPatch("NotifyListeners")]
    public class NotifyListeners
    {
        /// <summary>
        /// Runs after every TileEntity.NotifyListeners call, so the cheap type checks come first
        /// and filter down to rack containers before the world is touched. Each lookup step stops
        /// on null: an unloaded chunk or a block with no spawned model leaves nothing to update.
        /// </summary>
        public static void Postfix(TileEntity __instance)
        {
            if (__instance != null)
            {
                if (__instance is TileEntitySecureLootContainer)
                {
                    if (__instance.blockValue.Block is BlockWeaponRack)
                    {
                        // GetClrIdx selects the chunk cluster this tile entity belongs to.
                        ChunkCluster cluster = GameManager.Instance.World.ChunkClusters[__instance.GetClrIdx()];
                        if (cluster != null)
                        {
                            IChunk chunkFromWorldPos = cluster.GetChunkFromWorldPos(__instance.ToWorldPos());
                            if (chunkFromWorldPos != null)
                            {
                                BlockEntityData blockEntityData = chunkFromWorldPos.GetBlockEntity(__instance.ToWorldPos());
                                if (blockEntityData != null)
                                {
                                    // Unity's implicit bool conversion makes a destroyed transform
                                    // count as missing too.
                                    if (blockEntityData.transform)
                                    {
                                        // The manager sits on the block's spawned model; calling
                                        // UpdateGrid lets the rack react to the change in its
                                        // container.
                                        var manager = blockEntityData.transform.GetComponent<WeaponRackManager>();
                                        if (manager != null)
                                        {
                                            manager.UpdateGrid();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // This child mod events are a bit finicky (because of the game code)
    // Our mod uses it's own seed to run child mods 
    // The native game uses the seed 0 for inventory items (which are handled differently in WeaponRacks)
    // We override the transform root in the params so the game doesn't consider the transforms that the children are attempting to adjust
    [HarmonyPatch(typeof(MinEventActionSetTransformActive))]
    [HarmonyPatch("Execute")]
    public class ExecuteMinEventActionSetTransformActive
    {
        /// <summary>
        /// Returning false skips the game's own Execute, and returning true lets it run for every
        /// other seed. For the rack seed the transform path is looked up under _params.Transform,
        /// the rack's display model, and a path that is not found is ignored without error.
        /// </summary>
        public static bool Prefix(MinEventActionSetTransformActive __instance, MinEventParams _params)
        {
            if (_params.Seed == 402398 && _params.Transform != null)
            {
                Transform transform = GameUtils.FindDeepChild(_params.Transform, __instance.transformPath);
                if (transform == null)
                {
                    return false;
                }
                transform.gameObject.SetActive(__instance.isActive);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MinEventActionAttachPrefabToHeldItem))]
    [HarmonyPatch("Execute")]
    public class ExecuteMinEventActionAttachPrefabToHeldItem
    {
        /// <summary>
        /// Redoes the attach logic against the rack model: find the parent, resolve the prefab,
        /// create it once under a fixed name, then tint it. Every path under the rack seed returns
        /// false, so the game's version never runs for that seed.
        /// </summary>
        public static bool Prefix(MinEventActionAttachPrefabToHeldItem __instance, MinEventParams _params)
        {
            if (_params.Seed == 402398 && _params.Transform != null)
            {
                Transform parent = null;
                // An empty parent_transform means the prefab attaches directly to the model root.
                if (__instance.parent_transform != "")
                {
                    parent = GameUtils.FindDeepChild(_params.Transform, __instance.parent_transform);
                }
                else if (_params.Transform != null)
                {
                    parent = _params.Transform;
                }
                else if (_params.Self != null)
                {
                    parent = GameUtils.FindDeepChildActive(_params.Self.RootTransform, "InactiveItems");
                }

                if (parent == null)
                {
                    return false;
                }

                // Nothing is attached when there is neither a prelinked prefab nor an item
                // property override naming one.
                if (__instance.goToInstantiate == null &&
                    _params.ItemValue.GetPropertyOverride(__instance.itemPropertyName, "") == "")
                {
                    return false;
                }

                if (_params.ItemValue.GetPropertyOverride(__instance.itemPropertyName, "") != "")
                {
                    // just load these only if the mods found them, doesn't need to be prelinked until this point and it's a later usage
                    __instance.goToInstantiate = DataLoader.LoadAsset<GameObject>(_params.ItemValue.GetPropertyOverride(__instance.itemPropertyName, ""));
                }
                // The tempMod_ name is the key that finds an earlier instance under the parent, so
                // running the event again reuses it instead of stacking copies.
                string tempModName = string.Format("tempMod_" + __instance.goToInstantiate.name, Array.Empty<object>());
                Transform transform = GameUtils.FindDeepChild(parent, tempModName);
                if (transform == null)
                {
                    GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(__instance.goToInstantiate);
                    if (gameObject == null)
                    {
                        return false;
                    }
                    transform = gameObject.transform;
                    gameObject.name = tempModName;
                    // The attachment takes the parent's layer so it renders on the same layer as
                    // the model it joins.
                    Utils.SetLayerRecursively(gameObject, parent.gameObject.layer, Utils.ExcludeLayerZoom);
                    transform.parent = parent;
                    transform.localPosition = __instance.local_offset;
                    transform.localRotation = Quaternion.Euler(__instance.local_rotation.x, __instance.local_rotation.y, __instance.local_rotation.z);
                }

                if (transform != null)
                {
                    UpdateLightOnAllMaterials updateLightOnAllMaterials = NGUITools.AddMissingComponent<UpdateLightOnAllMaterials>(transform.gameObject);
                    // The tint is reset to white first and then replaced by the item's override,
                    // falling back to the class TintColor. Example: an item with no class
                    // TintColor and no override ends up with "255,255,255".
                    updateLightOnAllMaterials.SetTintColorForItem(Vector3.one);
                    if (_params.ItemValue.ItemClass.Properties.Values.ContainsKey(Block.PropTintColor))
                    {
                        updateLightOnAllMaterials.SetTintColorForItem(Block.StringToVector3(_params.ItemValue.GetPropertyOverride(Block.PropTintColor, _params.ItemValue.ItemClass.Properties.Values[Block.PropTintColor])));
                        return false;
                    }
                    updateLightOnAllMaterials.SetTintColorForItem(Block.StringToVector3(_params.ItemValue.GetPropertyOverride(Block.PropTintColor, "255,255,255")));
                }
                return false;
            }
            return true;
        }
    }

    // don't override the main render color for tint adjusting
    [HarmonyPatch(typeof(UpdateLight))]
    [HarmonyPatch("SetTintColor")]
    [HarmonyPatch(new Type[] {
                typeof(Renderer),
                typeof(Color)
            })]
    public class SetTintColor
    {
        // Matching is by exact renderer name, so a rack model must name its frame renderer
        // WeaponRackBaseMesh for the original call to be skipped.
        public static bool Prefix(Renderer _r)
        {
            if (_r.name == "WeaponRackBaseMesh")
            {
                return false;
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(BlockEntityData))]
    [HarmonyPatch("SetMaterialColor")]
    [HarmonyPatch(new Type[] { typeof(string), typeof(Color) })]
    public class SetMaterialColor
    {
        // Replaces the original for rack blocks only. The color goes into the property block of
        // each renderer except the rack frame, so displayed items can be recolored while the frame
        // keeps its look. Other blocks fall through to the game's method.
        public static bool Prefix(BlockEntityData __instance, string name, Color value)
        {
            if (__instance.blockValue.Block is BlockWeaponRack)
            {
                // Fills __instance.renderers, which is checked just below.
                __instance.GetRenderers();
                if (__instance.renderers == null)
                {
                    return false;
                }
                // On a dedicated server the color is dropped after the renderers are gathered.
                if (GameManager.IsDedicatedServer)
                {
                    return false;
                }
                for (int i = 0; i < __instance.renderers.Count; i++)
                {
                    if (__instance.renderers[i] != null && __instance.renderers[i].name != "WeaponRackBaseMesh")
                    {
                        // Reading the renderer's current block first keeps properties already set
                        // on it; the single matPropBlock is reused for every renderer.
                        __instance.renderers[i].GetPropertyBlock(__instance.matPropBlock);
                        __instance.matPropBlock.SetColor(name, value);
                        __instance.renderers[i].SetPropertyBlock(__instance.matPropBlock);
                    }
                }
                return false;
            }
            return true;
        }
    }
}
