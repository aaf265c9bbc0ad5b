/*
 * Turns an inventory item into a list of coloured, optionally bold tooltip lines. Build first
 * converts the item into a SourceItem through CreateSourceItem, decoding its option, ancient,
 * harmony and socket data, and converts the character's twelve equipment slots the same way. It
 * then resets the shared text arrays and counters and lets RenderItemInfo fill them, using the
 * Context, Hero and shop mode that Build stored on the instance. The helpers below format gold,
 * prices and durations and look up skills, names and item attributes for that rendering.
 */
using System;
using System.Collections.Generic;
using float4 = Microsoft.Xna.Framework.Vector4;
using float2 = Microsoft.Xna.Framework.Vector2;
using Client.Data;
using Client.Main.Core.Utilities;
using Client.Main.Networking.Services;
using Client.Main.Models;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Core.Client;
using Microsoft.Extensions.Configuration;
using Client.Main.Core.Utilities.ItemTooltip;
using Client.Main.Networking;

namespace Client.Main.Core.Utilities.ItemTooltip;

public sealed partial class SourceItemTooltip
{
	/// <summary>
	/// Upper bound on tooltip lines; it sizes the three parallel text arrays, and swprintf ignores
	/// indices outside it.
	/// </summary>
	private const int MAX_TEXT = 120;

	private const int PSHOPWNDTYPE_NONE = -1;
	private const int PSHOPWNDTYPE_SALE = 1;
	private const int PSHOPWNDTYPE_PURCHASE = 2;

	private const int TOOLTIP_TYPE_INVENTORY = 1;
	private const int TOOLTIP_TYPE_REPAIR = 2;
	private const int TOOLTIP_TYPE_NPC_SHOP = 3;
	private const int TOOLTIP_TYPE_MY_SHOP = 4;
	private const int TOOLTIP_TYPE_PURCHASE_SHOP = 5;

	private const int NUM_HELLAS = 7;
	private const int SOCKET_EMPTY = 254;

	private const int eITEM_PERSONALSHOP = 0;
	private const int eITEM_STORE = 1;
	private const int eITEM_TRADE = 2;
	private const int eITEM_DROP = 3;
	private const int eITEM_SELL = 4;
	private const int eITEM_REPAIR = 5;

	/// <summary>
	/// Number of lines written so far during a Build; Build reads at most this many, capped at
	/// MAX_TEXT.
	/// </summary>
	private int TextNum;
	private int SkipNum;
	private InventoryItem _item;
	private readonly ItemSetOptionRenderer g_csItemOption;

	/// <summary>
	/// Parallel arrays indexed by line number: text, colour code and bold flag for the same line.
	/// </summary>
	private readonly string[] TextList = new string[MAX_TEXT];
	private readonly int[] TextListColor = new int[MAX_TEXT];
	private readonly bool[] TextBold = new bool[MAX_TEXT];

	private ItemTooltipContext Context = ItemTooltipContext.Default;
	private ItemTooltipHero Hero = new ItemTooltipHero();
	private readonly CharacterManagerShim gCharacterManager = new CharacterManagerShim();
	private readonly JewelHarmonyInfo g_pUIJewelHarmonyinfo = JewelHarmonyInfo.Instance;
	private readonly ItemAddOptionInfo g_pItemAddOptioninfo = ItemAddOptionInfo.Instance;
	/// <summary>
	/// Shop mode for the current Build, set from Context.Type: MyShop gives PSHOPWNDTYPE_SALE,
	/// PurchaseShop gives PSHOPWNDTYPE_PURCHASE, and any other type gives PSHOPWNDTYPE_NONE.
	/// </summary>
	private int g_IsPurchaseShop = PSHOPWNDTYPE_NONE;
	private List<SourceItem> _equipment = new List<SourceItem>();

	public SourceItemTooltip()
	{
		// The set-option renderer gets a reference back to this instance.
		g_csItemOption = new ItemSetOptionRenderer(this);
	}

	public static SourceItem CreateSourceItem(InventoryItem item)
	{
		global::Client.Main.Controls.UI.Game.Inventory.ItemDefinition definition = item?.Definition;
		if (definition == null)
		{
			return null;
		}
		// The type packs group and index as Group * 512 + Id, so group 7, id 62 gives 3646; the
		// other helpers split it again with / 512 and % 512.
		SourceItem sourceItem = new SourceItem { Type = definition.Group * 512 + definition.Id };
		var details = item.Details;
		sourceItem.Level = details.Level;
		sourceItem.Durability = item.Durability;
		sourceItem.HasLuck = details.HasLuck;
		sourceItem.HasSkill = details.HasSkill;
		sourceItem.OptionLevel = details.OptionLevel;
		byte[] rawData = item.RawData ?? Array.Empty<byte>();
		// The length check keeps the socket bytes read below, counted back from the end of the
		// extended data, inside rawData.
		if (ItemDataParser.TryParseExtendedItemData(rawData, out var extended) && extended.Length <= rawData.Length)
		{
			sourceItem.OptionType = extended.OptionType;
			sourceItem.ExcellentFlags = extended.ExcellentFlags;
			sourceItem.AncientDiscriminator = extended.HasAncient ? extended.AncientDiscriminator : 0;
			sourceItem.AncientBonusOption = extended.HasAncient ? extended.AncientBonusOption : 0;
			if (extended.HasHarmony)
			{
				// The high nibble holds the harmony option and the low nibble its level: 0x35
				// gives option 3, level 5.
				sourceItem.Jewel_Of_Harmony_Option = (extended.HarmonyOption >> 4) & 15;
				sourceItem.Jewel_Of_Harmony_OptionLevel = extended.HarmonyOption & 15;
			}
			sourceItem.option_380 = extended.HasGuardian;
			sourceItem.SocketCount = extended.SocketCount;
			sourceItem.SocketSeedSetOption = extended.SocketBonusOption;
			int socketStart = extended.Length - extended.SocketCount;
			for (int socket = 0; socket < extended.SocketCount && socket < sourceItem.SocketSeedID.Length; socket++)
			{
				int socketValue = rawData[socketStart + socket];
				if (socketValue == SOCKET_EMPTY)
				{
					sourceItem.SocketSeedID[socket] = SOCKET_EMPTY;
				}
				else
				{
					// A filled socket byte packs seed and sphere level: 123 gives seed 23 and
					// sphere level 123 / 50 + 1 = 3. The value 254 marks an empty socket and sets
					// no sphere level.
					sourceItem.SocketSeedID[socket] = socketValue % 50;
					sourceItem.SocketSphereLv[socket] = socketValue / 50 + 1;
				}
			}
		}
		else
		{
			// Fallback when extended data cannot be parsed: only the low six excellent bits are
			// kept. The ancient fields come from byte 4 (low two bits are the discriminator, the
			// next two the bonus option), or 0 when the data is shorter.
			sourceItem.ExcellentFlags = details.ExcellentFlags & 63;
			byte ancientByte = rawData.Length > 4 ? rawData[4] : (byte)0;
			sourceItem.AncientDiscriminator = ancientByte & 3;
			sourceItem.AncientBonusOption = (ancientByte >> 2) & 3;
		}
		SourceItemAttributes.SetItemAttributes(sourceItem, SourceItemAttribute.FromDefinition(definition));
		return sourceItem;
	}

	public List<SourceTooltipLine> Build(InventoryItem item, ItemTooltipContext context)
	{
		List<SourceTooltipLine> lines = new List<SourceTooltipLine>();
		// Build keeps per-call state on the instance, so each call overwrites Context, _item and
		// Hero before rendering.
		Context = context ?? ItemTooltipContext.Default;
		_item = item;
		global::Client.Main.Core.Client.CharacterState character = Context.Character ?? MuGame.Network?.GetCharacterState();
		Hero = ItemTooltipHero.From(character);
		// Hero is also published through SetCurrent, for code that reads the current hero instead
		// of this field.
		ItemTooltipHero.SetCurrent(Hero);
		SourceItem sourceItem = CreateSourceItem(item);
		if (sourceItem == null)
		{
			return lines;
		}
		sourceItem.PetInfo = Context.PetInfo;
		_equipment = BuildEquipment(character);
		bool isNpcShop = Context.Type == ItemTooltipType.NpcShop;
		int tooltipType = (int)Context.Type;
		g_IsPurchaseShop = Context.Type == ItemTooltipType.MyShop
			? PSHOPWNDTYPE_SALE
			: Context.Type == ItemTooltipType.PurchaseShop ? PSHOPWNDTYPE_PURCHASE : PSHOPWNDTYPE_NONE;
		// Clearing matters because the collection loop below stops at the first null or empty
		// entry, so leftover text from an earlier item must not remain.
		Array.Clear(TextListColor);
		Array.Clear(TextBold);
		Array.Clear(TextList);
		TextNum = 0;
		SkipNum = 0;
		RenderItemInfo(sourceItem, isNpcShop, tooltipType, false);
		int count = Math.Min(TextNum, MAX_TEXT);
		for (int i = 0; i < count; i++)
		{
			string text = TextList[i];
			if (string.IsNullOrEmpty(text))
			{
				break;
			}
			// A line that starts with a newline is emitted as an empty line.
			if (text[0] == '\n')
			{
				text = string.Empty;
			}
			lines.Add(new SourceTooltipLine(text, TextListColor[i], TextBold[i]));
		}
		return lines;
	}

	private static List<SourceItem> BuildEquipment(global::Client.Main.Core.Client.CharacterState state)
	{
		List<SourceItem> equipment = new List<SourceItem>();
		if (state == null)
		{
			return equipment;
		}
		IReadOnlyDictionary<byte, byte[]> inventoryItems;
		try
		{
			inventoryItems = state.GetInventoryItems();
		}
		catch
		{
			// If reading the inventory throws, the tooltip is built with no equipment, not
			// aborted.
			return equipment;
		}
		// Exactly twelve entries, slots 0 to 11, are always produced. An empty or unknown slot
		// gets a placeholder with Type -1, so the list index equals the slot number.
		for (byte slot = 0; slot < 12; slot++)
		{
			SourceItem equipped = null;
			if (inventoryItems != null && inventoryItems.TryGetValue(slot, out var data) && data != null)
			{
				global::Client.Main.Controls.UI.Game.Inventory.ItemDefinition definition = ItemDatabase.GetItemDefinition(data);
				if (definition != null)
				{
					equipped = CreateSourceItem(new InventoryItem(definition, Point.Zero, data, (int)ItemDatabase.GetItemDurability(data), 0));
				}
			}
			equipment.Add(equipped ?? new SourceItem { Type = -1 });
		}
		return equipment;
	}

	/// <summary>
	/// Writes formatted text into a line slot. Indices outside 0 to MAX_TEXT - 1 are silently
	/// dropped.
	/// </summary>
	private void swprintf(int index, string format, params object[] args)
	{
		if (index < 0 || index >= MAX_TEXT)
		{
			return;
		}
		TextList[index] = global::Client.Main.Core.Utilities.GlobalText.Format(format, args);
	}

	private static string Fmt(string format, params object[] args)
	{
		return global::Client.Main.Core.Utilities.GlobalText.Format(format, args);
	}

	/// <summary>
	/// True when the NPC shop window is open, or when the tooltip itself is for an NPC shop.
	/// </summary>
	private bool IsNpcShopVisible
	{
		get
		{
			if (!Context.NpcShopOpen)
			{
				return Context.Type == ItemTooltipType.NpcShop;
			}
			return true;
		}
	}

	private ItemTooltipHero CharacterAttribute => Hero;

	private static long ItemValue(SourceItem ip, int goldType)
	{
		// When there is no pet info, -1 is passed as the pet level.
		return SourceItemValue.ItemValue(ip, goldType, ip.PetInfo?.m_wLevel ?? (-1));
	}

	private static string ConvertGold(double dGold)
	{
		int num = 0;
		// Counts how many groups of three digits lie above the leading group, then appends each
		// lower group zero-padded. For 1234567: the leading group is 1 and num is 6; the first
		// pass gives 1234567 % 10^6 / 10^3 = 234 and the second gives 567, producing "1,234,567".
		uint num2 = (uint)dGold;
		while (num2 / 1000 > 0)
		{
			num += 3;
			num2 /= 1000u;
		}
		string text = num2.ToString();
		for (; num > 0; num -= 3)
		{
			num2 = (uint)dGold;
			num2 = (uint)((long)(ulong)num2 % (long)Math.Pow(10.0, num) / (long)Math.Pow(10.0, num - 3));
			text = text + "," + num2.ToString("000");
		}
		return text;
	}

	private string ConvertTaxGold(long goldValue)
	{
		uint num = (uint)goldValue;
		// Tax is added as a whole percentage with integer division: 1000 at a 10 percent rate
		// becomes 1100 and is shown as "1,100".
		num += (uint)((long)(ulong)num * (long)Context.NpcTaxRate / 100L);
		uint ones = num % 1000;
		uint thousands = num % 1000000 / 1000;
		uint millions = num % 1000000000 / 1000000;
		uint billions = num / 1000000000;
		if (num >= 1000000000)
		{
			return Fmt("%d,%03d,%03d,%03d", billions, millions, thousands, ones);
		}
		if (num >= 1000000)
		{
			return Fmt("%d,%03d,%03d", millions, thousands, ones);
		}
		if (num >= 1000)
		{
			return Fmt("%d,%03d", thousands, ones);
		}
		return Fmt("%d", ones);
	}

	private bool GetPersonalItemPrice(int index, ref int price, int shopType)
	{
		long? personalShopPrice = Context.PersonalShopPrice;
		if (personalShopPrice.HasValue)
		{
			long shopPrice = personalShopPrice.GetValueOrDefault();
			if (shopPrice > 0)
			{
				// A positive shop price is clamped to int.MaxValue. A missing or non-positive
				// price leaves price unchanged and returns false.
				price = (int)Math.Min(shopPrice, 2147483647L);
				return true;
			}
		}
		return false;
	}

	private static bool IsSocketItem(SourceItem ip)
	{
		return SourceSocketItems.IsSocketItem(ip.Type);
	}

	private int GetSocketOptionValue(SourceItem ip, int index)
	{
		return SourceSocketItems.GetSocketOptionValue(ip, index);
	}

	private bool IsRevivePositionSaved()
	{
		return false;
	}

	private string GetRevivePositionText()
	{
		return " ";
	}

	private string GetPortalPositionText()
	{
		return " ";
	}

	private static string ChaosEventNameAt(int index)
	{
		// An out-of-range index yields an empty string, not an exception.
		if (index < 0 || index >= s_chaosEventName.Length)
		{
			return string.Empty;
		}
		return s_chaosEventName[index];
	}

	private static string TransformationRingMonsterName(int level)
	{
		// Unlike ChaosEventNameAt, an out-of-range level yields null.
		if (level < 0 || level >= s_summonMonsterNames.Length)
		{
			return null;
		}
		return s_summonMonsterNames[level];
	}

	private static string SkillName(int skill)
	{
		return SkillDatabase.GetSkillName(skill) ?? string.Empty;
	}

	private static int SkillManaCost(int skill)
	{
		return SkillDatabase.GetSkillManaCost(skill);
	}

	private static int SkillDamage(int skill)
	{
		global::Client.Data.BMD.SkillBMD skillDefinition = SkillDatabase.GetSkillDefinition(skill);
		if (skillDefinition == null)
		{
			// A skill with no definition reports 0 damage.
			return 0;
		}
		return skillDefinition.Damage;
	}

	private static int getSkillIndexByBook(int Type)
	{
		// The skill index is the offset from 7681, with offsets 17, 18 and 19 remapped to 38, 39
		// and 40: type 7698 gives 38. The byte cast keeps only the low eight bits of the result.
		int skillIndex = Type - 7681;
		switch (skillIndex)
		{
		case 17:
			skillIndex = 38;
			break;
		case 18:
			skillIndex = 39;
			break;
		case 19:
			skillIndex = 40;
			break;
		}
		return (byte)skillIndex;
	}

	private static bool IsCepterItem(int iType)
	{
		return SourceItemAttributes.IsCepterItem(iType);
	}

	private static bool Check_LuckyItem(int index)
	{
		return SourceItemAttributes.Check_LuckyItem(index, 0);
	}

	private static int CalcMaxDurability(SourceItem ip, SourceItemAttribute p, int Level)
	{
		return SourceItemAttributes.CalcMaxDurability(ip, p, Level);
	}

	private static bool Check_ItemAction(SourceItem item, int action)
	{
		// One row per item family, one column per eITEM action (0 to 5). The method returns true
		// only when the entry is 0, and false for items outside both families.
		int[][] actionFlags = new int[2][]
		{
			new int[6] { 0, 1, 1, 0, 0, 0 },
			new int[6] { 0, 0, 0, 0, 1, 0 }
		};
		int row = -1;
		// Row 0 covers types 6791 to 6802 and 7328 to 7329. Row 1 covers indices 62 to 73 in
		// groups 7 to 11. For example, a row-0 item with eITEM_STORE reads 1 and gives false,
		// while eITEM_PERSONALSHOP reads 0 and gives true.
		if (item.Type >= 6791 && item.Type < 6803)
		{
			row = 0;
		}
		else if (item.Type >= 7328 && item.Type < 7330)
		{
			row = 0;
		}
		else
		{
			int index = item.Type % 512;
			int group = item.Type / 512;
			if (index >= 62 && index < 74 && (group == 8 || group == 7 || group == 11 || group == 10 || group == 9))
			{
				row = 1;
			}
		}
		if (row < 0)
		{
			return false;
		}
		return (actionFlags[row][action] ^ 1) != 0;
	}

	private static string g_StringTime(uint time, bool isSecond)
	{
		// Splits seconds into days, hours, minutes and seconds: 90061 gives 1, 1, 1, 1. The
		// largest non-zero unit decides how many parts are printed.
		uint days = time / 86400;
		uint hours = (time - days * 86400) / 3600;
		uint minutes = (time - (hours * 3600 + days * 86400)) / 60;
		uint seconds = time % 60;
		if (days != 0)
		{
			return Fmt("%d %s %d %s %d %s %d %s", days, GlobalText[2298], hours, GlobalText[2299], minutes, GlobalText[2300], seconds, GlobalText[2301]);
		}
		if (hours != 0)
		{
			return Fmt("%d %s %d %s %d %s", hours, GlobalText[2299], minutes, GlobalText[2300], seconds, GlobalText[2301]);
		}
		if (minutes != 0)
		{
			return Fmt("%d %s %d %s", minutes, GlobalText[2300], seconds, GlobalText[2301]);
		}
		// When days, hours and minutes are all zero, only text 2308 is shown and the remaining
		// seconds are not printed.
		return Fmt("%s", GlobalText[2308]);
	}
}
