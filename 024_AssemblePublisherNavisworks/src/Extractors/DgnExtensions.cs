/*
 * Starting with the item itself and walking up its parents, returns the display name of the first
 * whose class name contains DgnLevel, or null if none does.
 */
using Assemble.Dto.Contracts;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Extractors;

public static class DgnExtensions
{
	public static string LayerName(this ModelItem modelItem)
	{
		var level = modelItem;
		while (level != null)
		{
			if (level.ClassName.Contains("DgnLevel"))
				return level.DisplayName;
			level = level.Parent;
		}
		return null;
	}
}
