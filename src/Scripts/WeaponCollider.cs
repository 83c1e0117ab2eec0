/*
 * Marks a placement preview as valid only after 0.05 seconds pass with no blocking contact. Each
 * enter or stay contact with an enabled BoundsCollider, or with an object named "MeshCollider",
 * records the time and clears valid. Update then restores valid once the delay has passed, and the
 * rack checks valid before placing an item.
 */
using System;
using UnityEngine;


public class WeaponCollider : MonoBehaviour
{
    public bool valid;
    public float lastTime;

    public void Update()
    {
        // wait for the physics to settle
        if(Time.time > lastTime + 0.05f)
        {
            valid = true;
        }
        
    }
    private void OnCollisionEnter(Collision collision)
    {
        foreach (ContactPoint contact in collision.contacts)
        {
            if (ValidCollision(contact.otherCollider))
            {
                lastTime = Time.time;
                valid = false;
                break;
            }
        }
    }

    private void OnCollisionStay(Collision collisionInfo)
    {
        foreach (ContactPoint contact in collisionInfo.contacts)
        {
            if (ValidCollision(contact.otherCollider))
            {
                lastTime = Time.time;
                valid = false;
                break;
            }
        }
    }

    private bool ValidCollision(Collider other)
    {
        // collides with other WeaponCollider and the rack bounds
        BoundsCollider bounds = other.GetComponent<BoundsCollider>();
        if (bounds!= null && bounds.BoundEnabled || other.name.Equals("MeshCollider"))
        {
            return true;
        }
        else
            return false;
    }
}
