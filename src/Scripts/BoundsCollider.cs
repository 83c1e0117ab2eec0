/*
 * Tracks whether a rack bound is touching another BoundsCollider: contact with one sets
 * BoundEnabled false, and leaving one sets it true again. WeaponCollider treats a bound as
 * blocking only while BoundEnabled is true.
 */
using UnityEngine;


public class BoundsCollider : MonoBehaviour
{
    public bool BoundEnabled;

    private void Awake()
    {
        BoundEnabled = true;
    }

    private void OnCollisionEnter(Collision collision)
    {
        foreach (ContactPoint contact in collision.contacts)
        {
            if (ValidCollision(contact.otherCollider))
            {
                BoundEnabled = false;
            }
        }
    }

    private void OnCollisionStay(Collision collisionInfo)
    {
        foreach (ContactPoint contact in collisionInfo.contacts)
        {
            if (ValidCollision(contact.otherCollider))
            {
                BoundEnabled = false;
            }
        }
    }

    private void OnCollisionExit(Collision other)
    {
        // Exit re-enables the bound even if another bound is still touching. A later
        // OnCollisionStay from that bound clears the flag again.
        if (ValidCollision(other.collider))
        {
            BoundEnabled = true;
        }
    }

    private bool ValidCollision(Collider other)
    {
        if (other.GetComponent<BoundsCollider>() != null)
        {
            return true;
        }
        else
            return false;
    }

}
