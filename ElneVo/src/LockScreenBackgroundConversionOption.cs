/*
 * Combinable conversion flags, where Normal (0) means no flag is set. For example, HiContrast |
 * AutoLeveling is 9.
 */
using System;

namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    [FlagsAttribute]
    public enum LockScreenBackgroundConversionOption
    {
        Normal = 0,
        HiContrast = 1,
        BlackAndWhite = 2,
        HiBrightness = 4,
        AutoLeveling = 8
    }
}
