/*
 * Panel kinds, so a zero-initialized field reads as Unknown (0).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum PanelType
    {
        Unknown,
        
        LCD,
        
        OLED
    }
}
