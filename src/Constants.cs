namespace DisplayAnalyzer
{
    public enum Constants
    {
        MaxDisplays = 8,
        MaskCollageDisplay = 0x100000, //(indicates this set is a Collage Display composition)	
        MaskTiledDisplay = 0x400000, //(indicates this set is a Tiled Display)	
        MaskPortType = 0x0F, //(mask for the DD_VOT_* constants) 
        /// <summary>
        /// The index sits in bits 8-11: for 0x305, (0x305 &amp; 0xF00) &gt;&gt; 8 gives 3, and
        /// 0x305 &amp; 0x0F gives sink type 5.
        /// </summary>
        MaskSinkIndex = 0xF00 //(the display's index in the DD_VIDTGT group)
    }
    public enum DDPortType
    {
        UNKNOWN = -1, //unknown output technology
        DIGITAL_PORT_A = 0,
        DIGITAL_PORT_B = 1,
        DIGITAL_PORT_C = 2,
        DIGITAL_PORT_D = 3,
        DIGITAL_PORT_E = 4,
        DIGITAL_PORT_F = 5,
        DIGITAL_PORT_G = 6,
        DIGITAL_PORT_H = 7,
        DIGITAL_PORT_I = 8,
        DSI_PORT_0 = 9,
        DSI_PORT_1 = 10,
        MAX_PHYSICAL_PORT = 11,
        /// <summary>
        /// Shares value 11 with MAX_PHYSICAL_PORT, so converting 11 to a name may give either, and
        /// a switch cannot list both.
        /// </summary>
        WRITEBACK_PORT = 11,
        VIRTUAL_PORT = 12,
        DYNAMIC_PORT = 13,//Port 13 is Dynamic port/Dynamic connect/disconnect port 
        COLLAGE_PORT_0 = 14,//This port corresponds to Collage display as a whole. 
        MAX_PORT = 15,
    }
    public enum DDSinkType
    {
        DD_VOT_UNKNOWN		                    = 0,
        DD_VOT_VGA 			                    = 1,
        DD_VOT_DVI 			                    = 2,
        DD_VOT_HDMI 		                    = 3,
        DD_VOT_DISPLAYPORT_EXTERNAL     	    = 4,
        DD_VOT_DISPLAYPORT_EMBEDDED     	    = 5,
        DD_VOT_MIPI_DSI                         = 6,
        DD_VOT_VIRTUAL                          = 7,  //not valid as sinktype - only as video type
        DD_VOT_WDE                              = 8,
        DD_VOT_MIRACAST                         = 9,                             
        /// <summary>
        /// This is the last real value, so range checks must include it.
        /// </summary>
        DD_VOT_MAX			                    = DD_VOT_MIRACAST
    }

    public enum TypeBatteryMode
    {
        BatteryDC,
        BatteryAC,
        BatteryUnknown
    }
}
