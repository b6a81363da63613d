/*
 * Lists the optional features a caller can check for or use. No member has an explicit value, so
 * each takes its position counted from zero: ForcedBatterySaverSwitchOffTimer is 0 and
 * LockScreenBackgroundPath is 25.
 */
namespace ElneVo
{
    public enum APIFeature
    {
        ForcedBatterySaverSwitchOffTimer,       
        ProxyGestureRegistryEvent,              
        BackgroundGraphic,                      
        AppGraphic,                             
        HorizontalStripe,                       
        BitDepth1BPPTransparency,               
        NightModeCustomColor,                   
        ClockAndIndicatorsCustomColor,          
        LockScreenSnapshot,                     
        AlwaysOnInCharger,                      
        BackgroundAlignment,                    
        AppGraphicAlignment,                    
        ContentRefreshOption,                   
        AppGraphicMinimizeTimeout,              
        QueryServiceVersion,                    
        LockscreenDetailedTextChangeRegistryEvent,
        MinimizedAppGraphic,                    
        SystemGraphic,                          
        AppGraphicOverride,                     
        SwitchOffInNightMode,                    
        Date,                                   
        LockScreenSettings,                    
        PanelProperties,                        
        DetailedAppStatus,                      
        SynchronizedLockScreenBackground,       
        /// <summary>
        /// New members belong after this one, because inserting one earlier would shift the number
        /// of every member that follows it.
        /// </summary>
        LockScreenBackgroundPath,               
    }
}
