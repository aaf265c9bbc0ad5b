/*
 * Builds the tooltip lines shown for repairing an item. BuildRepair resolves the context and hero,
 * turns the item into a SourceItem and returns an empty list for any type excluded by IsRepairBan
 * or by its own type lists. Otherwise it writes a repair cost, a coloured name and a durability
 * line into the shared TextList, TextListColor and TextBold buffers, then copies them out as
 * SourceTooltipLine values. RepairGold prices a repair from item value and durability. The pet and
 * set-option helpers write into the same buffers and return or advance TextNum, so each later
 * write continues after the earlier ones; SkipNum counts spacer and pet lines.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;

namespace Client.Main.Core.Utilities.ItemTooltip
{
    public sealed partial class SourceItemTooltip
    {
        private static readonly string[] s_chaosEventName = [
            "히돼?고향 여행권", "펜티엄4 컴퓨터", "디지탈카메라", "로지텍 무선 마우스+키보드 세트",
            "256M 램", "6개?잡지 구독권", "문화상품권(만원)", "뮤 머그컵", "뮤 T셔츠",
            "뮤 10시간 무료이용권"];

        private static readonly string[] s_summonMonsterNames = [
            "Budge Dragon", "Giant", "Skeleton", "Poison Bull Fighter",
            "Thunder Lich", "Death Cow"];

        /// <summary>
        /// Twelve [low, high] pairs in two runs of six; the low values rise and each run ends with
        /// an upper bound of 999.
        /// </summary>
        private static readonly int[][] g_iChaosCastleLevel = [
            [15, 49], [50, 119], [120, 179], [180, 239], [240, 299], [300, 999],
            [15, 29], [30, 99], [100, 159], [160, 219], [220, 279], [280, 999]];
        private static readonly int[] g_iChaosCastleZen = [25, 80, 150, 250, 400, 650];
        /// <summary>
        /// Fourteen [low, high] pairs in two runs of seven, all with 999 as the upper bound.
        /// </summary>
        private static readonly int[][] g_iKalimaLevel = [
            [40, 999], [131, 999], [181, 999], [231, 999], [281, 999], [331, 999], [350, 999],
            [20, 999], [111, 999], [161, 999], [211, 999], [261, 999], [311, 999], [350, 999]];

        /// <summary>
        /// The field has the same name as the GlobalText type, so its initializer must qualify the
        /// type through Utilities. Throughout the file it is indexed by number to fetch format
        /// strings.
        /// </summary>
        private static readonly GlobalText.TextTable GlobalText = Utilities.GlobalText.Table;

        /// <summary>
        /// Returns an empty list whenever no line should be shown: the item cannot be converted, it
        /// is repair-banned, or it matches one of the excluded type lists below. An empty list is
        /// also returned when the price lookup reports -1.
        /// </summary>
        public List<SourceTooltipLine> BuildRepair(InventoryItem item, ItemTooltipContext? context)
        {
            var lines = new List<SourceTooltipLine>();
                        // Context, _item and Hero are instance state that later helpers read. They
                        // must be set before CreateSourceItem and the text writers run.
                        Context = context ?? ItemTooltipContext.Default;
            _item = item;
            // An explicit character state in the context takes precedence; otherwise the network's
            // current state is used, and the network may itself be null.
            var state = Context.Character ?? MuGame.Network?.GetCharacterState();
            Hero = ItemTooltipHero.From(state);
            // Publishes the hero globally so that static helpers working on the converted item see
            // the same character.
            ItemTooltipHero.SetCurrent(Hero);
            var ip = CreateSourceItem(item);
            if (ip == null)
                return lines;

            // RepairGold reads the pet level from PetInfo, so it has to be attached before
            // pricing.
            ip.PetInfo = Context.PetInfo;

            if (IsRepairBan(ip)) return lines;
            if (ip.Type >= 6739 && ip.Type <= 6749) return lines;
            switch (ip.Type)
            {
                case 6759:
                case 6760:
                case 6761:
                case 6763:
                case 6765:
                case 6766:
                case 6767:
                case 6768:
                case 6769:
                case 6770:
                case 6771:
                case 6777:
                case 7280:
                case 7281:
                case 7288:
                case 7289:
                case 7290:
                case 7291:
                case 7292:
                case 7301:
                    return lines;
            }

            if ((ip.Type >= 7302 && ip.Type <= 7307) || (ip.Type >= 6274 && ip.Type <= 6279) || (ip.Type >= 7282 && ip.Type <= 7287) || (ip.Type >= 7294 && ip.Type <= 7297) || (ip.Type >= 7298 && ip.Type <= 7300)) return lines;

            var attr = ip.Attribute;

            // The text buffers are shared with other tooltip builders on this instance. Clearing
            // them, and resetting both counters to 0, keeps text from an earlier build from
            // leaking into this one.
            Array.Clear(TextListColor, 0, TextListColor.Length);
            Array.Clear(TextBold, 0, TextBold.Length);
            for (var i = 0; i < MAX_TEXT; i++) TextList[i] = null;
            TextNum = 0;
            SkipNum = 0;
            var level = ip.Level;

            // The checks run in order and the first match wins. For example, an item with special
            // options and excellent flags gets 4 even at level 9, while a level 9 item without
            // them gets 3.
            int color;
            if (ip.Type == 7181 || ip.Type == 7182 || ip.Type == 6159)
                color = 3;
            else if (COMGEM.isCompiledGem(ip))
                color = 3;
            else if (ip.Type == 2570 || ip.Type == 19 || ip.Type == 2066 || ip.Type == 1037)
                color = 6;
            else if (ip.Type == 7185 || ip.Type == 7186 || ip.Type == 7187)
                color = 3;
            else if (ip.SpecialNum > 0 && ip.ExcellentFlags > 0)
                color = 4;
            else if (level >= 7)
                color = 3;
            else
                color = ip.SpecialNum > 0 ? 1 : 0;

            // These types ignore the excellent and gem rules above. For them, colour depends only
            // on level and special options, and the name is printed without the excellent prefix.
            var specialHighlight = (ip.Type >= 6147 && ip.Type <= 6150)
                            || ip.Type == 6686
                            || (ip.Type >= 6180 && ip.Type <= 6184)
                            || (ip.Type >= 6186 && ip.Type <= 6187)
                            || (ip.Type >= 6193 && ip.Type <= 6194);
            if (specialHighlight)
                color = level >= 7 ? 3 : ip.SpecialNum > 0 ? 1 : 0;

            // The resulting layout is slot 0 blank, slot 1 repair cost, slot 2 blank, slot 3 name,
            // slot 4 blank, slot 5 durability, slot 6 blank. Each blank is counted in SkipNum.
            if (ip.Type < 7168)
            {
                swprintf(TextNum, "\n");
                TextNum++;
                SkipNum++;
                var durability = CalcMaxDurability(ip, attr, level);
                // A fully durable item shows a cost of "0" without calling the price calculation.
                if (ip.Durability < durability)
                {
                    var repairGold = RepairGold(ip, Context.NpcRepairShop);
                    // Returns the still-empty list, so a -1 price hides the whole tooltip rather
                    // than showing a partial one.
                    if (repairGold == -1)
                        return lines;

                    swprintf(TextNum, GlobalText[238], ConvertGold(repairGold));
                    TextListColor[TextNum] = color;
                }
                else
                {
                    swprintf(TextNum, GlobalText[238], "0");
                    TextListColor[TextNum] = color;
                }
                TextBold[TextNum] = true;
                TextNum++;
            }
            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;

            // This type names a skill from its level. For example, level 2 gives SkillName(32).
            if (ip.Type == 6155)
            {
                swprintf(TextNum, "%s %s", SkillName(30 + level), GlobalText[102]);
            }
            else if (ip.Type == 6666)
            {
                var monsterName = TransformationRingMonsterName(level);
                if (monsterName != null)
                {
                    swprintf(TextNum, "%s %s", monsterName, GlobalText[103]);
                }
            }
            else if (ip.Type == 6660 || ip.Type == 6661)
            {
                swprintf(TextNum, "%s", attr.Name);
            }
            else if (specialHighlight)
            {
                // At level 0 the "+N" suffix is left out. At level 5 the line reads "Name +5".
                if (level == 0)
                    swprintf(TextNum, "%s", attr.Name);
                else
                    swprintf(TextNum, "%s +%d", attr.Name, level);
            }
            else if (ip.ExcellentFlags > 0)
            {
                if (level == 0)
                    swprintf(TextNum, "%s %s", GlobalText[620], attr.Name);
                else
                    swprintf(TextNum, "%s %s +%d", GlobalText[620], attr.Name, level);
            }
            else
            {
                if (level == 0)
                    swprintf(TextNum, "%s", attr.Name);
                else
                    swprintf(TextNum, "%s +%d", attr.Name, level);
            }

            TextListColor[TextNum] = color;
            TextBold[TextNum] = true;
            TextNum++;
            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;

            // Period items get no durability line. The format string receives the current value
            // first and the maximum second.
            if (ip.Type < 7168 && !ip.bPeriodItem)
            {
                var maxDur = CalcMaxDurability(ip, attr, level);
                swprintf(TextNum, GlobalText[71], ip.Durability, maxDur);
                TextListColor[TextNum] = 0;
                TextBold[TextNum] = false;
                TextNum++;
            }

            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;

            // Copies the slots out in order and stops at the first null or empty slot, so a gap
            // ends the tooltip. Slots starting with a newline become empty strings, which serve as
            // spacer lines.
            for (var i = 0; i < Math.Min(TextNum, MAX_TEXT); i++)
            {
                var text = TextList[i];
                if (string.IsNullOrEmpty(text)) break;
                if (text[0] == '\n') text = string.Empty;
                lines.Add(new SourceTooltipLine(text, TextListColor[i], TextBold[i]));
            }

            return lines;
        }

        // ------------------------------------------------------------------
        // Repair / pet helpers (RenderPetItemInfo, IsRepairBan, RepairGold)
        // ------------------------------------------------------------------

        private bool RenderPetItemInfo(SourceItem pItem, int iInvenType)
        {
            var pPet = pItem.PetInfo;
            if (pPet == null || pPet.m_dwPetType < 0) return false;

            CalcPetInfo(pPet);
            // SetPetItemConvert runs after CalcPetInfo so that it sees the updated pet values.
            if (pItem.Type == 6660)
                SetPetItemConvert(pItem, pPet);

            var requiredLevel = 0;
            var requiredCharisma = 0;

            if (IsNpcShopVisible)
            {
                // NPC sale price: the level times 2,000,000 for pet type 1 and 1,000,000
                // otherwise, divided by 3 and rounded down to hundreds. For example, type 1 at
                // level 5 gives 10,000,000 / 3 = 3,333,333, which becomes 3,333,300.
                long sell = pPet.m_dwPetType == 1 ? pPet.m_wLevel * 2000000L : pPet.m_wLevel * 1000000L;
                sell /= 3;
                sell = sell / 100 * 100;

                swprintf(TextNum, GlobalText[63], ConvertGold(sell));
                TextListColor[TextNum] = 0;
                TextBold[TextNum] = true;
                TextNum++;
                swprintf(TextNum, "\n");
                TextNum++;
                SkipNum++;
            }
            else if (iInvenType is TOOLTIP_TYPE_MY_SHOP or TOOLTIP_TYPE_PURCHASE_SHOP)
            {
                int ePrice = 0;
                // A personal-shop price is coloured by size: at least 10,000,000 gives 2, at least
                // 1,000,000 gives 3, at least 100,000 gives 4, and anything lower gives 0.
                if (GetPersonalItemPrice(0, ref ePrice, g_IsPurchaseShop))
                {
                    swprintf(TextNum, GlobalText[63], ConvertGold(ePrice));
                    if (ePrice >= 10000000) TextListColor[TextNum] = 2;
                    else if (ePrice >= 1000000) TextListColor[TextNum] = 3;
                    else if (ePrice >= 100000) TextListColor[TextNum] = 4;
                    else TextListColor[TextNum] = 0;
                    TextBold[TextNum] = true;
                    TextNum++;
                    swprintf(TextNum, "\n");
                    TextNum++;
                    SkipNum++;

                    // Adds a red warning line only in the purchase window and only when the hero's
                    // gold is below the asking price.
                    if (Hero.Gold < ePrice && g_IsPurchaseShop == PSHOPWNDTYPE_PURCHASE)
                    {
                        TextListColor[TextNum] = 2;
                        TextBold[TextNum] = true;
                        swprintf(TextNum, GlobalText[423]);
                        TextNum++;
                        swprintf(TextNum, "\n");
                        TextNum++;
                        SkipNum++;
                    }
                }
                else if (g_IsPurchaseShop == PSHOPWNDTYPE_SALE)
                {
                    TextListColor[TextNum] = 2;
                    TextBold[TextNum] = true;
                    swprintf(TextNum, GlobalText[1101]);
                    TextNum++;
                    swprintf(TextNum, "\n");
                    TextNum++;
                    SkipNum++;
                }
            }

            // Colour and bold are set before the title is chosen. For types other than the two
            // handled here, no title is written, and the slot's colour is reset to 0 a few lines
            // further down.
            TextListColor[TextNum] = 1;
            TextBold[TextNum] = true;
            if (pItem.Type == 6660)
            {
                // The required hero level grows by 2 per pet level. For example, level 10 gives
                // 218 + 20 = 238.
                requiredLevel = 218 + pPet.m_wLevel * 2;
                requiredCharisma = 0;
                swprintf(TextNum, GlobalText[1187]);
                TextNum++;
                SkipNum++;
            }
            else if (pItem.Type == 6661)
            {
                requiredLevel = 0;
                // Required charisma grows by 15 per pet level. For example, level 10 gives 185 +
                // 150 = 335.
                requiredCharisma = 185 + pPet.m_wLevel * 15;
                swprintf(TextNum, GlobalText[1214]);
                TextNum++;
                SkipNum++;
            }

            TextListColor[TextNum] = 0;
            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;
            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;

            swprintf(TextNum, GlobalText[201], pPet.m_dwExp1, pPet.m_dwExp2);
            TextNum++;
            SkipNum++;
            swprintf(TextNum, "%s : %d", GlobalText[368], pPet.m_wLevel);
            TextNum++;
            SkipNum++;

            if (pItem.Type == 6661)
            {
                swprintf(TextNum, GlobalText[203], pPet.m_wDamageMin, pPet.m_wDamageMax, pPet.m_wAttackSuccess);
                TextNum++;
                SkipNum++;
                swprintf(TextNum, GlobalText[64], pPet.m_wAttackSpeed);
                TextNum++;
                SkipNum++;
            }

            // Both pet types share the experience, level and life lines. Damage and attack speed
            // are shown only for type 6661.
            swprintf(TextNum, GlobalText[70], pPet.m_wLife);
            TextNum++;
            SkipNum++;

            if (pItem.Type == 6660)
            {
                swprintf(TextNum, GlobalText[76], requiredLevel);
                // When the requirement is not met, two red lines are written: the requirement
                // itself and the shortfall. For example, a requirement of 238 with a hero at level
                // 230 shows 8.
                if (Hero.Level < requiredLevel)
                {
                    TextListColor[TextNum] = 2;
                    TextBold[TextNum] = false;
                    TextNum++;
                    swprintf(TextNum, GlobalText[74], requiredLevel - Hero.Level);
                    TextListColor[TextNum] = 2;
                    TextBold[TextNum] = false;
                    TextNum++;
                }
                else
                {
                    TextListColor[TextNum] = 0;
                    TextBold[TextNum] = false;
                    TextNum++;
                }
            }
            else if (pItem.Type == 6661)
            {
                swprintf(TextNum, GlobalText[698], requiredCharisma);
                // Compares against base plus added charisma. For example, 300 + 20 = 320 against
                // 335 shows a shortfall of 15.
                var iCha = Hero.Charisma + Hero.AddCharisma;
                if (iCha < requiredCharisma)
                {
                    TextListColor[TextNum] = 2;
                    TextBold[TextNum] = false;
                    TextNum++;
                    swprintf(TextNum, GlobalText[74], requiredCharisma - iCha);
                    TextListColor[TextNum] = 2;
                    TextBold[TextNum] = false;
                    TextNum++;
                }
                else
                {
                    TextListColor[TextNum] = 0;
                    TextBold[TextNum] = false;
                    TextNum++;
                }
            }

            swprintf(TextNum, "\n");
            TextNum++;
            SkipNum++;

            // The class line is coloured 0 for base class 4 and 5 for every other class.
            TextListColor[TextNum] = gCharacterManager.GetBaseClass(Hero.Class) == 4 ? 0 : 5;
            swprintf(TextNum, GlobalText[61], GlobalText[24]);
            TextNum++;
            SkipNum++;

            // Writes one option line per special option directly into TextList, with no format
            // string. SetPetItemConvert is repeated before each option.
            for (var i = 0; i < pItem.SpecialNum; i++)
            {
                SetPetItemConvert(pItem, pPet);
                TextList[TextNum] = GetSpecialOptionText(pItem.Type, pItem.Special[i], pItem.SpecialValue[i], 0);
                TextListColor[TextNum] = 1;
                TextBold[TextNum] = false;
                TextNum++;
                SkipNum++;
            }

            if (pItem.Type == 6660)
            {
                // Uses integer division: pet level 5 gives (30 + 5) / 2 = 17.
                swprintf(TextNum, GlobalText[744], (30 + pPet.m_wLevel) / 2);
                TextListColor[TextNum] = 1;
                TextNum++;
                SkipNum++;
                swprintf(TextNum, GlobalText[1188], 2);
                TextListColor[TextNum] = 1;
                TextBold[TextNum] = false;
                TextNum++;
            }

            return true;
        }

        /// <summary>
        /// Lists the ring types that IsRepairBan checks first.
        /// </summary>
        private static bool CheckRepairChangeRing(int iType)
        {
            return iType switch
            {
                6666 => true,
                6695 => true,
                6696 => true,
                6697 => true,
                6698 => true,
                6724 => true,
                6732 => true,
                6778 => true,
                _ => false,
            };
        }

        /// <summary>
        /// Returns true at the first matching rule. The checks run in order: ring types,
        /// part-charge items, one type range, a long list of types (which includes every type from
        /// 7168 up), and finally the item-action table for the repair action. In the long
        /// condition, &amp;&amp; binds tighter than ||, so each paired comparison forms its own
        /// range.
        /// </summary>
        public static bool IsRepairBan(SourceItem pItem)
        {
            if (CheckRepairChangeRing(pItem.Type)) return true;
            if (IsPartChargeItem(pItem)) return true;
            if (pItem.Type >= 6739 && pItem.Type <= 6749) return true;

            int itemType = pItem.Type;
            if (itemType >= 7223 && itemType <= 7225 || itemType == 6699 || itemType == 6700
                || itemType == 6701 || itemType >= 6656 && itemType <= 6659 || itemType == 2055
                || itemType == 2063 || itemType >= 7168
                || itemType >= 6151 && itemType <= 6163 || itemType >= 6670 && itemType <= 6675
                || itemType == 7189 || itemType == 6660 || itemType == 6661 || itemType == 6694
                || itemType == 6723 || itemType == 6736 || itemType == 6732 || itemType == 6778
                || itemType == 6779 || itemType == 6762 || itemType == 7252 || itemType == 7253
                || itemType == 7254 || itemType == 7255 || itemType == 7256 || itemType == 7257
                || itemType == 7258 || itemType == 6663 || itemType == 6666 || itemType == 6667
                || itemType == 6676 || itemType == 6685 || itemType == 6688 || itemType == 6689
                || itemType == 6690 || itemType == 6691 || itemType == 6692 || itemType == 6693
                || itemType == 6705 || itemType == 6706 || itemType == 6707 || itemType == 6722
                || itemType == 6727 || itemType == 6728 || itemType == 6729 || itemType == 6730
                || itemType == 6731)
                return true;
            // A type that passes every explicit list is decided by the action table.
            return Check_ItemAction(pItem, eITEM_REPAIR);
        }

        /// <summary>SourceItemValue.ItemValue / SourceItemValue.CalcRepairCost.</summary>
        public static long RepairGold(SourceItem ip, bool npcRepairShop)
        {
            // Prices the repair from the item's value (mode 2, passing the pet level, or -1 when
            // no pet is attached), its current durability and its maximum durability. A value of
            // -1 is passed straight back, and callers treat it as "no price".
            var max = SourceItemAttributes.CalcMaxDurability(ip, ip.Attribute, ip.Level);
            long value = SourceItemValue.ItemValue(ip, 2, ip.PetInfo?.m_wLevel ?? -1);
            if (value == -1) return -1;
            // The shop flag is negated before it is handed to CalcRepairCost.
            return SourceItemValue.CalcRepairCost(value, ip.Durability, max, ip.Type, !npcRepairShop);
        }

        // ------------------------------------------------------------------
        // ItemSetOptionRender helper
        // ------------------------------------------------------------------

        private sealed class ItemSetOptionRenderer
        {
            /// <summary>
            /// These are slot indices into the owner's equipment list, which is scanned from 0 up
            /// to but not including 12.
            /// </summary>
            private const int MAX_EQUIPMENT_INDEX = 12;
            private const int EQUIPMENT_WEAPON_RIGHT = 0;
            private const int EQUIPMENT_WEAPON_LEFT = 1;
            private const int EQUIPMENT_WING = 7;
            private const int EQUIPMENT_HELPER = 8;
            private const int EQUIPMENT_RING_RIGHT = 10;
            private const int EQUIPMENT_RING_LEFT = 11;

            private readonly SourceItemTooltip _t;
            /// <summary>
            /// Holds the sets that have at least two counted pieces. CheckItemSetOptions rebuilds
            /// it on every call.
            /// </summary>
            private readonly List<SetSearchResult> m_SetSearchResult = new();
            private readonly ItemSetOptionData _data = ItemSetOptionData.Instance;

            public ItemSetOptionRenderer(SourceItemTooltip owner) => _t = owner;

            public bool GetSetItemName(ref string strName, int iType, int setType)
                => _data.GetSetItemName(ref strName, iType, setType);

            /// <summary>
            /// Succeeds only for types up to 8192 with a positive bonus option and an attribute
            /// type from 1 to 4. Those attribute types map to text entries 950 to 953, with a value
            /// of option × 5; for example, a bonus option of 2 shows 10.
            /// </summary>
            private bool GetDefaultOptionText(SourceItem ip, out string Text)
            {
                Text = string.Empty;
                if (ip.Type > 8192 || ip.AncientBonusOption <= 0) return false;

                switch (ip.Attribute.AttType)
                {
                    case 1: Text = Fmt(GlobalText[950], ip.AncientBonusOption * 5); break;
                    case 2: Text = Fmt(GlobalText[951], ip.AncientBonusOption * 5); break;
                    case 3: Text = Fmt(GlobalText[952], ip.AncientBonusOption * 5); break;
                    case 4: Text = Fmt(GlobalText[953], ip.AncientBonusOption * 5); break;
                    default: return false;
                }
                return true;
            }

            /// <summary>
            /// Returns the next free slot index, and the caller must continue writing from it. Some
            /// item types get an extra line after the bonus text.
            /// </summary>
            public int RenderDefaultOptionText(SourceItem ip, int TextNum)
            {
                int iTextNum = TextNum;
                if (GetDefaultOptionText(ip, out string text))
                {
                    _t.TextList[iTextNum] = text;
                    _t.TextListColor[iTextNum] = 1;
                    iTextNum++;
                    if ((ip.Type >= 6664 && ip.Type <= 6665)
                        || (ip.Type >= 6668 && ip.Type <= 6669)
                        || (ip.Type >= 6677 && ip.Type <= 6683))
                    {
                        _t.swprintf(iTextNum, GlobalText[1165]);
                        _t.TextListColor[iTextNum] = 1;
                        iTextNum++;
                    }
                }
                return iTextNum;
            }

            /// <summary>
            /// Decides whether the hero can wear the item, which gates whether the item counts
            /// toward a set. Base class 3 also qualifies when classes 0 and 1 are both allowed. An
            /// item whose required step for the hero's base class is above the hero's current step
            /// is rejected.
            /// </summary>
            private bool IsRequireEquipItem(SourceItem pItem)
            {
                var pCharacter = _t.Hero;
                var attr = pItem.Attribute;
                int iMyClassNum = ItemTooltipHero.GetBaseClass(pCharacter.Class);
                int iMyStepNum = ItemTooltipHero.GetStepClass(pCharacter.Class);
                bool bCheckClass = false;
                if (attr.RequireClass[iMyClassNum] != 0) bCheckClass = true;
                else if (iMyClassNum == 3 && attr.RequireClass[0] != 0 && attr.RequireClass[1] != 0) bCheckClass = true;
                if (attr.RequireClass[iMyClassNum] > iMyStepNum) return false;

                if (!bCheckClass) return false;

                int Strength = 0;
                int Dexterity = 0;
                // Once the item level reaches its harmony option level, a harmony bonus lowers the
                // strength and dexterity requirements. For example, a strength requirement of 100
                // with a bonus of 20 needs 80 total strength.
                if (pItem.Level >= pItem.Jewel_Of_Harmony_OptionLevel)
                {
                    var cap = new StrengthenCapability();
                    JewelHarmonyInfo.Instance.GetStrengthenCapability(cap, pItem, 0);
                    if (cap.SI_isNB)
                    {
                        Strength = cap.SI_NB.SI_force;
                        Dexterity = cap.SI_NB.SI_activity;
                    }
                }

                // Each stat compares base plus added points against the requirement, and level is
                // compared on its own. Any single shortfall rejects the item.
                if (pItem.RequireStrength - Strength > pCharacter.Strength + pCharacter.AddStrength) return false;
                if (pItem.RequireDexterity - Dexterity > pCharacter.Dexterity + pCharacter.AddDexterity) return false;
                if (pItem.RequireEnergy > pCharacter.Energy + pCharacter.AddEnergy) return false;
                if (pItem.RequireVitality > pCharacter.Vitality + pCharacter.AddVitality) return false;
                if (pItem.RequireCharisma > pCharacter.Charisma + pCharacter.AddCharisma) return false;
                if (pItem.RequireLevel > pCharacter.Level) return false;

                return bCheckClass;
            }

            /// <summary>
            /// Ancient discriminator 1 or 2 selects option column 0 or 1; any other value is
            /// ignored. A set number of 0, 0xFF or 64 and above means the item belongs to no set.
            /// </summary>
            private void checkItemType(List<SetSearchResult> optionList, int iType, int ancientDiscriminator)
            {
                if (ancientDiscriminator <= 0 || iType < 0 || iType >= 8192) return;
                int index = (ancientDiscriminator - 1) & 0xFF;
                if (index >= 2) return;

                int setNum = _data.m_ItemSetType[iType].byOption[index];
                if (setNum == 0xFF || setNum == 0 || setNum >= 64) return;

                // If the set already has a piece counted, its count is raised and SetTypeIndex
                // takes this piece's column. A new set starts with a count of 1.
                foreach (var result in optionList)
                {
                    if (result.SetNumber == setNum)
                    {
                        result.ItemCount++;
                        result.SetTypeIndex = index;
                        return;
                    }
                }

                optionList.Add(new SetSearchResult
                {
                    SetNumber = setNum,
                    CompleteSetItemCount = _data.m_ItemSetOption[setNum].bySetItemCount,
                    ItemCount = 1,
                    SetTypeIndex = index,
                    SetName = _data.m_ItemSetOption[setNum].strSetName
                });
            }

            /// <summary>
            /// Checks classes 0 to 6. An entry of 1 matches the base class alone; an entry of 2
            /// also needs secondClass to be nonzero. Any single match makes the result true.
            /// </summary>
            private static bool isClassRequirementFulfilled(ItemSetOptionData.SetOption setOptions, int firstClass, int secondClass)
            {
                bool fulfillsClassRequirements = false;
                for (int i = 0; i <= 6; ++i)
                {
                    if (setOptions.byRequireClass[i] == 1 && firstClass == i)
                        fulfillsClassRequirements = true;
                    if (setOptions.byRequireClass[i] == 2 && firstClass == i && secondClass != 0)
                        fulfillsClassRequirements = true;
                }
                return fulfillsClassRequirements;
            }

            /// <summary>
            /// Skips empty options (255), zero values, and options numbered 24 or higher when the
            /// base class has a nonzero class entry and secondClass is at least that entry minus 1.
            /// </summary>
            private static void TryAddSetOption(int option, int value, int optionIndex, SetSearchResult set,
                ItemSetOptionData.SetOption setOptions, bool isThisSetComplete, bool isFullOption, bool isExtOption,
                bool fulfillsClassRequirement, int firstClass, int secondClass)
            {
                if (option == 255 || value == 0 ||
                    (option >= 24 && setOptions.byRequireClass[firstClass] != 0 &&
                     secondClass >= setOptions.byRequireClass[firstClass] - 1))
                    return;

                set.SetOption.Add(new SetOptionEntry
                {
                    OptionNumber = option,
                    FulfillsClassRequirement = fulfillsClassRequirement,
                    Value = value,
                    IsActive = isThisSetComplete || optionIndex < set.ItemCount - 1,
                    IsFullOption = isFullOption,
                    IsExtOption = isExtOption
                });
            }

            /// <summary>
            /// Recomputes m_SetSearchResult from the owner's current equipment.
            /// RenderSetOptionListInItem calls it before rendering.
            /// </summary>
            private void CheckItemSetOptions()
            {
                m_SetSearchResult.Clear();
                var optionList = new List<SetSearchResult>();
                var row = _t._equipment;

                SourceItem? LastEquipmentRight = null;
                for (int i = 0; i < MAX_EQUIPMENT_INDEX && i < row.Count; i++)
                {
                    // The wing and helper slots never count toward a set.
                    if (i == EQUIPMENT_WING || i == EQUIPMENT_HELPER) continue;
                    var ip = row[i];
                    if (ip == null || ip.Type < 0) continue;
                    if (!IsRequireEquipItem(ip) || ip.Durability <= 0)
                        continue;
                    // A left weapon or left ring that has the same type and discriminator as the
                    // last right-slot piece is skipped, so a matched pair counts once. This works
                    // because slots 0 and 10 are visited before slots 1 and 11.
                    if (i == EQUIPMENT_WEAPON_LEFT || i == EQUIPMENT_RING_LEFT)
                    {
                        if (LastEquipmentRight != null &&
                            LastEquipmentRight.Type == ip.Type &&
                            LastEquipmentRight.AncientDiscriminator == ip.AncientDiscriminator)
                            continue;
                    }

                    checkItemType(optionList, ip.Type, ip.AncientDiscriminator);

                    if (i == EQUIPMENT_WEAPON_RIGHT || i == EQUIPMENT_RING_RIGHT)
                        LastEquipmentRight = ip;
                }

                int firstClass = ItemTooltipHero.GetBaseClass(_t.Hero.Class);
                int secondClass = ItemTooltipHero.IsSecondClass(_t.Hero.Class) ? 1 : 0;

                foreach (var iter in optionList)
                {
                    // Sets with a single counted piece are dropped and get no options.
                    if (iter.ItemCount < 2) continue;

                    m_SetSearchResult.Add(iter);

                    var setOptions = _data.m_ItemSetOption[iter.SetNumber];
                    bool isThisSetComplete = iter.CompleteSetItemCount <= iter.ItemCount;
                    bool fulfillsClassRequirement = isClassRequirementFulfilled(setOptions, firstClass, secondClass);

                    // There is one tier fewer than the number of pieces in a complete set, capped
                    // at 6. Each tier adds its two standard columns in order, so entries stay in
                    // tier order, which RenderSetOptionList relies on.
                    int activeSetCount = Math.Min(iter.CompleteSetItemCount - 1, 6);
                    for (int i = 0; i < activeSetCount; ++i)
                    {
                        TryAddSetOption(setOptions.byStandardOption[i, 0], setOptions.byStandardOptionValue[i, 0],
                            i, iter, setOptions, isThisSetComplete, false, false,
                            fulfillsClassRequirement, firstClass, secondClass);
                        TryAddSetOption(setOptions.byStandardOption[i, 1], setOptions.byStandardOptionValue[i, 1],
                            i, iter, setOptions, isThisSetComplete, false, false,
                            fulfillsClassRequirement, firstClass, secondClass);
                    }

                    for (int extIndex = 0; extIndex < 2; extIndex++)
                        TryAddSetOption(setOptions.byExtOption[extIndex], setOptions.byExtOptionValue[extIndex],
                            0, iter, setOptions, isThisSetComplete, false, true,
                            fulfillsClassRequirement, firstClass, secondClass);

                    for (int i = 0; i < 5; i++)
                        TryAddSetOption(setOptions.byFullOption[i], setOptions.byFullOptionValue[i], 255, iter,
                            setOptions, isThisSetComplete, true, false,
                            fulfillsClassRequirement, firstClass, secondClass);
                }
            }

            /// <summary>
            /// Maps an option number to a text entry through option + 166. Option 7 uses entry 632.
            /// Options 0 to 6 use 950 + option, and 8 to 20 use 949 + option (option 10 gives 959).
            /// Option 21 uses 970, option 22 uses 984 and option 23 uses 983. Options 24 to 35 use
            /// 971 + (option - 24), so option 26 gives 973. Any other option, including 255,
            /// returns false.
            /// </summary>
            private static bool getExplainText(out string text, int option, int value)
            {
                text = string.Empty;
                if (option == 255) return false;

                switch (option + 166)
                {
                    case 173: text = Fmt(GlobalText[632], value); return true;
                    case 166:
                    case 167:
                    case 168:
                    case 169:
                    case 170:
                    case 171:
                    case 172:
                        text = Fmt(GlobalText[950 + option], value);
                        return true;
                    case 174:
                    case 175:
                    case 176:
                    case 177:
                    case 178:
                    case 179:
                    case 180:
                    case 181:
                    case 182:
                    case 183:
                    case 184:
                    case 185:
                    case 186:
                        text = Fmt(GlobalText[949 + option], value);
                        return true;
                    case 187:
                        text = Fmt(GlobalText[970], value);
                        return true;
                    case 189:
                        text = Fmt(GlobalText[983], value);
                        return true;
                    case 188:
                        text = Fmt(GlobalText[984], value);
                        return true;
                    case 190:
                    case 191:
                    case 192:
                    case 193:
                    case 194:
                    case 195:
                    case 196:
                    case 197:
                    case 198:
                    case 199:
                    case 200:
                    case 201:
                        text = Fmt(GlobalText[971 + (option + 166 - 190)], value);
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// When inactive entries are hidden, the loop stops at the first inactive entry,
            /// because entries were added in tier order. Entries without text take no slot. A blank
            /// line always follows the list, and the next free index is returned.
            /// </summary>
            private int RenderSetOptionList(SetSearchResult set, int textIndex, bool bIsEquippedItem, bool bShowInactive)
            {
                foreach (var optionEntry in set.SetOption)
                {
                    if (!bShowInactive && !optionEntry.IsActive)
                        break;

                    if (getExplainText(out var text, optionEntry.OptionNumber, optionEntry.Value))
                    {
                        _t.TextList[textIndex] = text;
                        // Active lines on an equipped item are coloured by kind: full 3, extension
                        // 4, standard 1. Options 25 and above turn red (2) when the class
                        // requirement is unmet. Every line not covered by these rules gets colour
                        // 10.
                        if (bIsEquippedItem && optionEntry.IsActive)
                        {
                            if (optionEntry.FulfillsClassRequirement == false &&
                                optionEntry.OptionNumber + 166 >= 191)
                                _t.TextListColor[textIndex] = 2;
                            else
                                _t.TextListColor[textIndex] = optionEntry.IsFullOption ? 3 : optionEntry.IsExtOption ? 4 : 1;
                        }
                        else
                        {
                            _t.TextListColor[textIndex] = 10;
                        }
                        _t.TextBold[textIndex] = false;
                        textIndex++;
                    }
                }

                _t.swprintf(textIndex, "\n");
                textIndex++;
                return textIndex;
            }

            /// <summary>
            /// Uses the same discriminator and set-number checks as checkItemType. It returns
            /// TextNum unchanged when the item has no set or the set's option count is 255 or more.
            /// </summary>
            public int RenderSetOptionListInItem(SourceItem ip, int TextNum, bool bIsEquippedItem)
            {
                if (ip.AncientDiscriminator <= 0 || ip.Type < 0 || ip.Type >= 8192) return TextNum;

                int index = ip.AncientDiscriminator - 1;
                if (index >= 2) return TextNum;

                int setNum = _data.m_ItemSetType[ip.Type].byOption[index];
                if (setNum <= 0 || setNum == 0xFF || setNum >= 64) return TextNum;

                int iTextNum = TextNum;
                var setOptions = _data.m_ItemSetOption[setNum];
                if (setOptions.byOptionCount >= 255) return iTextNum;

                CheckItemSetOptions();

                _t.swprintf(iTextNum, "\n");
                iTextNum++;
                _t.swprintf(iTextNum, "%s %s", GlobalText[1089], GlobalText[159]);
                _t.TextListColor[iTextNum] = 3;
                iTextNum++;
                _t.swprintf(iTextNum, "\n");
                iTextNum++;
                _t.swprintf(iTextNum, "\n");
                iTextNum++;

                // Sets are matched by name, not by number. If the item's set has fewer than two
                // counted pieces, only the header and blank lines are written.
                foreach (var set in m_SetSearchResult)
                {
                    if (set.SetName == setOptions.strSetName)
                    {
                        iTextNum = RenderSetOptionList(set, iTextNum, bIsEquippedItem, true);
                        break;
                    }
                }

                _t.swprintf(iTextNum, "\n");
                iTextNum++;
                _t.swprintf(iTextNum, "\n");
                iTextNum++;

                return iTextNum;
            }
        }

        /// <summary>
        /// Forwards class queries to ItemTooltipHero. IsMasterLevel is answered by IsThirdClass.
        /// </summary>
        private sealed class CharacterManagerShim
        {
            public int GetBaseClass(int cls) => ItemTooltipHero.GetBaseClass(cls);
            public int GetStepClass(int cls) => ItemTooltipHero.GetStepClass(cls);
            public bool IsSecondClass(int cls) => ItemTooltipHero.IsSecondClass(cls);
            public bool IsMasterLevel(int cls) => ItemTooltipHero.IsThirdClass(cls);
        }
    }
}
