using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;
using UnholyRites.Localization;
using UnholyRites.Spells;
using UnholyRites.Staves;

namespace UnholyRites.Dev
{
    /// <summary>
    /// Writes the player-facing spell and item reference pages, one per language. Everything is read from the mod's
    /// own data at export time.
    /// </summary>
    internal static class PlayerDocsExport
    {
        private const string IconsFromPlayers = "../../art/icons/png";
        private static string _iconFolder;

        private sealed class Lang
        {
            internal readonly string Folder;
            internal readonly string Code;
            internal readonly bool Chinese;

            internal Lang(string folder, string code, bool chinese)
            {
                Folder = folder;
                Code = code;
                Chinese = chinese;
            }

            internal string T(SpellTerms.Entry entry)
            {
                return Clean(Chinese ? entry.Chinese : entry.English);
            }

            internal string T(string english, string chinese)
            {
                return Chinese ? chinese : english;
            }
        }

        private static readonly Lang[] Langs = { new Lang("en", "en", false), new Lang("zh-CN", "zh-CN", true) };

        internal static void OnRequested()
        {
            string folder = Plugin.ExportPlayerDocs == null ? null : Plugin.ExportPlayerDocs.Value;
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            Plugin.ExportPlayerDocs.Value = string.Empty;
            if (Plugin.DeveloperMode == null || !Plugin.DeveloperMode.Value)
            {
                Plugin.Log.LogWarning("Player pages were not exported: DeveloperMode is off.");
                return;
            }

            try
            {
                int files = 0;
                _iconFolder = Path.GetFullPath(Path.Combine(folder.Trim(), IconsFromPlayers));
                foreach (Lang lang in Langs)
                {
                    string dir = Path.Combine(folder.Trim(), lang.Folder);
                    Directory.CreateDirectory(dir);
                    Write(dir, "spells.md", Spells(lang));
                    Write(dir, "staves-and-gear.md", StavesAndGear(lang));
                    Write(dir, "obtaining.md", Obtaining(lang));
                    Write(dir, "examples.md", Examples(lang));
                    files += 4;
                }

                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "Player pages exported: {0} pages to '{1}'.", files, folder.Trim()));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format(CultureInfo.InvariantCulture,
                    "Player pages were not exported: {0}", ex));
            }
        }

        /// <summary>The rune icon for a spell, as a small image at the start of its cell.</summary>
        private static string RuneImage(string spellKey)
        {
            string file = ItemArt.RuneFile(spellKey);
            if (_iconFolder == null || !File.Exists(Path.Combine(_iconFolder, file)))
            {
                return string.Empty;
            }

            return "<img src=\"../../../art/icons/png/" + file + "\" width=\"40\" alt=\"\"><br>";
        }

        private static void Write(string dir, string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text.Replace("\r\n", "\n"), new UTF8Encoding(false));
        }

        // ------------------------------------------------------------------ spells

        private static string Spells(Lang l)
        {
            StringBuilder sb = Header(l, "Spells", "法术");
            sb.Append(l.T(
                "Every spell rune the mod adds. A staff casts its spells in the order they were inscribed; see [How order works](order.md). Mana and chant are for the spell on its own, or after a Fireball for a modifier.",
                "本 mod 加入的全部法术符文。法杖按刻写的顺序施放法术，见[顺序规则](order.md)。法力和咏唱时间是这个法术单独刻写时的数值；修饰法术按刻在火球后面计算。")).Append("\n\n");
            Section(sb, l, SpellCategory.Projectile, l.T("Base spells", "基础法术"));
            Section(sb, l, SpellCategory.Transform, l.T("Modifiers", "修饰法术"));
            Section(sb, l, SpellCategory.Payload, l.T("Triggers and Next", "触发法术与下一发"));
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, Lang l, SpellCategory category, string title)
        {
            sb.Append("## ").Append(title).Append("\n\n");
            sb.Append(l.T("| Spell | Mana | Chant | How to get | What it does |",
                          "| 法术 | 法力 | 咏唱 | 获取 | 作用 |")).Append('\n');
            sb.Append("|---|---|---|---|---|\n");
            foreach (string key in Inscribable())
            {
                SpellDefinition spell = ContentBootstrap.Catalog.Get(key);
                bool payload = spell.Category == SpellCategory.Payload || spell.Category == SpellCategory.Segment;
                if (!(category == SpellCategory.Payload ? payload : spell.Category == category))
                {
                    continue;
                }

                string name = l.T(NameOf(key));
                if (spell.Category == SpellCategory.Projectile &&
                    SpellTerms.Elements.TryGetValue(spell.Projectile.Element.ToString(), out SpellTerms.ElementLabel element))
                {
                    name += "<br>" + l.T(element.Name);
                }

                string mana = "—";
                string chant = "—";
                CastPlan plan;
                if (spell.Category == SpellCategory.Projectile)
                {
                    plan = Compile(key);
                }
                else if (spell.Category == SpellCategory.Transform)
                {
                    plan = Compile("fireball", key);
                }
                else
                {
                    plan = null;
                }

                if (plan != null && plan.EmissionCount > 0)
                {
                    mana = Number(plan.TotalCost) + (plan.IsBeam ? l.T("/s", "/秒") : string.Empty);
                    chant = plan.CastTime > 0.05f ? Number(plan.CastTime) + l.T(" s", " 秒") : "—";
                }

                string what = SpellTerms.SpellDescriptions.TryGetValue(key, out SpellTerms.Entry d)
                    ? l.T(d) : l.T(SpellTerms.ScrollDescriptionAttack);
                sb.Append("| ").Append(RuneImage(key)).Append(Cell(name)).Append(" | ").Append(mana).Append(" | ").Append(chant)
                  .Append(" | ").Append(Cell(HowToGet(l, key))).Append(" | ").Append(Cell(what)).Append(" |\n");
            }

            sb.Append('\n');
        }

        private static IEnumerable<string> Inscribable()
        {
            for (int i = 0; i < SpellOrder.Count; i++)
            {
                SpellKey key = SpellOrder.KeyAt(i);
                if (key.Value != null
                    && ScrollTiers.TierOf(key.Value) > 0
                    && ContentBootstrap.Catalog.TryGet(key, out SpellDefinition spell)
                    && spell != null)
                {
                    yield return key.Value;
                }
            }
        }

        /// <summary>How a spell is obtained: a rune to pick up, or a Scholar combination.</summary>
        private static string HowToGet(Lang l, string key)
        {
            if (ScrollTiers.TierOf(key) == 1)
            {
                return l.T("Tier 1: found in levels, sold by ", "一阶：关卡中拾取，") + l.T(Game("UnitNames/FexShuen", "Fex Shuen")) + l.T("", "有售");
            }

            foreach (ScrollTiers.Recipe recipe in ScrollTiers.SecondTier)
            {
                if (recipe.Result != key)
                {
                    continue;
                }

                string other = recipe.OtherSpell != null
                    ? l.T(SpellTerms.RuneName(NameOf(recipe.OtherSpell)))
                    : l.T(VanillaItem(recipe.OtherVanilla));
                RecipePages.Page? page = PageFor(key);
                return l.T("Tier 2: the Scholar combines ", "二阶：学者用") + l.T(SpellTerms.RuneName(NameOf(recipe.From))) + l.T(" and ", "和")
                    + other + l.T("", "组合") + (page.HasValue
                        ? l.T("; learn it from a page found in ", "；配方要从") + l.T(RegionName(page.Value.Region)) + l.T(", or by trying the combination", "的残页学会，或自己试出这个组合")
                        : l.T("; known from the start", "；配方开局就会"));
            }

            return "—";
        }

        // ------------------------------------------------------------------ gear

        private static string StavesAndGear(Lang l)
        {
            StringBuilder sb = Header(l, "Staves and gear", "法杖与装备");
            sb.Append("## ").Append(l.T("Staves", "法杖")).Append("\n\n");
            sb.Append(l.T("| Staff | Spells | Mana | Cooldown | Chanting slows you to | Sold by | Description |",
                          "| 法杖 | 法术数 | 法力 | 冷却 | 咏唱时移速 | 出售 | 说明 |")).Append('\n');
            sb.Append("|---|---|---|---|---|---|---|\n");
            foreach (StaffDefinition staff in StaffDefinitions.All)
            {
                SpellTerms.StaffText text = SpellTerms.StaffTextFor(staff.ItemKey);
                string sold = staff.ItemKey == SpellContent.StaffKey
                    ? l.T(Game("UnitNames/FexShuen", "Fex Shuen")) + l.T(", always", "，常备")
                    : l.T(Game("UnitNames/BlondMagus", "Blond Magus")) + l.T(", always, once you have drawn a staff", "，拿过法杖后常备");
                sb.Append("| ").Append(Cell(l.T(text.Name))).Append(" | ").Append(staff.Slots).Append(" | ")
                  .Append(Number(staff.ManaCapacity)).Append(" | ").Append(Number(staff.Cooldown)).Append(l.T(" s", " 秒")).Append(" | ")
                  .Append(Percent(staff.ChantMoveFactor)).Append(" | ").Append(Cell(sold)).Append(" | ")
                  .Append(Cell(l.T(text.Description))).Append(" |\n");
            }

            string blond = l.T(Game("UnitNames/BlondMagus", "Blond Magus"));
            string fex = l.T(Game("UnitNames/FexShuen", "Fex Shuen"));

            sb.Append("\n## ").Append(l.T("Mana chambers", "法力仓")).Append("\n\n");
            Table(sb, l, ManaChambers.Keys, SpellTerms.ChamberTextFor, blond + l.T(" and ", "、") + fex + l.T(", now and then", "，随机出现"));

            sb.Append("\n## ").Append(l.T("Oaths", "誓约")).Append("\n\n");
            Table(sb, l, Oaths.Keys, SpellTerms.OathTextFor, blond + l.T(", now and then", "，随机出现"));

            sb.Append("\n## ").Append(l.T("Other gear", "其他装备")).Append("\n\n");
            sb.Append(l.T("| Item | What it does | Where |", "| 物品 | 作用 | 来源 |")).Append('\n');
            sb.Append("|---|---|---|\n");
            Row(sb, l, SpellTerms.StakeText(), blond + l.T(" and ", "、") + fex + l.T(", now and then", "，随机出现"));
            Row(sb, l, SpellTerms.BeadsText(), blond + l.T(", now and then", "，随机出现"));
            Row(sb, l, SpellTerms.RobeText(), blond + l.T(", now and then", "，随机出现"));
            string solution = l.T(Game("Items/Item_Solution", "Solution"));
            foreach (SealedVials.Kind kind in SealedVials.All)
            {
                Row(sb, l, SpellTerms.VialText(kind.Spell),
                    l.T("Cooking station: ", "烹饪台：") + l.T(SpellTerms.RuneName(NameOf(kind.Spell))) + l.T(" and ", " + ") + solution + l.T(" make two", "，做出两个"));
            }

            return sb.ToString();
        }

        private static void Table(StringBuilder sb, Lang l, string[] keys, Func<string, SpellTerms.ItemText> text, string where)
        {
            sb.Append(l.T("| Item | What it does | Where |", "| 物品 | 作用 | 来源 |")).Append('\n');
            sb.Append("|---|---|---|\n");
            foreach (string key in keys)
            {
                Row(sb, l, text(key), where);
            }
        }

        private static void Row(StringBuilder sb, Lang l, SpellTerms.ItemText text, string where)
        {
            sb.Append("| ").Append(Cell(l.T(text.Name))).Append(" | ").Append(Cell(l.T(text.Description)))
              .Append(" | ").Append(Cell(where)).Append(" |\n");
        }

        // ------------------------------------------------------------------ obtaining

        private static string Obtaining(Lang l)
        {
            StringBuilder sb = Header(l, "Getting spells and gear", "获取与合成");
            string fex = l.T(Game("UnitNames/FexShuen", "Fex Shuen"));
            string blond = l.T(Game("UnitNames/BlondMagus", "Blond Magus"));
            string scholar = l.T(Game("UnitNames/CongregationScholar", "Scholar"));

            sb.Append("## ").Append(l.T("The first staff", "第一根法杖")).Append("\n\n");
            sb.Append(l.T(
                fex + " always has one. The mod's runes and gear drop and are sold only once you have drawn a staff in this save; the enemies listed below leave their runes either way.",
                fex + "常备一根。在这个存档里拿起过一次法杖之后，本 mod 的符文和装备才会开始掉落和出售；下面列出的敌人留下符文不受这个限制。")).Append("\n\n");

            sb.Append("## ").Append(l.T("First-tier runes", "一阶符文")).Append("\n\n");
            List<string> inventedNames = new List<string>();
            foreach (string key in ScrollTiers.FirstTier)
            {
                inventedNames.Add(l.T(SpellTerms.RuneName(NameOf(key))));
            }

            sb.Append(l.T("Found in levels where the game's own scrolls are, and sold by " + fex + ": ",
                          "在关卡里会和原版卷轴一起掉落，" + fex + "也有售："))
              .Append(string.Join(l.T(", ", "、"), inventedNames)).Append(l.T(".", "。")).Append("\n\n");
            sb.Append(l.T("Some enemies leave a rune of their own:", "有些敌人会留下自己的符文：")).Append("\n\n");
            sb.Append("- ").Append(l.T(Game("UnitNames/BlackGuildLucia", "Saint Lucia"))).Append(l.T(" always leaves ", "必定留下")).Append(l.T(SpellTerms.RuneName(NameOf("raise")))).Append(l.T(".", "。")).Append('\n');
            string[] elements = { "Fire", "Frost", "Poison", "Electricity" };
            string[] spells = { "fireball", "frostbolt", "venom", "lightning" };
            for (int i = 0; i < elements.Length; i++)
            {
                sb.Append("- ").Append(l.T(Game("UnitNames/GoblinWizard" + elements[i], "Wizard of " + elements[i])))
                  .Append(l.T(" leaves ", "有五分之一的机会留下")).Append(l.T(SpellTerms.RuneName(NameOf(spells[i])))).Append(l.T(" one time in five.", "。")).Append('\n');
            }

            sb.Append("\n## ").Append(l.T("Second-tier runes: the Scholar", "二阶符文：学者")).Append("\n\n");
            sb.Append(l.T("Combine a rune with a second ingredient at the " + scholar + "'s station. A recipe is \"known\" when the station lists it; eight are learned from a page instead, and combining the two still works without the page.",
                          "在" + scholar + "的工作台把一枚符文和另一样材料组合起来。“开局就会”的配方会直接出现在列表里；有八张要读残页才学会，不读残页直接组合也能做出来。")).Append("\n\n");
            sb.Append(l.T("| Result | Combine | Recipe |", "| 结果 | 组合 | 配方 |")).Append('\n');
            sb.Append("|---|---|---|\n");
            foreach (ScrollTiers.Recipe recipe in ScrollTiers.SecondTier)
            {
                string other = recipe.OtherSpell != null
                    ? l.T(SpellTerms.RuneName(NameOf(recipe.OtherSpell))) : l.T(VanillaItem(recipe.OtherVanilla));
                RecipePages.Page? page = PageFor(recipe.Result);
                string how = page.HasValue ? l.T("Page found in ", "残页，出现在") + l.T(RegionName(page.Value.Region)) : l.T("Known from the start", "开局就会");
                sb.Append("| ").Append(Cell(l.T(SpellTerms.RuneName(NameOf(recipe.Result))))).Append(" | ")
                  .Append(Cell(l.T(SpellTerms.RuneName(NameOf(recipe.From))) + " + " + other)).Append(" | ").Append(Cell(how)).Append(" |\n");
            }

            sb.Append("\n## ").Append(l.T("Vendors", "商人")).Append("\n\n");
            sb.Append("- ").Append(fex).Append(l.T(": the first staff (always), first-tier runes, and now and then a mana chamber or the sigil stake. He stands in rooms every region shares.",
                                                   "：第一根法杖（常备）、一阶符文，偶尔有法力仓或法阵钉。他出现在各区域共用的房间里。")).Append('\n');
            sb.Append("- ").Append(blond).Append(l.T(": the other three staves (always, once you have drawn a staff), and now and then mana chambers, oaths, the sigil stake, the penitent robe and the martyr's beads. He is rare: a castle room in act one, desert rooms in act three.",
                                                     "：另外三根法杖（拿过法杖后常备），偶尔有法力仓、誓约、法阵钉、苦修衣和殉道念珠。他很少见：第一幕在城堡的一个房间，第三幕在沙漠。")).Append('\n');
            return sb.ToString();
        }

        private static RecipePages.Page? PageFor(string spell)
        {
            foreach (RecipePages.Page page in RecipePages.All)
            {
                if (page.Spell == spell)
                {
                    return page;
                }
            }

            return null;
        }

        private static SpellTerms.Entry RegionName(Branedor.Sulfur.ContentLib.LootTableKind region)
        {
            string name;
            switch (region)
            {
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_01_Sewers: name = "Act_01_Sewers"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_01_Dungeon: name = "Act_01_Dungeon"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_01_Caves: name = "Act_01_Caves"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_01_Castle: name = "Act_01_Castle"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_01_Shanty: name = "Act_01_Shanty"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_02_Forest: name = "Act_02_Forest"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_02_Fortress: name = "Act_02_Fortress"; break;
                case Branedor.Sulfur.ContentLib.LootTableKind.Act_03_Desert: name = "Act_03_Desert"; break;
                default: return new SpellTerms.Entry(region.ToString(), region.ToString(), region.ToString());
            }

            return Game("Environments/" + name, name);
        }

        // ------------------------------------------------------------------ examples

        private static string Examples(Lang l)
        {
            StringBuilder sb = Header(l, "Example staves", "示例");
            sb.Append(l.T("Programs worth trying, with what they do. Mana and chant are what the staff pays for one cast.",
                          "值得一试的写法和它们的效果。法力和咏唱时间是一次施法的花费。")).Append("\n\n");
            sb.Append(l.T("| Spells, in order | Mana | Chant | What happens |", "| 法术（按顺序） | 法力 | 咏唱 | 效果 |")).Append('\n');
            sb.Append("|---|---|---|---|\n");
            foreach (SpellPresets.Preset preset in SpellPresets.All)
            {
                string[] keys = preset.Program.Split(new[] { '>', ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> names = new List<string>();
                bool ours = true;
                for (int i = 0; i < keys.Length; i++)
                {
                    string key = keys[i].Trim();
                    if (ScrollTiers.TierOf(key) == 0)
                    {
                        ours = false;
                        break;
                    }

                    names.Add(l.T(NameOf(key)));
                }

                if (!ours)
                {
                    continue;
                }

                CastPlan plan = Compile(Array.ConvertAll(keys, k => k.Trim()));
                string mana = plan.EmissionCount > 0 ? Number(plan.TotalCost) + (plan.IsBeam ? l.T("/s", "/秒") : string.Empty) : "—";
                string chant = plan.CastTime > 0.05f ? Number(plan.CastTime) + l.T(" s", " 秒") : "—";
                sb.Append("| ").Append(Cell(string.Join(" > ", names))).Append(" | ").Append(mana).Append(" | ").Append(chant)
                  .Append(" | ").Append(Cell(Sentence(l.T(preset.English, preset.Chinese)))).Append(" |\n");
            }

            return sb.ToString();
        }

        // ------------------------------------------------------------------ shared

        private static readonly Regex Tags = new Regex("<[^>]+>");

        private static StringBuilder Header(Lang l, string english, string chinese)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!-- ").Append(l.T("Generated from the mod's own data. Change the mod, then export again; do not edit this page.",
                                          "由 mod 自身的数据生成。要改请改 mod 再重新导出，不要直接改这一页。")).Append(" -->\n\n");
            sb.Append("# ").Append(l.T(english, chinese)).Append("\n\n");
            return sb;
        }

        private static SpellTerms.Entry NameOf(string key)
        {
            return SpellTerms.SpellNames.TryGetValue(key, out SpellTerms.Entry entry) ? entry : new SpellTerms.Entry(key, key, key);
        }

        private static CastPlan Compile(params string[] keys)
        {
            List<SpellDefinition> spells = new List<SpellDefinition>(keys.Length);
            foreach (string key in keys)
            {
                spells.Add(ContentBootstrap.Catalog.Get(key));
            }

            return SpellCompiler.Compile(spells, ContentBootstrap.Catalog);
        }

        /// <summary>The name of a vanilla item in each language, taken from the game's own terms.</summary>
        private static SpellTerms.Entry VanillaItem(ItemId id)
        {
            AsyncAssetLoading loader = StaticInstance<AsyncAssetLoading>.Instance;
            ItemDefinition item = loader != null && loader.itemDatabase != null ? loader.itemDatabase[id] : null;
            return item != null ? Game("Items/" + item.name, item.displayName) : new SpellTerms.Entry(id.ToString(), id.ToString(), id.ToString());
        }

        private static SpellTerms.Entry Game(string term, string fallback)
        {
            string english = Lookup(term, "en") ?? fallback;
            string chinese = Lookup(term, "zh-CN") ?? english;
            return new SpellTerms.Entry(english, chinese, Lookup(term, "zh-TW") ?? chinese);
        }

        private static string Lookup(string term, string code)
        {
            foreach (LanguageSourceData source in LocalizationManager.Sources)
            {
                TermData data = source?.GetTermData(term, false);
                if (data == null)
                {
                    continue;
                }

                int index = source.GetLanguageIndexFromCode(code, true);
                string text = index >= 0 ? data.GetTranslation(index) : null;
                if (!string.IsNullOrEmpty(text))
                {
                    return text.Trim();
                }
            }

            return null;
        }

        private static string Clean(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : Tags.Replace(text.Replace("<br>", " "), string.Empty).Trim();
        }

        private static string Sentence(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static string Cell(string text)
        {
            return (text ?? string.Empty).Replace("|", "\\|").Replace("\n", " ");
        }

        private static string Number(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string Percent(float factor)
        {
            return Number(factor * 100f) + "%";
        }
    }
}
