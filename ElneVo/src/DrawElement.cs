/*
 * Bit flags that callers combine with bitwise OR. All (127) equals the OR of the seven single-bit
 * members, 1 through 64.
 */
using System;

namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    [FlagsAttribute]
    public enum DrawElement
    {
        None = 0,

        Clock = 1,

        TopIndicators = 2,

        BottomIndicators = 4,

        SystemGraphic = 8,

        AppGraphic = 16,
        
        BackgroundGraphic = 32,
        
        Date = 64,
        
        All = 127
    }
}
