// Plain stand-in for a game class that only the Jotunn replacement uses (src never calls it): the cooking
// station and its conversions. Kept apart from Game.cs so the game stand-in's author stays in charge there.
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    [System.Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
