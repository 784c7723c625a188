// Stand-in for DunGen, the dungeon generator the game builds its interiors with: only the flow asset and
// the generator that holds the flow of the current interior. Not DunGen's own code.
namespace DunGen
{
    public class DungeonFlow : UnityEngine.ScriptableObject
    {
        /// <summary>
        /// How many rooms the main path of the interior has.
        /// </summary>
        public IntRange Length;
    }

    public class IntRange
    {
        public int Min;
        public int Max;
    }

    public class RuntimeDungeon
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        public DungeonFlow DungeonFlow;
    }
}
