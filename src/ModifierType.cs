/*
 * The other leveling mod's creature modifier kinds, as its API reports them in
 * GetAllModifiersForCreature (modifier name -> kind).
 */
namespace SyvoNor
{
    internal enum ModifierType { major, minor, boss }
}
