// Stand-in for the content library plug-in: the loot tables content can be added to.
namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Global is every level where the game's own scrolls drop. The Act_ members are the game's
    /// environments (their names are the game's "Environments/" terms); ChapterN names the same
    /// environments by their order in the game.
    /// </summary>
    public enum LootTableKind
    {
        Global,
        Act_01_Sewers,
        Act_01_Dungeon,
        Act_01_Caves,
        Act_01_Castle,
        Act_01_Shanty,
        Act_02_Forest,
        Act_02_Fortress,
        Act_03_Desert,
        Chapter1 = Act_01_Sewers,
        Chapter2 = Act_01_Dungeon,
        Chapter3 = Act_01_Caves,
        Chapter4 = Act_01_Castle,
        Chapter5 = Act_01_Shanty,
        Chapter6 = Act_02_Forest,
        Chapter7 = Act_02_Fortress,
        Chapter8 = Act_03_Desert,
    }
}
