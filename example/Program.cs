// The start: plays the game's part in one short session at a weapon rack (stubs/ stands in for the game
// and Unity) and prints what the mod computes at each step.
using UnityEngine;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "ModInfo.xml"))) root = Path.GetDirectoryName(root)!;
ModManager.LoadMod(root, typeof(BlockWeaponRack).Assembly);

GameManager.StartGame();
World world = GameManager.Instance.World;
EntityPlayerLocal player = world.GetPrimaryPlayer();
var pistol = new ItemClass { Name = "gunHandgunT1Pistol", MeshFile = "@:Other/Items/Weapons/Handguns/Pistol/pistol.prefab" };
var rifle = new ItemClass { Name = "gunRifleT1HuntingRifle", MeshFile = "@:Other/Items/Weapons/Rifles/HuntingRifle/huntingRifle.prefab" };

var pos = new Vector3i(120, 40, 75);
var rack = new BlockValue { Block = Block.GetBlockByName("weaponRack") };
world.SetBlockRPC(pos, rack);
// The cast throws if the rack's tile entity is of another type; its items array is the storage
// that the later counts read.
var te = (TileEntitySecureLootContainer)world.GetTileEntity(pos);
Transform rackTransform = te.chunk.GetBlockEntity(pos).transform;
var manager = rackTransform.GetComponent<WeaponRackManager>();
Collider rackBase = rackTransform.Find("Base").GetComponent<Collider>();
Console.WriteLine($"Placed {rack.Block.blockName} at {pos}: {te.items.Length} slots, RackBounds {(rackTransform.Find("RackBounds") ? "built" : "missing")}");

void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Step(); }
// Keys that test false as objects are skipped, and a null dictionary yields an empty string, which
// the last line prints as "nothing".
string Shown() => string.Join(", ", manager.ItemDictionary?.Where(kv => kv.Key).Select(kv => $"{kv.Value.itemValue.ItemClass.Name} at {kv.Key.transform.localPosition}") ?? []);
// A missing or destroyed preview reads "none"; otherwise the name of the first shared material on
// its first renderer is shown.
string Preview() => manager.itemPreview ? $"{manager.itemPreview.GetComponentInChildren<Renderer>().sharedMaterials[0].name} at {manager.itemPreview.transform.localPosition}" : "none";

player.position = new Vector3(120, 40, 73);
player.inventory.SetItem(0, new ItemStack(new ItemValue(pistol), 1));
// The player stands 2 units short of the rack along z; with Origin.position at zero the hit point
// lies (-0.2, 0.2, 1.95) away, a squared distance of 3.8825.
player.AimAt(rackBase, new Vector3(119.8f, 40.2f, 74.95f));
Frames(1);
Console.WriteLine("Holding the pistol, aiming at the rack: preview " + Preview());
// Two more steps, so the two prints show the preview after one step and after three.
Frames(2);
Console.WriteLine("Once the physics settle: preview " + Preview());

rack.Block.OnBlockActivated("rotateWR_X", world, 0, pos, rack, player);
rack.Block.OnBlockActivated("rotateWR_X", world, 0, pos, rack, player);
Frames(1);
// The orientation is read back from the held item's metadata, and turning the x axis by the
// preview's rotation shows where the preview now points.
Console.WriteLine($"rotateWR_X twice: rack_orientation {player.inventory.holdingItemItemValue.GetMetadata("rack_orientation")}, preview turned to {manager.itemPreview.transform.localRotation * new Vector3(1, 0, 0)}");
Console.WriteLine("Enabled commands: " + string.Join(", ", rack.Block.GetBlockActivationCommands(world, rack, 0, pos, player)!.Where(c => c.enabled).Select(c => c.text)));

bool placed = rack.Block.OnBlockActivated(world, 0, pos, rack, player);
int slot = Array.FindIndex(te.items, s => !s.IsEmpty());
// If placing empties the held slot, the stub's inventory reports its bare hand, meleeHandPlayer.
Console.WriteLine($"Activate: {placed}, slot {slot}, rack_position {te.items[slot].itemValue.GetMetadata("rack_position")}, sound {Audio.Manager.Played.Last()}, in hand: {player.inventory.holdingItem.Name}");
Console.WriteLine("The rack shows: " + Shown());

// Slot 0 is still the held slot, so the rifle replaces the pistol in hand while the aim stays on
// the rack.
player.inventory.SetItem(0, new ItemStack(new ItemValue(rifle), 1));
Frames(2);
Console.WriteLine("Holding the rifle over the pistol: preview " + Preview());
placed = rack.Block.OnBlockActivated(world, 0, pos, rack, player);
Console.WriteLine($"Activate: {placed}, sound {Audio.Manager.Played.Last()}, stored: {te.items.Count(s => !s.IsEmpty())}");

Collider shownPistol = manager.ItemDictionary.Keys.First(k => k).transform.Find("MeshCollider").GetComponent<Collider>();
player.AimAt(shownPistol, shownPistol.bounds.center);
Frames(1);
Console.WriteLine($"Aiming at the shown pistol: preview {Preview()}, text \"{rack.Block.GetActivationText(world, rack, 0, pos, player)}\"");
Console.WriteLine("Enabled commands: " + string.Join(", ", rack.Block.GetBlockActivationCommands(world, rack, 0, pos, player)!.Where(c => c.enabled).Select(c => c.text)));

// Slot 1 is empty, so this activation is made with the bare hand.
player.inventory.holdingItemIdx = 1;
bool taken = rack.Block.OnBlockActivated(world, 0, pos, rack, player);
// An empty toolbelt slot prints blank, since its ItemValue has no ItemClass.
Console.WriteLine($"Bare hands, activate: {taken}, sound {Audio.Manager.Played.Last()}, toolbelt slot 1: {player.inventory.GetItem(1).itemValue.ItemClass?.Name}, stored: {te.items.Count(s => !s.IsEmpty())}");
Console.WriteLine("The rack shows: " + (Shown() is var s && s != "" ? s : "nothing"));
