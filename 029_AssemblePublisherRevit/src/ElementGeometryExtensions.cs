using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using NLog;

namespace Assemble.Publisher.Revit
{
	public static class ElementGeometryExtensions
	{
		/// <summary>
		/// Static and never cleared, so each failing element id is logged only once per session.
		/// </summary>
		private static List<int> _badElements = new List<int>();
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Gets the meshes and solid faces of the geometry element that are suitable for rendering.
		/// </summary>
		/// <param name="element">The geometry element.</param>
		/// <param name="document">The RevitDocument to use for updating geometry</param>
		/// <param name="visibilityOverride">If true, will override default behavior of excluding light definitions whose graphical visibility is off in the current view</param>
		public static IEnumerable<GeometryObject> GetRenderable(this GeometryElement element,
			Document document,
			bool visibilityOverride)
		{
			// A null element yields nothing.
			if (element != null)
			{
				// Stays false when no mesh or face survives the light-source filter, which
				// triggers the nested-instance fallback below.
				bool renderablesDefined = false;
				List<GeometryObject> solidsAndMeshes = null;
				
				try
				{
					// Materialized inside try because enumerating host geometry can throw, and a
					// yield cannot sit in a try with a catch.
					solidsAndMeshes =
						element.Where(
								go =>
									go is Mesh || go is Solid)
							.ToList();
				}
				catch (Exception ex)
				{
					if (!_badElements.Contains(element.Id))
					{
						_badElements.Add(element.Id);
						Logger.Error(string.Format("An error occured trying to get renderables for element {0}.  The exception was {1}.",
							element.Id,
							ex.Message));
					}
				}

				if (solidsAndMeshes != null)
				{
					foreach (GeometryObject go in solidsAndMeshes)
					{
						if (go.IsLightSourceHidden(document, visibilityOverride) == false)
						{
							if (go is Mesh)
							{
								renderablesDefined = true;
								yield return go;
							}
							else if (go is Solid)
							{
								var solid = go as Solid;

								if (!solid.Faces.IsEmpty)
								{
									foreach (Face face in solid.Faces)
									{
										renderablesDefined = true;
										yield return face;
									}
								}
							}
						}
					}
				}

				/**
				 * On rare occasions the element (likely an adaptive component) may not have any real renderables.  Instead we
				 * need to loop through the nested GeometryInstances to find the associated renderables, but we must be careful
				 * to check the category of each nested geometry and skip unrelated elements, for example TextNotes.
				 */
				if (!renderablesDefined)
				{
					ElementId processingCategoryId = null;

					foreach (var go in element)
					{
						if (go is GeometryInstance)
						{
							GeometryInstance gi = go as GeometryInstance;
							SymbolGeometryId symGeomId = gi.GetSymbolGeometryId();
							Element typeElement = document.GetElement(symGeomId.SymbolId);
							ElementId goCategoryId = null;
							if (typeElement != null && typeElement.Category != null)
								goCategoryId = typeElement.Category.Id;

							// If we don't have a ProcessingCategoryId, this is the first one and we are setting the standard.
							if (processingCategoryId == null)
							{
								processingCategoryId = goCategoryId;
							}

							if (processingCategoryId != null &&
								goCategoryId != null &&
								processingCategoryId.IntegerValue == goCategoryId.IntegerValue)
							{
								GeometryElement geomElement = gi.GetInstanceGeometry();
								solidsAndMeshes = null;

								try
								{
									solidsAndMeshes =
										geomElement.Where(
												gps =>
													gps is Mesh || gps is Solid)
											.ToList();
								}
								catch (Exception ex)
								{
									// Failures here are recorded under the outer element's id, not
									// the nested instance.
									if (!_badElements.Contains(element.Id))
									{
										_badElements.Add(element.Id);
										Logger.Error(string.Format(
											"An error occured trying to get renderables for element {0}.  The exception was {1}.",
											element.Id,
											ex.Message));
									}
								}

								if (solidsAndMeshes != null)
								{
									foreach (var instanceGo in solidsAndMeshes)
									{
										if (instanceGo.IsLightSourceHidden(document, visibilityOverride) == false)
										{
											if (instanceGo is Mesh)
											{
												yield return instanceGo;
											}
											else if (instanceGo is Solid)
											{
												var solid = instanceGo as Solid;

												if (!solid.Faces.IsEmpty)
												{
													foreach (Face face in solid.Faces)
													{
														yield return face;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		public static bool IsLightSourceHidden(this GeometryObject geometryObject, Document document,
			bool visibilityOverride)
		{
			// Objects with no graphics style id, or an id of zero or less, are never treated as
			// hidden.
			if (geometryObject == null || geometryObject.GraphicsStyleId.IntegerValue <= 0)
				return false;

			try
			{
				GraphicsStyle style = document.GetElement(geometryObject.GraphicsStyleId) as GraphicsStyle;

				if (style != null && style.GraphicsStyleCategory != null &&
					style.GraphicsStyleCategory.Id.IntegerValue == (int)BuiltInCategory.OST_LightingFixtureSource)
				{
					// With the override, a light source is hidden only when its category is turned
					// off in the active view; without it, light-source geometry is always hidden.
					if (visibilityOverride)
					{
						return style.GraphicsStyleCategory.get_Visible(document.ActiveView) == false;
					}
					else
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
			}
			
			return false;
		}

		/// <summary>
		///     Gets the representations of this instance that are suitable for rendering.
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <param name="document">The document.</param>
		/// <param name="visibilityOverride">If true, will override default behavior of excluding light definitions whose graphical visibility is off in the current view</param>
		public static IEnumerable<GeometryObject> GetRenderable(this GeometryInstance instance, Document document,
			bool visibilityOverride)
		{
			GeometryElement element = instance.GetSymbolGeometry();
			foreach (GeometryObject geometryObject in element.GetRenderable(document, visibilityOverride))
			{
				yield return geometryObject;
			}
		}

		/// <summary>
		///	Retrieves the top-level geometry instances
		///	of the provided element.
		/// </summary>
		/// <param name="element">Element</param>
		/// <param name="options">Options</param>
		/// <returns>GeometryInstance</returns>
		public static IEnumerable<GeometryInstance> GetGeometryInstances(
			this Element element, Options options)
		{
			var geometryElement = element.get_Geometry(options);
			if (geometryElement != null)
			{
				foreach (var geometryInstance in geometryElement.OfType<GeometryInstance>())
				{
					yield return geometryInstance;
				}
			}
		}

		/// <summary>
		/// Returns null for geometry other than meshes and faces, and when the material id is null.
		/// </summary>
		public static int? GetMaterialId(this GeometryObject target)
		{
			if (target is Mesh)
				return ((Mesh)target).MaterialElementId?.IntegerValue;
			if (target is Face)
				return ((Face)target).MaterialElementId?.IntegerValue;
			return null;
		}
	}
}
