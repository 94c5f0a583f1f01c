/*
 * Supplies the spell system's player-facing words and punctuation for whichever language is
 * currently set. Every lookup goes through Get. Get picks from a Traditional or Simplified Chinese
 * table according to the static Language setting, and otherwise returns the caller's fallback, so
 * the English wording lives at each call site rather than in the tables. The enum helpers build a
 * lowercase, prefixed key from a value's name and pass a readable English fallback to Get. Count
 * and the punctuation properties choose their forms from the same setting. Language is shared
 * static state read on every call, so changing it affects only strings built afterwards.
 */
using System.Collections.Generic;
using System.Globalization;

namespace UnholyRites.Spells
{
    /// <summary>
    /// Every word the mod shows and says, keyed and in three tongues.
    /// </summary>
    public static class SpellText
    {
        /// <summary>Switchable at will. The shipped default is English.</summary>
        public static SpellLanguage Language { get; set; } = SpellLanguage.English;

        /// <summary>True for either Chinese. Decides the joining punctuation and the lookup table.</summary>
        public static bool IsChinese => Language != SpellLanguage.English;

        /// <summary>
        /// Resolves a key in up to two steps: the Traditional setting tries its own table first,
        /// and both Chinese settings then try the Simplified table, while English skips the tables
        /// entirely. Keys match exactly and case-sensitively, as Dictionary's default string
        /// comparer does, so callers must build keys in lowercase to match the stored ones.
        /// </summary>
        public static string Get(string key, string fallback)
        {
            // Only the Traditional setting reaches this table. A key it lacks is not an error: it
            // falls through to the Simplified lookup below, so a missing Traditional entry shows
            // Simplified characters rather than English.
            if (Language == SpellLanguage.TraditionalChinese && Traditional.TryGetValue(key, out var t))
                return t;
            // IsChinese is also true under Traditional, which is what lets the fall-through above
            // work. A null key would throw here from TryGetValue, whereas under English a null key
            // never reaches a lookup and simply yields the fallback.
            if (IsChinese && Chinese.TryGetValue(key, out var s))
                return s;
            // Under English this is the only path, so the fallback must be the English wording. In
            // either Chinese setting it is used when neither table has the key; for example,
            // Get("ui.unknown", "x") returns "x".
            return fallback;
        }

        /// <summary>
        /// Looks up the key's Value string with no prefix, against the plain name entries. For
        /// example, "fireball" gives 火球 in both Chinese tables and the fallback in English.
        /// </summary>
        public static string Spell(SpellKey key, string fallback) => Get(key.Value, fallback);

        public static string Formation(FormationKind formation)
        {
            // Lowercasing with the invariant culture keeps the key the same on any machine, which
            // matters because lookups are case-sensitive. An enum value with no named member
            // prints as digits, so its key finds no entry.
            var k = formation.ToString().ToLowerInvariant();
            // The fallback is the bare lowercase name, so English shows "ring" for a member named
            // Ring, not a capitalised or prefixed form. Chinese shows the "formation.ring" entry
            // instead.
            return Get("formation." + k, k);
        }

        public static string Motion(MotionKind motion)
        {
            // Built the same way as the formation key but with the "motion." prefix. The prefix
            // keeps shared names apart: "motion.spiral" is 螺旋飞行 while "formation.spiral" is 螺旋.
            var k = motion.ToString().ToLowerInvariant();
            // As with formations, English shows the lowercase member name itself.
            return Get("motion." + k, k);
        }

        /// <summary>The separator between list items.</summary>
        public static string Sep => IsChinese ? "，" : ", ";

        /// <summary>The colon joining a label to its contents.</summary>
        public static string Colon => IsChinese ? "：" : ": ";

        /// <summary>Opens a parenthetical addendum.</summary>
        public static string OpenParen => IsChinese ? "（" : " (";

        /// <summary>Closes a parenthetical addendum.</summary>
        public static string CloseParen => IsChinese ? "）" : ")";

        // A count and a thing it counts. The unit is per language.
        public static string Count(int count, string name)
        {
            // The invariant culture keeps the number's form independent of the machine's culture,
            // so the digits read the same in every language.
            var n = count.ToString(CultureInfo.InvariantCulture);
            // Unlike most text here, the unit is fixed in code per language rather than looked up
            // through Get.
            switch (Language)
            {
                // For example, Count(3, "火球") gives "3 个火球", with a space between the number and
                // the classifier and the name joined directly.
                case SpellLanguage.Chinese: return n + " 个" + name;
                // Same form with the Traditional classifier: Count(3, "火球") gives "3 個火球".
                case SpellLanguage.TraditionalChinese: return n + " 個" + name;
                // English, and any setting not matched above, gives for example Count(3,
                // "Fireball") → "3 x Fireball".
                default: return n + " x " + name;
            }
        }

        /// <summary>The description for a persistent rule's trigger.</summary>
        public static string TriggerEach(PayloadTrigger trigger)
        {
            // The switch only chooses the key and its English fallback; Get does the translation,
            // so English receives the literal fallback.
            switch (trigger)
            {
                case PayloadTrigger.OnMiss: return Get("trigger.each_miss", "On each miss");
                case PayloadTrigger.OnKill: return Get("trigger.each_kill", "On each kill");
                // Every trigger other than OnMiss and OnKill, including a value with no named
                // member, is described as a hit.
                default: return Get("trigger.each_hit", "On each hit");
            }
        }

        /// <summary>A mark's name in running text. Falls back to the English name, then to the key.</summary>
        public static string Mark(MarkKind mark)
        {
            // Uses the same lowercase-key scheme as Formation, so MarkKind.Chill looks up
            // "mark.chill", which is 冰冻 in Simplified and 凍結 in Traditional.
            var k = mark.ToString().ToLowerInvariant();
            // The fallback is computed before Get runs but is used only in English or when no
            // table has the key. When EnglishMark returns null for an unlisted mark, the ?? drops
            // to the lowercase name. So Chill reads "Frozen" in English, while an unlisted mark
            // reads as its lowercase member name.
            return Get("mark." + k, EnglishMark(mark) ?? k);
        }

        /// <summary>
        /// Gives English display names for marks, mostly as states (Burn becomes "Burning", Stone
        /// becomes "Petrified") rather than the member names. Brand, Hex and Blind keep the
        /// member's own spelling.
        /// </summary>
        private static string EnglishMark(MarkKind mark)
        {
            switch (mark)
            {
                case MarkKind.Burn: return "Burning";
                case MarkKind.Chill: return "Frozen";
                case MarkKind.Poison: return "Poisoned";
                case MarkKind.Oil: return "Oily";
                case MarkKind.Soak: return "Wet";
                case MarkKind.Shock: return "Electrocuted";
                case MarkKind.Brand: return "Brand";
                case MarkKind.Hex: return "Hex";
                case MarkKind.Stone: return "Petrified";
                case MarkKind.Fear: return "Feared";
                case MarkKind.Blind: return "Blind";
                // Returning null here is the signal that Mark's ?? relies on. Any string returned
                // instead would take the place of the lowercase-name fallback.
                default: return null;
            }
        }

        /// <summary>How a payload is delivered, as a standing description.</summary>
        public static string Delivery(DeliveryKind delivery)
        {
            // As in TriggerEach, the switch only picks the key and the English phrase, and Get
            // decides which one is shown.
            switch (delivery)
            {
                case DeliveryKind.Anchored: return Get("delivery.anchored", "appears at the point");
                case DeliveryKind.Descend: return Get("delivery.descend", "falls from above");
                // Any delivery other than Anchored or Descend is described as travelling,
                // including a value with no named member.
                default: return Get("delivery.projectile", "travels");
            }
        }

        // ------------------------------------------------------------------ translations

        private static readonly Dictionary<string, string> Chinese = new Dictionary<string, string>
        {
            // names
            { "fireball", "火球" }, { "frostbolt", "冰弹" }, { "meteor", "陨石" },
            { "split", "分裂" }, { "empower", "强化" }, { "ring", "环形" },
            { "transmute_meteor", "转化：陨石" }, { "meteor_strike", "陨石天降" }, { "sigil", "蚀骨法阵" },
            { "ritual", "仪式" }, { "lightning", "雷电" }, { "skyfall", "天降" },
            { "onhit", "命中之后" }, { "onmiss", "落空之后" }, { "else", "否则" },
            { "pulse", "脉动" }, { "pierce", "穿透" }, { "concussion", "震退" },
            { "gather", "聚拢" }, { "next", "下一发" }, { "brand", "圣印" }, { "hex", "咒缚" },
            { "stone", "石印" }, { "sanctuary", "圣域" }, { "radiance", "圣辉" },
            { "blood", "血价" }, { "catalyst", "催化" }, { "vigil", "守望" },
            { "nail", "圣钉" }, { "stake", "法阵钉" }, { "vial", "封瓶" },
            { "stitch", "缝尸线" }, { "spare", "不伤自己" }, { "bloodrite", "血祭" },
            { "onkill", "击杀之后" }, { "bounce", "弹跳" }, { "raise", "招魂" },
            { "grave_goods", "陪葬" }, { "venom", "毒液瓶" },

            // trigger labels
            { "trigger.on_hit", "命中之后" }, { "trigger.on_miss", "落空之后" }, { "trigger.on_kill", "击杀之后" },
            { "trigger.each_hit", "每次命中后" }, { "trigger.each_miss", "每次落空后" }, { "trigger.each_kill", "每次击杀后" },
            { "ui.bounces", "碰到墙壁和地面会弹开，最多 {0} 次" },

            // payload descriptions (single-charge)
            { "payload.onward", "自触发点继续" }, { "payload.at_point", "出现在触发点" }, { "payload.onto_point", "落向触发点" },
            { "delivery.anchored", "出现在指定点" }, { "delivery.descend", "从天而降" }, { "delivery.projectile", "向前飞行" },

            // formation
            { "formation.spread", "散射" }, { "formation.ring", "环形" }, { "formation.spiral", "螺旋" },

            // motion
            { "motion.spiral", "螺旋飞行" }, { "motion.orbit", "环绕" }, { "motion.homing", "追踪" }, { "motion.arc", "抛物线" },

            // marks
            { "mark.burn", "燃烧" }, { "mark.chill", "冰冻" }, { "mark.poison", "猛毒" },
            { "mark.oil", "油性" }, { "mark.soak", "潮湿" }, { "mark.shock", "触电" },
            { "mark.brand", "圣印" }, { "mark.hex", "咒缚" }, { "mark.stone", "石化" },
            { "mark.fear", "恐惧" }, { "mark.blind", "失明" },

            { "ui.times", "个" }, { "ui.damage_each", "点伤害/个" }, { "ui.damage", "点伤害" }, { "ui.total", "合计" }, { "ui.emissions", "个效果" },
            { "ui.trigger_more_before", "触发后至多" }, { "ui.trigger_more_after", "个" },
            { "ui.mana", "法力" }, { "ui.paid_in_blood_before", "其中 " }, { "ui.paid_in_blood_after", "法力改用生命值支付" }, { "ui.health", "生命" },
            { "ui.capped", "上限" }, { "ui.nothing", "无效果" }, { "ui.pools", "处水洼" }, { "ui.bursts", "在停下处炸开一片" },
            { "ui.raises", "范围内的尸体会作为亡灵起身" }, { "ui.consumes", "范围内的物品会作为陪葬品被消耗" },
            { "ui.cast_time", "咏唱时间" }, { "ui.seconds", " 秒" },
            { "ui.targeting_point", "需要指向地面上的一个点" },
            { "ui.per_second", "秒" }, { "ui.mana_per_second", "法力/秒（按住期间）" },
            { "ui.damage_every", "每 {1} 秒 {0} 点伤害" }, { "ui.damage_every_per_beam", "每道光束每 {1} 秒 {0} 点伤害" },
            { "ui.omitted_from_beam", "光束需要按住，不是光束的法术不随它施放，已略去 {0} 个效果" },
            { "ui.beam_no_payload", "光束无法携带法术：“命中之后”“落空之后”“击杀之后”后面的法术已略去" },
            { "ui.omitted_payload_beam", "被携带的光束无法按住，已略去 {0} 道光束" },
            { "ui.segment", "第 {0} 段（共 {1} 段）" }, { "ui.segment_dropped", "有一段什么都不施放，已略去" },
            { "ui.hand_left", "扳机：" }, { "ui.hand_right", "瞄准键：" }, { "ui.hand_empty", "什么都不施放" },
            { "ui.hand_overflow", "每边最多 {0} 个法术，多出的 {1} 个未计入" },
            { "ui.hand_hint", "“下一发”之后的法术归瞄准键" },

            // held staff
            { "ui.staff_casts", "这根法杖会放出：" },
            // idle explanations
            { "idle.row", "{0}没起作用：{1}" },

            // inscription preview
            { "preview.full", "{0}已经刻满了" }, { "preview.cost", "刻到{0}上：法力 {1} → {2}" },
            { "preview.chant", "，咏唱 {0} 秒 → {1} 秒" },
            { "preview.idle", "刻在那里不会起作用：{0}" }, { "preview.waits", "{0}上它后面还没有法术：刻上它之后，再刻要它带的法术" },

            // the reasons each one says
            { "idle.chant", "白念一段咏唱，什么都没强化" },
            { "idle.modifier", "放出来的东西没有任何变化" },
            { "idle.trigger", "什么都没触发" },
            { "idle.segment", "它没有分出能放的一段" },
            { "idle.other", "被略去，原因见上面几行" },

            // cast lines
            { "cast.next_segment", "下一发：第 {0} 段（共 {1} 段）" }, { "cast.ritual_moved", "仪式被打断：咏唱时移动了。" },
            { "ui.pushes", "击退命中的目标" }, { "ui.pulls", "把命中的目标拉向中心" },
            { "ui.pierces", "穿过 {0} 个目标，每穿一次伤害减 {1}%" },
            { "ui.ground_hits", "“命中之后”最多触发 {0} 次" },
            { "ui.not_alone", "已略去且不扣费：石印只能单独施放，不能被分裂、天降、携带或放进光束" },
            { "ui.unpaired_else", "前面没有可配对的“命中之后”或“落空之后”，这个“否则”无效，它后面的法术留在原处" },
            { "ui.omitted_hit_on_ground", "已略去且不扣费：放在不造成伤害的地面法阵（如招魂法阵）后面的“命中之后”永远不会触发" },
            { "ui.omitted_miss_from_above", "已略去且不扣费：天降的东西必定落地，放在它后面的“落空之后”永远不会触发" },
            { "ui.cut_off_behind_empty", "有一层被携带的法术全被略去，触发不了任何东西，刻在它后面的法术也一并略去" },
            { "cast.fired", "施放" }, { "cast.left", "剩余" },
            { "cast.beam_open", "光束已开启" }, { "cast.beam_close", "光束已关闭" },
            { "cast.not_enough", "法力不足：需要" },
            { "cast.blood_floor", "生命值不足以支付血价" }, { "cast.blood_spent", "本层的血价已付到上限" },
            { "cast.have", "当前" }, { "cast.empty", "法杖上没有法术。" },
            { "cast.all_left_out", "法杖上的法术都放不出来。" },
            { "cast.compiled", "法杖就绪" }, { "cast.preset", "预设" },
            { "cast.channel_start", "开始咏唱" }, { "cast.channel_cancel", "咏唱被打断。" }, { "cast.staff_in_hand", "手里拿着法杖，由它决定施放什么。收起法杖才能用测试程序。" },
            { "render.look", "渲染" }, { "render.per_spell", "按法术：每种图案用它自己该有的渲染" },
        };

        // The same keys in Traditional Chinese.
        private static readonly Dictionary<string, string> Traditional = new Dictionary<string, string>
        {
            { "fireball", "火球" }, { "frostbolt", "冰彈" }, { "meteor", "隕石" },
            { "split", "分裂" }, { "empower", "強化" }, { "ring", "環形" },
            { "transmute_meteor", "轉化：隕石" }, { "meteor_strike", "隕石天降" }, { "sigil", "蝕骨法陣" },
            { "ritual", "儀式" }, { "lightning", "雷電" }, { "skyfall", "天降" },
            { "onhit", "命中之後" }, { "onmiss", "落空之後" }, { "else", "否則" },
            { "pulse", "脈動" }, { "pierce", "穿透" }, { "concussion", "震退" },
            { "gather", "聚攏" }, { "next", "下一發" }, { "brand", "聖印" }, { "hex", "咒縛" },
            { "stone", "石印" }, { "sanctuary", "聖域" }, { "radiance", "聖輝" },
            { "blood", "血價" }, { "catalyst", "催化" }, { "vigil", "守望" },
            { "nail", "聖釘" }, { "stake", "法陣釘" }, { "vial", "封瓶" },
            { "stitch", "縫屍線" }, { "spare", "不傷自己" }, { "bloodrite", "血祭" },
            { "onkill", "擊殺之後" }, { "bounce", "彈跳" }, { "raise", "招魂" },
            { "grave_goods", "陪葬" }, { "venom", "毒液瓶" },

            { "trigger.on_hit", "命中之後" }, { "trigger.on_miss", "落空之後" }, { "trigger.on_kill", "擊殺之後" },
            { "trigger.each_hit", "每次命中後" }, { "trigger.each_miss", "每次落空後" }, { "trigger.each_kill", "每次擊殺後" },
            { "ui.bounces", "碰到牆壁和地面會彈開，最多 {0} 次" },

            { "payload.onward", "從觸發點繼續" }, { "payload.at_point", "出現在觸發點" }, { "payload.onto_point", "落向觸發點" },
            { "delivery.anchored", "出現在指定點" }, { "delivery.descend", "從天而降" }, { "delivery.projectile", "向前飛行" },

            { "formation.spread", "散射" }, { "formation.ring", "環形" }, { "formation.spiral", "螺旋" },
            { "motion.spiral", "螺旋飛行" }, { "motion.orbit", "環繞" }, { "motion.homing", "追蹤" }, { "motion.arc", "拋物線" },

            { "mark.burn", "燃燒" }, { "mark.chill", "凍結" }, { "mark.poison", "中毒" },
            { "mark.oil", "滿身油" }, { "mark.soak", "落湯雞" }, { "mark.shock", "觸電" },
            { "mark.brand", "聖印" }, { "mark.hex", "咒縛" }, { "mark.stone", "石化" },
            { "mark.fear", "恐懼" }, { "mark.blind", "致盲" },

            { "ui.times", "個" }, { "ui.damage_each", "點傷害/個" }, { "ui.damage", "點傷害" }, { "ui.total", "合計" }, { "ui.emissions", "個效果" },
            { "ui.trigger_more_before", "觸發後至多" }, { "ui.trigger_more_after", "個" },
            { "ui.mana", "法力" }, { "ui.paid_in_blood_before", "其中 " }, { "ui.paid_in_blood_after", "法力改用 HP 支付" }, { "ui.health", "HP" },
            { "ui.capped", "上限" }, { "ui.nothing", "無效果" }, { "ui.pools", "處水窪" }, { "ui.bursts", "在停下處炸開一片" },
            { "ui.raises", "範圍內的屍體會作為亡靈起身" }, { "ui.consumes", "範圍內的物品會作為陪葬品被消耗" },
            { "ui.cast_time", "詠唱時間" }, { "ui.seconds", " 秒" },
            { "ui.targeting_point", "需要指向地面上的一個點" },
            { "ui.per_second", "秒" }, { "ui.mana_per_second", "法力/秒（按住期間）" },
            { "ui.damage_every", "每 {1} 秒 {0} 點傷害" }, { "ui.damage_every_per_beam", "每道光束每 {1} 秒 {0} 點傷害" },
            { "ui.omitted_from_beam", "光束需要按住，不是光束的法術不隨它施放，已略去 {0} 個效果" },
            { "ui.beam_no_payload", "光束無法攜帶法術：「命中之後」「落空之後」「擊殺之後」後面的法術已略去" },
            { "ui.omitted_payload_beam", "被攜帶的光束無法按住，已略去 {0} 道光束" },
            { "ui.segment", "第 {0} 段（共 {1} 段）" }, { "ui.segment_dropped", "有一段什麼都不施放，已略去" },
            { "ui.hand_left", "扳機：" }, { "ui.hand_right", "瞄準鍵：" }, { "ui.hand_empty", "什麼都不施放" },
            { "ui.hand_overflow", "每邊最多 {0} 個法術，多出的 {1} 個未計入" },
            { "ui.hand_hint", "「下一發」之後的法術歸瞄準鍵" },

            { "ui.staff_casts", "這根法杖會放出：" },
            { "idle.row", "{0}沒起作用：{1}" },

            { "preview.full", "{0}已經刻滿了" }, { "preview.cost", "刻到{0}上：法力 {1} → {2}" },
            { "preview.chant", "，詠唱 {0} 秒 → {1} 秒" },
            { "preview.idle", "刻在那裡不會起作用：{0}" }, { "preview.waits", "{0}上它後面還沒有法術：刻上它之後，再刻要它帶的法術" },

            { "idle.chant", "白念一段詠唱，什麼都沒強化" },
            { "idle.modifier", "放出來的東西沒有任何變化" },
            { "idle.trigger", "什麼都沒觸發" },
            { "idle.segment", "它沒有分出能放的一段" },
            { "idle.other", "被略去，原因見上面幾行" },

            { "cast.next_segment", "下一發：第 {0} 段（共 {1} 段）" }, { "cast.ritual_moved", "儀式被打斷：詠唱時移動了。" },
            { "ui.pushes", "擊退命中的目標" }, { "ui.pulls", "把命中的目標拉向中心" },
            { "ui.pierces", "穿過 {0} 個目標，每穿一次傷害減 {1}%" },
            { "ui.ground_hits", "「命中之後」最多觸發 {0} 次" },
            { "ui.not_alone", "已略去且不扣費：石印只能單獨施放，不能被分裂、天降、攜帶或放進光束" },
            { "ui.unpaired_else", "前面沒有可配對的「命中之後」或「落空之後」，這個「否則」無效，它後面的法術留在原處" },
            { "ui.omitted_hit_on_ground", "已略去且不扣費：放在不造成傷害的地面法陣（如招魂法陣）後面的「命中之後」永遠不會觸發" },
            { "ui.omitted_miss_from_above", "已略去且不扣費：天降的東西必定落地，放在它後面的「落空之後」永遠不會觸發" },
            { "ui.cut_off_behind_empty", "有一層被攜帶的法術全被略去，觸發不了任何東西，刻在它後面的法術也一併略去" },
            { "cast.fired", "施放" }, { "cast.left", "剩餘" },
            { "cast.beam_open", "光束已開啟" }, { "cast.beam_close", "光束已關閉" },
            { "cast.not_enough", "法力不足：需要" },
            { "cast.blood_floor", "HP 不足以支付血價" }, { "cast.blood_spent", "本層的血價已付到上限" },
            { "cast.have", "目前" }, { "cast.empty", "法杖上沒有法術。" },
            { "cast.all_left_out", "法杖上的法術都放不出來。" },
            { "cast.compiled", "法杖就緒" }, { "cast.preset", "預設組合" },
            { "cast.channel_start", "開始詠唱" }, { "cast.channel_cancel", "詠唱被打斷。" }, { "cast.staff_in_hand", "手裡拿著法杖，由它決定施放什麼。收起法杖才能用測試程式。" },
            { "render.look", "渲染" }, { "render.per_spell", "按法術：每種圖案用它自己該有的渲染" },
        };
    }
}
