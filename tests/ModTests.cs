/*
 * Checks that loading the mod registers its Harmony patches, and that its colour patches skip a
 * rack's base mesh while other blocks keep the game's painting. Patch info is read through
 * HarmonyLib, and colours are read back from renderer property blocks or shared materials.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ModTests
{
    [Fact]
    public void LoadingTheModLogsAndAppliesItsFivePatches()
    {
        _ = new RackWorld();
        Assert.Contains(" Loading Patch: Harmony.WeaponRacks", Log.Lines);
        // One postfix on NotifyListeners plus one prefix on each of the four methods below make up
        // the five patches in the test name. Each prefix must be owned by the mod's Harmony id.
        Assert.Single(HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(TileEntity), "NotifyListeners")).Postfixes);
        foreach (var method in new[]
        {
            AccessTools.Method(typeof(MinEventActionSetTransformActive), "Execute"),
            AccessTools.Method(typeof(MinEventActionAttachPrefabToHeldItem), "Execute"),
            AccessTools.Method(typeof(UpdateLight), "SetTintColor"),
            AccessTools.Method(typeof(BlockEntityData), "SetMaterialColor"),
        })
            Assert.Equal("Harmony.WeaponRacks", HarmonyLib.Harmony.GetPatchInfo(method).Prefixes.Single().owner);
    }

    /// <summary>
    /// SetMaterialColor is checked through the property block. The tests compare against default
    /// wherever nothing should have been written.
    /// </summary>
    static Color ColourOf(Renderer r, string name)
    {
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        return block.GetColor(name);
    }

    [Fact]
    public void PaintingARackSkipsItsBaseMesh()
    {
        var rack = new RackWorld();
        var red = new Color(1, 0, 0, 1);
        Renderer baseMesh = rack.Base.GetComponent<Renderer>(), bounds = rack.Transform.Find("RackBounds").GetComponentInChildren<Renderer>();
        // The name WeaponRackBaseMesh is what marks this renderer for the paint patches to skip.
        baseMesh.name = "WeaponRackBaseMesh";
        BlockEntityData ebcd = rack.Te.chunk.GetBlockEntity(RackWorld.Pos);

        // On a dedicated server painting must do nothing, so even the bounds renderer stays
        // default.
        GameManager.IsDedicatedServer = true;
        ebcd.SetMaterialColor("_Color", red);
        Assert.Equal(default, ColourOf(bounds, "_Color"));

        GameManager.IsDedicatedServer = false;
        ebcd.SetMaterialColor("_Color", red);
        Assert.Equal(red, ColourOf(bounds, "_Color"));
        Assert.Equal(default, ColourOf(baseMesh, "_Color"));

        // Tint goes to shared materials rather than property blocks, and the base mesh is again
        // left alone.
        rack.Transform.gameObject.AddComponent<UpdateLightOnAllMaterials>().SetTintColorForItem(new Vector3(0, 1, 0));
        Assert.Equal(new Color(0, 1, 0, 1), bounds.sharedMaterials[0].GetColor("TintColor"));
        Assert.Equal(default, baseMesh.sharedMaterials[0].GetColor("TintColor"));
    }

    [Fact]
    public void PaintingAnotherBlockKeepsTheGamesBehaviour()
    {
        _ = new RackWorld();
        var model = UnityEngine.Object.Instantiate(DataLoader.LoadAsset<GameObject>("@:crate.prefab"));
        // A block other than weaponRack, even with a child carrying the skipped name, must still
        // be painted as the game would paint it.
        model.transform.Find("Base").name = "WeaponRackBaseMesh";
        var ebcd = new BlockEntityData { transform = model.transform, blockValue = new BlockValue { Block = Block.GetBlockByName("weaponRackItemData") } };
        ebcd.SetMaterialColor("_Color", new Color(0, 0, 1, 1));
        Assert.Equal(new Color(0, 0, 1, 1), ColourOf(model.GetComponentInChildren<Renderer>(), "_Color"));
    }
}
