/*
 * Holds a fixed table of example spell programs, each written as spell keys joined by " > " and
 * paired with an English and a Chinese description of what that program does. Every key used in
 * these programs also appears in SpellOrder's key list. Callers pick a row by its position in All,
 * and Describe turns that position into the description for the current language. The table is
 * built once when the class is first used, and nothing in this class changes it afterwards.
 */
namespace UnholyRites.Spells;

/// <summary>
/// The catalog's own example programs, each with its description in both
/// languages. Adding an example becomes a row here.
/// </summary>
public static class SpellPresets
{
    /// <summary>
    /// Rows are looked up by position, so their order is what Describe's index refers to. Program
    /// text alone does not identify a row: "fireball" is the program of both the first row and the
    /// last row of the poison group, each with a different description. The blank lines split the
    /// table into four groups: plain modifiers, calling down and triggered spells, poison, and the
    /// beam. There are 43 rows, so the valid indices run from 0 to 42.
    /// </summary>
    public static readonly Preset[] All =
    {
        new Preset { Program="fireball",                            English="one fireball, the baseline",                                          Chinese="单发火球，基准" },
        new Preset { Program="fireball > split",                    English="split: two fireballs, fanned apart so they are countable",            Chinese="分裂：两颗火球，会岔开以便数清" },
        new Preset { Program="fireball > empower > frostbolt",      English="empower catches only the fireball before it",                         Chinese="强化只吃到它前面的火球，冰弹不受影响" },
        new Preset { Program="fireball > frostbolt > empower",      English="same three spells, moved: now both are strengthened",                 Chinese="同样三个法术换位置：两个都被强化了" },
        new Preset { Program="fireball > split > frostbolt",        English="split before the second spell: two fire, one frost",                 Chinese="分裂在第二个法术之前：两火一冰" },
        new Preset { Program="fireball > frostbolt > split",        English="split after it: two fire, two frost",                                 Chinese="分裂在它之后：两火两冰" },
        new Preset { Program="empower > split > fireball",          English="modifiers first: they catch nothing, so only a plain fireball",       Chinese="修饰放最前面：前面没东西可作用，只剩一颗普通火球" },
        new Preset { Program="frostbolt > split > split",           English="four bolts of cold at once. Against something healthy that is a heavy slow; against something already dying it shatters. Fire on a frozen target melts the ice into water", Chinese="四发寒冰同时命中。打健康的敌人是大幅减速，打已经濒死的敌人则直接碎裂。之后再用火打被冻住的目标，冰会融成水" },
        new Preset { Program="sigil",                               English="placed: a sigil draws itself where you aim and stays there",         Chinese="钉在原地：法阵在你瞄准的地面上自己画出来，并停留一段时间" },

        new Preset { Program="fireball > skyfall",                              English="the same fireball, called down onto the point you aim at",            Chinese="还是那颗火球，改成砸向你指定的地点" },
        new Preset { Program="meteor > skyfall",                                English="a meteor called down from above",                                     Chinese="陨石从天而降" },
        new Preset { Program="frostbolt > skyfall > split",                     English="frostbolt falls too, then splits",                                    Chinese="冰弹一样能天降，再分裂成两发" },
        new Preset { Program="fireball > split > split > skyfall",              English="four fireballs called down, spread around the aimed point",           Chinese="四颗火球散开砸在指定点周围" },
        new Preset { Program="meteor > skyfall > ritual",                       English="a full ritual: a long chant while the sigil forms, then one empowered strike", Chinese="完整仪式：长咏唱时法阵逐渐成形，然后落下一发强化天降" },
        new Preset { Program="ritual > meteor > skyfall",                       English="ritual first: identical chant length, but it empowers nothing",        Chinese="仪式放最前面：咏唱一样长，却什么都没强化到，白等" },
        new Preset { Program="fireball > onhit > fireball > split",             English="the fireball hits, and two more burst out of it and keep going the way it was flying", Chinese="火球命中后，从命中点再冒出两颗，沿原来的方向继续飞" },
        new Preset { Program="fireball > onhit > sigil",                        English="delivery and effect come apart: the fireball carries the sigil there, and the sigil appears where it hit, no ground aiming needed", Chinese="投送与效果分离：火球把法阵带过去，法阵画在命中的地方，不需要瞄准地面" },
        new Preset { Program="fireball > onmiss > meteor > skyfall",            English="betting on a miss: nothing extra if it hits something living, a meteor where it stops if it doesn't (a wall counts as a miss)", Chinese="赌落空：命中生物就没有额外效果，没命中生物就在停下处落一颗陨石（打在墙上算落空）" },
        new Preset { Program="meteor > skyfall > onhit > sigil",                English="anything called down always lands, so the sigil it carries is never wasted", Chinese="天降的东西必定落地，所以它携带的法阵从不浪费" },
        new Preset { Program="sigil > onhit > frostbolt > split > split > skyfall", English="a trap: the first enemy to stand in the sigil has four bolts of cold called down on its head", Chinese="陷阱：第一个站进法阵的敌人，头顶落下四发寒冰" },
        new Preset { Program="sigil > pulse > pulse > pulse > onhit > fireball > skyfall", English="pulse lets the sigil do it again: up to four fireballs, each on whoever is standing in it at the time, each paid for in advance", Chinese="脉动让法阵可以再来一次：最多四颗火球，每颗砸在当时站在阵里的敌人头上，每一颗都预先付费" },
        new Preset { Program="venom > split > split > skyfall > next > fireball", English="two presses: the first calls four flasks down, the second throws the fire that detonates what they left. Reload to start from the first again", Chinese="按两下：第一下砸下四个毒液瓶，第二下扔出引爆它们的火球。按装填键回到第一下" },
        new Preset { Program="fireball > pierce > onhit > sigil",               English="lined up, three bodies each get a sigil: the fireball goes through the first two, weaker each time, and leaves a sigil under every one it struck", Chinese="排成一线时三个人脚下各留一个法阵：火球穿过前两个，一次比一次弱，命中的每个人脚下都画一个" },
        new Preset { Program="fireball > onhit > frostbolt > split > split > skyfall > else > venom > skyfall", English="both outcomes on one fireball: strike something and four bolts of cold fall on it; miss and a flask falls where it stopped. Only one can happen, so only the dearer is paid for", Chinese="一颗火球带两种结局：打中，四发寒冰砸在它头上；落空，就在停下的地方落一瓶毒。两支只会发生一支，所以只按较贵的那支付费" },
        new Preset { Program="fireball > onhit > meteor > onmiss > sigil",      English="nesting: the fireball carries a meteor for a hit, and that meteor carries a sigil for when it misses", Chinese="嵌套：火球命中生物才放陨石，那颗陨石又带着一个落空才画的法阵" },
        new Preset { Program="sigil > raise",                                   English="kill a few things first: the sigil raises what is lying in it, and how many is up to the fight before it, not to the program", Chinese="先杀几个再放：法阵会把躺在里面的尸体起出来，起几具取决于之前那场仗，而不是取决于程序" },
        new Preset { Program="sigil > raise > ritual",                          English="the chant, stood through, widens the sigil, so it raises the dead from further out; it costs no more, so they stand no longer", Chinese="站着念完的咏唱让法阵更大，能从更远处起尸；不多花法力，亡灵也就不会站得更久" },
        new Preset { Program="sigil > raise > grave_goods",                     English="throw whatever you can spare into the sigil first: the goods are consumed and split between however many rise, so one corpse and a full bag makes a champion", Chinese="先把用不上的东西丢进法阵：物品会被消耗，价值按起身的具数均分，一具尸体加一整包货，出来的就是一个精锐" },
        new Preset { Program="sigil > grave_goods",                             English="grave goods with nothing being raised: it catches nothing and costs exactly a plain sigil, and no item on the floor is touched", Chinese="没有招魂的陪葬：什么都没抓到，花费和一个普通法阵一样，地上的东西一件不动" },
        new Preset { Program="fireball > raise",                                English="raise needs a dark sigil on the ground; a fireball is neither, so it catches nothing and costs the same as a plain fireball", Chinese="招魂要的是一个停在地上的暗属性法阵，火球两样都不是，所以什么都没抓到，花费和一颗普通火球一样" },
        new Preset { Program="fireball > onmiss > sigil > raise",               English="shoot into the corpses: the fireball stops without hitting anything living, which counts as a miss, so the sigil lands among the dead", Chinese="朝尸堆打：火球没命中生物就停下，算落空，法阵就落在尸体中间" },
        new Preset { Program="sigil > raise > skyfall",                         English="the same rite called down onto a point instead. It waits out the fall before it raises, so the sigil finishes drawing exactly as it lands", Chinese="同一场仪式，改成砸向指定地点。它会等落地之后才起尸，法阵正好在落地那一刻画完" },
        new Preset { Program="meteor > skyfall > sigil > ritual",               English="placement decides what each modifier catches: skyfall takes only the meteor, the sigil stays on the ground, the chant strengthens both", Chinese="位置决定每个修饰抓到谁：天降只抓陨石，法阵留在地上，咏唱两个都强化" },

        new Preset { Program="venom",                                           English="one flask: nearly as much poison as an enemy can hold on what it hits, and pools of it where it breaks", Chinese="单个毒液瓶：命中的敌人差不多被灌满毒，碎开的地方留下毒液水洼" },
        new Preset { Program="venom > split > split",                           English="four flasks fanned apart. One already nearly fills a target, so the other three are for whatever stands beside it: poison is spread wide, then collected by fire", Chinese="四个毒液瓶岔开扔。一瓶就差不多灌满一个目标，另外三瓶是给它旁边的：毒要铺开，再用火来收" },
        new Preset { Program="venom > split > split > skyfall",                 English="four flasks called down around a point, which is area denial rather than a shot", Chinese="四个毒液瓶散开砸在一个点周围，是堵路而不是攻击" },
        new Preset { Program="venom > onhit > fireball",                        English="poison, then fire, in that order: the fireball is carried by the flask, so it can only arrive after the poison, and one flask is enough to detonate", Chinese="先毒后火，顺序有保证：火球由毒液瓶携带，只可能在上毒之后到，一瓶的毒就够引爆" },
        new Preset { Program="fireball",                                        English="one fireball, thrown at poison somebody else left: pools burn where they lie, and a target poisoned past two thirds of what it can hold detonates", Chinese="单发火球，扔向别处留下的毒：地上的水洼就地烧起来，中毒超过上限三分之二的目标会被引爆" },

        new Preset { Program="lightning",                                       English="hold it and sweep: a beam that stays where you point it and drains while it is open, whether or not it is on anything", Chinese="按住不放来回扫：光束一直指向你瞄的地方，开着就耗法力，打没打到都一样" },
        new Preset { Program="lightning > empower",                             English="the same beam, harder and dearer per second; empower works on a beam exactly as on anything else", Chinese="同一道光束，每秒更疼也更贵，强化对光束的作用和对别的东西完全一样" },
        new Preset { Program="lightning > split",                               English="two beams fanned apart, each able to hit a different target", Chinese="两道光束岔开，可以各打一个目标" },
        new Preset { Program="lightning > split > split > skyfall",             English="four beams called down, standing spread around the aimed point and moving with it", Chinese="四道光束从天上落下，散开立在指定点周围，跟着准星一起移动" },
        new Preset { Program="lightning > skyfall",                             English="called down: the beam comes out of the sky onto the point you aim at and stays there while you hold it", Chinese="天降：光束从天上落到你指定的点上，按住不放就一直打在那儿" },
    };

    /// <summary>One example: its program and its description in both languages.</summary>
    public struct Preset { public string Program, English, Chinese; }

    /// <summary>
    /// Returns the description of the row at the given position, in whichever language SpellText
    /// currently reports. The program text is not part of the result, so a caller that shows both
    /// reads All[index].Program separately. For example, Describe(1) returns "split: two fireballs,
    /// fanned apart so they are countable" when English is active.
    /// </summary>
    public static string Describe(int index)
    {
        // Any position outside the table yields an empty string rather than an exception. With 43
        // rows, Describe(-1) and Describe(43) both return empty, while Describe(42) returns the
        // last beam row. A caller cannot tell an out-of-range index from a row whose description
        // happens to be empty.
        if (index < 0 || index >= All.Length) return string.Empty;
        // The language is read on every call and not cached, so a language switch shows up on the
        // next call without rebuilding the table. Only the two stored strings are consulted, with
        // no fallback between them. A row therefore needs both fields filled, and every row shown
        // has both.
        return SpellText.IsChinese ? All[index].Chinese : All[index].English;
    }
}
