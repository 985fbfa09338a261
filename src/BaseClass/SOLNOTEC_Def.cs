/*
 * Declares the enums used across the SOLNOTEC device code: camera move commands, cover, light and
 * switch categories, entry errors, light colour modes, and motion, power, shower and snow-melt
 * states. No member has an explicit value, so each member's number is its zero-based position.
 */
namespace SOLNOTEC.BaseClass
{
    //
    // ENUMS
    //

    public enum SOLNOTECCameraMove
    {
        /// <summary>
        /// Numbered 0 to 13 in order, so inserting or reordering members changes the numbers of
        /// every later member.
        /// </summary>
        left,
        right,
        up,
        down,
        upLeft,
        upRight,
        downLeft,
        downRight,
        zoomIn,
        zoomOut,
        focusCloser,
        focusFarther,
        brightnessUp,
        brightnessDown
    }

    /// <summary>
    /// unknown is member 0, so a default-initialized value of this type reads unknown; the same
    /// holds for the other enums that list unknown first.
    /// </summary>
    public enum SOLNOTECCoverCat
    {
        unknown,
        shade,
        curtain,
        garagedoor,
        door,
        gate
    }

    public enum SOLNOTECEntryError
    {
        none,
        jammed,
        objectInPath,
        manuallyStopped,
        unknown
    }

    public enum SOLNOTECLightCat
    {
        unknown,
        switched,
        dimmable,
        dimmableTunable,
        colorHSV,
        colorHSVTunable
    }

    public enum SOLNOTECLightMode
    {
        hsv,
        cct
    }

    public enum SOLNOTECMoveState
    {
        unknown,
        closed,
        opening,
        opened,
        closing,
        stopped
    }

    /// <summary>
    /// off is member 0 and is therefore the default value.
    /// </summary>
    public enum SOLNOTECPowerState
    {
        off,
        poweringOn,
        on,
        poweringOff
    }

    public enum SOLNOTECShowerMode
    {
        unknown,
        off,
        adjusting,
        almostReady,
        ready,
        paused
    }

    public enum SOLNOTECSnowMeltMode
    {
        unknown,
        off,
        idle,
        melting
    }

    public enum SOLNOTECSwitchCat
    {
        unknown,
        switched,
        outlet
    }
}
