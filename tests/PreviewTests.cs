/*
 * Covers when the placement preview appears, where it sits and whether it shows as valid. Tests
 * hold a weapon, aim at the rack base and step frames. They then read the preview object the
 * manager keeps and the name of its first material, MaterialValid or MaterialInvalid.
 */
using Platform;
using UnityEngine;
using Xunit;

public class PreviewTests
{
    [Fact]
    public void HoldingAListedWeaponAtTheRackShowsAValidPreviewOnTheGrid()
    {
        var rack = new RackWorld();
        rack.Hold(rack.Pistol);
        rack.AimAtRack(119.8f, 40.2f);
        // The first frame still shows the preview as invalid; it turns valid two frames later.
        RackWorld.Frames(1);
        Assert.Equal("MaterialInvalid", rack.Material);
        RackWorld.Frames(2);
        Assert.Equal("MaterialValid", rack.Material);

        Transform preview = rack.Manager.itemPreview.transform;
        Assert.Same(rack.Transform, preview.parent);
        // The preview may sit up to one 1/120 cell left of and below the aim point, but not right
        // of or above it beyond float slack, which fits snapping down to a grid. On the local z
        // axis it sits at -0.4.
        float cell = 1f / 120;
        Assert.InRange(preview.position.x, 119.8f - cell, 119.8f + 0.0001f);
        Assert.InRange(preview.position.y, 40.2f - cell, 40.2f + 0.0001f);
        RackWorld.Near(-0.4f, preview.localPosition.z);
        Assert.NotNull(preview.Find("MeshCollider").GetComponent<WeaponCollider>());
    }

    [Fact]
    public void APreviewOverAShownWeaponIsInvalidUntilMovedAway()
    {
        var rack = new RackWorld();
        // A preview at the stored pistol's spot is invalid. Moving 0.55 right and 0.55 down, clear
        // of that pistol, makes it valid.
        rack.Store(new ItemValue(rack.Pistol), "-0.2,0.2");
        rack.Hold(rack.Pistol);
        rack.AimAtRack(119.8f, 40.2f);
        RackWorld.Frames(3);
        Assert.Equal("MaterialInvalid", rack.Material);

        rack.AimAtRack(120.35f, 39.65f);
        RackWorld.Frames(3);
        Assert.Equal("MaterialValid", rack.Material);
    }

    [Fact]
    public void ThePreviewGoesWhenAimingAwayOrHoldingAnotherItem()
    {
        var rack = new RackWorld();
        // Sets up a pistol preview, applies one change, steps a frame and returns whatever preview
        // is left. The check ensures the change either keeps or destroys the old preview and never
        // swaps in a different one.
        GameObject PreviewAfter(Action change)
        {
            rack.Hold(rack.Pistol);
            rack.Player.position = new Vector3(120, 40, 73);
            rack.AimAtRack(120, 40);
            RackWorld.Frames(1);
            GameObject before = rack.Manager.itemPreview;
            Assert.True(before);
            change();
            RackWorld.Frames(1);
            Assert.True(!before || before == rack.Manager.itemPreview);
            return rack.Manager.itemPreview;
        }

        Assert.True(PreviewAfter(() => { }));
        Assert.False(PreviewAfter(() => rack.Player.AimAt(null, Vector3.zero)));
        // Aiming at the bounds collider rather than the base does not keep a preview.
        Assert.False(PreviewAfter(() => rack.Player.AimAt(rack.Transform.Find("RackBounds").GetComponentInChildren<Collider>(), new Vector3(120, 40, 74.95f))));
        // Standing at z 60, 15 away from the rack, removes the preview even when aiming at the
        // same point.
        Assert.False(PreviewAfter(() => { rack.Player.position = new Vector3(120, 40, 60); rack.AimAtRack(120, 40); }));
        Assert.False(PreviewAfter(() => rack.Hold(new ItemClass { Name = "meleeToolTorch" })));
        GameObject pistolPreview = rack.Manager.itemPreview;
        // Switching to the rifle brings a fresh preview and destroys the pistol's preview.
        Assert.True(PreviewAfter(() => { pistolPreview = rack.Manager.itemPreview; rack.Hold(rack.Rifle); }));
        Assert.False(pistolPreview);
    }

    [Fact]
    public void OnlyTheOwnerOrAnAclUserGetsAPreview()
    {
        var rack = new RackWorld();
        var owner = new UserIdentifierLocal("friend");
        rack.Te.SetOwner(owner);
        rack.Hold(rack.Pistol);
        rack.AimAtRack(120, 40);
        RackWorld.Frames(2);
        Assert.False(rack.Manager.itemPreview);

        // Adding the local user to the owner's ACL grants access, and the next frame brings the
        // preview without aiming again.
        GameManager.Instance.GetPersistentPlayerList().Players[owner] = new PersistentPlayerData { ACL = [PlatformManager.InternalLocalUserIdentifier] };
        RackWorld.Frames(1);
        Assert.True(rack.Manager.itemPreview);
    }
}
