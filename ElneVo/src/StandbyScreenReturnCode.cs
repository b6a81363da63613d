/*
 * Result codes where Ok is 0 and every other member is nonzero, from AccessDenied (1) to
 * InvalidData (8).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum StandbyScreenReturnCode
    {
        Ok,
        AccessDenied,
        NotAProvider,
        GeneralFailure,
        StandbyScreenOff,
        FileNotFound,
        FeatureNotAvailable,
        GraphicTooBig,
        InvalidData,
    }
}
