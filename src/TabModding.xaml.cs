using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CalmeFen
{
	/// <summary>
	/// Interaction logic for TabModding.xaml
	/// </summary>
	public partial class TabModding : UserControl
	{
		public List<ModdingTool> ModdingTools
		{
			get;
			set;
		}

		public TabModding()
		{
			InitializeComponent();

			// In the designer the list stays null and no tools are shown.
			if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
				return;

			ModdingTools = new List<ModdingTool>();
			// Icon strings are relative paths that the Image binding converts to an image source.
			ModdingTools.Add(new ModdingTool("AR Editor", "../resources/icons/ar_editor.ico"));
			ModdingTools.Add(new ModdingTool("APB Editor", "../resources/icons/apb_editor.ico"));
			ModdingTools.Add(new ModdingTool("TSR Editor", "../resources/icons/tsr_editor.ico"));
			ModdingTools.Add(new ModdingTool("W3D Viewer", "../resources/icons/w3dviewer.ico"));
			ModdingTools.Add(new ModdingTool("RenegadeEx", "../resources/icons/renegadeex.ico"));
			ModdingTools.Add(new ModdingTool("W3D Dump", "../resources/icons/w3ddump.ico"));

			// The XAML binds ItemsSource to ModdingTools on this control, which raises no change
			// notification, so the list is filled before the binding reads it.
			this.DataContext = this;
		}

		public class ModdingTool
		{
			public String Name
			{
				get;
				set;
			}

			public String Icon
			{
				get;
				set;
			}

			public ModdingTool(String name, String icon)
			{
				Name = name;
				Icon = icon;
			}
		}
	}
}
