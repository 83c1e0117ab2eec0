/*
 * Verifies how weapons stored in the rack container are shown: when models appear, where they sit,
 * their tint, how item mods act on them, and how their colliders are built. Tests store ItemValues
 * with rack_position metadata and inspect the models in the manager's ItemDictionary. Other tests
 * build a model directly through ModUtils.InstantiateModel.
 */
using Plawius.NonConvexCollider;
using UnityEngine;
using Xunit;

public class ShowTests
{
    [Fact]
    public void AStoredWeaponIsShownAfterASecondAndAfterEachChange()
    {
        var rack = new RackWorld();
        ItemValue pistol = new(rack.Pistol);
        pistol.SetMetadata("rack_position", "-0.2,0.2", "string");
        rack.Te.AddItem(new ItemStack(pistol, 1));
        // Without SetModified, five frames are not enough: the manager has no dictionary yet,
        // though the bounds collider already exists.
        RackWorld.Frames(5);
        Assert.Null(rack.Manager.ItemDictionary);
        Assert.NotNull(rack.Transform.Find("RackBounds").GetComponentInChildren<BoundsCollider>());

        // Fifteen frames in all are enough for the display to build on its own.
        RackWorld.Frames(10);
        GameObject shown = Assert.Single(rack.Shown);
        Assert.Same(rack.Transform, shown.transform.parent);
        // The stored x,y become local x,y; z is -0.4 and the model is shown at half scale.
        RackWorld.Near(-0.2f, shown.transform.localPosition.x);
        RackWorld.Near(0.2f, shown.transform.localPosition.y);
        RackWorld.Near(-0.4f, shown.transform.localPosition.z);
        RackWorld.Near(0.5f, shown.transform.localScale.x);
        Assert.Equal("B_Mesh", shown.transform.Find("MeshCollider").gameObject.tag);
        Assert.Same(rack.Manager, shown.GetComponent<WeaponTEHelper>().manager);

        // A rifle stored without rack_position is still shown once SetModified relays the change.
        // The second model sits at z -0.45, further along negative z than the first model at -0.4.
        rack.Te.AddItem(RackWorld.Stack(rack.Rifle));
        rack.Te.SetModified();
        Assert.Equal(2, rack.Shown.Length);
        RackWorld.Near(-0.45f, rack.Shown[1].transform.localPosition.z);
    }

    [Fact]
    public void TintIsTheOverrideColourUnlessDyed()
    {
        var rack = new RackWorld();
        static Color Tint(GameObject shown) => shown.GetComponentInChildren<Renderer>().sharedMaterials[0].GetColor("_Color");
        // An undyed rifle with no tint property gets the fixed override colour; channels are
        // compared exactly as given, unscaled.
        Assert.Equal(new Color(90, 60, 30, 1), Tint(rack.Store(new ItemValue(rack.Rifle), "0,0")));

        // A cosmetic mod tagged dye supplies its TintColor property, which replaces the override.
        var dye = new ItemClass { Name = "modDyeRed", ItemTags = FastTags<TagGroup.Global>.Parse("dye") };
        dye.Properties.Values[Block.PropTintColor] = "200,0,0";
        Assert.Equal(new Color(200, 0, 0, 1), Tint(rack.Store(new ItemValue(rack.Rifle) { CosmeticMods = [new ItemValue(dye)] }, "0,0")));

        // A tint property on the weapon's own class is used in place of the override too.
        rack.Pistol.Properties.Values[Block.PropTintColor] = "1,2,3";
        Assert.Equal(new Color(1, 2, 3, 1), Tint(rack.Store(new ItemValue(rack.Pistol), "0,0")));
    }

    [Fact]
    public void ModsActThroughThePatchedActionsOnTheShownModel()
    {
        var rack = new RackWorld();
        var charm = new GameObject("charm");
        new GameObject("CharmHinge").transform.parent = charm.transform;
        var mod = new ItemClass { Name = "modGunLaserSight", Effects = new() };
        // Both effects fire on onSelfHeldItemActivated, so building the model on the rack must run
        // them through the patched actions.
        mod.Effects.EffectGroups.Add(new() { TriggeredEffects =
        {
            new MinEventActionSetTransformActive { EventType = MinEventTypes.onSelfHeldItemActivated, transformPath = "Base", isActive = false },
            new MinEventActionAttachPrefabToHeldItem { EventType = MinEventTypes.onSelfHeldItemActivated, goToInstantiate = charm },
        } });

        GameObject shown = rack.Store(new ItemValue(rack.Pistol) { Modifications = [new ItemValue(mod)] }, "0,0");
        // Base ends up hidden. The charm is attached as tempMod_charm with a lighting component,
        // and its hinge gets a Jiggle with the angle limit on.
        Assert.False(shown.transform.Find("Base").gameObject.activeSelf);
        Transform attached = shown.transform.Find("tempMod_charm");
        Assert.NotNull(attached.GetComponent<UpdateLightOnAllMaterials>());
        Assert.True(attached.Find("CharmHinge").GetComponent<Assets.DuckType.Jiggle.Jiggle>().UseAngleLimit);
    }

    [Fact]
    public void CreateColliderCopiesAnUnreadableMeshOrTakesTheNonConvexAsset()
    {
        var rack = new RackWorld();
        var unreadable = new ItemClass { Name = "gunShotgunT1DoubleBarrel", MeshFile = "@:unreadable.prefab" };
        Mesh original = DataLoader.LoadAsset<GameObject>(unreadable.MeshFile).GetComponentInChildren<MeshFilter>().sharedMesh;
        // An unreadable source mesh forces the collider onto a readable copy that keeps the same
        // bounds and index count.
        original.isReadable = false;
        Mesh copy = ModUtils.InstantiateModel(new ItemValue(unreadable)).transform.Find("MeshCollider").GetComponent<MeshCollider>().sharedMesh;
        Assert.NotSame(original, copy);
        Assert.True(copy.isReadable);
        Assert.Equal(original.bounds, copy.bounds);
        Assert.Equal(original.GetIndexCount(0), copy.GetIndexCount(0));

        // A per-item Collider entry puts the non-convex asset in place of a MeshCollider, and
        // ColliderOffset moves it. The finally block removes both entries because
        // ModUtils.Properties is static and later tests share it.
        ModUtils.Properties.Values[rack.Rifle.Name + ".Collider"] = "@:rifleCollider.asset";
        ModUtils.Properties.Values[rack.Rifle.Name + ".ColliderOffset"] = "0,0.1,0";
        try
        {
            Transform collider = ModUtils.InstantiateModel(new ItemValue(rack.Rifle)).transform.Find("MeshCollider");
            Assert.Equal("rifleCollider", collider.GetComponent<NonConvexColliderComponent>().asset.name);
            Assert.Null(collider.GetComponent<MeshCollider>());
            RackWorld.Near(0.1f, collider.localPosition.y);
        }
        finally
        {
            ModUtils.Properties.Values.Remove(rack.Rifle.Name + ".Collider");
            ModUtils.Properties.Values.Remove(rack.Rifle.Name + ".ColliderOffset");
        }
    }
}
