// Stand-in for 7 Days to Die's items, players and item-mod events (not the game).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class TagGroup
{
    public class Global { }
}

public struct FastTags<TTagGroup>
{
    internal HashSet<string> tags;
    public static FastTags<TTagGroup> Parse(string _str) => new FastTags<TTagGroup> { tags = new HashSet<string>(_str.Split(',').Select(t => t.Trim())) };
}

public class MinEffectGroup
{
    public List<MinEventActionBase> TriggeredEffects = new List<MinEventActionBase>();
}

public class MinEffectController
{
    public List<MinEffectGroup> EffectGroups = new List<MinEffectGroup>();
}

public class ItemClass
{
    public string Name;
    public string MeshFile = "";
    public DynamicProperties Properties = new DynamicProperties();
    public MinEffectController Effects;
    public FastTags<TagGroup.Global> ItemTags;

    public string GetItemName() => Name;
    public string GetLocalizedItemName() => Localization.Get(Name);
    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) => ItemTags.tags != null && _tags.tags != null && ItemTags.tags.Overlaps(_tags.tags);
}

public class ItemValue
{
    public ItemClass ItemClass;
    public ItemValue[] Modifications = new ItemValue[0];
    public ItemValue[] CosmeticMods = new ItemValue[0];
    Dictionary<string, object> Metadata = new Dictionary<string, object>();

    public ItemValue(ItemClass _itemClass = null) => ItemClass = _itemClass;

    public bool HasMetadata(string key) => Metadata.ContainsKey(key);
    public object GetMetadata(string key) => Metadata.TryGetValue(key, out object v) ? v : null;
    public void SetMetadata(string key, object value, string typeTag) => Metadata[key] = value;

    // a property that an installed mod or cosmetic overrides, else the original value
    public string GetPropertyOverride(string _propertyName, string _originalValue)
    {
        foreach (ItemValue mod in Modifications.Concat(CosmeticMods))
            if (mod?.ItemClass != null && mod.ItemClass.Properties.Values.TryGetValue(_propertyName, out string value))
                return value;
        return _originalValue;
    }

    public ItemValue Clone()
    {
        var copy = (ItemValue)MemberwiseClone();
        copy.Metadata = new Dictionary<string, object>(Metadata);
        copy.Modifications = (ItemValue[])Modifications.Clone();
        copy.CosmeticMods = (ItemValue[])CosmeticMods.Clone();
        return copy;
    }
}

public class ItemStack
{
    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue _itemValue, int _count) { itemValue = _itemValue; count = _count; }
    public static ItemStack Empty => new ItemStack(new ItemValue(), 0);
    public ItemStack Clone() => new ItemStack(itemValue.Clone(), count);
    public bool IsEmpty() => count < 1 || itemValue.ItemClass == null;

    public void Clear()
    {
        itemValue = new ItemValue();
        count = 0;
    }
}

public class Inventory
{
    readonly ItemStack[] slots = Enumerable.Range(0, 10).Select(_ => ItemStack.Empty).ToArray();
    readonly ItemValue bareHand = new ItemValue(new ItemClass { Name = "meleeHandPlayer" });
    public int holdingItemIdx;

    public ItemStack holdingItemStack => slots[holdingItemIdx];
    public ItemValue holdingItemItemValue => holdingItemStack.IsEmpty() ? bareHand : holdingItemStack.itemValue;
    public ItemClass holdingItem => holdingItemItemValue.ItemClass;
    public ItemValue GetBareHandItemValue() => bareHand;
    public ItemStack GetItem(int _idx) => slots[_idx];
    public void SetItem(int _idx, ItemStack _itemStack) => slots[_idx] = _itemStack;

    public void DecHoldingItem(int _count)
    {
        holdingItemStack.count -= _count;
        if (holdingItemStack.count < 1) slots[holdingItemIdx] = ItemStack.Empty;
    }
}

public class XUiM_PlayerInventory
{
    readonly Inventory toolbelt;
    public readonly List<ItemStack> backpack = new List<ItemStack>();
    public XUiM_PlayerInventory(Inventory _toolbelt) => toolbelt = _toolbelt;

    public bool AddItemToPreferredToolbeltSlot(ItemStack _itemStack, int _slot)
    {
        if (!toolbelt.GetItem(_slot).IsEmpty()) return false;
        toolbelt.SetItem(_slot, _itemStack.Clone());
        return true;
    }

    public bool AddItem(ItemStack _itemStack)
    {
        backpack.Add(_itemStack.Clone());
        return true;
    }
}

public class XUi
{
    public XUiM_PlayerInventory PlayerInventory;
}

public class LocalPlayerUI
{
    public XUi xui;
}

public class PlayerAction
{
    public readonly string Name;
    public PlayerAction(string name) => Name = name;
}

public class PlayerActionsPermanent
{
    public PlayerAction Activate = new PlayerAction("permanent:Activate");
}

public class PlayerActionsLocal
{
    public PlayerAction Activate = new PlayerAction("local:Activate");
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public static class XUiUtils
{
    public static string GetBindingXuiMarkupString(PlayerAction _action) => "[action:" + _action.Name + "]";
}

public struct HitInfoDetails
{
    public Vector3 pos;
    public float distanceSq;
}

public class WorldRayHitInfo
{
    public bool bHitValid;
    public Collider hitCollider;
    public HitInfoDetails hit;
}

public class EntityAlive : MonoBehaviour
{
    public World world;
    public Vector3 position;
    public Transform RootTransform => transform;
}

public class EntityPlayerLocal : EntityAlive
{
    public Inventory inventory = new Inventory();
    public WorldRayHitInfo HitInfo = new WorldRayHitInfo();
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public LocalPlayerUI PlayerUI;

    public EntityPlayerLocal() => PlayerUI = new LocalPlayerUI { xui = new XUi { PlayerInventory = new XUiM_PlayerInventory(inventory) } };

    public void PlayOneShot(string clipName, bool sound_in_head, bool serverSignalOnly, bool isUnique) => Audio.Manager.Played.Add(clipName);

    // Host action: what the game's raycast from the player's eyes fills in when it hits a collider at a point (null: nothing)
    public void AimAt(Collider collider, Vector3 point)
    {
        Vector3 worldPoint = point + Origin.position;
        HitInfo = new WorldRayHitInfo
        {
            bHitValid = collider != null,
            hitCollider = collider,
            hit = new HitInfoDetails { pos = worldPoint, distanceSq = (worldPoint - position).sqrMagnitude }
        };
    }
}

public enum MinEventTypes { onSelfPrimaryActionStart, onSelfHeldItemActivated }

public class MinEventParams
{
    public int Seed;
    public Transform Transform;
    public EntityAlive Self;
    public ItemValue ItemValue;
}

public abstract class MinEventActionBase
{
    public MinEventTypes EventType;
    public abstract void Execute(MinEventParams _params);
}

// The game acts on the model of the item that Self holds.
public class MinEventActionSetTransformActive : MinEventActionBase
{
    public string transformPath = "";
    public bool isActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Execute(MinEventParams _params)
    {
        Transform t = _params.Self == null ? null : GameUtils.FindDeepChild(_params.Self.RootTransform, transformPath);
        if (t != null) t.gameObject.SetActive(isActive);
    }
}

public class MinEventActionAttachPrefabToHeldItem : MinEventActionBase
{
    public string parent_transform = "", itemPropertyName = "";
    public GameObject goToInstantiate;
    public Vector3 local_offset, local_rotation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Execute(MinEventParams _params)
    {
        if (_params.Self == null || goToInstantiate == null) return;
        Transform t = UnityEngine.Object.Instantiate(goToInstantiate).transform;
        t.parent = _params.Self.RootTransform;
        t.localPosition = local_offset;
    }
}

public class UpdateLight : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTintColor(Renderer _r, Color _color)
    {
        foreach (Material m in _r.materials) m.SetColor("TintColor", _color);
    }
}

public class UpdateLightOnAllMaterials : UpdateLight
{
    public void SetTintColorForItem(Vector3 _color)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
            SetTintColor(r, new Color(_color.x, _color.y, _color.z, 1));
    }
}
