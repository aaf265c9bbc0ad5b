using System;
using System.Collections.Generic;

namespace Client.Main.Core.Utilities.ItemTooltip
{
    /// <summary>
    /// The main tooltip body. Text keys of the embedded text table read here, beside the shared
    /// ones (63 price, 64 attack speed, 71 durability, 74 shortfall, 76 required level, 423 not
    /// enough zen, 620 "Excellent", 698 required command, 1101 no price):
    /// 20–26, 3110–3116, 3120–3126 class names by step; 61 "usable by";
    /// 3000 buy price, 3001 sell price; 3010–3023 stats, wing raises, broken and quantity lines;
    /// 3030–3031 skill lines; 3040–3042 harmony and add-option lines; 3050–3053 stat
    /// requirements; 3060–3066 descriptions; 3070–3082 sockets; 3200–3230 option codes 80–110;
    /// 3290, 3292, 3293 option codes 170, 202, 203.
    /// </summary>
    public sealed partial class SourceItemTooltip
    {
        private const int TEXT_SPECIAL_BASE = 3120; // + option code 80..110

        /// <summary>
        /// Writes the whole tooltip into the text buffers: name, price, stats, durability,
        /// requirements, classes, options, harmony, add options, sockets and set options. Pets with
        /// pet info get the pet section instead of the body. With noPrice the price lines are left
        /// out.
        /// </summary>
        private void RenderItemInfo(SourceItem ip, bool isNpcShop, int tooltipType, bool noPrice)
        {
            var attr = ip.Attribute;
            bool heroKnown = (Context.Character ?? MuGame.Network?.GetCharacterState()) != null;

            AddLine(NameColor(ip), true, "%s", ItemDisplayName(ip));

            if ((ip.Type == SourceConstants.ITEM_DARK_HORSE_ITEM || ip.Type == SourceConstants.ITEM_DARK_RAVEN_ITEM)
                && RenderPetItemInfo(ip, tooltipType))
            {
                return;
            }

            if (!noPrice)
                RenderPrice(ip, isNpcShop ? TOOLTIP_TYPE_NPC_SHOP : tooltipType, heroKnown);

            AddSpacer();
            RenderStats(ip);
            RenderDurability(ip, attr);
            RenderDescription(ip);
            RenderRequirements(ip, heroKnown);
            RenderClasses(attr, heroKnown);

            AddSpacer();
            for (int i = 0; i < ip.SpecialNum; i++)
            {
                string text = GetSpecialOptionText(ip.Type, ip.Special[i], ip.SpecialValue[i], 1);
                AddText(text, SourceConstants.TEXT_COLOR_BLUE, false);
            }
            TextNum = g_csItemOption.RenderDefaultOptionText(ip, TextNum);

            RenderHarmony(ip);
            RenderAddOptions(ip);
            RenderSockets(ip);
            TextNum = g_csItemOption.RenderSetOptionListInItem(ip, TextNum, Context.IsEquipped);
        }

        /// <summary>
        /// Writes one formatted line unless the text comes out empty (a missing text key), since
        /// Build stops at the first empty line.
        /// </summary>
        private void AddLine(int color, bool bold, string format, params object[] args)
        {
            AddText(Fmt(format, args), color, bold);
        }

        private void AddText(string text, int color, bool bold)
        {
            if (string.IsNullOrEmpty(text) || TextNum >= MAX_TEXT)
                return;
            TextList[TextNum] = text;
            TextListColor[TextNum] = color;
            TextBold[TextNum] = bold;
            TextNum++;
        }

        private void AddSpacer()
        {
            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;
        }

        /// <summary>Wings whose excellent bits are wing options, so their names take no "Excellent".</summary>
        private static bool IsOptionWing(int type)
        {
            return (type >= 6147 && type <= 6150) || type == SourceConstants.ITEM_CAPE_OF_LORD || (type >= 6180 && type <= 6184)
                   || (type >= 6186 && type <= 6187) || (type >= 6193 && type <= 6194);
        }

        private string ItemDisplayName(SourceItem ip)
        {
            var attr = ip.Attribute;
            if (ip.Type == SourceConstants.ITEM_ORB_OF_SUMMONING)
                return Fmt("%s %s", SkillName(30 + ip.Level), GlobalText[102]);
            if (ip.Type == SourceConstants.ITEM_TRANSFORMATION_RING)
            {
                string monster = TransformationRingMonsterName(ip.Level);
                return monster != null ? Fmt("%s %s", monster, GlobalText[103]) : attr.Name;
            }
            if (ip.Type == SourceConstants.ITEM_DARK_HORSE_ITEM || ip.Type == SourceConstants.ITEM_DARK_RAVEN_ITEM)
                return attr.Name;

            string name = attr.Name;
            string setName = string.Empty;
            if (ip.AncientDiscriminator > 0 && g_csItemOption.GetSetItemName(ref setName, ip.Type, ip.AncientDiscriminator))
                name = setName + name;
            else if (ip.ExcellentFlags > 0 && !IsOptionWing(ip.Type) && ip.Type < SourceConstants.ITEM_POTION)
                name = Fmt("%s %s", GlobalText[620], name);
            return ip.Level > 0 ? Fmt("%s +%d", name, ip.Level) : name;
        }

        /// <summary>
        /// Jewels yellow, ancient items green-blue, archangel weapons purple, excellent green,
        /// + 7 and up yellow, items with options blue, the rest white.
        /// </summary>
        private static int NameColor(SourceItem ip)
        {
            if (COMGEM.Check_Jewel(ip.Type) != COMGEM.NOGEM)
                return SourceConstants.TEXT_COLOR_YELLOW;
            if (ip.AncientDiscriminator > 0)
                return SourceConstants.TEXT_COLOR_GREEN_BLUE;
            if (ip.Type == SourceConstants.ITEM_DIVINE_STAFF_OF_ARCHANGEL || ip.Type == SourceConstants.ITEM_DIVINE_SWORD_OF_ARCHANGEL || ip.Type == SourceConstants.ITEM_DIVINE_CB_OF_ARCHANGEL || ip.Type == SourceConstants.ITEM_DIVINE_SCEPTER_OF_ARCHANGEL)
                return SourceConstants.TEXT_COLOR_PURPLE;
            if (ip.ExcellentFlags > 0 && !IsOptionWing(ip.Type))
                return SourceConstants.TEXT_COLOR_GREEN;
            if (ip.Level >= 7)
                return SourceConstants.TEXT_COLOR_YELLOW;
            return ip.SpecialNum > 0 ? SourceConstants.TEXT_COLOR_BLUE : SourceConstants.TEXT_COLOR_WHITE;
        }

        /// <summary>Price colour bands: 10,000,000 and up red, 1,000,000 yellow, 100,000 green.</summary>
        private static int PriceColor(long price)
        {
            if (price >= 10000000) return SourceConstants.TEXT_COLOR_RED;
            if (price >= 1000000) return SourceConstants.TEXT_COLOR_YELLOW;
            if (price >= 100000) return SourceConstants.TEXT_COLOR_GREEN;
            return SourceConstants.TEXT_COLOR_WHITE;
        }

        /// <summary>
        /// NPC shop: the buy price with tax. Own or another player's shop: the set price, "not
        /// enough zen" when buying, "no price" in one's own shop. Inventory beside an open NPC
        /// shop: the sell price, unless the item may not be sold.
        /// </summary>
        private void RenderPrice(SourceItem ip, int tooltipType, bool heroKnown)
        {
            if (tooltipType == TOOLTIP_TYPE_NPC_SHOP)
            {
                long value = ItemValue(ip, SourceItemValue.GOLD_BUY);
                if (value < 0)
                    return;
                long taxed = value + value * Context.NpcTaxRate / 100;
                AddLine(PriceColor(taxed), true, GlobalText[3000], ConvertTaxGold(value));
                if (heroKnown && Hero.Gold < taxed)
                    AddLine(SourceConstants.TEXT_COLOR_RED, true, GlobalText[423]);
            }
            else if (tooltipType == TOOLTIP_TYPE_MY_SHOP || tooltipType == TOOLTIP_TYPE_PURCHASE_SHOP)
            {
                int price = 0;
                if (GetPersonalItemPrice(0, ref price, g_IsPurchaseShop))
                {
                    AddLine(PriceColor(price), true, GlobalText[63], ConvertGold(price));
                    if (g_IsPurchaseShop == PSHOPWNDTYPE_PURCHASE && heroKnown && Hero.Gold < price)
                        AddLine(SourceConstants.TEXT_COLOR_RED, true, GlobalText[423]);
                }
                else if (g_IsPurchaseShop == PSHOPWNDTYPE_SALE)
                {
                    AddLine(SourceConstants.TEXT_COLOR_RED, true, GlobalText[1101]);
                }
            }
            else if (tooltipType == TOOLTIP_TYPE_INVENTORY && IsNpcShopVisible && !Check_ItemAction(ip, eITEM_SELL))
            {
                long value = ItemValue(ip, SourceItemValue.GOLD_SELL);
                if (value >= 0)
                    AddLine(SourceConstants.TEXT_COLOR_WHITE, true, GlobalText[3001], ConvertGold(value));
            }
        }

        private void RenderStats(SourceItem ip)
        {
            if (ip.DamageMin > 0 || ip.DamageMax > 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[ip.TwoHand ? 3011 : 3010], ip.DamageMin, ip.DamageMax);
            if (ip.WeaponSpeed > 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[64], ip.WeaponSpeed);
            if (ip.MagicPower > 0)
            {
                // Books raise curse, scepters their pet's attack, staffs wizardry.
                int key = ip.Type is >= 2581 and <= 2589 ? 3018 : IsCepterItem(ip.Type) ? 3019 : 3017;
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[key], ip.MagicPower);
            }
            if (ip.Defense > 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3012], ip.Defense);
            if (ip.MagicDefense > 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3013], ip.MagicDefense);
            if (ip.SuccessfulBlocking > 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3014], ip.SuccessfulBlocking);
            if (ip.WalkSpeed > 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3015], ip.WalkSpeed);
            if (GetWingBonus(ip, out int damage, out int absorb))
            {
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3016], damage);
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3020], absorb);
            }
        }

        /// <summary>
        /// Damage raise and damage absorbed, in percent, of wings and capes by tier: first wings 12
        /// + 2 per level each, second 32 / 25 + 1 per level, capes 20 / 10 + 2 per level, third
        /// 39 + 2 per level each.
        /// </summary>
        private static bool GetWingBonus(SourceItem ip, out int damage, out int absorb)
        {
            int level = ip.Level;
            if (ip.Type is >= 6144 and <= 6146 || ip.Type == SourceConstants.ITEM_WING_OF_CURSE)
            {
                damage = 12 + level * 2;
                absorb = 12 + level * 2;
            }
            else if (ip.Type is >= 6147 and <= 6150 || ip.Type == SourceConstants.ITEM_WINGS_OF_DESPAIR)
            {
                damage = 32 + level;
                absorb = 25 + level;
            }
            else if (ip.Type == SourceConstants.ITEM_CAPE_OF_LORD || ip.Type == SourceConstants.ITEM_CAPE_OF_FIGHTER)
            {
                damage = 20 + level * 2;
                absorb = 10 + level * 2;
            }
            else if (ip.Type is >= 6180 and <= 6184 || ip.Type == SourceConstants.ITEM_WING_OF_DIMENSION || ip.Type == SourceConstants.ITEM_CAPE_OF_OVERRULE)
            {
                damage = 39 + level * 2;
                absorb = 39 + level * 2;
            }
            else
            {
                damage = absorb = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Worn items show current and maximum durability, red with a warning line when broken (0);
        /// stackable potions and jewels (group 14, no durability) show their count instead.
        /// </summary>
        private void RenderDurability(SourceItem ip, SourceItemAttribute attr)
        {
            int maxDurability = CalcMaxDurability(ip, attr, ip.Level);
            if (ip.Type < SourceConstants.ITEM_POTION && maxDurability > 0 && !ip.bPeriodItem)
            {
                bool broken = ip.Durability <= 0;
                int color = broken ? SourceConstants.TEXT_COLOR_RED : SourceConstants.TEXT_COLOR_WHITE;
                AddLine(color, false, GlobalText[71], ip.Durability, maxDurability);
                if (broken)
                    AddLine(SourceConstants.TEXT_COLOR_RED, true, GlobalText[3022]);
            }
            else if (ip.Type >= SourceConstants.ITEM_POTION && attr.Durability == 0 && attr.MagicDur == 0 && ip.Durability > 1)
            {
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[3023], ip.Durability);
            }
        }

        private void RenderDescription(SourceItem ip)
        {
            int key = ip.Type switch
            {
                SourceConstants.ITEM_JEWEL_OF_BLESS => 3060,
                SourceConstants.ITEM_JEWEL_OF_SOUL => 3061,
                SourceConstants.ITEM_JEWEL_OF_CHAOS => 3062,
                SourceConstants.ITEM_JEWEL_OF_HARMONY => 3063,
                SourceConstants.ITEM_JEWEL_OF_LIFE => 3064,
                >= SourceConstants.ITEM_POTION + 1 and <= SourceConstants.ITEM_POTION + 3 => 3065,
                >= SourceConstants.ITEM_POTION + 4 and <= SourceConstants.ITEM_LARGE_MANA_POTION => 3066,
                _ => 0,
            };
            if (key != 0)
                AddLine(SourceConstants.TEXT_COLOR_WHITE, false, GlobalText[key]);
        }

        /// <summary>
        /// One line per requirement; when the hero is known and falls short, the line turns red and
        /// a second red line gives the shortfall. A harmony option that is in force lowers the
        /// strength and agility needed.
        /// </summary>
        private void RenderRequirements(SourceItem ip, bool heroKnown)
        {
            int strengthDown = 0;
            int agilityDown = 0;
            if (ip.Jewel_Of_Harmony_Option != 0 && ip.Level >= ip.Jewel_Of_Harmony_OptionLevel)
            {
                var capability = new StrengthenCapability();
                g_pUIJewelHarmonyinfo.GetStrengthenCapability(capability, ip, 0);
                if (capability.SI_isNB)
                {
                    strengthDown = capability.SI_NB.SI_force;
                    agilityDown = capability.SI_NB.SI_activity;
                }
            }

            var hero = CharacterAttribute;
            AddRequirement(GlobalText[76], ip.RequireLevel, hero.Level, heroKnown);
            AddRequirement(GlobalText[3050], ip.RequireStrength - strengthDown, hero.Strength + hero.AddStrength, heroKnown);
            AddRequirement(GlobalText[3051], ip.RequireDexterity - agilityDown, hero.Dexterity + hero.AddDexterity, heroKnown);
            AddRequirement(GlobalText[3052], ip.RequireVitality, hero.Vitality + hero.AddVitality, heroKnown);
            AddRequirement(GlobalText[3053], ip.RequireEnergy, hero.Energy + hero.AddEnergy, heroKnown);
            AddRequirement(GlobalText[698], ip.RequireCharisma, hero.Charisma + hero.AddCharisma, heroKnown);
        }

        private void AddRequirement(string format, int need, int have, bool heroKnown)
        {
            if (need <= 0)
                return;
            bool shortOf = heroKnown && have < need;
            AddLine(shortOf ? SourceConstants.TEXT_COLOR_RED : SourceConstants.TEXT_COLOR_WHITE, false, format, need);
            if (shortOf)
                AddLine(SourceConstants.TEXT_COLOR_RED, false, GlobalText[74], need - have);
        }

        /// <summary>
        /// "Usable by" lines for the classes the row allows (none when it allows every class or
        /// none), named by the class step each needs; dark red when the hero's class cannot use it.
        /// </summary>
        private void RenderClasses(SourceItemAttribute attr, bool heroKnown)
        {
            var classes = attr.RequireClass;
            int allowed = 0;
            foreach (int step in classes)
                if (step != 0)
                    allowed++;
            if (allowed == 0 || allowed == classes.Length)
                return;

            int myClass = gCharacterManager.GetBaseClass(Hero.Class);
            int myStep = gCharacterManager.GetStepClass(Hero.Class);
            bool usable = myClass < classes.Length && classes[myClass] != 0 && classes[myClass] <= myStep;
            int color = !heroKnown || usable ? SourceConstants.TEXT_COLOR_WHITE : SourceConstants.TEXT_COLOR_DARKRED;
            for (int c = 0; c < classes.Length; c++)
            {
                if (classes[c] == 0)
                    continue;
                int key = classes[c] switch { 1 => 20 + c, 2 => 3110 + c, _ => 3120 + c };
                AddLine(color, false, GlobalText[61], GlobalText[key]);
            }
        }

        /// <summary>
        /// The harmony option's text at its level: orange when in force, grey with the level it
        /// needs while the item's + level is below the option level.
        /// </summary>
        private void RenderHarmony(SourceItem ip)
        {
            int option = ip.Jewel_Of_Harmony_Option;
            if (option == 0)
                return;
            var kind = g_pUIJewelHarmonyinfo.GetItemType(ip.Type);
            if (kind == StrengthenItem.SI_None || !g_pUIJewelHarmonyinfo.IsHarmonyJewelOption(kind, option))
                return;
            var data = g_pUIJewelHarmonyinfo.GetHarmonyJewelOptionInfo(kind, option);
            if (string.IsNullOrEmpty(data.Name))
                return;

            int level = ip.Jewel_Of_Harmony_OptionLevel;
            int value = level >= 0 && level < data.HarmonyJewelLevel.Length ? data.HarmonyJewelLevel[level] : 0;
            bool active = ip.Level >= level;
            AddSpacer();
            AddLine(active ? SourceConstants.TEXT_COLOR_ORANGE : SourceConstants.TEXT_COLOR_GRAY, false, GlobalText[3040], Fmt(data.Name, value));
            if (!active)
                AddLine(SourceConstants.TEXT_COLOR_GRAY, false, GlobalText[3041], level);
        }

        /// <summary>The add options of an item with the 380 option on, and how long they last if timed.</summary>
        private void RenderAddOptions(SourceItem ip)
        {
            if (!ip.option_380)
                return;
            var texts = new List<string>();
            g_pItemAddOptioninfo.GetItemAddOptionInfoText(texts, ip.Type);
            bool first = true;
            foreach (string text in texts)
            {
                if (string.IsNullOrEmpty(text))
                    continue;
                if (first)
                    AddSpacer();
                first = false;
                AddText(text, SourceConstants.TEXT_COLOR_PURPLE, false);
            }
            uint time = g_pItemAddOptioninfo.GetItemAddOptionInfo(ip.Type).m_Time;
            if (!first && time > 0)
                AddLine(SourceConstants.TEXT_COLOR_PURPLE, false, GlobalText[3042], g_StringTime(time, true));
        }

        /// <summary>One line per socket (its seed's option and value, or empty), then the bonus option.</summary>
        private void RenderSockets(SourceItem ip)
        {
            if (!IsSocketItem(ip) || ip.SocketCount <= 0)
                return;
            AddSpacer();
            AddLine(SourceConstants.TEXT_COLOR_VIOLET, false, GlobalText[3070]);
            for (int i = 0; i < ip.SocketCount && i < ip.SocketSeedID.Length; i++)
            {
                int seed = ip.SocketSeedID[i];
                if (seed == SOCKET_EMPTY)
                    AddLine(SourceConstants.TEXT_COLOR_GRAY, false, GlobalText[3071], i + 1);
                else if (seed is >= 0 and <= 5)
                    AddLine(SourceConstants.TEXT_COLOR_VIOLET, false, GlobalText[3072], i + 1, Fmt(GlobalText[3075 + seed], GetSocketOptionValue(ip, i)));
                else
                    AddLine(SourceConstants.TEXT_COLOR_GRAY, false, GlobalText[3073], i + 1);
            }
            if (ip.SocketSeedSetOption is > 0 and <= 2)
                AddLine(SourceConstants.TEXT_COLOR_VIOLET, false, GlobalText[3080 + ip.SocketSeedSetOption]);
        }

        /// <summary>
        /// Only items whose model lives under a partCharge folder of the item table (items bought
        /// for cash, which are not repaired) count.
        /// </summary>
        private static bool IsPartChargeItem(SourceItem ip)
        {
            if (ip == null || ip.Type < 0 || ip.Type >= SourceConstants.MAX_ITEM)
                return false;
            var definition = ItemDatabase.GetItemDefinition(ip.Type / SourceConstants.MAX_ITEM_INDEX, ip.Type % SourceConstants.MAX_ITEM_INDEX);
            return definition?.TexturePath?.Contains("partCharge", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// The text of an option code from SourceItemAttributes.AddSpecial: 80–110 the item options
        /// (keys 3200–3230), 170 command, 202/203 the ring and pendant raises, anything else a
        /// skill number. With detail 1 a skill line also gives its mana cost, when it has one.
        /// </summary>
        private string GetSpecialOptionText(int type, int specialCode, int value, int detail)
        {
            switch (specialCode)
            {
                case >= 80 and <= 110:
                    return Fmt(GlobalText[TEXT_SPECIAL_BASE + specialCode], value);
                case 170:
                    return Fmt(GlobalText[3290], value);
                case 202:
                    return Fmt(GlobalText[3292], value);
                case 203:
                    return Fmt(GlobalText[3293], value);
                case <= 0:
                    return string.Empty;
                default:
                    int mana = SkillManaCost(specialCode);
                    return detail != 0 && mana > 0
                        ? Fmt(GlobalText[3030], SkillName(specialCode), mana)
                        : Fmt(GlobalText[3031], SkillName(specialCode));
            }
        }

        /// <summary>
        /// Fills the Dark Raven's fighting numbers from its level: damage 180 + 15 per level (to 20
        /// more), attack rate 16 per level, speed 20 + 4 per 5 levels. The horse's are its own
        /// (life, level and experience come with the pet info).
        /// </summary>
        private static void CalcPetInfo(SourcePetInfo pet)
        {
            if (pet.m_dwPetType != SourcePetInfo.PET_TYPE_DARK_SPIRIT)
                return;
            int level = Math.Max(0, pet.m_wLevel);
            pet.m_wDamageMin = 180 + level * 15;
            pet.m_wDamageMax = pet.m_wDamageMin + 20;
            pet.m_wAttackSuccess = level * 16;
            pet.m_wAttackSpeed = 20 + level * 4 / 5;
        }

        /// <summary>
        /// The Dark Horse item's options come from the pet: it always gives its Earthshake skill.
        /// Other items are left as they are.
        /// </summary>
        private static void SetPetItemConvert(SourceItem ip, SourcePetInfo pet)
        {
            if (ip.Type != SourceConstants.ITEM_DARK_HORSE_ITEM || pet == null)
                return;
            ip.SpecialNum = 0;
            ip.AddSpecial(SourceConstants.AT_SKILL_DARK_HORSE);
        }
    }
}
