// Plain stand-in for the game's own classes (global namespace, not rebuilt): only what this project calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
}
public class Humanoid : Character { }
public class Player : Humanoid { }
public class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b) => false;
}
public class CharacterDrop : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class FejdStartup : MonoBehaviour { }
public class Game : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public struct DamageModifiers { }
    public struct DamageTypes { }
}
public class Inventory { }
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { }
    }
}
public class LevelEffects : MonoBehaviour { }
public class ObjectDB : MonoBehaviour { }
public class Piece : MonoBehaviour
{
    public class Requirement { }
}
public class Projectile : MonoBehaviour { }
public class RandEventSystem : MonoBehaviour { }
public class RandomEvent { }
public class SpawnSystem : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class ZDO { }
public struct ZDOID { }
public class ZNetScene : MonoBehaviour { }
public class ZRoutedRpc { }
