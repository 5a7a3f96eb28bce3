using System.Collections.Generic;

namespace SyraTra.Core.Models.PTZ
{
    /// <summary>
    /// Standard Auxiliary Commands
    /// Defines common auxiliary commands for PTZ cameras following ONVIF standards
    /// </summary>
    public class AuxiliaryCommands
    {
        /// <summary>
        /// This getter builds a new list on every read, so callers can change their copy freely.
        /// Static field initializers run in textual order, so a list field here would capture the
        /// fields declared below while they are still null; a getter reads them after they are set.
        /// </summary>
        public static List<string> StandardCommands => new List<string>
        {
            WiperOn, WiperOff, WasherOn, WasherOff, 
            IrFilterOn, IrFilterOff, DefogOn, DefogOff, 
            HeaterOn, HeaterOff, LightOn, LightOff
        };
        
        // Wiper controls
        public static readonly string WiperOn = "tt:Wiper|On";
        /// <summary>
        /// Each value has the form "tt:Name|State". The On and Off commands of one device differ
        /// only after the bar.
        /// </summary>
        public static readonly string WiperOff = "tt:Wiper|Off";
        public static readonly string WasherOn = "tt:Washer|On";
        public static readonly string WasherOff = "tt:Washer|Off";
        
        // Imaging controls
        public static readonly string IrFilterOn = "tt:IRLamp|On";
        public static readonly string IrFilterOff = "tt:IRLamp|Off";
        public static readonly string DefogOn = "tt:Defogging|On";
        public static readonly string DefogOff = "tt:Defogging|Off";
        
        // Environment controls
        public static readonly string HeaterOn = "tt:Heater|On";
        public static readonly string HeaterOff = "tt:Heater|Off";
        public static readonly string LightOn = "tt:Light|On";
        public static readonly string LightOff = "tt:Light|Off";
    }

    /// <summary>
    /// PTZ Vector structure
    /// </summary>
    public class PtzVector
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>
    /// PTZ Status structure
    /// </summary>
    public class PtzStatus
    {
        /// <summary>
        /// Position and MoveStatus start as non-null instances. UtcTime starts at the moment of
        /// construction, not at any time the device reported.
        /// </summary>
        public PtzPosition Position { get; set; } = new PtzPosition();
        public bool IsMoving { get; set; }
        public string Error { get; set; } = string.Empty;
        public System.DateTime UtcTime { get; set; } = System.DateTime.UtcNow;
        public MoveStatus MoveStatus { get; set; } = new MoveStatus();
    }

    /// <summary>
    /// Move Status structure
    /// </summary>
    public class MoveStatus
    {
        public PanTiltStatus? PanTilt { get; set; }
        public ZoomStatus? Zoom { get; set; }
    }

    /// <summary>
    /// PTZ Position structure
    /// </summary>
    public class PtzPosition
    {
        public float Pan { get; set; }
        public float Tilt { get; set; }
        public float Zoom { get; set; }
    }

    /// <summary>
    /// PTZ Preset structure
    /// </summary>
    public class PtzPreset
    {
        public string Token { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public PtzPosition? Position { get; set; }
    }

    /// <summary>
    /// PTZ Tour (tours are declared not implemented in this version)
    /// </summary>
    public class PtzTour
    {
    }

    /// <summary>
    /// PTZ Tour options (tours are declared not implemented in this version)
    /// </summary>
    public class TourOptions
    {
    }
}
