// Stand-in for the connectors' common library (DmsNetCommon): the menu items that a connector
// hands to the host, built from definitions through the connector's resource loader.
using System;
using System.Collections.Generic;
using System.Drawing;
using DMSConnector;

namespace DmsNetCommon
{
	public enum ItemId { ITEM_OPEN, ITEM_SAVE, ITEM_PROPERTIES }

	/// <summary>The ids that the host hands back: Save and DocumentProperties equal ITEM_SAVE and
	/// ITEM_PROPERTIES.</summary>
	public enum MenuItemId { _Internal = 0, Save, DocumentProperties, Preferences }

	public interface IResourceLoader
	{
		string GetString(string resName);
		Bitmap GetBitmap(string resName);
	}

	public class MenuItemDefinition
	{
		public MenuItemDefinition(ItemId itemId, string nameResourceKey, string tooltipResourceKey, bool isOnToolbar, CallbackType cbType,
			string iconName100, string iconName150, string iconName200, string iconName100_16, string iconName150_16, string iconName200_16,
			bool enabledInReadonly)
		{
			ItemId = itemId;
			NameResourceKey = nameResourceKey;
			TooltipResourceKey = tooltipResourceKey;
			IsOnToolbar = isOnToolbar;
			CbType = cbType;
			IconNames = new[] { iconName100, iconName150, iconName200 };
			IconNames16 = new[] { iconName100_16, iconName150_16, iconName200_16 };
			EnabledInReadonly = enabledInReadonly;
		}

		public ItemId ItemId { get; private set; }
		public string NameResourceKey { get; private set; }
		public string TooltipResourceKey { get; private set; }
		public bool IsOnToolbar { get; private set; }
		public CallbackType CbType { get; private set; }
		/// <summary>The icon names at 100, 150 and 200 percent.</summary>
		public string[] IconNames { get; private set; }
		public string[] IconNames16 { get; private set; }
		public bool EnabledInReadonly { get; private set; }
	}

	public class MenuItem
	{
		public int menuItemId;
		public string text;
		public string tooltip;
		public bool isPartOfToolbar;
		public CallbackType cbType;
		public IntPtr hIconBig;
		public IntPtr hIconSmall;
		public bool enabledWithoutDoc;
	}

	public class MenuItemList : List<MenuItem>
	{
		/// <summary>One item a definition; only an open item is enabled without a document.</summary>
		public static MenuItemList Create(MenuItemDefinition[] definitions, IResourceLoader loader)
		{
			var list = new MenuItemList();
			foreach (var definition in definitions)
			{
				list.Add(new MenuItem
				{
					menuItemId = (int)definition.ItemId,
					text = loader.GetString(definition.NameResourceKey),
					tooltip = loader.GetString(definition.TooltipResourceKey),
					isPartOfToolbar = definition.IsOnToolbar,
					cbType = definition.CbType,
					hIconBig = Icon(loader, definition.IconNames[0]),
					hIconSmall = Icon(loader, definition.IconNames16[0]),
					enabledWithoutDoc = definition.CbType == CallbackType.CALLBACK_OPEN
				});
			}
			return list;
		}

		private static IntPtr Icon(IResourceLoader loader, string name)
		{
			var bitmap = loader.GetBitmap(name);
			return bitmap == null ? IntPtr.Zero : bitmap.GetHicon();
		}
	}
}
