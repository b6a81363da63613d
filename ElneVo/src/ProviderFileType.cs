/*
 * Internal file kinds numbered from 1, so the default value 0 matches no member.
 */
namespace ElneVo
{
    internal enum ProviderFileType
    {
        AppManifest = 1,
        
        BackgroundManifest = 2,

        AppPreviewImage = 3,

        BackgroundPreviewImage = 4
    }
}
