/*
 * Describes a panel by type, mode, and size in both pixels and millimetres.
 */
namespace ElneVo
{
	public struct PanelProperties 
	{
		public PanelType Type;
		public DisplayMode Mode;
		
		public uint PanelWidthPixels;
		public uint PanelHeightPixels;
		
		public uint PanelWidthMm;
		public uint PanelHeightMm;
	}
}
