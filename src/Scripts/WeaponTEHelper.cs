/*
 * Links a displayed rack item object back to the WeaponRackManager whose ItemDictionary holds its
 * stack.
 */
using UnityEngine;


public class WeaponTEHelper : MonoBehaviour
{
    public WeaponRackManager manager;
}
