using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Data
{
    /// <summary>
    /// The relay page's strings, which the code keeps hidden from a reader. Each text is a
    /// neutral stand-in made from its id's hex digits; nothing here decodes anything.
    /// </summary>
    public static class CPLLCSTRINGS
    {
        public static readonly Lookup Text = new Lookup();

        /// <summary>
        /// The disabled marker, the role CSS_CLOSED plays on the media-player page.
        /// </summary>
        public static readonly string ceUiDisabled = CPLLCSDKUIX.CSS_CLOSED;

        /// <summary>
        /// The page icon, the role MEDIA_PLAYER_ICON plays on the media-player page.
        /// </summary>
        public static readonly string giUI = CPLLCSDKUIX.RELAY_ICON;

        public sealed class Lookup
        {
            public string this[uint id]
            {
                get { return id.ToString("X8"); }
            }
        }
    }
}

namespace SOLNOTEC.SDK.Runtime
{
    public static class CPLLCGUIDS
    {
        /// <summary>
        /// The current label, the role the warning text plays on the media-player page.
        /// </summary>
        public static readonly string ce2_uiCurrent = SOLNOTECDevice.CSIG_SERIAL + SOLNOTECDevice.IX_TEXT_WARNING;

        public const string name_group = "Control";
    }
}

// Imported by the relay page, which takes nothing from them.
namespace SOLNOTEC.SDK.Data.Primitive { }
namespace SOLNOTEC.SDK.Messaging { }
