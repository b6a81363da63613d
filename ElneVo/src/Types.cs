/*
 * Plain data holders: a content-provider record whose ToString returns its name, plus three
 * structs holding standby-screen settings, lock-screen settings and a lock-screen snapshot.
 */
using System;
using System.Windows.Media;

namespace ElneVo
{
	public class ContentProviderInfo
	{
		public Guid Guid { get; set; }
		public string Name { get; set; }
		public string ThumbnailToken { get; set; }
		/// <summary>
		/// The constructor sets Tag to null and leaves it for callers to attach any object.
		/// </summary>
		public object Tag { get; set; }
		
		public ContentProviderInfo(Guid guid, string name, string thumbnailToken)
		{
			this.Tag = null;
			this.Guid = guid;
			this.Name = name;
			this.ThumbnailToken = thumbnailToken;
		}

		public override string ToString()
		{
			return this.Name;
		}
	}

	/// <summary>
	/// Being a struct, this and the two types below are copied on assignment, so setting a property
	/// on a copy leaves the original unchanged.
	/// </summary>
	public struct StandbyScreenSettings
	{
		public StandbyScreenMode Mode { get; set; }
		public NightMode NightMode { get; set; }
		public int NightModeStartHour { get; set; }
		public int NightModeStartMinute { get; set; }
		public int NightModeEndHour { get; set; }
		public int NightModeEndMinute { get; set; }
		public int SwitchOffTimeout { get; set; }
		public int BatterySaverSwitchOffTimeout { get; set; }
		public int DrawElements { get; set; }
		public Color? NightModeCustomColor { get; set; }
		public Color? ClockAndIndicatorsCustomColor { get; set; }
		public bool AlwaysOnInCharger { get; set; }
		public bool ShowDetailedAppStatus { get; set; }
		public int AppGraphicMinimizeTimeout { get; set; }
		public bool SwitchOffInNightMode { get; set; }
		public int LockScreenBackgroundConversionOptions { get; set; }
	}

	public struct LockScreenSettings
	{
		public Guid BackgroundProvider { get; set; }
		public string BackgroundPath { get; set; }
		public bool DetailedStatusSet { get; set; }
		/// <summary>
		/// Only the array reference is copied with the struct, so copies share the same elements
		/// and see each other's changes to them.
		/// </summary>
		public bool[] QuickStatusSet { get; set; }
	}

	public struct LockScreenSnapshot
	{
		public LockScreenLayout Layout { get; set; }
		public string AlarmIconURI { get; set; }
		public string DrivingModeIconURI { get; set; }
		/// <summary>
		/// Nothing in these types keeps this count equal to the length of DetailedTexts; the same
		/// holds for BadgeCount and Badges.
		/// </summary>
		public uint DetailedTextCount { get; set; }
		public string[] DetailedTexts { get; set; }
		public uint BadgeCount { get; set; }
		public LockScreenBadge[] Badges { get; set; }
	}
}
