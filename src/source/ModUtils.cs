/*
 * Helpers that turn inventory items into display models on a weapon rack and record where and how
 * each one sits. Per-item settings come from the properties of the block named weaponRackItemData,
 * keyed as the item name plus a suffix such as .Offset. Placement and rotation are kept on each
 * ItemValue as the rack_position and rack_orientation metadata strings. InstantiateModel loads an
 * item's mesh, strips first-person parts and colliders, and adds a physics collider that is built
 * once per ItemClass and cloned afterward. EnableModTransforms then replays the item's mod and
 * cosmetic events on that model with the rack seed, which the Harmony prefixes intercept, and
 * adjusts charms.
 */
using Plawius.NonConvexCollider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class ModUtils
{
    /// <summary>
    /// Loaded from the mod's asset bundle in the static initializer, that is, when the class is
    /// first used.
    /// </summary>
    public static Material MaterialValid = DataLoader.LoadAsset<Material>("#@modfolder(Alter_WeaponRacks):Resources/weaponRacks.unity3d?MaterialValid");
    public static Material MaterialInvalid = DataLoader.LoadAsset<Material>("#@modfolder(Alter_WeaponRacks):Resources/weaponRacks.unity3d?MaterialInvalid");
    public static GameObject RackBounds = DataLoader.LoadAsset<GameObject>("#@modfolder(Alter_WeaponRacks):Resources/weaponRacks.unity3d?RackBounds");

    /// <summary>
    /// Looks up the block list on each access, so the weaponRackItemData block must exist before
    /// any helper here that reads properties is called.
    /// </summary>
    public static DynamicProperties Properties
    {
        get { return Block.GetBlockByName("weaponRackItemData").Properties; }
    }

    /// <summary>
    /// Parses rack_position as "x,y" with the invariant culture, the same form SetPosition writes;
    /// for example "0.25,-0.5" gives (0.25, -0.5). Items without the key sit at the origin.
    /// </summary>
    public static Vector2 GetPosition(ItemValue item)
    {
        if (item.HasMetadata("rack_position"))
        {
            string[] position = ((string)item.GetMetadata("rack_position")).Split(',');
            return new Vector2(float.Parse(position[0], CultureInfo.InvariantCulture), float.Parse(position[1], CultureInfo.InvariantCulture));
        }
        return Vector2.zero;
    }

    /// <summary>
    /// Snaps the hit point down to the rack grid, where the cell size is the collider's bounds
    /// divided by the manager's dimensions. Example: bounds 2 wide and 4 columns give 0.5-wide
    /// cells, so a hit x of 1.3 becomes 0.5 * floor(2.6) = 1.0. The rounding is done in world
    /// coordinates.
    /// </summary>
    public static Vector2 GetHitVector(WorldRayHitInfo hitInfo, WeaponRackManager manager)
    {
        float gapWidth = hitInfo.hitCollider.bounds.size.x / manager.dimensions.x;
        float xRounded = gapWidth * Mathf.Floor(hitInfo.hit.pos.x / gapWidth);
        float gapHeight = hitInfo.hitCollider.bounds.size.y / manager.dimensions.y;
        float yRounded = gapHeight * Mathf.Floor(hitInfo.hit.pos.y / gapHeight);
        return new Vector2(xRounded, yRounded);
    }

    public static void SetPosition(ItemValue item, WorldRayHitInfo hitInfo, Transform block, WeaponRackManager manager)
    {
        Vector2 refPoint = GetHitVector(hitInfo, manager);
        // Origin.position is subtracted before InverseTransformPoint, and the hit's own z is kept.
        // Only local x and y are saved, written in the invariant culture so GetPosition can read
        // them back.
        Vector3 localPos = block.InverseTransformPoint(new Vector3(refPoint.x, refPoint.y, hitInfo.hit.pos.z) - Origin.position);
        item.SetMetadata("rack_position", localPos.x.ToString(CultureInfo.InvariantCulture) + "," + localPos.y.ToString(CultureInfo.InvariantCulture), "string");
    }

    /// <summary>
    /// Adds to the stored rotation instead of replacing it, with value counted in quarter turns per
    /// axis: (0,1,0) on a stored "0,90,0" gives "0,180,0". Angles keep growing and are not wrapped.
    /// </summary>
    public static void SetOrientation(ItemValue item, Vector3 value)
    {
        Vector3 orientation = Vector3.zero;
        if (item.HasMetadata("rack_orientation"))
        {
            orientation = StringParsers.ParseVector3(item.GetMetadata("rack_orientation") as string);
        }
        orientation += value * 90;
        item.SetMetadata("rack_orientation", orientation.x.ToString() + "," + orientation.y.ToString() + "," + orientation.z.ToString(), "string");
    }

    public static Vector3 GetOrientation(ItemValue item)
    {
        Vector3 orientation = Vector3.zero;
        if (item.HasMetadata("rack_orientation"))
        {
            orientation = StringParsers.ParseVector3(item.GetMetadata("rack_orientation") as string);
        }
        return orientation;
    }

    /// <summary>
    /// An item can be racked only if weaponRackItemData has a property class named after it.
    /// </summary>
    public static bool CanBePlaced(ItemClass item)
    {
        return Properties.Classes.ContainsKey(item.GetItemName());
    }

    /// <summary>
    /// A missing or empty Offset means no shift.
    /// </summary>
    public static Vector3 GetMeshOffset(ItemClass item)
    {
        string offset = GetProperty(item, "Offset");

        return string.IsNullOrEmpty(offset) ? Vector3.zero : StringParsers.ParseVector3(offset);
    }

    /// <summary>
    /// With no Rotation property the model is turned -90 degrees around Y; a value is read as three
    /// comma-separated Euler angles.
    /// </summary>
    public static Quaternion GetMeshRotation(ItemClass item)
    {
        string rotation = GetProperty(item, "Rotation");

        if (!string.IsNullOrEmpty(rotation))
        {
            string[] rot = rotation.Split(',');
            return Quaternion.Euler(float.Parse(rot[0]), float.Parse(rot[1]), float.Parse(rot[2]));
        }

        return Quaternion.Euler(0, -90, 0);
    }

    /// <summary>
    /// Defaults to 1, which InstantiateModel treats as leaving the scale alone.
    /// </summary>
    public static float GetMeshScale(ItemClass item)
    {
        var scale = GetProperty(item, "Scale");
        return string.IsNullOrEmpty(scale) ? 1f : StringParsers.ParseFloat(scale);
    }

    public static string GetAnimatorOverride(ItemClass item)
    {
        return GetProperty(item, "AnimatorOverride");
    }

    /// <summary>
    /// Looks up "&lt;item name&gt;.&lt;property&gt;" in weaponRackItemData and returns an empty
    /// string rather than null when it is absent, so callers test with IsNullOrEmpty.
    /// </summary>
    public static string GetProperty(ItemClass item, string property)
    {
        if (Properties.Contains(item.GetItemName() + "." + property))
        {
            return Properties.Values[item.GetItemName() + "." + property];
        }

        return "";
    }

    /// <summary>
    /// Must be run with StartCoroutine; it yields once, then waits one second before calling
    /// UpdateGrid.
    /// </summary>
    public static IEnumerator DelayedUpdate(WeaponRackManager manager)
    {
        yield return manager.gameObject.activeInHierarchy;
        yield return new WaitForSeconds(1);
        manager.UpdateGrid();
    }

    public static GameObject InstantiateModel(ItemValue item)
    {
        // A Meshfile override on the item wins over the class mesh; if the asset does not load,
        // null is returned and nothing is created.
        string meshFile = item.GetPropertyOverride("Meshfile", item.ItemClass.MeshFile);
        GameObject prefab = DataLoader.LoadAsset<GameObject>(meshFile);

        if (prefab != null)
        {
            GameObject model = UnityEngine.Object.Instantiate(prefab);

            // Remove ItemFpv
            var fpv = GameUtils.FindDeepChild(model.transform, "ItemFpv");
            // Particle systems are removed only when an ItemFpv child was found.
            if (fpv != null)
            {
                UnityEngine.Object.Destroy(fpv.gameObject);

                // Remove particles (muzzle flash)
                var particles = model.GetComponentsInChildren<ParticleSystem>();
                foreach (var particle in particles)
                {
                    UnityEngine.Object.Destroy(particle);
                }
            }

            // Remove existing colliders
            var colliders = model.GetComponentsInChildren<Collider>();
            foreach (Collider collider in colliders)
            {
                UnityEngine.Object.Destroy(collider);
            }

            // Find a small renderer to borrow for a MeshCollider ( ideally _lod2 )
            var renderers = model.GetComponentsInChildren<Renderer>();
            // Order for choosing the collider source: a renderer named by the class ColliderName
            // property or containing LOD2, else the first renderer of the last LOD level, else the
            // first renderer found.
            bool found = false;
            string name = item.ItemClass.Properties.GetString("ColliderName");
            foreach (Renderer renderer in renderers)
            {
                if ((!string.IsNullOrEmpty(name) && renderer.name == name) || renderer.name.Contains("LOD2"))
                {
                    CreateCollider(renderer, item.ItemClass, model.transform);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                var lodGroup = model.GetComponentInChildren<LODGroup>();
                if (lodGroup != null)
                {
                    CreateCollider(lodGroup.GetLODs()[lodGroup.GetLODs().Length - 1].renderers[0], item.ItemClass, model.transform);
                }
                else
                {
                    CreateCollider(renderers[0], item.ItemClass, model.transform);
                }
            }

            // Scale is uniform; for example Scale 0.8 gives a localScale of (0.8, 0.8, 0.8).
            if (GetMeshScale(item.ItemClass) != 1)
            {
                model.transform.localScale = GetMeshScale(item.ItemClass) * Vector3.one;
            }

            if (!string.IsNullOrEmpty(GetAnimatorOverride(item.ItemClass)))
            {
                RuntimeAnimatorController controller = DataLoader.LoadAsset<RuntimeAnimatorController>(GetAnimatorOverride(item.ItemClass));
                // Setting AnimatorOverride requires an Animator component on the model's root
                // object.
                model.GetComponent<Animator>().runtimeAnimatorController = controller;
            }

            return model;
        }

        return null;
    }

    /// <summary>
    /// Holds one template collider object per ItemClass, and each model gets an instantiated copy
    /// of it; nothing here removes entries.
    /// </summary>
    public static Dictionary<ItemClass, GameObject> colliderDictionary = new Dictionary<ItemClass, GameObject>();

    /// <summary>
    /// On first use for an item, builds the template: a non-convex collider asset named by the
    /// Collider property or found in colliders.unity3d under the item name, otherwise a convex
    /// MeshCollider made from the renderer's mesh. The template gets a non-kinematic Rigidbody with
    /// gravity off and all position and rotation frozen.
    /// </summary>
    public static void CreateCollider(Renderer renderer, ItemClass item, Transform root)
    {
        if (!colliderDictionary.ContainsKey(item))
        {
            var collider = new GameObject("MeshCollider");
            collider.tag = "Untagged";
            collider.layer = LayerMask.NameToLayer("Ignore Raycast");

            // Check if non-convex collider is available
            NonConvexColliderAsset nonConvexCollider;

            if (!string.IsNullOrEmpty(GetProperty(item, "Collider")))
            {
                nonConvexCollider = DataLoader.LoadAsset<NonConvexColliderAsset>(GetProperty(item, "Collider"));
            }
            else
            {
                nonConvexCollider = DataLoader.LoadAsset<NonConvexColliderAsset>("#@modfolder(Alter_WeaponRacks):Resources/colliders.unity3d?" + item.GetItemName());
            }

            if (nonConvexCollider != null)
            {
                NonConvexColliderComponent nonConvex = collider.AddComponent<NonConvexColliderComponent>();
                nonConvex.SetPhysicsCollider(nonConvexCollider);
            }
            else
            {
                Mesh mesh;

                if (renderer is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else
                {
                    mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                }

                // A MeshCollider needs CPU-readable vertex data, so an unreadable mesh is first
                // copied through its GPU buffers.
                if (!mesh.isReadable)
                {
                    mesh = MakeReadableMeshCopy(mesh);
                }

                MeshCollider meshCollider = collider.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = mesh;
                meshCollider.convex = true;
            }

            var rigidbody = collider.AddComponent<Rigidbody>();
            rigidbody.mass = 1f;
            rigidbody.drag = 0f;
            rigidbody.useGravity = false;
            rigidbody.isKinematic = false;
            rigidbody.constraints = RigidbodyConstraints.FreezeAll;

            colliderDictionary.Add(item, collider);
        }

        // Every call attaches a fresh copy of the cached template; it is renamed because
        // Instantiate adds a (Clone) suffix.
        var newColl = UnityEngine.Object.Instantiate(colliderDictionary[item]);
        newColl.name = "MeshCollider";

        // Check if Non-convex (reset transform)
        if (newColl.GetComponent<NonConvexColliderComponent>() != null)
        {
            newColl.transform.parent = root;
            newColl.transform.localPosition = Vector3.zero;
            newColl.transform.localScale = Vector3.one;
            newColl.transform.localRotation = Quaternion.identity;
        }
        else
        {
            newColl.transform.parent = renderer.transform.parent;
            newColl.transform.SetLocalPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
            newColl.transform.localScale = renderer.transform.localScale;
        }

        // Per-item overrides from weaponRackItemData are applied last, so they win over both
        // placements above.
        if (Properties.Contains(item.GetItemName() + ".ColliderRotation"))
        {
            newColl.transform.localRotation = Quaternion.Euler(StringParsers.ParseVector3(Properties.GetString(item.GetItemName() + ".ColliderRotation")));
        }

        if (Properties.Contains(item.GetItemName() + ".ColliderScale"))
        {
            newColl.transform.localScale = Vector3.one * StringParsers.ParseFloat(Properties.GetString(item.GetItemName() + ".ColliderScale"));
        }

        if (Properties.Contains(item.GetItemName() + ".ColliderOffset"))
        {
            newColl.transform.localPosition = StringParsers.ParseVector3(Properties.GetString(item.GetItemName() + ".ColliderOffset"));
        }
    }
    /// <summary>
    /// Only onSelfHeldItemActivated actions that set transforms active or attach prefabs are
    /// replayed. The Harmony prefixes recognise seed 402398 and redirect them to _params.Transform,
    /// and ItemValue is the weapon's own value rather than the mod's.
    /// </summary>
    public static void EnableModTransforms(ItemStack itemStack, GameObject itemObject)
    {
        // the model needs the instatiated mod attachments for so cosmetics and mods like the grip can work
        // fighting the native code here - this was the best way I was able to do it
        foreach (var itemValues in new ItemValue[][] { itemStack.itemValue.Modifications, itemStack.itemValue.CosmeticMods })
        {
            foreach (var itemValue in itemValues)
            {
                if (itemValue != null &&
                    itemValue.ItemClass != null &&
                    itemValue.ItemClass.Effects != null &&
                    itemValue.ItemClass.Effects.EffectGroups != null)
                {
                    foreach (var effectGroup in itemValue.ItemClass.Effects.EffectGroups)
                    {
                        if (effectGroup.TriggeredEffects != null)
                        {
                            foreach (var item in effectGroup.TriggeredEffects)
                            {
                                if (item.EventType == MinEventTypes.onSelfHeldItemActivated &&
                                    (item is MinEventActionSetTransformActive || item is MinEventActionAttachPrefabToHeldItem))
                                {
                                    MinEventParams eventParams = new MinEventParams();
                                    eventParams.Transform = itemObject.transform;
                                    eventParams.Seed = 402398;
                                    eventParams.ItemValue = itemStack.itemValue;
                                    item.Execute(eventParams);
                                }
                            }
                        }
                    }
                }
            }
        }

        // remove laser
        var laser = GameUtils.FindDeepChild(itemObject.transform, "gunlaser");
        // A gunlaser transform whose parent is also named gunlaser is hidden directly; otherwise
        // the child named gunlaser under it is hidden, if there is one.
        if (laser)
        {
            // just disable if there are more than 1
            if (laser.parent.name == "gunlaser")
            {
                laser.gameObject.SetActive(false);
            }
            else
            {
                laser = laser.Find("gunlaser");
                if (laser)
                {
                    laser.gameObject.SetActive(false);
                }
            }
        }

        WeaponCharmsOverride(itemStack.itemValue, itemObject.transform);
    }

    /// <summary>
    /// Adds a Jiggle to CharmHinge only once, so repeated calls keep the first one's settings. The
    /// Charm properties then move, turn or scale the hinge's parent; for example CharmScale 0.5
    /// halves it on every axis.
    /// </summary>
    public static void WeaponCharmsOverride(ItemValue itemValue, Transform model)
    {
        var charmHinge = GameUtils.FindDeepChild(model, "CharmHinge");
        if (charmHinge)
        {
            if (charmHinge.GetComponent<Assets.DuckType.Jiggle.Jiggle>() == null)
            {
                Assets.DuckType.Jiggle.Jiggle sway = charmHinge.gameObject.AddComponent<Assets.DuckType.Jiggle.Jiggle>();
                sway.Gravity = 4f;
                sway.CenterOfMass = new Vector3(-0.68f, -1f, 0f);
                sway.AngleLimit = 35f;
                sway.UseAngleLimit = true;
            }

            string charmOffset = itemValue.GetPropertyOverride("CharmOffset", "");
            string charmRotation = itemValue.GetPropertyOverride("CharmRotation", "");
            string charmScale = itemValue.GetPropertyOverride("CharmScale", "");
            string charmParent = itemValue.GetPropertyOverride("CharmParent", "");

            if (!string.IsNullOrEmpty(charmParent))
            {
                // The parent is changed before the offset is set, so the offset is local to the
                // new parent.
                charmHinge.parent.SetParent(GameUtils.FindDeepChild(model, charmParent));
            }

            if (!string.IsNullOrEmpty(charmOffset))
            {
                charmHinge.parent.localPosition = StringParsers.ParseVector3(charmOffset);
            }

            if (!string.IsNullOrEmpty(charmRotation))
            {
                charmHinge.parent.localRotation = Quaternion.Euler(StringParsers.ParseVector3(charmRotation));
            }

            if (!string.IsNullOrEmpty(charmScale))
            {
                charmHinge.parent.localScale = StringParsers.ParseFloat(charmScale) * Vector3.one;
            }
        }
    }
    /// <summary>
    /// Copies vertex stream 0 and the index buffer as raw bytes into a new mesh with the same
    /// layout and index format, releasing each GPU buffer after reading it. Sub-mesh ranges are
    /// rebuilt back to back: index counts of 30 and 12 give ranges starting at 0 and 30.
    /// </summary>
    public static Mesh MakeReadableMeshCopy(Mesh nonReadableMesh)
    {
        Mesh meshCopy = new Mesh();
        meshCopy.indexFormat = nonReadableMesh.indexFormat;
        GraphicsBuffer verticesBuffer = nonReadableMesh.GetVertexBuffer(0);
        int totalSize = verticesBuffer.stride * verticesBuffer.count;
        byte[] data = new byte[totalSize];
        verticesBuffer.GetData(data);
        meshCopy.SetVertexBufferParams(nonReadableMesh.vertexCount, nonReadableMesh.GetVertexAttributes());
        meshCopy.SetVertexBufferData(data, 0, 0, totalSize);
        verticesBuffer.Release();
        meshCopy.subMeshCount = nonReadableMesh.subMeshCount;
        GraphicsBuffer indexesBuffer = nonReadableMesh.GetIndexBuffer();
        int indexesBufferSize = indexesBuffer.stride * indexesBuffer.count;
        byte[] indexesBufferData = new byte[indexesBufferSize];
        indexesBuffer.GetData(indexesBufferData);
        meshCopy.SetIndexBufferParams(indexesBuffer.count, nonReadableMesh.indexFormat);
        meshCopy.SetIndexBufferData(indexesBufferData, 0, 0, indexesBufferSize);
        indexesBuffer.Release();
        uint indexStart = 0;
        for (int i = 0; i < meshCopy.subMeshCount; i++)
        {
            uint indexCount = nonReadableMesh.GetIndexCount(i);
            meshCopy.SetSubMesh(i, new UnityEngine.Rendering.SubMeshDescriptor((int)indexStart, (int)indexCount));
            indexStart += indexCount;
        }
        // Normals are recomputed, replacing those carried over in the copied vertex data.
        meshCopy.RecalculateNormals();
        meshCopy.RecalculateBounds();
        return meshCopy;
    }
}
