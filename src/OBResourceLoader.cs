/*
 * Supplies the connector's menu and toolbar button definitions and resolves string and bitmap
 * resources by name from the assembly's resources. The static constructor builds the three base
 * definitions and Update may add a further save entry when embedded connectors are enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

using OnBaseAPI;

using DmsNetCommon;
using DMSConnector;

namespace OnBaseConnectorCore
{
	public partial class OBResourceLoader: IResourceLoader
	{
		/// <summary>
		/// Shared by all instances; Update replaces it with a longer array.
		/// </summary>
		public static MenuItemDefinition[] menuDefinitions;

		/// <summary>
		/// Requires exactly three entries and inserts the extra save entry at index 3; after one
		/// call the array holds four, so a second call throws InvalidProgramException.
		/// </summary>
		public void Update()
		{
			if (Connector.theConnector.registrySettings.EmbeddedConnectors)
			{
				var mi = new List<DmsNetCommon.MenuItemDefinition>(menuDefinitions);
				if (mi.Count != 3)
				{
					throw new InvalidProgramException("There should be 3 buttons.");
				}
				mi.Insert(3, new  MenuItemDefinition(itemId: ItemId.ITEM_SAVE, nameResourceKey: "MenuSave", tooltipResourceKey: "MenuSaveTooltip", isOnToolbar: true,
							cbType: CallbackType.CALLBACK_SAVE,
							iconName100: "onbase_save_32_100", iconName150: "onbase_save_32_150", iconName200: "onbase_save_32_200",
							iconName100_16: "onbase_save_16_100", iconName150_16: "onbase_save_16_150", iconName200_16: "onbase_save_16_200",
							   enabledInReadonly: false));
				menuDefinitions = mi.ToArray();
			}
		}

		static OBResourceLoader()
		{

			// must be in the order OPEN SAVE PROPS WORKFLOW
			menuDefinitions = new MenuItemDefinition[] {
				new  MenuItemDefinition(itemId : ItemId.ITEM_OPEN, nameResourceKey : "MenuOpen", tooltipResourceKey : "MenuOpenTooltip", isOnToolbar : true,
							cbType : CallbackType.CALLBACK_OPEN,
							iconName100 : "onbase_open_32_100", iconName150: "onbase_open_32_150", iconName200: "onbase_open_32_200", 
							iconName100_16: "onbase_open_16_100", iconName150_16: "onbase_open_16_150", iconName200_16: "onbase_open_16_200",
							enabledInReadonly:true),
				new  MenuItemDefinition(itemId : ItemId.ITEM_SAVE, nameResourceKey : "MenuSave", tooltipResourceKey : "MenuSaveTooltip", isOnToolbar : true,
							cbType : CallbackType.CALLBACK_SAVE,
							iconName100 : "onbase_save_32_100", iconName150: "onbase_save_32_150", iconName200: "onbase_save_32_200",
							iconName100_16: "onbase_save_16_100", iconName150_16: "onbase_save_16_150", iconName200_16: "onbase_save_16_200",
							enabledInReadonly:false),
				new  MenuItemDefinition(itemId : ItemId.ITEM_PROPERTIES, nameResourceKey : "MenuDocProps", tooltipResourceKey : "MenuDocPropsTooltip", isOnToolbar : true,
							cbType : CallbackType.CALLBACK_MENUITEM,
							iconName100 : "onbase_properties_32_100", iconName150: "onbase_properties_32_150", iconName200: "onbase_properties_32_200",
							iconName100_16: "onbase_properties_16_100", iconName150_16: "onbase_properties_16_150", iconName200_16: "onbase_properties_16_200",
							enabledInReadonly:false)
			};

		}


		/// <summary>
		/// Returns an empty string for a null or empty name; otherwise ResourceManager returns null
		/// when no resource has that name.
		/// </summary>
		public string GetString(string resName)
		{
			if (!string.IsNullOrEmpty(resName))
			{
				return Properties.Resources.ResourceManager.GetString(resName);
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns null for an empty name, a missing resource or a resource that is not a Bitmap.
		/// </summary>
		public Bitmap GetBitmap(string resName)
		{
			if (string.IsNullOrEmpty(resName))
			{
				return null;
			}
			return Properties.Resources.ResourceManager.GetObject(resName) as Bitmap;
		}


	}
}
