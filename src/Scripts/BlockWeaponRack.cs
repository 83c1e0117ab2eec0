/*
 * Runs a secure loot container block that shows its stored items on a rack and lets players place,
 * take and orient them by aiming at the rack. When the block's transform is built, a
 * WeaponRackManager is attached to it and given the tile entity; GetActivationText repeats that
 * setup when the manager is missing or has no dictionary yet. Activation reads the player's ray
 * hit: if the manager has an itemPreview, the held item is placed, otherwise the parent of the hit
 * collider is looked up in the manager's ItemDictionary to find the stored stack. Placement and
 * pickup need ownership or ACL access, and each change calls SetModified so it is relayed.
 */
using System;
using Platform;
using UnityEngine;

public class BlockWeaponRack : BlockSecureLoot
{
    /// <summary>
    /// One shared array that is returned by GetBlockActivationCommands and switched on or off by
    /// index: 0 search, 1 lock, 2 unlock, 3 to 5 rotations, 6 keypad. Reordering the entries breaks
    /// that mapping, and each call overwrites the enabled flags left by the last block queried.
    /// </summary>
    private readonly BlockActivationCommand[] cmds =
    [
        new BlockActivationCommand("Search", "search", false),
        new BlockActivationCommand("lock", "lock", false),
        new BlockActivationCommand("unlock", "unlock", false),
        new BlockActivationCommand("rotateWR_X", "wr_rotatex", false),
        new BlockActivationCommand("rotateWR_Y", "wr_rotatey", false),
        new BlockActivationCommand("rotateWR_Z", "wr_rotatez", false),
        new BlockActivationCommand("keypad", "keypad", false)
    ];

    public BlockWeaponRack()
    {
        // Every method below looks the tile entity up and casts it to
        // TileEntitySecureLootContainer, returning early when the cast fails.
        HasTileEntity = true;
    }

    public override void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
    {
        base.OnBlockEntityTransformBeforeActivated(_world, _blockPos, _blockValue, _ebcd);

        TileEntitySecureLootContainer? te = _world.GetTileEntity(_blockPos) as TileEntitySecureLootContainer;
        // With no secure container at this position, no manager is set up.
        if (te == null) return;

        if (_ebcd.transform != null)
        {
            // GetOrAddComponent keeps a single manager per block transform even when this runs
            // again for the same block. Colliders are refreshed before the container is assigned,
            // and a delayed update is then started through GameManager.Instance.
            WeaponRackManager mgr = _ebcd.transform.gameObject.GetOrAddComponent<WeaponRackManager>();
            mgr.UpdateColliders();
            mgr.lootContainer = te;

            GameManager.Instance.StartCoroutine(ModUtils.DelayedUpdate(mgr));
        }
    }

    public override string GetActivationText(
        WorldBase _world,
        BlockValue _blockValue,
        int _clrIdx,
        Vector3i _blockPos,
        EntityAlive _entityFocusing)
    {
        TileEntitySecureLootContainer? te = _world.GetTileEntity(_clrIdx, _blockPos) as TileEntitySecureLootContainer;
        // An empty string means no prompt is shown.
        if (te == null)
            return string.Empty;

        BlockEntityData? ebcd = te.chunk.GetBlockEntity(_blockPos);
        if (ebcd == null || ebcd.transform == null)
            return string.Empty;
        WeaponRackManager? wr = ebcd.transform.gameObject.GetComponent<WeaponRackManager>();

        // The negation uses Unity's bool conversion, so a destroyed component also counts as
        // missing. The manager is rebuilt here, including UpdateGrid, so that the ItemDictionary
        // lookups below have data.
        if (!wr || wr.ItemDictionary == null)
        {
            wr = ebcd.transform.gameObject.GetOrAddComponent<WeaponRackManager>();
            wr.UpdateColliders();
            wr.lootContainer = te;
            wr.UpdateGrid();
        }

        PlatformUserIdentifierAbs userIdentifier = PlatformManager.InternalLocalUserIdentifier;
        PersistentPlayerData persistentPlayerData = _world.GetGameManager().GetPersistentPlayerList().GetPlayerData(te.GetOwner());
        bool localPlayerIsOwner = te.LocalPlayerIsOwner();
        // This is true only for a non-owner listed in the owner's ACL. For example, the owner gets
        // owner true and access false, and a friend on the ACL gets owner false and access true.
        bool userHasAccess = (!localPlayerIsOwner && persistentPlayerData != null && persistentPlayerData.ACL != null && persistentPlayerData.ACL.Contains(userIdentifier));

        // The cast assumes the focusing entity is the local player.
        WorldRayHitInfo lookingAt = (_entityFocusing as EntityPlayerLocal).HitInfo;
        if (lookingAt.bHitValid)
        {
            // The hit collider sits on a child, and its parent object carries WeaponTEHelper and
            // is the key into ItemDictionary.
            WeaponTEHelper? helper = lookingAt.hitCollider.transform.parent.gameObject.GetComponent<WeaponTEHelper>();
            if (helper != null && helper.manager.ItemDictionary.ContainsKey(lookingAt.hitCollider.transform.parent.gameObject))
            {
                ItemStack item = helper.manager.ItemDictionary[lookingAt.hitCollider.transform.parent.gameObject];
                if (item != null && item.itemValue.ItemClass != null)
                {
                    // Players without owner or ACL rights see only the item name, without a loot
                    // prompt.
                    if (!localPlayerIsOwner && !userHasAccess)
                    {
                        return item.itemValue.ItemClass.GetLocalizedItemName();
                    }

                    PlayerActionsLocal playerActions = ((EntityPlayerLocal)_entityFocusing).playerInput;

                    // The normal and permanent Activate bindings are joined into one prompt that
                    // fills the first placeholder of "lootItem". The item name fills the second.
                    string lootPrompt = XUiUtils.GetBindingXuiMarkupString(playerActions.Activate) +
                        XUiUtils.GetBindingXuiMarkupString(playerActions.PermanentActions.Activate);
                    return string.Format(Localization.Get("lootItem"), lootPrompt, item.itemValue.ItemClass.GetLocalizedItemName());
                }
            }
        }
        return string.Empty;
    }

    public override bool OnBlockActivated(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        // Child cells of a multiblock pass activation to the parent position, where the tile
        // entity lives.
        if (_blockValue.ischild)
        {
            Vector3i _parentPos = _blockValue.Block.multiBlockPos.GetParentPos(_blockPos, _blockValue);
            BlockValue _parentValue = _world.GetBlock(_parentPos);

            return OnBlockActivated(_world, _clrIdx, _parentPos, _parentValue, _player);
        }

        if(_world.GetTileEntity(_clrIdx, _blockPos) is not TileEntitySecureLootContainer te)
            return false;

        PlatformUserIdentifierAbs userIdentifier = PlatformManager.InternalLocalUserIdentifier;
        PersistentPlayerData persistentPlayerData = _world.GetGameManager().GetPersistentPlayerList().GetPlayerData(te.GetOwner());
        bool localPlayerIsOwner = te.LocalPlayerIsOwner();
        bool userHasAccess = (!localPlayerIsOwner && persistentPlayerData != null && persistentPlayerData.ACL != null && persistentPlayerData.ACL.Contains(userIdentifier));

        // user should know not to interact if they don't own the TE or have access to it, this is just a fail-safe
        if (!localPlayerIsOwner && !userHasAccess)
            return false;

        // get the manager since I store stuff we need in there
        BlockEntityData? ebcd = te.chunk.GetBlockEntity(_blockPos);
        // ebcd, its transform and the manager are used here without null checks.
        WeaponRackManager mgr = ebcd.transform.GetComponent<WeaponRackManager>();

        // figure out what we hit
        WorldRayHitInfo lookingAt = _player.HitInfo;
        if (lookingAt.bHitValid)
        {
            // A non-null itemPreview means the player is placing the held item. Otherwise the
            // activation is a pickup from the rack.
            if(mgr.itemPreview != null)
            {
                // get the weapon being hovered over because it's valid (red light green light)
                if (mgr.itemPreview.transform.GetComponentInChildren<WeaponCollider>().valid)
                {
                    // add it
                    ItemStack newStack = _player.inventory.holdingItemStack.Clone();
                    // The clone's itemValue gets its placement, derived from the hit and the rack
                    // transform, before it is stored.
                    ModUtils.SetPosition(newStack.itemValue, lookingAt, ebcd.transform, mgr);

                    // The held stack loses one item only when AddItem succeeds. SetModified and
                    // return true follow in either case once the preview is valid.
                    if (te.AddItem(newStack))
                    {
                        _player.inventory.DecHoldingItem(1);
                        _player.PlayOneShot("placeblock", false, false, false);
                    } 

                    // make sure these changes get relayed
                    te.SetModified();
                    return true;
                }
                else
                {
                    // An invalid preview plays the denied sound and falls through to return false.
                    Audio.Manager.PlayInsidePlayerHead("ui_denied");
                }
            }
            else
            {
                // get the weapon being hovered over
                WeaponTEHelper? helper = lookingAt.hitCollider.transform.parent.gameObject.GetComponent<WeaponTEHelper>();

                if (helper != null && helper.manager.ItemDictionary.ContainsKey(lookingAt.hitCollider.transform.parent.gameObject))
                {
                    // get the weapon
                    ItemStack weapon = helper.manager.ItemDictionary[lookingAt.hitCollider.transform.parent.gameObject];

                    if(weapon != null)
                    {
                        // check if the player is holding nothing
                        if (_player.inventory.holdingItemItemValue == _player.inventory.GetBareHandItemValue())
                        {
                            if (_player.PlayerUI.xui.PlayerInventory.AddItemToPreferredToolbeltSlot(weapon, _player.inventory.holdingItemIdx))
                            {
                                // good
                                Audio.Manager.PlayInsidePlayerHead("item_pickup");

                                // make sure this change gets relayed
                                weapon.Clear();
                                // The stack object taken from ItemDictionary was cleared above,
                                // and the manager's own container is marked modified.
                                helper.manager.lootContainer.SetModified();
                                return true;
                            }
                        }
                        else
                        {
                            // Add item to backpack
                            if (_player.PlayerUI.xui.PlayerInventory.AddItem(weapon))
                            {
                                // make sure this change gets relayed
                                weapon.Clear();
                                helper.manager.lootContainer.SetModified();
                                return true;
                            }
                        }
                    }
                }
            }
        }
        // Reached when nothing valid was hit or the item could not be moved.
        return false;
    }

    public override bool OnBlockActivated(
      string _commandName,
      WorldBase _world,
      int _clrIdx,
      Vector3i _blockPos,
      BlockValue _blockValue,
      EntityPlayerLocal _player)
    {
        // Only the three rotation commands are handled here. Search, lock, unlock and keypad go to
        // the base class.
        if (_commandName == "rotateWR_X" || _commandName == "rotateWR_Y" || _commandName == "rotateWR_Z")
        {
            TileEntitySecureLootContainer te = _world.GetTileEntity(_clrIdx, _blockPos) as TileEntitySecureLootContainer;
            BlockEntityData? ebcd = te.chunk.GetBlockEntity(_blockPos);

            
            if (ebcd != null && ebcd.transform)
            {
                // get the manager since I store stuff we need in there
                WeaponRackManager mgr = ebcd.transform.GetComponent<WeaponRackManager>();

                // Rotation applies only while a preview exists, and it is stored on the held
                // item's value, not on the preview object.
                if (mgr != null && mgr.itemPreview != null)
                {
                    // Apply the rotation
                    if (string.Equals(_commandName, "rotateWR_X"))
                    {
                        // The axes are crossed: the X command passes (0,0,1), the Z command passes
                        // (1,0,0), and Y passes (0,1,0).
                        ModUtils.SetOrientation(_player.inventory.holdingItemItemValue, new Vector3(0, 0, 1));
                    }
                    if (string.Equals(_commandName, "rotateWR_Y"))
                    {
                        ModUtils.SetOrientation(_player.inventory.holdingItemItemValue, new Vector3(0, 1, 0));
                    }
                    if (string.Equals(_commandName, "rotateWR_Z"))
                    {
                        ModUtils.SetOrientation(_player.inventory.holdingItemItemValue, new Vector3(1, 0, 0));
                    }
                }
            }
            // Rotation commands report handled even when no rotation was applied.
            return true;
        }
        else
            return base.OnBlockActivated(_commandName, _world, _clrIdx, _blockPos, _blockValue, _player);
    }

    public override BlockActivationCommand[]? GetBlockActivationCommands(
        WorldBase _world,
        BlockValue _blockValue,
        int _clrIdx,
        Vector3i _blockPos,
        EntityAlive _entityFocusing)
    {
        if(_world.GetTileEntity(_clrIdx, _blockPos) is not TileEntitySecureLootContainer te)
            return System.Array.Empty<BlockActivationCommand>();

        PlatformUserIdentifierAbs userIdentifier = PlatformManager.InternalLocalUserIdentifier;
        PersistentPlayerData persistentPlayerData = _world.GetGameManager().GetPersistentPlayerList().GetPlayerData(te.GetOwner());
        bool localPlayerIsOwner = te.LocalPlayerIsOwner();
        bool userHasAccess = (!localPlayerIsOwner && persistentPlayerData != null && persistentPlayerData.ACL != null && persistentPlayerData.ACL.Contains(userIdentifier));

        // Search is disabled while another user has the container open.
        cmds[0].enabled = !te.IsUserAccessing();

        // placing uses the same itemPreview test as OnBlockActivated. While it is true, only the
        // rotation commands are enabled.
        bool placing = false;
        BlockEntityData? ebcd = te.chunk.GetBlockEntity(_blockPos);
        if (ebcd != null && ebcd.transform)
        {
            // get the manager since I store stuff we need in there
            WeaponRackManager mgr = ebcd.transform.GetComponent<WeaponRackManager>();
            if (mgr != null && mgr.itemPreview != null)
                placing = true;
        }

        // Lock needs an unlocked rack and owner or ACL rights, while unlock needs ownership.
        cmds[1].enabled = !placing && !te.IsLocked() && (localPlayerIsOwner || userHasAccess);
        cmds[2].enabled = !placing && te.IsLocked() && localPlayerIsOwner;
        cmds[3].enabled = placing;
        cmds[4].enabled = placing;
        cmds[5].enabled = placing;
        // Because && binds tighter than ||, the keypad shows for the owner, or for a user who is
        // not allowed on a rack that is locked and has a password.
        cmds[6].enabled = !placing && (!te.IsUserAllowed(userIdentifier) && te.HasPassword() && te.IsLocked() || localPlayerIsOwner);
        return cmds;
    }

}
