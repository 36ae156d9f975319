/*
 * Declares an enum of IFC element type names plus a final DEFAULT member, with implicit values
 * counted from 0.
 */
namespace BIMUnity
{
    /// <summary>
    /// IFC类型，与BIMMaterial.standardColor的分支一一对应
    /// </summary>
    public enum BIMMaterialType
    {
        /// <summary>
        /// IfcSpace is 0 and each member counts up by one, so DEFAULT, the forty-first, is 40;
        /// inserting a member renumbers all later ones wherever the numbers are stored or sent.
        /// </summary>
        IfcSpace,
        IfcRoof,
        IfcSlab,
        IfcWall,
        IfcWallStandardCase,
        IfcDoor,
        IfcWindow,
        IfcOpeningElement,
        IfcRailing,
        IfcColumn,
        IfcBeam,
        IfcBeamStandardCase,
        IfcFurnishingElement,
        IfcCurtainWall,
        IfcStair,
        IfcStairFlight,
        IfcBuildingElementProxy,
        IfcFlowSegment,
        IfcFlowitting,
        IfcFlowTerminal,
        IfcProxy,
        IfcSite,
        IfcLightFixture,
        IfcDuctSegment,
        IfcDistributionFlowElement,
        IfcDuctFitting,
        IfcPlate,
        IfcPile,
        IfcAirTerminal,
        IfcMember,
        IfcCovering,
        IfcTransportElement,
        IfcFlowController,
        IfcFlowFitting,
        IfcRamp,
        IfcFurniture,
        IfcFooting,
        IfcSystemFurnitureElement,
        IfcBuildingElementPart,
        IfcDistributionElement,
        DEFAULT
    }
}
