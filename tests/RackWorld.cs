// A new world with one weapon rack, as the game joins the mod: the mod is loaded (and patched) once a run.
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RackWorld
{
    /// <summary>
    /// Climbs from the test binary's folder to the first directory that holds ModInfo.xml. Lazy
    /// keeps later RackWorld instances from loading and patching the mod again.
    /// </summary>
    static readonly Lazy<Mod> mod = new(() =>
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ModInfo.xml"))) root = Path.GetDirectoryName(root)!;
        return ModManager.LoadMod(root, typeof(BlockWeaponRack).Assembly);
    });

    public static readonly Vector3i Pos = new(120, 40, 75);
    public readonly World World;
    public readonly EntityPlayerLocal Player;
    public readonly BlockValue Value;
    public readonly TileEntitySecureLootContainer Te;
    public readonly Transform Transform;
    public readonly Collider Base;
    public readonly ItemClass Pistol = new() { Name = "gunHandgunT1Pistol", MeshFile = "@:pistol.prefab" };
    public readonly ItemClass Rifle = new() { Name = "gunRifleT1HuntingRifle", MeshFile = "@:rifle.prefab" };

    /// <summary>
    /// Each instance restarts the game and clears the sound log, so a test reading
    /// Audio.Manager.Played.Last() sees only its own sounds. The player stands at z 73, two in
    /// front of the rack at z 75.
    /// </summary>
    public RackWorld()
    {
        _ = mod.Value;
        GameManager.StartGame();
        Audio.Manager.Played.Clear();
        World = GameManager.Instance.World;
        Player = World.GetPrimaryPlayer();
        Player.position = new Vector3(120, 40, 73);
        Value = new BlockValue { Block = Block.GetBlockByName("weaponRack") };
        World.SetBlockRPC(Pos, Value);
        Te = (TileEntitySecureLootContainer)World.GetTileEntity(Pos);
        Transform = Te.chunk.GetBlockEntity(Pos).transform;
        Base = Transform.Find("Base").GetComponent<Collider>();
    }

    public WeaponRackManager Manager => Transform.GetComponent<WeaponRackManager>();
    /// <summary>
    /// Leaves out keys whose model Unity reports as destroyed, so removed models drop out.
    /// </summary>
    public GameObject[] Shown => Manager.ItemDictionary.Keys.Where(k => k).ToArray();
    /// <summary>
    /// Name of the preview's first shared material, which PreviewTests compares with MaterialValid
    /// and MaterialInvalid.
    /// </summary>
    public string Material => Manager.itemPreview.GetComponentInChildren<Renderer>().sharedMaterials[0].name;
    public static ItemStack Stack(ItemClass c) => new(new ItemValue(c), 1);
    public void Hold(ItemClass c) => Player.inventory.SetItem(Player.inventory.holdingItemIdx, Stack(c));
    /// <summary>
    /// Hits the base collider at z 74.95, just in front of the rack at z 75, so x and y are world
    /// coordinates on its face.
    /// </summary>
    public void AimAtRack(float x, float y) => Player.AimAt(Base, new Vector3(x, y, 74.95f));
    public bool Activate() => Value.Block.OnBlockActivated(World, 0, Pos, Value, Player);
    /// <summary>
    /// Runs one named command, as listed by GetBlockActivationCommands.
    /// </summary>
    public bool Command(string name) => Value.Block.OnBlockActivated(name, World, 0, Pos, Value, Player);
    public string Text() => Value.Block.GetActivationText(World, Value, 0, Pos, Player);

    public static void Frames(int n)
    {
        // Each step is one pass of the player loop, so components update once per step.
        for (int i = 0; i < n; i++) PlayerLoop.Step();
    }

    // a weapon put into the rack's container, shown once the change is relayed
    public GameObject Store(ItemValue item, string position)
    {
        // The position is x,y text in the rack's local space. SetModified makes the model appear
        // at once, so Shown.Last() returns it.
        item.SetMetadata("rack_position", position, "string");
        Te.AddItem(new ItemStack(item, 1));
        Te.SetModified();
        return Shown.Last();
    }

    /// <summary>
    /// Inclusive range check; the tolerance defaults to 0.001.
    /// </summary>
    public static void Near(float expected, float actual, float tolerance = 0.001f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);
}
