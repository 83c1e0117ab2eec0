// Stand-in for 7 Days to Die's world (not the game): blocks, chunks, tile entities and block entities,
// the game manager with its local player, and SetBlockRPC, which places a block as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Platform;
using UnityEngine;

public struct Vector3i
{
    public int x, y, z;
    public Vector3i(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3i operator +(Vector3i a, Vector3i b) => new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    public override string ToString() => $"{x}, {y}, {z}";
}

public struct BlockValue
{
    public Block Block;
    public bool ischild;
    public int parentx, parenty, parentz;
}

public struct BlockActivationCommand
{
    public string text, icon;
    public bool enabled;
    public BlockActivationCommand(string _text, string _icon, bool _enabled) { text = _text; icon = _icon; enabled = _enabled; }
}

public class Block
{
    public const string PropTintColor = "TintColor";
    internal static readonly Dictionary<string, Block> nameIdMapping = new Dictionary<string, Block>();
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public bool HasTileEntity;
    public MultiBlockArray multiBlockPos = new MultiBlockArray { dim = new Vector3i(1, 1, 1) };

    public class MultiBlockArray
    {
        public Vector3i dim;
        public Vector3i GetParentPos(Vector3i _childPos, BlockValue _blockValue) => _childPos + new Vector3i(_blockValue.parentx, _blockValue.parenty, _blockValue.parentz);
    }

    public static Block GetBlockByName(string _blockname) => nameIdMapping.TryGetValue(_blockname, out Block b) ? b : null;
    public static Vector3 StringToVector3(string _input) => StringParsers.ParseVector3(_input);

    public float GetActivationDistanceSq()
    {
        float distance = Properties.Contains("ActivationDistance") ? StringParsers.ParseFloat(Properties.GetString("ActivationDistance")) : 5f;
        return distance * distance;
    }

    public virtual void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd) { }
    public virtual string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) => "";
    public virtual bool OnBlockActivated(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;
    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;
    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) => new BlockActivationCommand[0];
}

// The game's secure loot block, plainly: lock and unlock set the lock, search opens the container;
// the keypad's password window is the game's own UI and isn't here.
public class BlockSecureLoot : Block
{
    public override bool OnBlockActivated(string _commandName, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (!(_world.GetTileEntity(_clrIdx, _blockPos) is TileEntitySecureLootContainer te)) return false;
        switch (_commandName)
        {
            case "Search": te.SetUserAccessing(true); return true;
            case "lock": te.SetLocked(true); return true;
            case "unlock": te.SetLocked(false); return true;
            default: return false;
        }
    }
}

public class BlockEntityData
{
    public Transform transform;
    public BlockValue blockValue;
    public List<Renderer> renderers;
    public MaterialPropertyBlock matPropBlock = new MaterialPropertyBlock();

    public void GetRenderers() => renderers = transform ? transform.GetComponentsInChildren<Renderer>().ToList() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaterialColor(string name, Color value)
    {
        GetRenderers();
        foreach (Renderer r in renderers ?? new List<Renderer>())
        {
            r.GetPropertyBlock(matPropBlock);
            matPropBlock.SetColor(name, value);
            r.SetPropertyBlock(matPropBlock);
        }
    }
}

public class TileEntity
{
    public Chunk chunk;
    public BlockValue blockValue;
    internal Vector3i worldPos;

    public int GetClrIdx() => 0;
    public Vector3i ToWorldPos() => worldPos;
    public void SetModified() => NotifyListeners();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyListeners() { }
}

public class TileEntitySecureLootContainer : TileEntity
{
    public ItemStack[] items;
    public string password = "";
    PlatformUserIdentifierAbs owner;
    bool locked, userAccessing;

    public PlatformUserIdentifierAbs GetOwner() => owner;
    public void SetOwner(PlatformUserIdentifierAbs _userIdentifier) => owner = _userIdentifier;
    public bool LocalPlayerIsOwner() => PlatformManager.InternalLocalUserIdentifier.Equals(owner);
    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier) => _userIdentifier.Equals(owner);
    public bool IsLocked() => locked;
    public void SetLocked(bool _isLocked) => locked = _isLocked;
    public bool HasPassword() => password != "";
    public bool IsUserAccessing() => userAccessing;
    public void SetUserAccessing(bool _bUserAccessing) => userAccessing = _bUserAccessing;

    public bool AddItem(ItemStack _item)
    {
        int slot = Array.FindIndex(items, s => s.IsEmpty());
        if (slot < 0) return false;
        items[slot] = _item.Clone();
        return true;
    }
}

public interface IChunk
{
    BlockEntityData GetBlockEntity(Vector3i _blockPos);
}

public class Chunk : IChunk
{
    internal readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    internal readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    internal readonly Dictionary<Vector3i, BlockEntityData> blockEntities = new Dictionary<Vector3i, BlockEntityData>();
    public BlockEntityData GetBlockEntity(Vector3i _blockPos) => blockEntities.TryGetValue(_blockPos, out BlockEntityData e) ? e : null;
}

public class ChunkCluster
{
    readonly Dictionary<(int, int), Chunk> chunks = new Dictionary<(int, int), Chunk>();

    // a 16 x 16 column of the world; this small world has every chunk loaded
    public Chunk GetChunkFromWorldPos(Vector3i _pos)
    {
        var key = (_pos.x >> 4, _pos.z >> 4);
        return chunks.TryGetValue(key, out Chunk c) ? c : chunks[key] = new Chunk();
    }
}

public abstract class WorldBase
{
    public abstract TileEntity GetTileEntity(Vector3i _blockPos);
    public abstract TileEntity GetTileEntity(int _clrIdx, Vector3i _blockPos);
    public abstract BlockValue GetBlock(Vector3i _blockPos);
    public GameManager GetGameManager() => GameManager.Instance;
}

public class World : WorldBase
{
    public List<ChunkCluster> ChunkClusters = new List<ChunkCluster> { new ChunkCluster() };
    internal EntityPlayerLocal primaryPlayer;

    public EntityPlayerLocal GetPrimaryPlayer() => primaryPlayer;
    public override TileEntity GetTileEntity(Vector3i _blockPos) => GetTileEntity(0, _blockPos);
    public override TileEntity GetTileEntity(int _clrIdx, Vector3i _blockPos) => ChunkClusters[_clrIdx].GetChunkFromWorldPos(_blockPos).tileEntities.TryGetValue(_blockPos, out TileEntity te) ? te : null;
    public override BlockValue GetBlock(Vector3i _blockPos) => ChunkClusters[0].GetChunkFromWorldPos(_blockPos).blocks.TryGetValue(_blockPos, out BlockValue bv) ? bv : default;

    // Host action: the local player places a block. Children of a multi-block point to their parent;
    // the tile entity's loot slots come from loot.xml, the block entity from the block's Model.
    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue)
    {
        Block block = _blockValue.Block;
        Vector3i dim = block.multiBlockPos.dim;
        for (int x = 0; x < dim.x; x++)
            for (int y = 0; y < dim.y; y++)
                for (int z = 0; z < dim.z; z++)
                {
                    Vector3i pos = _blockPos + new Vector3i(x, y, z);
                    bool child = x + y + z > 0;
                    ChunkClusters[0].GetChunkFromWorldPos(pos).blocks[pos] = child ? new BlockValue { Block = block, ischild = true, parentx = -x, parenty = -y, parentz = -z } : _blockValue;
                }

        Chunk chunk = ChunkClusters[0].GetChunkFromWorldPos(_blockPos);
        if (block.HasTileEntity)
        {
            var te = new TileEntitySecureLootContainer { chunk = chunk, blockValue = _blockValue, worldPos = _blockPos };
            te.items = Enumerable.Range(0, ModManager.LootSlots(block.Properties.GetString("LootList"))).Select(_ => ItemStack.Empty).ToArray();
            te.SetOwner(PlatformManager.InternalLocalUserIdentifier);
            chunk.tileEntities[_blockPos] = te;
        }

        if (!block.Properties.Contains("Model")) return;
        GameObject model = UnityEngine.Object.Instantiate(DataLoader.LoadAsset<GameObject>(block.Properties.GetString("Model")));
        model.transform.position = new Vector3(_blockPos.x, _blockPos.y, _blockPos.z) - Origin.position;
        var ebcd = new BlockEntityData { transform = model.transform, blockValue = _blockValue };
        chunk.blockEntities[_blockPos] = ebcd;
        block.OnBlockEntityTransformBeforeActivated(this, _blockPos, _blockValue, ebcd);
    }
}

public class PersistentPlayerData
{
    public HashSet<PlatformUserIdentifierAbs> ACL;
}

public class PersistentPlayerList
{
    public Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();
    public PersistentPlayerData GetPlayerData(PlatformUserIdentifierAbs _userIdentifier) => _userIdentifier != null && Players.TryGetValue(_userIdentifier, out PersistentPlayerData d) ? d : null;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;
    public World World;
    readonly PersistentPlayerList persistentPlayers = new PersistentPlayerList();

    public PersistentPlayerList GetPersistentPlayerList() => persistentPlayers;

    // Host action: a new world with its local player, in a new scene.
    public static GameManager StartGame()
    {
        PlayerLoop.Reset();
        IsDedicatedServer = false;
        PlatformManager.InternalLocalUserIdentifier = new UserIdentifierLocal("local");
        Instance = new GameObject("GameManager").AddComponent<GameManager>();
        Instance.World = new World();
        Instance.World.primaryPlayer = new GameObject("Player").AddComponent<EntityPlayerLocal>();
        Instance.World.primaryPlayer.world = Instance.World;
        return Instance;
    }
}

public class Origin : MonoBehaviour
{
    public static Vector3 position;
}
