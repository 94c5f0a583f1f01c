/*
 * Holds the player-facing text for the rites: item names and descriptions, spell names and
 * descriptions, staff text, damage labels and short messages. Each text is an Entry with English,
 * Simplified Chinese and Traditional Chinese strings, and Entry.In picks one of them from a
 * SpellLanguage. The item builders match an item key by exact string comparison and use a default
 * item when nothing matches. Spell ids resolve through SpellNames, and a missed lookup shows the
 * raw id in all three languages. Every field is static and set by its own initialiser, so callers
 * need no particular order of calls.
 */
using System.Collections.Generic;
using UnholyRites.Spells;

namespace UnholyRites.Localization
{
    /// <summary>
    /// Static holder with no instance state: every member is a constant, a static readonly field or
    /// a static method that builds new structs on each call, so returned values never alias one
    /// another.
    /// </summary>
    internal static class SpellTerms
    {
        /// <summary>
        /// Key prefixes, declared here but never combined with an id inside this class.
        /// </summary>
        internal const string ItemPrefix = "Items/";
        internal const string EnchantmentPrefix = "EnchantmentDefinitions/";

        /// <summary>
        /// Message term keys. Each one ends in the same name as a message Entry further down
        /// (VialRefused, RitualBroken, ManaShort, BloodShort, StaffEmpty, AllLeftOut,
        /// ChantReleased, BloodSpent), so a term and its text can be matched by that shared name.
        /// Renaming one side without the other breaks that pairing.
        /// </summary>
        internal const string VialRefusedTerm = "UnholyRites/VialRefused";
        internal const string RitualBrokenTerm = "UnholyRites/RitualBroken";
        internal const string ManaShortTerm = "UnholyRites/ManaShort";
        internal const string BloodShortTerm = "UnholyRites/BloodShort";
        internal const string StaffEmptyTerm = "UnholyRites/StaffEmpty";
        internal const string AllLeftOutTerm = "UnholyRites/AllLeftOut";
        internal const string ChantReleasedTerm = "UnholyRites/ChantReleased";
        internal const string BloodSpentTerm = "UnholyRites/BloodSpent";

        /// <summary>
        /// Name and description for one item, each in three languages. Its fields are readonly, so
        /// a value can only be set through the constructor.
        /// </summary>
        internal readonly struct ItemText
        {
            /// <summary>
            /// Title shown for the item.
            /// </summary>
            internal readonly Entry Name;
            /// <summary>
            /// Longer body text for the item.
            /// </summary>
            internal readonly Entry Description;
            internal ItemText(Entry name, Entry description) { Name = name; Description = description; }
        }

        /// <summary>
        /// Builds a new pair on every call from fixed literals. The 25 m range and 20 second
        /// lifetime appear only inside the strings. Changing the stake's behaviour therefore means
        /// editing all three language variants here by hand.
        /// </summary>
        internal static ItemText StakeText()
        {
            return new ItemText(
                new Entry("Sigil Stake", "法阵钉", "法陣釘"),
                new Entry(
                    "Throw it to plant it where you aim, up to 25 m away; your next spell aimed at the ground towards it lands on the stake, even out of sight. It falls after 20 seconds or if you go too far away.",
                    "扔出后插在准星处（最远 25 米），下一次朝它方向、指向地面施放的法术会落在钉子上，看不见也行。20 秒后或走得太远时，钉子会倒下。",
                    "扔出後插在準心處（最遠 25 公尺），下一次朝它方向、指向地面施放的法術會落在釘子上，看不見也行。20 秒後或走得太遠時，釘子會倒下。"));
        }

        /// <summary>
        /// Builds vial text around a spell's display name. For example, "fireball" resolves to the
        /// Fireball entry and gives "Sealed Vial: Fireball", while an id missing from SpellNames,
        /// such as "foo", gives "Sealed Vial: foo" in every language. A null spell makes
        /// Dictionary.TryGetValue throw ArgumentNullException before any text is built.
        /// </summary>
        internal static ItemText VialText(string spell)
        {
            // The fallback repeats the id for all three languages so that an unknown spell still
            // shows a readable name. PageName and PageDescription use the same fallback.
            var name = SpellNames.TryGetValue(spell, out var found) ? found : new Entry(spell, spell, spell);
            // Pulls each language out once, because every name is used twice: once in the title
            // and once in the description.
            var english = name.English;
            var chinese = name.Chinese;
            var traditional = name.Traditional;
            return new ItemText(
                new Entry("Sealed Vial: " + english, "封瓶：" + chinese, "封瓶：" + traditional),
                new Entry(
                    "Throw it to cast " + english + " where it lands, with no modifiers and no mana. " +
                        "If you carry several kinds, only the one that comes first can be thrown.",
                    "扔出后在落点施放一次" + chinese + "，不带修饰，不耗法力。带着多种封瓶时，只能扔出排在最前面的那种。",
                    "扔出後在落點施放一次" + traditional + "，不帶修飾，不耗法力。帶著多種封瓶時，只能扔出排在最前面的那種。"));
        }

        /// <summary>
        /// Fixed text. The 1 health, the 4 seconds and the ordering against a carried defibrillator
        /// are written only into the strings, so they must be kept in step with the gameplay by
        /// hand.
        /// </summary>
        internal static ItemText BeadsText()
        {
            return new ItemText(
                new Entry("Martyr's Beads", "殉道念珠", "殉道念珠"),
                new Entry(
                    "A killing blow leaves you at 1 health instead, clear of burning, poison and bleeding, with " +
                        "4 seconds in which nothing can hurt you, and the staff in your hand casts its spells once around you, " +
                        "free and harmless to you (a beam is not cast). The beads are used up; an Instant Defibrillator you " +
                        "carry goes first.",
                    "受到致命一击时改为保留 1 点生命值，清除燃烧、猛毒和流血，4 秒内不受伤害，手中法杖免费在你身边施放一次（不伤自己，光束不会施放）。念珠随即消耗；同时带着即刻除颤仪时，除颤仪先生效。",
                    "受到致命一擊時改為保留 1 點 HP，清除燃燒、中毒和流血，4 秒內不受傷害，手中法杖免費在你身邊施放一次（不傷自己，光束不會施放）。念珠隨即消耗；同時帶著瞬間心臟除顫器時，除顫器先生效。"));
        }

        /// <summary>
        /// Fixed text. Its numbers (2 mana per health, 30 per second, three times maximum mana per
        /// floor) exist only in these literals.
        /// </summary>
        internal static ItemText RobeText()
        {
            return new ItemText(
                new Entry("Penitent Robe", "苦修衣", "苦修衣"),
                new Entry(
                    "It protects nothing. Each point of health an enemy takes from you gives the staff in your hand 2 mana, " +
                        "up to 30 mana per second and three times the staff's maximum mana per floor.",
                    "毫无防护。敌人每打掉你 1 点生命值，手中法杖回 2 点法力；每秒最多回 30 点，每层合计不超过法力上限的三倍。",
                    "毫無防護。敵人每打掉你 1 點 HP，手中法杖回 2 點法力；每秒最多回 30 點，每層合計不超過法力上限的三倍。"));
        }

        /// <summary>
        /// Picks the chamber text by comparing the full key with ==, which is ordinal and
        /// case-sensitive. The cell, reap and breech keys each return their own text. Any other
        /// string, including null (which == handles without throwing), falls through to the Still
        /// Chamber.
        /// </summary>
        internal static ItemText ChamberTextFor(string key)
        {
            // Each match returns at once, so the order of these checks matters only if two of them
            // were ever given the same key.
            if (key == "branedor.sulfur.unholy_rites:chamber_cell")
            {
                return new ItemText(
                    new Entry("Cell Chamber", "电池仓", "電池艙"),
                    new Entry(
                        "A staff attachment. The staff no longer regains mana over time, and when a cast is short of mana, energy " +
                            "cells from your pack make up the rest. Once fitted, it can't be taken off.",
                        "法杖附件。法杖不再随时间回复法力；施法法力不够时，消耗背包里的能量电池补足。装上拆不下来。",
                        "法杖配件。法杖不再隨時間回復法力；施法法力不夠時，消耗背包裡的能量電池補足。裝上就拆不下來。"));
            }
            if (key == "branedor.sulfur.unholy_rites:chamber_reap")
            {
                return new ItemText(
                    new Entry("Reaping Chamber", "收割仓", "收割艙"),
                    new Entry(
                        "A staff attachment. The staff no longer regains mana over time; an enemy killed directly by your spell gives " +
                            "back half its maximum health as mana, up to half the staff's maximum mana. Once fitted, it can't be taken off.",
                        "法杖附件。法杖不再随时间回复法力；被你的法术直接打死的敌人，按其生命值上限的一半返还法力，每次最多返还法力上限的一半。装上拆不下来。",
                        "法杖配件。法杖不再隨時間回復法力；被你的法術直接打死的敵人，按其 HP 上限的一半返還法力，每次最多返還法力上限的一半。裝上就拆不下來。"));
            }
            if (key == "branedor.sulfur.unholy_rites:chamber_breech")
            {
                return new ItemText(
                    new Entry("Breech Chamber", "装填仓", "裝填艙"),
                    new Entry(
                        "A staff attachment. The staff no longer regains mana over time; ammo your guns take from your pack when they reload is turned into mana by its price. Once fitted, it can't be taken off.",
                        "法杖附件。法杖不再随时间回复法力；你的枪装填时从背包取用的子弹，按价格转化为法力。装上拆不下来。",
                        "法杖配件。法杖不再隨時間回復法力；你的槍裝填時從背包取用的彈藥，按價格轉化為法力。裝上就拆不下來。"));
            }
            // Default branch. Adding a chamber means adding a check above this one; otherwise the
            // new key silently shows the Still Chamber text.
            return new ItemText(
                new Entry("Still Chamber", "静息仓", "靜息艙"),
                new Entry(
                    "A staff attachment. The staff regains nothing while you cast, chant or hold a beam, but leave it alone for a moment and it refills quickly. Once fitted, it can't be taken off.",
                    "法杖附件。施法、咏唱或开着光束时法杖不回法力；停手片刻后快速回复。装上拆不下来。",
                    "法杖配件。施法、詠唱或開著光束時法杖不回法力；停手片刻後快速回復。裝上就拆不下來。"));
        }

        /// <summary>
        /// Same pattern as ChamberTextFor: an exact match on the key selects the longstaff,
        /// gravekeeper or twinstaff entries, and any other key, null included, gets the base Unholy
        /// Rite name, description and flavour. The three Entry values come from the static fields
        /// below, so they are copied into the result rather than built anew.
        /// </summary>
        internal static StaffText StaffTextFor(string itemKey)
        {
            if (itemKey == "branedor.sulfur.unholy_rites:longstaff")
                return new StaffText(LongStaffName, LongStaffDescription, LongStaffFlavor);
            if (itemKey == "branedor.sulfur.unholy_rites:gravekeeper")
                return new StaffText(GravekeeperName, GravekeeperDescription, GravekeeperFlavor);
            if (itemKey == "branedor.sulfur.unholy_rites:twinstaff")
                return new StaffText(TwinStaffName, TwinStaffDescription, TwinStaffFlavor);
            return new StaffText(StaffName, StaffDescription, StaffFlavor);
        }

        /// <summary>
        /// Name, description and flavour line for one staff. Like ItemText, its fields are readonly
        /// and set only through the constructor.
        /// </summary>
        internal readonly struct StaffText
        {
            internal readonly Entry Name;
            internal readonly Entry Description;
            /// <summary>
            /// Short flavour line, kept separate from the description.
            /// </summary>
            internal readonly Entry Flavor;
            internal StaffText(Entry name, Entry description, Entry flavor)
            {
                Name = name;
                Description = description;
                Flavor = flavor;
            }
        }

        /// <summary>
        /// Chooses oath text by exact key. Nail, blood, suture and vigil each have their own
        /// branch, and every other key, including null, returns the Catalyst Stone. Each
        /// description ends with the rule that only the first oath counts; that rule is stated in
        /// text only and is not enforced here.
        /// </summary>
        internal static ItemText OathTextFor(string key)
        {
            if (key == "branedor.sulfur.unholy_rites:oath_nail")
                return new ItemText(
                    new Entry("Oath of the Nail", "圣钉誓", "聖釘誓"),
                    new Entry(
                        "An oath. Weapon damage dealt to a branded enemy is stored, and your next direct spell hit on it (not a beam, and not the cast that branded it) releases half of it as holy damage, up to 105, and removes the brand. Only your first oath counts.",
                        "誓约。武器对带圣印的敌人造成的伤害会被记下；你的法术下一次直接命中它时（光束和挂上圣印的那次施法不算），把记下的一半一次性转为神圣伤害（最多 105），并消耗圣印。只有排在最前的誓约生效。",
                        "誓約。武器對帶聖印的敵人造成的傷害會被記下；你的法術下一次直接命中它時（光束和掛上聖印的那次施法不算），把記下的一半一次性轉為神聖傷害（最多 105），並消耗聖印。只有排在最前面的誓約生效。"));
            // The 1 health per 4 mana rate and the quarter-health floor repeat the numbers in the
            // "blood" spell description, so a change to one should be made to both.
            if (key == "branedor.sulfur.unholy_rites:oath_blood")
                return new ItemText(
                    new Entry("Blood Oath", "血祭誓", "血祭誓"),
                    new Entry(
                        "An oath. When a cast with Ritual in it is short of mana, the rest is taken from your health once you " +
                            "have stood through the chant: 1 health per 4 mana, never below a quarter of your health, and counted " +
                            "against Blood Price's limit per floor. Only your first oath counts.",
                        "誓约。带仪式的施法法力不够时，站着念完后差额改扣生命值：每 4 点法力折 1 点生命值，不会扣到生命值的四分之一以下，并与血价共用每层上限。只有排在最前的誓约生效。",
                        "誓約。帶儀式的施法法力不夠時，站著念完後差額改扣 HP：每 4 點法力折 1 點 HP，不會扣到 HP 的四分之一以下，並與血價共用每層上限。只有排在最前面的誓約生效。"));
            // The three-times health cap appears only in this text.
            if (key == "branedor.sulfur.unholy_rites:oath_suture")
                return new ItemText(
                    new Entry("Suture Thread", "缝尸线", "縫屍線"),
                    new Entry(
                        "An oath. Your Raise sews every body it takes into one undead: the largest of them, with their health " +
                            "added together up to three times its own, and all the grave goods. Only your first oath counts.",
                        "誓约。你的招魂把圈到的尸体缝成一个亡灵：取其中最大的那具，生命值相加，最多到它自己的三倍，陪葬品全给它。只有排在最前的誓约生效。",
                        "誓約。你的招魂把圈到的屍體縫成一個亡靈：取其中最大的那具，HP 相加，最多到它自己的三倍，陪葬品全給它。只有排在最前面的誓約生效。"));
            // The 6 m range appears only in this text.
            if (key == "branedor.sulfur.unholy_rites:oath_vigil")
                return new ItemText(
                    new Entry("Oath of Vigil", "守望誓", "守望誓"),
                    new Entry(
                        "An oath. When an enemy you feared or blinded dies, its remaining fear or blindness passes to the nearest " +
                            "enemy it could see within 6 m, and goes no further. Only your first oath counts.",
                        "誓约。被你恐惧或致盲的敌人死亡时，剩余的恐惧或失明会转到它看得见的 6 米内最近的敌人身上，只转一次。只有排在最前的誓约生效。",
                        "誓約。被你恐懼或致盲的敵人死亡時，剩餘的恐懼或致盲會轉到它看得見的 6 公尺內最近的敵人身上，只轉一次。只有排在最前面的誓約生效。"));
            // Default branch. A new oath key needs its own check above, or it will display as
            // Catalyst Stone.
            return new ItemText(
                new Entry("Catalyst Stone", "催化石", "催化石"),
                new Entry(
                    "An oath. When a reaction you set off bursts, every enemy it reaches that carries the same status sets off its own too, at half strength and hurting only itself. Only your first oath counts.",
                    "誓约。你引发的反应爆开时，被波及且身上带同类状态的敌人也会各自引爆，威力减半，只伤它自己。只有排在最前的誓约生效。",
                    "誓約。你引發的反應爆開時，被波及且身上帶同類狀態的敵人也會各自引爆，威力減半，只傷它自己。只有排在最前面的誓約生效。"));
        }

        /// <summary>
        /// Takes an Entry that has already been resolved, not an id, so it has no fallback of its
        /// own. English gets " Rune" with a space and both Chinese forms get the suffix with no
        /// space, so Fireball becomes "Fireball Rune" in English.
        /// </summary>
        internal static Entry RuneName(Entry spell)
        {
            return new Entry(spell.English + " Rune", spell.Chinese + "符文", spell.Traditional + "符文");
        }

        /// <summary>
        /// Looks the id up the same way VialText does. A known id gives "Page: " plus its English
        /// name, and an unknown id such as "foo" gives "Page: foo". A null id throws on lookup.
        /// </summary>
        internal static Entry PageName(string spell)
        {
            var name = SpellNames.TryGetValue(spell, out var found) ? found : new Entry(spell, spell, spell);
            return new Entry("Page: " + name.English, "残页：" + name.Chinese, "殘頁：" + name.Traditional);
        }

        /// <summary>
        /// Uses the same lookup and fallback as PageName, so a page's title and its description
        /// always name the same spell.
        /// </summary>
        internal static Entry PageDescription(string spell)
        {
            var name = SpellNames.TryGetValue(spell, out var found) ? found : new Entry(spell, spell, spell);
            return new Entry(
                "Read it to learn how the Scholar makes the " + name.English + " Rune.",
                "读后学会在学者处组合出" + name.Chinese + "的配方。",
                "讀過後就學會在學者那裡組合出" + name.Traditional + "的配方。");
        }

        // Internal ids stay in English everywhere; this only decides which name a player sees.
        internal static readonly Dictionary<string, Entry> SpellNames = new Dictionary<string, Entry>
        {
            { "fireball", new Entry("Fireball", "火球", "火球") },
            { "frostbolt", new Entry("Frostbolt", "冰弹", "冰彈") },
            { "meteor", new Entry("Meteor", "陨石", "隕石") },
            { "sigil", new Entry("Withering Sigil", "蚀骨法阵", "蝕骨法陣") },
            { "split", new Entry("Split", "分裂", "分裂") },
            { "empower", new Entry("Empower", "强化", "強化") },
            { "skyfall", new Entry("Skyfall", "天降", "天降") },
            { "ritual", new Entry("Ritual", "仪式", "儀式") },
            { "onhit", new Entry("On Hit", "命中之后", "命中之後") },
            { "onmiss", new Entry("On Miss", "落空之后", "落空之後") },
            { "onkill", new Entry("On Kill", "击杀之后", "擊殺之後") },
            { "bounce", new Entry("Bounce", "弹跳", "彈跳") },
            { "else", new Entry("Else", "否则", "否則") },
            { "pulse", new Entry("Pulse", "脉动", "脈動") },
            { "pierce", new Entry("Pierce", "穿透", "穿透") },
            { "concussion", new Entry("Concussion", "震退", "震退") },
            { "gather", new Entry("Gather", "聚拢", "聚攏") },
            { "next", new Entry("Next", "下一发", "下一發") },
            { "brand", new Entry("Brand", "圣印", "聖印") },
            { "hex", new Entry("Hex", "咒缚", "咒縛") },
            { "stone", new Entry("Stone Seal", "石印", "石印") },
            { "sanctuary", new Entry("Sanctuary", "圣域", "聖域") },
            { "radiance", new Entry("Radiance", "圣辉", "聖輝") },
            { "blood", new Entry("Blood Price", "血价", "血價") },
            { "raise", new Entry("Raise", "招魂", "招魂") },
            { "grave_goods", new Entry("Grave Goods", "陪葬", "陪葬") },
            { "venom", new Entry("Venom Flask", "毒液瓶", "毒液瓶") },
            { "lightning", new Entry("Lightning", "雷电", "雷電") },
        };

        /// <summary>
        /// Default staff text, used by StaffTextFor for any key that is not one of the three named
        /// staffs.
        /// </summary>
        internal static readonly Entry StaffName = new Entry("Unholy Rite", "不洁仪式", "不潔儀式");
        internal static readonly Entry StaffDescription = new Entry(
            "A guttering flame that remembers every rite it was made to serve. Inscribe spells onto it; the order they are inscribed in is the spell.",
            "一簇将熄的火，记得它侍奉过的每一场仪式。把法术刻上去，刻写的顺序本身就是法术。",
            "一簇將熄的火，記得它侍奉過的每一場儀式。把法術刻上去，刻寫的順序本身就是法術。");
        /// <summary>
        /// Short tip about the Ctrl key for reordering. The longer StaffHint explains the same drag
        /// in more detail.
        /// </summary>
        internal static readonly Entry StaffEditHint = new Entry(
            "Hold Ctrl to reorder the spells.", "按住 Ctrl 可调整法术顺序。", "按住 Ctrl 可調整法術順序。");
        /// <summary>
        /// Flavour line of the default staff.
        /// </summary>
        internal static readonly Entry StaffFlavor = new Entry(
            "It has burned longer than the church it came from.",
            "它烧得比那座教堂还久。",
            "它燒得比那座教堂還久。");

        /// <summary>
        /// Text for the longstaff key. The eight-spell limit and the absence of slowing while
        /// chanting appear only in this text.
        /// </summary>
        internal static readonly Entry LongStaffName = new Entry("Long Vigil", "长守之杖", "長守之杖");
        internal static readonly Entry LongStaffDescription = new Entry(
            "A long staff that holds eight spells. It is slow to cast again, but chanting with it doesn't slow you down.",
            "一根长杖，可刻八个法术。施法间隔长，但咏唱时不会减速。",
            "一根長杖，可刻八個法術。施法間隔長，但詠唱時不會減速。");
        /// <summary>
        /// Flavour line for the longstaff.
        /// </summary>
        internal static readonly Entry LongStaffFlavor = new Entry(
            "Made for vigils that last till dawn.",
            "为守到天明的夜祷而做。",
            "為守到天明的夜禱而做。");

        /// <summary>
        /// Text for the gravekeeper key. It describes an automatic Raise at the end of each cast,
        /// charged like an inscribed Raise and free when there is no sigil.
        /// </summary>
        internal static readonly Entry GravekeeperName = new Entry("Gravekeeper's Rite", "守墓者", "守墓者");
        internal static readonly Entry GravekeeperDescription = new Entry(
            "A staff that keeps the dead. Every cast ends with a Raise that takes no slot, so each Withering Sigil it casts raises the dead; that Raise costs what an inscribed one would, and nothing when there is no sigil for it.",
            "看守亡者的法杖。每次施法末尾都自带一次不占位置的招魂，放出的蚀骨法阵都会唤起死者；这次招魂和刻上去的一样收费，没有法阵时不收费。",
            "看守亡者的法杖。每次施法結尾都自帶一次不佔位置的招魂，放出的蝕骨法陣都會喚起死者；這次招魂和刻上去的一樣收費，沒有法陣時不收費。");
        /// <summary>
        /// Flavour line for the gravekeeper.
        /// </summary>
        internal static readonly Entry GravekeeperFlavor = new Entry(
            "It has buried more than it has lost.",
            "它埋下的，比它失去的多。",
            "它埋下的，比它失去的多。");

        /// <summary>
        /// Text for the twinstaff key. The four-spell limit per side and the split at Next are
        /// stated only in this text.
        /// </summary>
        internal static readonly Entry TwinStaffName = new Entry("Twin Rite", "双生杖", "雙生杖");
        internal static readonly Entry TwinStaffDescription = new Entry(
            "Spells before a Next cast with the trigger and spells after it with the aim button, up to four each; without a Next, the first four go to the trigger. " +
                "Both share one cooldown, and since the aim button casts, it can't aim down sights.",
            "“下一发”之前的法术用扳机施放，之后的用瞄准键施放，每边最多四个；没有“下一发”时，前四个归扳机。两边共用冷却；瞄准键用来施法，所以不能开镜。",
            "「下一發」之前的法術用扳機施放，之後的用瞄準鍵施放，每邊最多四個；沒有「下一發」時，前四個歸扳機。兩邊共用冷卻；瞄準鍵用來施法，所以無法開鏡瞄準。");
        /// <summary>
        /// Flavour line for the twinstaff.
        /// </summary>
        internal static readonly Entry TwinStaffFlavor = new Entry(
            "Each hand keeps its own prayer.",
            "两只手，各守各的祷词。",
            "兩隻手，各守各的禱詞。");

        /// <summary>
        /// Short messages, each matching a *Term key above by name.
        /// </summary>
        internal static readonly Entry RitualBroken = new Entry(
            "The ritual broke: you moved while chanting",
            "仪式被打断：咏唱时移动了",
            "儀式被打斷：詠唱時移動了");
        /// <summary>
        /// Shown when mana is short.
        /// </summary>
        internal static readonly Entry ManaShort = new Entry(
            "Not enough mana", "法力不足", "法力不足");
        /// <summary>
        /// Shown when there is too little health to pay a blood cost.
        /// </summary>
        internal static readonly Entry BloodShort = new Entry(
            "Not enough health to pay in blood", "生命值不够付血价", "HP 不夠付血價");
        /// <summary>
        /// Each language variant has two parts: the tips, then two newlines and a line pointing to
        /// the full guide. Keep that "\n\n" separator when editing, so the guide line stays apart
        /// from the tips.
        /// </summary>
        internal static readonly Entry StaffHint = new Entry(
            "A staff casts the spells inscribed on it, in order. Drag a rune onto the staff to inscribe it, and hold Ctrl " +
                    "over the staff and drag a row to change the order. Hover over the staff to see what it will cast and " +
                    "what that costs.\n\nThe full guide: guide.example/unholy-rites/docs/players/en",
            "法杖按顺序施放刻在它上面的法术。把符文拖到法杖上就能刻写；鼠标停在法杖上按住 Ctrl，拖动某一行可以调整顺序。鼠标停在法杖上，能看到它会放出什么、要花多少法力。\n\n完整说明：guide.example/unholy-rites/docs/players/zh-CN",
            "法杖會依序施放刻在上面的法術。把符文拖到法杖上就能刻寫；滑鼠停在法杖上按住 Ctrl，拖動某一行可以調整順序。滑鼠停在法杖上，就能看到它會放出什麼、要花多少法力。\n\n完整說明（簡體中文）：guide.example/unholy-rites/docs/players/zh-CN");
        /// <summary>
        /// General rule for spell order: modifiers change the spells before them, and triggers
        /// carry the spells after them. The single-spell descriptions in SpellDescriptions should
        /// stay consistent with this.
        /// </summary>
        internal static readonly Entry OrderHint = new Entry(
            "Order matters. A modifier such as Empower or Split changes the spells inscribed before it. A trigger such as On Hit makes the spells after it " +
                    "ride on the ones before it and go off where those hit. A row that does nothing where it is turns grey, and the staff's description says why.",
            "顺序很重要。强化、分裂这类修饰法术，只改它前面的法术。命中之后这类触发法术，让后面的法术由前面的法术带着，在它们命中的地方施放。放的位置不起作用的那一行会变灰，法杖说明里会写原因。",
            "順序很重要。強化、分裂這類修飾法術，只改它前面的法術。命中之後這類觸發法術，讓後面的法術由前面的法術帶著，在它們命中的地方施放。放的位置不起作用的那一行會變灰，法杖說明裡會寫原因。");
        /// <summary>
        /// Shown when a staff has no runes.
        /// </summary>
        internal static readonly Entry StaffEmpty = new Entry(
            "This staff has no spells yet: drag a rune onto it", "这根法杖上还没有法术：把符文拖到它上面", "這根法杖上還沒有法術：把符文拖到它上面");
        /// <summary>
        /// Shown when every inscribed spell is left out.
        /// </summary>
        internal static readonly Entry AllLeftOut = new Entry(
            "None of these spells can be cast: hover over the staff to see why", "这些法术都放不出来：鼠标停在法杖上看原因", "這些法術都放不出來：滑鼠停在法杖上看原因");
        /// <summary>
        /// Shown when the trigger is released before the chant finishes.
        /// </summary>
        internal static readonly Entry ChantReleased = new Entry(
            "Let go too soon: hold the trigger until the chant is done", "松手太早：要一直按住扳机，直到咏唱念完", "放手太早：要一直按住扳機，直到詠唱念完");
        /// <summary>
        /// Shown when the per-floor blood limit has been reached.
        /// </summary>
        internal static readonly Entry BloodSpent = new Entry(
            "You have paid all the blood this floor allows", "这一层能付的血已经付满了", "這一層能付的血已經付滿了");
        /// <summary>
        /// Shown when a vial other than the first kind is thrown. It matches the rule stated in
        /// VialText's description.
        /// </summary>
        internal static readonly Entry VialRefused = new Entry(
            "Only your first kind of vial can be thrown", "只有排在最前的那种封瓶扔得出去", "只有排在最前面的那種封瓶扔得出去");

        /// <summary>
        /// One shared line for every scroll, plus the three category labels that the spell texts
        /// use: base, modifier and trigger.
        /// </summary>
        internal static readonly Entry ScrollDescriptionAttack = new Entry("Inscribe onto a staff.", "刻写到法杖上。", "刻寫到法杖上。");
        internal static readonly Entry CategoryProjectile = new Entry("Base spell", "基础法术", "基礎法術");
        internal static readonly Entry CategoryTransform = new Entry("Modifier spell", "修饰法术", "修飾法術");
        internal static readonly Entry CategoryPayload = new Entry("Trigger spell", "触发法术", "觸發法術");

        // Damage label and its colour.
        internal struct ElementLabel
        {
            /// <summary>
            /// Player-facing label for the damage type.
            /// </summary>
            public Entry Name;
            /// <summary>
            /// Colour as six hexadecimal digits with no leading '#', for example "FF8C3F" for Fire.
            /// Code that builds markup from it has to add any prefix itself.
            /// </summary>
            public string Color;
            /// <summary>
            /// Takes the three label strings separately and wraps them into an Entry. Unlike the
            /// readonly structs above, this struct has public mutable fields.
            /// </summary>
            public ElementLabel(string english, string chinese, string traditional, string color)
            {
                Name = new Entry(english, chinese, traditional);
                Color = color;
            }
        }

        /// <summary>
        /// Keyed by capitalised element name with the default, case-sensitive comparer, so "fire"
        /// will not find the Fire label. A repeated key would make the collection initialiser's Add
        /// throw when the class is first used.
        /// </summary>
        internal static readonly Dictionary<string, ElementLabel> Elements = new Dictionary<string, ElementLabel>
        {
            { "Fire", new ElementLabel("Fire damage", "火系伤害", "火炎傷害", "FF8C3F") },
            { "Frost", new ElementLabel("Frost damage", "冰系伤害", "冰霜傷害", "6FC3FF") },
            { "Holy", new ElementLabel("Holy damage", "神圣伤害", "神聖傷害", "FFF0B8") },
            { "Dark", new ElementLabel("Dark damage", "暗影伤害", "闇屬性傷害", "B478F0") },
            { "Electric", new ElementLabel("Electric damage", "电系伤害", "電擊傷害", "E8E85A") },
            { "Poison", new ElementLabel("Poison damage", "毒系伤害", "毒傷害", "99E066") },
            { "Explosive", new ElementLabel("Explosive damage", "爆炸伤害", "爆炸傷害", "F2B272") },
        };

        /// <summary>
        /// Keyed by the same 28 spell ids as SpellNames, so a name and a description can be looked
        /// up with one id. A new spell must be added to both dictionaries; otherwise one lookup
        /// misses while the other succeeds. A duplicate id in either initialiser throws during type
        /// initialisation, which makes the whole class unusable.
        /// </summary>
        internal static readonly Dictionary<string, Entry> SpellDescriptions = new Dictionary<string, Entry>
        {
            {
                "fireball", new Entry(
                    "A bolt of fire thrown along your aim. Fire sets alight the poison lying on the ground, " +
                        "and detonates a heavily poisoned target.",
                    "沿准星飞出的火焰弹。火会点燃地上的毒液，也会引爆中毒够深的目标。",
                    "沿準心飛出的火焰彈。火會點燃地上的毒液，也會引爆中毒夠深的目標。")
            },
            {
                "frostbolt", new Entry(
                    "A fast, thin shard of cold that slows whatever it strikes. Enough cold at once will shatter " +
                        "something already close to death.",
                    "一枚快速的寒冰碎片，会使命中的目标减速。同时积累足够的寒气，能让濒死的敌人当场碎裂。",
                    "一枚快速的寒冰碎片，會使命中的目標減速。同時累積足夠的寒氣，能讓瀕死的敵人當場碎裂。")
            },
            {
                "meteor", new Entry(
                    "A heavy charge thrown on an arc that bursts where it stops, catching everything near it, " +
                        "its caster included.",
                    "抛物线飞出的沉重爆裂物，在停下处炸开一片，施法者离得太近也会被波及。",
                    "沿拋物線飛出的沉重爆裂物，在停下處炸開一片，施法者離得太近也會被波及。")
            },
            {
                "venom", new Entry(
                    "A flask thrown on an arc that breaks into pools of poison where it lands.",
                    "抛物线掷出的毒瓶，落地碎开成毒液水洼。",
                    "沿拋物線擲出的毒瓶，落地碎開成毒液水窪。")
            },
            {
                "sigil", new Entry(
                    "Draws a sigil on the ground that eats away at whatever stands in it.",
                    "在地面刻出法阵，持续腐蚀站在其中的目标。",
                    "在地面刻出法陣，持續腐蝕站在其中的目標。")
            },
            {
                "split", new Entry(
                    "Casts everything inscribed before it twice. Doubles the cost.",
                    "之前刻写的法术施放两次。代价翻倍。",
                    "之前刻寫的法術施放兩次。代價翻倍。")
            },
            {
                "empower", new Entry(
                    "Raises the damage and size of everything inscribed before it. Costs 50% more mana.",
                    "提高之前刻写法术的伤害和范围，法力消耗增加 50%。",
                    "提高之前刻寫法術的傷害和範圍，法力消耗增加 50%。")
            },
            {
                "skyfall", new Entry(
                    "Everything inscribed before it falls from the sky onto a chosen point instead of flying " +
                        "from your hand. The spells themselves don't change.",
                    "之前刻写的法术改为从天空落向指定地点，不再从手中飞出。法术本身不变。",
                    "之前刻寫的法術改為從天空落向指定地點，不再從手中飛出。法術本身不變。")
            },
            {
                "lightning", new Entry(
                    "A beam held open for as long as the trigger is, sweeping wherever it is aimed and passing " +
                        "through bodies. Mana drains while it burns, whether or not it is on anything.",
                    "按住扳机不放，光束就一直存在，指向哪里扫到哪里，并且会穿透生物。开着就持续消耗法力，打没打到都一样。",
                    "按住扳機不放，光束就一直存在，指向哪裡掃到哪裡，並且會穿透生物。開著就持續消耗法力，打沒打到都一樣。")
            },
            {
                "ritual", new Entry(
                    "Raises the damage and size of everything inscribed before it (no effect on beams, " +
                        "and a second Ritual adds no more). It costs no mana, only a long chant you must " +
                        "stand still through: walking breaks it, being knocked back doesn't.",
                    "提高之前刻写法术的伤害和范围（对光束无效，刻两个也只生效一次）。不耗法力，代价是一段必须站着不动的长咏唱：自己走动会打断，被击退不会。",
                    "提高之前刻寫法術的傷害和範圍（對光束無效，刻兩個也只生效一次）。不耗法力，代價是一段必須站著不動的長詠唱：自己走動會打斷，被擊退不會。")
            },
            {
                "onhit", new Entry(
                    "Spells inscribed after it are carried by the ones before it and cast where those hit " +
                        "something living. You pay for them when you cast, even if they never go off.",
                    "它后面的法术由它前面的法术携带，在命中生物处施放。被携带的法术在施法时就扣费，没触发也一样。",
                    "它後面的法術由它前面的法術攜帶，在命中生物處施放。被攜帶的法術在施法時就扣費，沒觸發也一樣。")
            },
            {
                "onmiss", new Entry(
                    "Spells inscribed after it are carried by the ones before it and cast where those stop " +
                        "without hitting anything living (a wall counts as a miss). You pay for them when you " +
                        "cast, even if they never go off.",
                    "它后面的法术由它前面的法术携带，在没命中生物而停下的地方施放（打墙也算）。被携带的法术在施法时就扣费，没触发也一样。",
                    "它後面的法術由它前面的法術攜帶，在沒命中生物而停下的地方施放（打到牆也算）。被攜帶的法術在施法時就扣費，沒觸發也一樣。")
            },
            {
                "bounce", new Entry(
                    "The spells inscribed before it bounce off walls and floors twice before they stop. " +
                        "Hitting a body or anything breakable still stops them.",
                    "之前刻写的飞行法术碰到墙壁和地面会弹开两次再停下；打中生物或可破坏物照样停下。",
                    "之前刻寫的飛行法術碰到牆壁和地面會彈開兩次再停下；打中生物或可破壞物照樣停下。")
            },
            {
                "onkill", new Entry(
                    "Spells inscribed after it are carried by the ones before it and cast where those kill " +
                        "something themselves (not through reactions or lingering damage). You pay for them " +
                        "when you cast, even if they never go off.",
                    "它后面的法术由它前面的法术携带，在它们亲手击杀目标处施放（反应和持续伤害造成的击杀不算）。被携带的法术在施法时就扣费，没触发也一样。",
                    "它後面的法術由它前面的法術攜帶，在它們親手擊殺目標處施放（反應和持續傷害造成的擊殺不算）。被攜帶的法術在施法時就扣費，沒觸發也一樣。")
            },
            {
                "blood", new Entry(
                    "The spells inscribed before it, and whatever is later done to them, cost health instead " +
                        "of mana, 1 health per 4 mana. It never takes you below a quarter of your health, or " +
                        "more than your full health per floor.",
                    "之前刻写的法术，连同之后对它们的强化，改用生命值支付，每 4 点法力折 1 点生命值。不会让生命值低于四分之一，每层最多付满一整条生命值。",
                    "之前刻寫的法術，連同之後對它們的強化，改用 HP 支付，每 4 點法力折 1 點 HP。不會讓 HP 低於四分之一，每層最多付滿一整條 HP。")
            },
            {
                "radiance", new Entry(
                    "A flash of holy light around you. Enemies near you are blinded and lose sight of you for a moment.",
                    "以自身为中心爆出一圈圣光。附近的敌人被致盲，一时看不见你。",
                    "以自身為中心爆出一圈聖光。附近的敵人被致盲，一時看不見你。")
            },
            {
                "sanctuary", new Entry(
                    "Draws a circle of holy light on the ground. Enemies that come into it flee in terror.",
                    "在地上画出圣光之圈。闯进来的敌人会惊恐逃走。",
                    "在地上畫出聖光之圈。闖進來的敵人會驚恐逃走。")
            },
            {
                "stone", new Entry(
                    "Turns what it strikes to stone, which only melee can break. It works only on its own: " +
                        "split, called down or carried, it does nothing and costs nothing.",
                    "把命中的目标变成石像，只有近战能打碎。只能单独施放：被分裂、天降或携带时无效，也不耗法力。",
                    "把命中的目標變成石像，只有近戰能打碎。只能單獨施放：被分裂、天降或攜帶時無效，也不耗法力。")
            },
            {
                "hex", new Entry(
                    "Links each enemy it hits with the others you have hexed, up to four at once. A direct hit " +
                        "on one also deals half its damage to each of the others, even through walls.",
                    "命中的敌人会和你咒缚过的其他敌人连在一起，最多同时四个。其中一个受到直接伤害时，其余每个也承受一半，无视掩体。",
                    "命中的敵人會和你咒縛過的其他敵人連在一起，最多同時四個。其中一個受到直接傷害時，其餘每個也承受一半，無視掩體。")
            },
            {
                "brand", new Entry(
                    "A light holy bolt. Every hit on the target it brands, this one included and from anyone, deals " +
                        "35% extra as holy damage; damage from reactions doesn't count.",
                    "轻型神圣弹。被圣印标记的目标每挨一下（含这一发，谁打的都算）额外受到 35% 神圣伤害，反应造成的伤害不算。",
                    "輕型神聖彈。被聖印標記的目標每挨一下（含這一發，誰打的都算）額外受到 35% 神聖傷害，反應造成的傷害不算。")
            },
            {
                "next", new Entry(
                    "Ends one cast: the spells after it go off on your next trigger press. Each press casts the next " +
                        "part in order, and reloading goes back to the first.",
                    "结束这一发：后面的法术在下一次扣扳机时施放。每按一次依次施放下一段，按装填键回到第一段。",
                    "結束這一發：後面的法術在下一次扣扳機時施放。每按一次依序施放下一段，按裝填鍵回到第一段。")
            },
            {
                "concussion", new Entry(
                    "What is inscribed before it knocks back what it strikes, once per cast.",
                    "之前刻写的法术会把命中的目标击退，每次施法每个目标一次。",
                    "之前刻寫的法術會把命中的目標擊退，每次施法每個目標一次。")
            },
            {
                "gather", new Entry(
                    "Spells inscribed before it that are called down or placed on the ground pull what they hit towards " +
                        "their centre, once per target per cast.",
                    "之前刻写的天降法术和地面法术会把命中的目标拉向中心，每次施法每个目标一次。",
                    "之前刻寫的天降法術和地面法術會把命中的目標拉向中心，每次施法每個目標一次。")
            },
            {
                "pierce", new Entry(
                    "Projectiles inscribed before it pass through the first two living things they hit, weaker each time, " +
                        "and trigger the spells they carry at each one.",
                    "之前刻写的投射物会穿过最先命中的两个生物，每穿一次伤害减弱，每次都会触发所携带的法术。",
                    "之前刻寫的投射物會穿過最先命中的兩個生物，每穿一次傷害減弱，每次都會觸發所攜帶的法術。")
            },
            {
                "pulse", new Entry(
                    "Each Pulse lets a ground sigil inscribed before it trigger its On Hit spells once more when an enemy " +
                        "stands in it, up to 4 times in all.",
                    "之前刻写的地面法阵，每加一个脉动，有敌人站进来时就能多触发一次“命中之后”，最多共 4 次。",
                    "之前刻寫的地面法陣，每加一個脈動，有敵人站進來時就能多觸發一次「命中之後」，最多共 4 次。")
            },
            {
                "else", new Entry(
                    "The spells after it go off when the nearest On Hit or On Miss before it doesn't, carried by the same spell. " +
                        "Only one side can happen, so you pay only for the dearer one.",
                    "它后面的法术，在它前面最近的“命中之后”或“落空之后”没有发生时施放，由同一个法术携带。两边只会发生一边，所以只按较贵的那边付费。",
                    "它後面的法術，在它前面最近的「命中之後」或「落空之後」沒有發生時施放，由同一個法術攜帶。兩邊只會發生一邊，所以只按較貴的那邊付費。")
            },
            {
                "raise", new Entry(
                    "Makes the dead inside a Withering Sigil rise. They fight for you at half their strength, and lie " +
                        "back down when their time is up.",
                    "使蚀骨法阵范围内的尸体作为亡灵起身。亡灵以一半的实力为你作战，时间到了便重新倒下。",
                    "使蝕骨法陣範圍內的屍體作為亡靈起身。亡靈以一半的實力為你作戰，時間到了便重新倒下。")
            },
            {
                "grave_goods", new Entry(
                    "Consumes the items inside the sigil to strengthen the dead it raises; the more valuable they are, the stronger. " +
                        "Must be inscribed after Raise.",
                    "消耗法阵内的物品强化起身的亡灵，物品越贵重，强化越多。须刻在招魂之后。",
                    "消耗法陣內的物品強化起身的亡靈，物品越貴重，強化越多。須刻在招魂之後。")
            },
        };

        /// <summary>
        /// Three-language string triple used for every text in this class. Its fields are public
        /// and mutable, and default(Entry) has all three set to null. Every Entry built here passes
        /// non-null literals or the caller's id.
        /// </summary>
        internal struct Entry
        {
            /// <summary>
            /// Text shown when the language is English or any value In does not match.
            /// </summary>
            public string English;
            /// <summary>
            /// Simplified Chinese text.
            /// </summary>
            public string Chinese;
            /// <summary>
            /// Traditional Chinese text.
            /// </summary>
            public string Traditional;

            public Entry(string english, string chinese, string traditional)
            {
                English = english;
                Chinese = chinese;
                Traditional = traditional;
            }

            /// <summary>
            /// Maps a language to one field: Chinese gives the Chinese field, TraditionalChinese
            /// gives the Traditional field, and any other value, including English or an undefined
            /// enum value, gives English. For example,
            /// PageName("meteor").In(SpellLanguage.TraditionalChinese) returns the Traditional page
            /// title. A default(Entry) returns null for every language.
            /// </summary>
            public string In(SpellLanguage language)
            {
                switch (language)
                {
                    case SpellLanguage.Chinese:
                        return Chinese;
                    case SpellLanguage.TraditionalChinese:
                        return Traditional;
                    default:
                        return English;
                }
            }
        }
    }
}
