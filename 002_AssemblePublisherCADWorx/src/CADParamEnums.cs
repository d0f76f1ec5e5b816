/*
 * Numeric program codes for CADWorx piping components, steel shapes and members, equipment parts
 * and HVAC duct pieces, with one enum per family. Members without an explicit value continue by
 * one from the member before them, so each block of names maps onto a contiguous numeric range.
 * Ranges from different enums overlap; for example, 501 is both WShape and StairTreads. A raw
 * number therefore has meaning only together with the enum it came from.
 */
namespace Assemble.Publisher.CADWorx
{
    public enum PipingCode
    {
        /// <summary>
        /// Marks the first piping code and shares value 1 with Pipe, so turning 1 back into a name
        /// may give either one.
        /// </summary>
        PIPE_PGM_CODE_START = 1,
        Pipe = PIPE_PGM_CODE_START,
        /// <summary>
        /// Counting on from Pipe = 1, this is 2, and the run goes up by one per member through Weld
        /// = 173.
        /// </summary>
        ElbowLongRadiusButtweld90,
        ElbowShortRadiusButtweld90,
        ElbowReducingButtweld90,
        ElbowButtWeld45,
        ReturnLongRadiusButtweld180,
        ReturnShortRadiusButtweld180,
        TeeButtWeld,
        TeeReducingButtWeld,
        ReducerConcentricButtWeld,
        ReducerEccentricButtWeld,
        CapButtWeld,
        CrossButtWeld,
        ReducerCrossButtWeld,
        LateralButtWeld,
        StubEndButtWeld,
        LongWeldNeck,
        FlangeWeldNeck,
        FlangeSlipOn,
        FlangeBlind,
        FlangeLapJoint,
        FlangeSocketWeld,
        FlangeThreaded,
        StudBolt,
        Gasket,
        Nipple,
        SwageConcentric,
        SwageEccentric,
        ElbowSocketWeld90,
        ElbowStreetSocketWeld90,
        ElbowReducingSocketWeld90,
        ElbowSocketWeld45,
        TeeSocketWeld,
        TeeReducingSocketWeld,
        LateralSocketWeld,
        CrossSocketWeld,
        ReducerBushingSocketWeld,
        CapSocketWeld,
        CouplingSocketWeld,
        CouplingHalfSocketWeld,
        UnionSocketWeld,
        BleedRing,
        ElbowThreaded90,
        ElbowStreetThreaded90,
        ElbowReducingThreaded90,
        ElbowThreaded45,
        TeeThreaded,
        TeeReducingThreaded,
        LateralThreaded,
        CrossThreaded,
        BushingReducingThreaded,
        CapThreaded,
        CouplingThreaded,
        CouplingHalfThreaded,
        UnionThreaded,
        PlugThreaded,
        ElbowOletSocketWeld,
        ElbowOletThreaded,
        ElbowOletButtWeld,
        OletSocket,
        OletThreaded,
        OletWeld,
        BallValveButtweldFlanged,
        BallValveSocketWeld,
        BallValveThreaded,
        ButterflyValveButtweldFlanged,
        CheckValveButtweldFlanged,
        CheckValveSocketWeld,
        CheckValveThreaded,
        GateValveButtweldFlanged,
        GateValveSocketWeld,
        GateValveThreaded,
        GlobeValveButtweldFlanged,
        GlobeValveSocketWeld,
        GlobeValveThreaded,
        PlugValveButtweldFlanged,
        PlugValveSocketWeld,
        PlugValveThreaded,
        ReliefValveButtweldFlanged,
        ReliefValveSocketWeld,
        ReliefValveThreaded,
        NeedleValveSocketWeld,
        NeedleValveThreaded,
        ValveButtweldFlanged3Way,
        WayValveSocketWeld3Way,
        WayValveThreaded3Way,
        WayValveButtweldFlanged4Way,
        WayValveSocketWeld4Way,
        WayValveThreaded4Way,
        ControlValveButtweldFlanged,
        ControlValveSocketWeld,
        ControlValveThreaded,
        StrainerButtweldFlanged,
        StrainerSocketWeld,
        StrainerThreaded,
        AngleValveButtweldFlanged,
        AngleValveSocketWeld,
        AngleValveThreaded,
        GageValveSocketWeld,
        GageValveThreaded,
        SpectacleBlind,
        ExpansionJoint,
        UserShape1,
        UserShape2,
        UserShape3,
        UserShape4,
        UserShape5,
        LongRadiusElbowButtweld22_5,
        LongRadiusElbowButtweld11_25,
        WyeButtweld,
        ConcentricWithSocketWeldHub,
        ConcentricWithThreadedHub,
        EccentricWithSocketWeldHub,
        EccentricWithThreadedHub,
        FlangeReducingSlipOn,
        FlangeReducingThreaded,
        FlangeReducingWeldNeck,
        CouplingReducingSocketWeld,
        CouplingReducingThreaded,
        LateralOletSocketWeld,
        LateralOletThreaded,
        LateralOletWeld,
        NipOletThreaded,
        NipOletPlain,
        PipeFlange,
        ElbowFlanged90,
        ElbowFlanged45,
        TeeFlanged,
        ConcentricFlanged,
        EccentricFlanged,
        WyeFlanged,
        DiaphragmValveSocketWeld,
        DiaphragmValveThreaded,
        DiaphragmValveButtweldFlanged,
        RotaryValveSocketWeld,
        RotaryValveThreaded,
        RotaryValveButtweldFlanged,
        DualCheckValveSocketWeld,
        DualCheckValveThreaded,
        DualCheckValveButtweldFlanged,
        XbodyGateValveSocketWeld,
        XbodyGateValveThreaded,
        XbodyGateValveButtweld,
        ElbowWithSpecialEndTypes90,
        ReducingElbowWithSpecialEndTypes90,
        ElbowWithSpecialEndTypes45,
        TeeWithSpecialEndTypes,
        TeeReducingWithSpecialEndTypes,
        CrossWithSpecialEndTypes,
        CrossReducingWithSpecialEndTypes,
        LateralWithSpecialEndTypes,
        ConcentricWithSpecialEndTypes,
        EccentricWithSpecialEndTypes,
        StubWithSpecialEndTypes,
        WyeWithSpecialEndTypes,
        CapWithSpecialEndTypes,
        NutWithSpecialEndTypes,
        BallValveWithSpecialEndTypes,
        ButterflyValveWithSpecialEndTypes,
        CheckValveWithSpecialEndTypes,
        GateValveWithSpecialEndTypes,
        GlobeValveWithSpecialEndTypes,
        PlugValveWithSpecialEndTypes,
        WayValveWithSpecialEndTypes3Way,
        AngleValveWithSpecialEndTypes,
        Multiport1WithSpecialEndTypes,
        Multiport2WithSpecialEndTypes,
        Multiport3WithSpecialEndTypes,
        ElbowWithSpecialEndTypes22_5,
        ElbowWithSpecialEndTypes11_25,
        LateralReducingWithSpecialEndTypes,
        UBendWithSpecialEndTypes,
        Weld,
        /// <summary>
        /// The jump leaves 174 to 199 without names; BentPipe through PipeSupport take 200 to 203.
        /// </summary>
        BentPipe = 200,
        MiteredPipe,
        RolledPipe,
        PipeSupport,
        /// <summary>
        /// Tubing through IsogenStartPoint take 208 to 212, so 204 to 207 have no names.
        /// </summary>
        Tubing = 208,
        StopSign,
        Tap,
        OTap,
        IsogenStartPoint,
        /// <summary>
        /// These aliases add no new codes: SupportOrHanger equals 203 and PIPE_PGM_CODE_END equals
        /// 212. A range check from PIPE_PGM_CODE_START to PIPE_PGM_CODE_END therefore covers Pipe
        /// through IsogenStartPoint, including the unnamed gaps.
        /// </summary>
        SupportOrHanger = PipeSupport, /* alias */
        PIPE_PGM_CODE_END = IsogenStartPoint /* alias */,

        /// <summary>
        /// Lies outside the piping range closed above, and PGM_CODES_END follows it by one.
        /// </summary>
        INST_ISOGEN_CODE = 251,
        PGM_CODES_END /* 252 */
    }

    /// <summary>
    /// Rolled-section codes run from 501 to Bolt at 514. The plate and attachment codes restart at
    /// 601, so SteelPlate, SteelGenericAttach and UserShape are 601 to 603.
    /// </summary>
    public enum SteelProgramCode
    {
        WShape = 501,
        CShape,
        LShape,
        WTShape,
        TSShape,
        RoundBar,
        FlatBar,
        PShape,
        ZShape,
        LLShape,
        CCShape,
        CLipShape,
        LLipShape,
        Bolt,
        SteelPlate = 601,
        SteelGenericAttach,
        UserShape
    }

    /// <summary>
    /// Each member family starts on its own hundred: hand rails take 301 to 306, ladders take 401
    /// to 408, and stairs take 501 to 504.
    /// </summary>
    public enum SteelMemberType
    {
        HandRailTop = 301,
        HandRailIntermediate,
        HandRailBottom,
        HandRailPost,
        HandRailEqual,
        HandRailUnequal,

        LadderBars = 401,
        LadderRungs,
        LadderTopHoop,
        LadderIntermediateHoop,
        LadderBottomHoop,
        LadderCageBars,
        LadderEqual,
        LadderUnequal,

        StairTreads = 501,
        StairStringers,
        StairEqual,
        StairUnequal
    }

    /// <summary>
    /// Vessel parts run from 100 to UserDefined at 116. Pump parts restart at 201, so Impeller is
    /// 201 and PumpNozzle is 206.
    /// </summary>
    public enum EquipCode
    {
        Xatb = 100,
        Cylinder,
        EllipticalHead,
        TorisphericalHead,
        SphericalHead,
        Cone,
        WeldedFlatHead,
        BodyFlange,
        Skirt,
        StiffeningRing,
        Nozzle,
        Platform,
        Saddle,
        Lugs,
        Legs,
        Box,
        UserDefined,
        Impeller = 201,
        Shaft,
        Coupling,
        Motor,
        PumpBase,
        PumpNozzle
    }

    /// <summary>
    /// Duct codes are contiguous from 401 to 423, ending at SquareCrossSymmetric, and this range
    /// overlaps the ladder codes of SteelMemberType.
    /// </summary>
    public enum HvacCode
    {
        SquareStraight = 401,
        OvalStraight,
        SquareBend,
        SquareRadius,
        SquareMitered,
        OvalMitered,
        SquareEccTrans,
        SqOrOvalTrans,
        SqOrSqTrans,
        SquareEccOrRadius,
        SquareTee,
        SquareRadiusTee,
        SquarePants,
        SquareCross,
        SquareCrossRadius,
        VerticalSquareBend,
        VerticalSquareRadius,
        VerticalSquareMitered,
        OvalOrOvalTrans,
        SquareFlatRadiusTee,
        Userdefinedprofile,
        GenericAttach,
        SquareCrossSymmetric
    }
}
