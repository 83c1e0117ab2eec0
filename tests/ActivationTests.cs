/*
 * Exercises activating the rack block: placing a previewed held weapon, refusing an occupied spot,
 * taking a shown weapon back, rotating the preview, and the command list and activation text. Each
 * test builds a fresh RackWorld, sets the player's held item and aim, and steps frames so the rack
 * can react. It then calls the block's activation methods and checks the container, the inventory,
 * the last played sound and the shown models.
 */
using Platform;
using UnityEngine;
using Xunit;

public class ActivationTests
{
    /// <summary>
    /// Holds the weapon and aims 0.2 left of and 0.2 above the rack block at x 120, y 40, then
    /// steps three frames. PreviewTests shows the preview only turns valid on the third frame, so
    /// fewer frames would leave activation facing an invalid preview.
    /// </summary>
    static void Previewing(RackWorld rack, ItemClass weapon)
    {
        rack.Hold(weapon);
        rack.AimAtRack(119.8f, 40.2f);
        RackWorld.Frames(3);
    }

    [Fact]
    public void ActivatingAValidPreviewPutsTheWeaponOnTheRack()
    {
        var rack = new RackWorld();
        Previewing(rack, rack.Pistol);
        Assert.True(rack.Activate());

        ItemStack stored = rack.Te.items[0];
        Assert.Equal("gunHandgunT1Pistol", stored.itemValue.ItemClass.Name);
        // rack_position holds the local x,y as comma-separated text. Each value may differ from
        // the aimed offset by up to one 1/120 cell.
        float[] position = ((string)stored.itemValue.GetMetadata("rack_position")).Split(',').Select(float.Parse).ToArray();
        RackWorld.Near(-0.2f, position[0], 1f / 120);
        RackWorld.Near(0.2f, position[1], 1f / 120);
        Assert.Equal("placeblock", Audio.Manager.Played.Last());
        Assert.True(rack.Player.inventory.holdingItemStack.IsEmpty());
        // The one shown model must sit at the x the container recorded, which ties the stored
        // metadata to the display.
        RackWorld.Near(position[0], Assert.Single(rack.Shown).transform.localPosition.x);
    }

    [Fact]
    public void ASecondWeaponOnTheSameSpotIsRefused()
    {
        var rack = new RackWorld();
        // Fills the exact spot the rifle is about to be previewed at, so activation must be denied
        // and nothing may change.
        rack.Store(new ItemValue(rack.Pistol), "-0.2,0.2");
        Previewing(rack, rack.Rifle);
        Assert.False(rack.Activate());
        Assert.Equal("ui_denied", Audio.Manager.Played.Last());
        // Only the original pistol stays in the container, and the rifle stays in the player's
        // hand.
        Assert.Single(rack.Te.items, s => !s.IsEmpty());
        Assert.Equal("gunRifleT1HuntingRifle", rack.Player.inventory.holdingItem.Name);
    }

    static void AimAtShown(RackWorld rack, GameObject shown) => rack.Player.AimAt(shown.transform.Find("MeshCollider").GetComponent<Collider>(), shown.transform.position);

    [Fact]
    public void BareHandsTakeAShownWeaponToTheHeldToolbeltSlot()
    {
        var rack = new RackWorld();
        AimAtShown(rack, rack.Store(new ItemValue(rack.Pistol), "0,0"));
        // Slot 3 is selected after aiming. The frame step lets the rack see the empty hand before
        // activation, and the taken weapon must land in that slot.
        rack.Player.inventory.holdingItemIdx = 3;
        RackWorld.Frames(1);
        Assert.True(rack.Activate());
        Assert.Equal("gunHandgunT1Pistol", rack.Player.inventory.GetItem(3).itemValue.ItemClass.Name);
        Assert.Equal("item_pickup", Audio.Manager.Played.Last());
        Assert.All(rack.Te.items, s => Assert.True(s.IsEmpty()));
        Assert.Empty(rack.Shown);
    }

    [Fact]
    public void TakingGoesToTheBackpackWhenHoldingAnItemAndNeedsAccess()
    {
        var rack = new RackWorld();
        AimAtShown(rack, rack.Store(new ItemValue(rack.Pistol), "0,0"));
        rack.Hold(rack.Rifle);
        RackWorld.Frames(1);
        // Activation that arrives at the position one along x, carrying that position's own block
        // value, must still act on the rack. Because the hand is full, it puts the pistol in the
        // backpack.
        var child = RackWorld.Pos + new Vector3i(1, 0, 0);
        Assert.True(rack.Value.Block.OnBlockActivated(rack.World, 0, child, rack.World.GetBlock(child), rack.Player));
        Assert.Equal("gunHandgunT1Pistol", Assert.Single(rack.Player.PlayerUI.xui.PlayerInventory.backpack).itemValue.ItemClass.Name);
        Assert.Equal("gunRifleT1HuntingRifle", rack.Player.inventory.holdingItem.Name);

        AimAtShown(rack, rack.Store(new ItemValue(rack.Pistol), "0,0"));
        // Another owner without an ACL entry for the local player removes access, so the take is
        // refused and the second pistol stays shown.
        rack.Te.SetOwner(new UserIdentifierLocal("friend"));
        Assert.False(rack.Activate());
        Assert.Single(rack.Shown);
    }

    [Fact]
    public void RotateCommandsTurnTheHeldWeaponWhilePreviewing()
    {
        var rack = new RackWorld();
        // Rotating with nothing previewed still returns true, but it must not write an orientation
        // onto the held item.
        Assert.True(rack.Command("rotateWR_X"));
        Assert.False(rack.Player.inventory.holdingItemItemValue.HasMetadata("rack_orientation"));

        Previewing(rack, rack.Pistol);
        rack.Command("rotateWR_X");
        rack.Command("rotateWR_X");
        rack.Command("rotateWR_Y");
        rack.Command("rotateWR_Z");
        // The metadata is Euler angles in degrees, stored as text. After one frame the preview's
        // local rotation must equal Quaternion.Euler of the same values.
        Assert.Equal("90,90,180", rack.Player.inventory.holdingItemItemValue.GetMetadata("rack_orientation"));
        RackWorld.Frames(1);
        Quaternion turned = rack.Manager.itemPreview.transform.localRotation, expected = Quaternion.Euler(90, 90, 180);
        // Compares by the absolute dot product because q and -q are the same rotation; a value
        // near 1 means the rotations agree.
        Assert.InRange(Math.Abs(turned.x * expected.x + turned.y * expected.y + turned.z * expected.z + turned.w * expected.w), 0.999f, 1.001f);
    }

    [Fact]
    public void TheEnabledCommandsFollowThePreviewTheLockAndTheSearch()
    {
        var rack = new RackWorld();
        // Joins the texts of only the enabled commands, so each assertion shows which commands the
        // block switches on in that state.
        string Enabled() => string.Join(" ", rack.Value.Block.GetBlockActivationCommands(rack.World, rack.Value, 0, RackWorld.Pos, rack.Player)!.Where(c => c.enabled).Select(c => c.text));
        Assert.Equal("Search lock keypad", Enabled());
        Assert.True(rack.Command("lock"));
        Assert.Equal("Search unlock keypad", Enabled());
        Previewing(rack, rack.Pistol);
        // While previewing, lock, unlock and keypad drop out and the three rotate commands appear.
        Assert.Equal("Search rotateWR_X rotateWR_Y rotateWR_Z", Enabled());
        Assert.True(rack.Command("Search"));
        // Once Search has run, it is no longer offered.
        Assert.Equal("rotateWR_X rotateWR_Y rotateWR_Z", Enabled());
        // A position without a rack gives an empty command list, not null.
        Assert.Empty(rack.Value.Block.GetBlockActivationCommands(rack.World, rack.Value, 0, new Vector3i(0, 0, 0), rack.Player)!);
    }

    [Fact]
    public void TheTextNamesTheLookedAtWeaponWithThePromptForTheOwner()
    {
        var rack = new RackWorld();
        AimAtShown(rack, rack.Store(new ItemValue(rack.Pistol), "0,0"));
        // The owner sees the prompt followed by the looked-at weapon's item name.
        Assert.Equal("Press [action:local:Activate][action:permanent:Activate] to take gunHandgunT1Pistol", rack.Text());

        // With the manager destroyed, aiming at the rack base gives empty text.
        UnityEngine.Object.Destroy(rack.Manager);
        rack.AimAtRack(120, 40);
        Assert.Equal("", rack.Text());
        AimAtShown(rack, Assert.Single(rack.Shown));
        rack.Te.SetOwner(new UserIdentifierLocal("friend"));
        // A non-owner without access gets only the weapon name, with no prompt.
        Assert.Equal("gunHandgunT1Pistol", rack.Text());
    }
}
