/*
 * Shows the items in a secure loot container as 3D models hung on a rack. It also draws a
 * placement preview, each frame, for the weapon the local player is holding. UpdateGrid destroys
 * the models it made before, then builds one per non-empty slot, maps it to its ItemStack in
 * ItemDictionary and gives it a WeaponTEHelper that points back here. Update first checks
 * ownership or ACL access, then creates, recolors and moves the preview under this transform while
 * the player looks at the rack's Base within activation range. RemovePreview destroys the preview
 * and clears init so that the next preview gets repainted.
 */
using System;
using System.Collections.Generic;
using Platform;
using UnityEngine;



public class WeaponRackManager : MonoBehaviour
{
    public Vector2 dimensions = new Vector2(120f, 120f);
    public TileEntitySecureLootContainer lootContainer;
    /// <summary>
    /// The held stack seen on the last frame, compared by reference, so a different stack object
    /// throws the current preview away.
    /// </summary>
    private ItemStack lastItem;
    public GameObject itemPreview;

    
    /// <summary>
    /// Maps each spawned rack model to the stack it shows; it stays null until UpdateGrid first
    /// runs with a container.
    /// </summary>
    public Dictionary<GameObject, ItemStack> ItemDictionary;
    /// <summary>
    /// init false means the preview's materials have not been painted yet; wasvalid holds the
    /// validity that was last painted, so materials are swapped only when it changes.
    /// </summary>
    public bool init;
    public bool wasvalid;

    public void UpdateColliders()
    {
        // make the bounds
        Transform rackBoundsTransform = transform.Find("RackBounds");
        if (rackBoundsTransform == null)
        {
            // The bounds prefab is created only when missing, and it is parented at zero local
            // offset so it follows the rack.
            rackBoundsTransform = UnityEngine.Object.Instantiate<GameObject>(ModUtils.RackBounds).transform;
            rackBoundsTransform.parent = transform;
            rackBoundsTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            rackBoundsTransform.name = "RackBounds";
        }

        // The child is looked up again so both the found and the new case are covered;
        // GetOrAddComponent keeps repeated calls from adding duplicate colliders.
        foreach (Transform child in transform.Find("RackBounds"))
        {
            child.gameObject.GetOrAddComponent<BoundsCollider>();
        }
    }

    public void UpdateGrid()
    {
        // With no container bound, the models already on the rack are left untouched.
        if (lootContainer == null)
            return;

        // update the manager
        if (ItemDictionary != null)
        {
            // Clean up the existing loot
            foreach (GameObject go in ItemDictionary.Keys)
            {
                UnityEngine.Object.Destroy(go);
            }
        }
        else
        {
            ItemDictionary = [];
        }


        // Populate the grid slots
        for (int i = 0; i < lootContainer.items.Length; i++)
        {
            // get the item
            ItemStack _curItem = lootContainer.items[i];

            // Empty slots get no model, and a model's position comes from its item value through
            // GetPosition, not from the slot index.
            if (_curItem == null || _curItem.IsEmpty())
                continue;


            // Create the new empty slot
            ItemValue itemValue = _curItem.itemValue;

            Vector2 rackPosition = ModUtils.GetPosition(itemValue);

            GameObject _newSlot = ModUtils.InstantiateModel(itemValue);
            Transform meshCollider = _newSlot.transform.Find("MeshCollider");
            // The model's MeshCollider child is switched on, tagged B_Mesh and put on the Default
            // layer, so it takes part in hits like the rest of the scene.
            meshCollider.gameObject.SetActive(true);
            meshCollider.gameObject.tag = "B_Mesh";
            meshCollider.gameObject.layer = LayerMask.NameToLayer("Default");

            _newSlot.transform.parent = transform;
            // A local z of -0.4 sets the depth in front of the rack; Update uses the same value
            // for the preview, so the preview matches where the model will sit.
            _newSlot.transform.localPosition = new Vector3(rackPosition.x, rackPosition.y, -0.4f) + ModUtils.GetMeshOffset(itemValue.ItemClass);
            _newSlot.transform.localRotation = ModUtils.GetMeshRotation(itemValue.ItemClass) * Quaternion.Euler(ModUtils.GetOrientation(itemValue));

            string s_Color = "255,255,255";

            // OverrideColor is used only when no cosmetic mod carries the dye tag; otherwise the
            // tint comes from the class TintColor property, then from the item's own override.
            string overrideColor = ModUtils.GetProperty(itemValue.ItemClass, "OverrideColor");
            bool dyed = false;
            foreach (ItemValue cosmetic in itemValue.CosmeticMods)
            {
                if (cosmetic != null && cosmetic.ItemClass != null && cosmetic.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("dye")))
                {
                    dyed = true;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(overrideColor) && !dyed)
            {
                s_Color = overrideColor;
            }
            else
            {
                itemValue.ItemClass.Properties.ParseString(Block.PropTintColor, ref s_Color);
                s_Color = itemValue.GetPropertyOverride(Block.PropTintColor, s_Color);
            }

            Vector3 tintVector = Block.StringToVector3(s_Color);
            Color v_Color = new Color(tintVector.x, tintVector.y, tintVector.z, 1f);

            Renderer[] renderers = _newSlot.GetComponentsInChildren<Renderer>();
            for (int j = 0; j < renderers.Length; j++)
            {
                // Renderer.materials hands back per-renderer instances, so tinting one model
                // leaves the shared materials of the others unchanged.
                Material[] mats = renderers[j].materials;
                foreach(Material material in mats)
                {
                    // The color is written under several property names so that whichever one the
                    // shader reads picks it up.
                    material.SetColor("_Color", v_Color);
                    material.SetColor("TintColor", v_Color);
                    material.SetVector("TintColor", v_Color);
                }
                
            }

            ModUtils.EnableModTransforms(_curItem, _newSlot);
            _newSlot.AddComponent<WeaponTEHelper>().manager = this;

            ItemDictionary.Add(_newSlot, _curItem);
        }
    }

    public void RemovePreview()
    {
        if (itemPreview != null)
            UnityEngine.Object.Destroy(itemPreview);
        init = false;
    }

    public void Update()
    {
        EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
        if (player != null)
        {
            PlatformUserIdentifierAbs userIdentifier = PlatformManager.InternalLocalUserIdentifier;
            // ACL access is checked only when the local player is not the owner and the owner's
            // persistent data exists.
            PersistentPlayerData persistentPlayerData = player.world.GetGameManager().GetPersistentPlayerList().GetPlayerData(lootContainer.GetOwner());
            bool localPlayerIsOwner = lootContainer.LocalPlayerIsOwner();
            bool userHasAccess = (!localPlayerIsOwner && persistentPlayerData != null && persistentPlayerData.ACL != null && persistentPlayerData.ACL.Contains(userIdentifier));

            // user should know not to interact if they don't own the TE or have access to it, this is just a fail-safe
            if (!localPlayerIsOwner && !userHasAccess)
                return;

            WorldRayHitInfo lookingAt = player.HitInfo;

            if (!ModUtils.CanBePlaced(player.inventory.holdingItem))
            {
                // Wrong item for placing, destroy the preview
                RemovePreview();
                // lastItem is kept current even for items that can't be placed, so a later switch
                // to a placeable weapon is seen as a change.
                lastItem = player.inventory.holdingItemStack;
                return;
            }
            else
            {
                // get rid of the preview since we are holding a different weapon
                if (lastItem != player.inventory.holdingItemStack)
                {
                    RemovePreview();
                    lastItem = player.inventory.holdingItemStack;
                }

                // The preview is hidden when there is no valid hit, when the hit collider is not
                // the Base child, or when the squared hit distance is beyond the block's squared
                // activation distance.
                if (!lookingAt.bHitValid || (lookingAt.hitCollider.gameObject != null && lookingAt.hitCollider.gameObject.transform != transform.Find("Base")) || lookingAt.hit.distanceSq > lootContainer.blockValue.Block.GetActivationDistanceSq())
                {
                    // ensure the preview is turned off
                    RemovePreview();
                    return;
                }
                else
                {
                    // generate a preview if needed
                    if (itemPreview == null)
                    {
                        // make the preview
                        itemPreview = ModUtils.InstantiateModel(lastItem.itemValue);
                        // add a collider
                        GameUtils.FindDeepChild(itemPreview.transform, "MeshCollider").gameObject.AddComponent<WeaponCollider>().lastTime = Time.time;
                        ModUtils.EnableModTransforms(lastItem, itemPreview);

                    }

                    if (itemPreview != null)
                    {
                        // change colors on validity of location
                        bool valid = itemPreview.transform.GetComponentInChildren<WeaponCollider>().valid;
                        // Repaint on the first frame, whenever validity flips, or while the
                        // preview is not yet parented here, which holds on the frame it is
                        // created.
                        if (!init || valid != wasvalid || itemPreview.transform.parent != transform)
                        {
                            Renderer[] renderers = itemPreview.GetComponentsInChildren<Renderer>();
                            for (int j = 0; j < renderers.Length; j++)
                            {
                                // A fresh array is filled with the valid or invalid material, and
                                // setting sharedMaterials replaces every slot without making
                                // instances.
                                Material[] mats = new Material[renderers[j].materials.Length];
                                for (int i = 0; i < mats.Length; i++)
                                {
                                    mats[i] = valid ? ModUtils.MaterialValid : ModUtils.MaterialInvalid;
                                }
                                renderers[j].sharedMaterials = mats;
                            }
                            wasvalid = valid;
                            init = true;
                        }

                        itemPreview.transform.parent = transform;

                        // preview for seeing exactly where it's going
                        Vector2 point = ModUtils.GetHitVector(lookingAt, this);

                        // The position is taken from the rack-adjusted hit x and y and the raw hit
                        // z, offset by Origin.position.
                        itemPreview.transform.position = (new Vector3(point.x, point.y, lookingAt.hit.pos.z) - Origin.position);
                        // Local z is then forced to -0.4, so only x and y follow the cursor, the
                        // same depth UpdateGrid uses for placed models.
                        itemPreview.transform.localPosition = new Vector3(itemPreview.transform.localPosition.x, itemPreview.transform.localPosition.y, -0.4f);
                        itemPreview.transform.localPosition += ModUtils.GetMeshOffset(lastItem.itemValue.ItemClass);
                        Quaternion local_rotation = Quaternion.Euler(ModUtils.GetOrientation(lastItem.itemValue));
                        // Rotation is composed in the same order as in UpdateGrid, mesh rotation
                        // times item orientation, so the preview matches the final placement.
                        itemPreview.transform.localRotation = ModUtils.GetMeshRotation(lastItem.itemValue.ItemClass) * local_rotation;
                    }
                }
            }
        }
    }
}
