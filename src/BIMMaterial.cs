/*
 * Maps element type names to display colours and builds materials from four custom shaders.
 * standardColor parses a type string, given directly or from a metadata entry, into
 * BIMMaterialType and switches on it. Enum members without their own case fall back to the same
 * orange as DEFAULT. Each material factory creates a new Material from a shader that is looked up
 * by name on first use and cached in a static field. A colour's alpha matters to
 * transparentMaterial, which derives its cutoff from it.
 */
using System;
using UnityEngine;

namespace BIMUnity
{
	public static class BIMMaterial
	{
		private static Shader _glassShader;
		
		private static Shader _verticesShader;
		
		private static Shader _transparentShader;
		
		private static Shader _selectedShader;

		public static Color standardColor(BIMMetaData.BIMMeta meta)
		{
            // Enum.Parse is case-sensitive and throws on a name that is not a BIMMaterialType
            // member, so unknown names never reach the DEFAULT branch.
            BIMMaterialType type = (BIMMaterialType)Enum.Parse(typeof(BIMMaterialType), meta.type);
			return standardColor(type);
		}

		/// <summary>
		/// Follows the same parsing rules as the metadata overload.
		/// </summary>
		public static Color standardColor(String metaType)
		{
			BIMMaterialType type = (BIMMaterialType)Enum.Parse(typeof(BIMMaterialType), metaType);
			return standardColor(type);
		}

		/// <summary>
		/// Channels are fractions from 0 to 1, with alpha 1 unless one is given. Many types share
		/// values: walls are brown, slabs, doors and stairs grey, and many others share one blue or
		/// one orange.
		/// </summary>
		public static Color standardColor(BIMMaterialType type)
		{
			switch (type)
			{
			case BIMMaterialType.IfcSpace:
				return new Color(0.137255f, 0.403922f, 0.87058f);
			case BIMMaterialType.IfcRoof:
				return new Color(0.837255f, 0.203922f, 0.270588f);
			case BIMMaterialType.IfcSlab:
				return new Color(0.637255f, 0.603922f, 0.670588f);
			case BIMMaterialType.IfcWall:
				return new Color(0.537255f, 0.337255f, 0.237255f);
			case BIMMaterialType.IfcWallStandardCase:
				return new Color(0.537255f, 0.337255f, 0.237255f);
			case BIMMaterialType.IfcDoor:
				return new Color(0.637255f, 0.603922f, 0.670588f);
			case BIMMaterialType.IfcWindow:
				// IfcWindow, IfcOpeningElement (alpha 0) and IfcPlate are the only entries here
				// that are not opaque.
				return new Color(0.137255f, 0.403922f, 0.870588f, 0.5f);
			case BIMMaterialType.IfcOpeningElement:
				return new Color(0.137255f, 0.403922f, 0.870588f, 0f);
			case BIMMaterialType.IfcRailing:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcColumn:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcBeam:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcBeamStandardCase:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcFurnishingElement:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcCurtainWall:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcStair:
				return new Color(0.637255f, 0.603922f, 0.670588f);
			case BIMMaterialType.IfcStairFlight:
				return new Color(0.637255f, 0.603922f, 0.670588f);
			case BIMMaterialType.IfcBuildingElementProxy:
				return new Color(0.5f, 0.5f, 0.5f);
				
			case BIMMaterialType.IfcFlowSegment:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcFlowitting:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcFlowTerminal:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcProxy:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcSite:
				return new Color(0.137255f, 0.403922f, 0.870588f);
			case BIMMaterialType.IfcLightFixture:
				// Mixes 0–255 channel values divided by 255 (216/255 ≈ 0.847, 109/255 ≈ 0.427)
				// with plain fractions.
				return new Color(216.0f / 255, 216.0f / 255, 0.870588f);
			case BIMMaterialType.IfcDuctSegment:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcDistributionFlowElement:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcDuctFitting:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcPlate:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f, 0.5f);
			case BIMMaterialType.IfcPile:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcAirTerminal:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcMember:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcCovering:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcTransportElement:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcFlowController:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcFlowFitting:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcRamp:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcFurniture:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcFooting:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			case BIMMaterialType.IfcSystemFurnitureElement:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);

			case BIMMaterialType.IfcBuildingElementPart:
				return new Color(1f, 0.5f, 0.5f);

			case BIMMaterialType.IfcDistributionElement:
				return new Color(1f, 0.5f, 0.5f);

			case BIMMaterialType.DEFAULT:
			// Enum members without a case of their own land here and get the DEFAULT orange.
			default:
				return new Color(216.0f / 255, 109.0f / 255, 0.0f);
			}
		}

		/// <summary>
		/// The same colour is used as both the specular and the reflection tint. Each call
		/// allocates a new Material rather than sharing one.
		/// </summary>
		public static Material glassMaterial(Color color)
		{
			Material material = new Material(glassShader);
			material.SetColor("_SpecColor", color);
			material.SetColor("_ReflectColor", color);
			return material;
		}

		public static Material verticesMaterial(Color color)
		{
			Material material = new Material(verticesShader);
			material.SetColor("_Diffuse", color);
			material.SetColor("_Specular", color);
			return material;
		}

		public static Material transparentMaterial(Color color)
		{
			Material material = new Material(transparentShader);
			// Only the alpha is used, and the RGB channels are ignored. The cutoff is 1 − a/3: an
			// opaque colour gives about 0.667, alpha 0.5 gives about 0.833, and alpha 0 gives 1.
			material.SetFloat("_Cutoff", 1f - color.a / 3f);
			return material;
		}

		public static Material selectedMaterial(Color color)
		{
			Material material = new Material(selectedShader);
			material.SetColor("_Color", color);
			return material;
		}

		/// <summary>
		/// Shader.Find runs on first access and its result is cached. If the shader is not found,
		/// Find returns null and the lookup is tried again on the next access.
		/// </summary>
		private static Shader glassShader
		{
			get
			{
				if (_glassShader == null)
				{
					_glassShader = Shader.Find("Custom/GlassReflective");
				}
				return _glassShader;
			}
		}

		private static Shader verticesShader
		{
			get
			{
				if (_verticesShader == null)
				{
					_verticesShader = Shader.Find("Custom/MultiVerticesShader");
				}
				return _verticesShader;
			}
		}

		private static Shader transparentShader
		{
			get
			{
				if (_transparentShader == null)
				{
					_transparentShader = Shader.Find("Custom/MultiVerticesTransparent");
				}
				return _transparentShader;
			}
		}

		private static Shader selectedShader
		{
			get
			{
				if (_selectedShader == null)
				{
					_selectedShader = Shader.Find("Custom/SelectedShader");
				}
				return _selectedShader;
			}
		}
	}
}
