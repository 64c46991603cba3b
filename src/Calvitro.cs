/*
 * Models one CalviTro protocol packet and converts it to and from its byte form. To send, callers
 * set the header fields and byData, then CompositePacket fills byPacket; to read, they set
 * byPacket and ExtractPacket fills the fields back in. Transmitter IDs below 1024 use a short form
 * of two ID bytes plus data; larger IDs use an eight-byte header of transmitter, receiver, device,
 * command and response. All multi-byte values are little-endian. CDisplayResponseMessage is a
 * separate holder for what to show about a device response.
 */
using System.Text;
using System.Windows.Forms;
namespace RalroVel
{
    /// <summary>
    /// The two conversions and SwapTransmission all lock on the instance, so they never interleave
    /// on one object. Field writes made directly from outside take no lock.
    /// </summary>
    public sealed class CCalviTroPacket
    {
        // Calvitro supported commands
        public enum CalviTroCommand : ushort 
        {
            /// <summary>
            /// Default command set by the constructor.
            /// </summary>
            gDummy = 0,

            // General commands
            gGetDate = 1,
            gSetDate = 2,
            gGetTime = 3,
            gSetTime = 4,
            gGetVersion = 5,
            gGetCulture = 6,
            gSetCulture = 7,
            gGetTimeView = 8,
            gSetTimeView = 9,
            gGetDateType = 10,
            gSetDateType = 11,
            gSetMenuPassword = 12,
            gSetSecurityPassword = 13,

            gFactoryDefault = 14,
            gSoftwareReset = 15,

            gSetMenuPasswordErrorDetection = 16,
            gGetMenuPasswordErrorDetection = 17,
            gResetMenuPasswordErrorDetection = 18,

            gSetSecurityPasswordErrorDetection = 19,
            gGetSecurityPasswordErrorDetection = 20,
            gResetSecurityPasswordErrorDetection = 21,

            gSetSpeakerSetting = 22,
            gGetSpeakerSetting = 23,
            gSetRelay1Setting = 24,
            gGetRelay1Setting = 25,
            gSetRelay2Setting = 26,
            gGetRelay2Setting = 27,
            gSetOptoCoupler1ActiveTime = 28,
            gGetOptoCoupler1ActiveTime = 29,
            gSetOptoCoupler2ActiveTime = 30,
            gGetOptoCoupler2ActiveTime = 31,

            gSetLCDBacklight = 32,
            gGetLCDBacklight = 33,

            gSetMessageBoxSetting  = 34,
            gGetMessageBoxSetting = 35,

            gSetRelay1ActiveTime = 36,
            gGetRelay1ActiveTime = 37,
            gSetRelay2ActiveTime = 38,
            gGetRelay2ActiveTime = 39,

            gAdjustDateTime = 40,

            // Smartcard data commands
            gStoreInOutControlDataToDatabase = 100,
            gGetCardData = 101,
            gGetCardDataTotal = 102,
            gAbortSendingCardData = 104,
            gStoreInOutControlCapturedImageToDatabase = 105,

            gGetDataCenterSetting = 110,
            gSetDataCenterSetting = 111,
            gGetDataCenterStaticID = 112,
            gSetDataCenterStaticID = 113,

            gGetCardIDLength = 120,
            gSetCardIDLength = 121,
            gGetCardIDValidation = 122,
            gSetCardIDValidation = 123,
            gCardIDAddRange = 124,
            gCardIDDeleteRange = 125,
            gCardIDDeleteAllRange = 126,
            gCardIDGetExistRanges = 127,

            gGetInternalReadersActivation = 140,
            gSetInternalReadersActivation = 141,
            gGetInternalReadersProperties = 142,
            gSetInternalReadersProperties = 143,
            gInternalReadersAddRange = 144,
            gInternalReadersDeleteRange = 145,
            gInternalReadersDeleteAllRange = 146,
            gInternalReadersGetExistRanges = 147,

            gGetExternalReaderActivation = 150,
            gSetExternalReaderActivation = 151,
            gGetExternalReaderType = 152,
            gSetExternalReaderType = 153,
            gGetExternalReaderProperty = 154,
            gSetExternalReaderProperty = 155,
            gExternalReaderAddRange = 156,
            gExternalReaderDeleteRange = 157,
            gExternalReaderDeleteAllRange = 158,
            gExternalReaderGetExistRanges = 159,

            gGetFingerPrintReaderActivation = 160,
            gSetFingerPrintReaderActivation = 161,

            gGetSmartCardReaderActivation = 170,
            gSetSmartCardReaderActivation = 171,

            gSynchronizeData = 200,
            gSynchronizeDataTotal = 201,

            gGetFingerPrintData = 300,
            gGetFingerPrintDataTotal = 301,
            gSendFingerPrintData  = 302,
            gAbortSendingFingerPrintData = 303,
            gGetFingerPrintIDTotal = 304,
            gRemoveFingerPrintID = 305,

            gIsFingerPrintIDRegistered = 306,
            gGetFingerPrintIDs = 307,

            gGetMixedModeSetting = 308,
            gSetMixedModeSetting = 309,
            gGetMixedModeCardIDs = 310,
            gMixedModeAddCardID = 311,
            gMixedModeRemoveCardID = 312,
            gMixedModeRemoveAllCardIDs = 313,
            gSendMixedModeCardIDs = 314,

            eGetFixChangeValue = 2000,
            eSetFixChangeValue = 2001,
            eGetFixChangeSetting = 2002,
            eSetFixChangeSetting = 2003,
            eRequestElectronicPurseAccountFromDatabase = 2100,

            eSetSmartCardKeyValues = 2200,

            eStoreElectronicPurseDataToDatabase = 2300,
            eStoreElectronicPurseCapturedImageToDatabase = 2305,

            fStoreFuelAndGasolineDataToDatabase = 3300,
            fStoreFuelAndGasolineCapturedImageToDatabase = 3305,

            pGetParkingCapacity = 4000,
            pRequestParkingPlaceFromDatabase = 4100,
            pStoreParkingCapturedImageToDatabase = 4305,

            // Show text screen image
            sGetSwapColors = 5100,
            sSetSwapColors = 5101,
            sGetColorScheme = 5102,
            sSetColorScheme = 5103,

            //  Show Date/Time time screen image
            sGetShowingTimeSetting = 5200,
            sSetShowingTimeSetting = 5201,
            sGetShowingTimeTimeFormat = 5202,
            sSetShowingTimeTimeFormat = 5203,
            sGetShowingTimeDirection = 5204,
            sSetShowingTimeDirection = 5205,
            sGetShowingTimeBackgroundColor = 5206,
            sSetShowingTimeBackgroundColor = 5207,
            sGetShowingTimeForegroundColor = 5208,
            sSetShowingTimeForegroundColor = 5209,

            // Show Date screen image
            sGetShowingDateSetting = 5300,
            sSetShowingDateSetting = 5301,
            sGetShowingDateDateFormat = 5302,
            sSetShowingDateDateFormat = 5303,
            sGetShowingDateDirection = 5304,
            sSetShowingDateDirection = 5305,
            sGetShowingDateBackgroundColor = 5306,
            sSetShowingDateBackgroundColor = 5307,
            sGetShowingDateForegroundColor = 5308,
            sSetShowingDateForegroundColor = 5309,

            // Show Card ID screen image
            sGetShowingCardIDSetting = 5400,
            sSetShowingCardIDSetting = 5401,
            sGetShowingCardIDDirection = 5402,
            sSetShowingCardIDDirection = 5403,
            sGetShowingCardIDBackgroundColor = 5404,
            sSetShowingCardIDBackgroundColor = 5405,
            sGetShowingCardIDForegroundColor = 5406,
            sSetShowingCardIDForegroundColor = 5407,

            // Show Message screen image
            sGetShowingMessageSetting = 5500,
            sSetShowingMessageSetting = 5501,
            sGetShowingMessageDirection = 5502,
            sSetShowingMessageDirection = 5503,
            sGetShowingMessageBackgroundColor = 5504,
            sSetShowingMessageBackgroundColor = 5505,
            sGetShowingMessageForegroundColor = 5506,
            sSetShowingMessageForegroundColor = 5507,

            // Show Parking Capacity
            sGetShowingParkingCapacityGeneral = 5600,
            sSetShowingParkingCapacityGeneral = 5601,
            sGetShowingParkingCapacitySetting = 5602,
            sSetShowingParkingCapacitySetting = 5603,
            sGetShowingParkingCapacityDirection = 5604,
            sSetShowingParkingCapacityDirection = 5605,
            sGetShowingParkingCapacityBackgroundColor = 5606,
            sSetShowingParkingCapacityBackgroundColor = 5607,
            sGetShowingParkingCapacityForegroundColor = 5608,
            sSetShowingParkingCapacityForegroundColor = 5609,

            // Show Price screen image
            sGetShowingPriceSetting = 5700,
            sSetShowingPriceSetting = 5701,
            sGetShowingPriceDirection = 5702,
            sSetShowingPriceDirection = 5703,
            sGetShowingPriceBackgroundColor = 5704,
            sSetShowingPriceBackgroundColor = 5705,
            sGetShowingPriceForegroundColor = 5706,
            sSetShowingPriceForegroundColor = 5707,
            sGetShowingPriceCurrencyType = 5708,
            sSetShowingPriceCurrencyType = 5709,
            sGetShowingPriceTopicType = 5710,
            sSetShowingPriceTopicType = 5711,
            sGetShowingPriceRepeatCount = 5712,
            sSetShowingPriceRepeatCount = 5713
        }
        // Calvitro response IDs
        public enum CalviTroResponse : byte
        {
            /// <summary>
            /// Default set by the constructor, and sent as is in the header of a newly built
            /// request.
            /// </summary>
            Unspecified = 0, 
            /// <summary>
            /// Ack is 0x10, while Nack and the error codes 0x90 to 0x98 all have the top bit set.
            /// </summary>
            Ack = 0x10,
            Nack = 0x90,
            PacketExtractionError = 0x91,
            PacketCompositeError = 0x92,
            ReceiverIDNotFound = 0x93,
            TransmitterIDNotFound = 0x94,
            ReservedIDNumberUsed = 0x95,
            CommandDoseNotSupported = 0x96,
            ParametersDoseNotSupported = 0x97,
            DeviceIsBusy =  0x98
        }
        // Protocol level manadatory packet members 
        public volatile ushort usTransmitterID;             // Calvitro transmitter physical address
        /// <summary>
        /// Written only in the long form; ExtractPacket leaves it unchanged for a short packet.
        /// </summary>
        public volatile ushort usReceiverID;                // Calvitro receiver physical address
        /// <summary>
        /// One byte at offset 4 of the long form.
        /// </summary>
        public volatile byte byDeviceID;                    // Device ID Calvitro unit ID number
        /// <summary>
        /// Two bytes at offsets 5 and 6, low byte first. For example, sSetShowingPriceRepeatCount
        /// is 5713 or 0x1651 and goes out as 51 16. ExtractPacket casts whatever arrives, so a
        /// value not listed in the enum can appear here.
        /// </summary>
        public volatile CalviTroCommand enCommandID;      // Calvitro command ID
        /// <summary>
        /// Offset 7 of the long form, the last header byte.
        /// </summary>
        public volatile CalviTroResponse enResponseID;    // Calvitro type of response received
        /// <summary>
        /// Null means no payload. ExtractPacket also sets null when no bytes follow the header, so
        /// an empty payload round-trips as null.
        /// </summary>
        public volatile byte[] byData;                      // Optional data
        /// <summary>
        /// Output of CompositePacket and input of ExtractPacket. ExtractPacket throws
        /// NullReferenceException if it is null.
        /// </summary>
        public volatile byte[] byPacket;                    // Actual over the air packet

         // State of the class
        public volatile bool bSendPacketWithAcknowledge;
        public volatile bool bSendPacketWithoutAcknowledge;
        public volatile bool bEstablishDataLayer;
        public volatile bool bReleaseDataLayer;

        // Constructor initializes the state variables
        public CCalviTroPacket() 
        {
            // Zero IDs select the short form, so a packet composed right after construction is
            // just the two bytes 00 00.
            usTransmitterID = 0;
            usReceiverID = 0;
            byDeviceID = 0;
            enCommandID = CalviTroCommand.gDummy;
            enResponseID = CalviTroResponse.Unspecified;
            byData = null;
            byPacket = null;
            bEstablishDataLayer = false;
            bReleaseDataLayer = false;
            bSendPacketWithAcknowledge = false;
            bSendPacketWithoutAcknowledge = false;
        }

        // Composite accumulate individual members into a single packet ready for transmission
        public bool CompositePacket() 
        {
            // Becomes false only when the packet would exceed 65535 bytes.
            bool bSuccess = true;
            int i;
            int j;
            int k;
            // The lock covers both reading the fields and filling byPacket, so SwapTransmission
            // cannot change the IDs halfway through.
            lock (this) 
            {
                i = 0;
                // Check for transceiver ID if is specific for OTA layer dont store the rest of packet members
                if (usTransmitterID < 1024) {
                    // Construct the packet
                    if (byData != null) {
                        // Short form: IDs 0 to 1023 carry only the transmitter ID before the data,
                        // so the receiver, device, command and response fields are not sent.
                        byPacket = new byte[2 + (byData.Length)];
                    } else {
                        byPacket = new byte[2];
                    }
                    // The limit counts the whole packet with its header, so the payload can be at
                    // most 65533 bytes here and 65527 bytes in the long form.
                    if (byPacket.Length <= 65535) {

                        // Low byte first: ID 1000, which is 0x03E8, is written as E8 03.
                        byPacket[i++] = (byte)(usTransmitterID % 256);
                        byPacket[i++] = (byte)(usTransmitterID / 256);
                        if (byData != null) {
                            for (j = 0; j < byData.Length; j++) {
                                byPacket[i++] = byData[j];
                            }
                        }
                    } else {
                        bSuccess = false;
                    }
                } else {
                    // Construct the packet
                    if (byData != null) {
                        // Long-form layout: transmitter 2 bytes, receiver 2, device 1, command 2
                        // and response 1, so the header is eight bytes before the data.
                        byPacket = new byte[1 + 1 + 2 + 1 + 2 + 1 + (byData.Length)];
                    } else {
                        byPacket = new byte[1 + 1 + 2 + 1 + 2 + 1];
                    }
                    if (byPacket.Length <= 65535) {
 
                        // For example, transmitter 4660, receiver 1, device 3, gGetVersion and
                        // Unspecified give 34 12 01 00 03 05 00 00.
                        byPacket[i++] = (byte)(usTransmitterID % 256);
                        byPacket[i++] = (byte)(usTransmitterID / 256);
                        byPacket[i++] = (byte)(usReceiverID % 256);
                        byPacket[i++] = (byte)(usReceiverID / 256);
                        byPacket[i++] = byDeviceID;
                        byPacket[i++] = (byte)((ushort) enCommandID % 256);
                        byPacket[i++] = (byte)((ushort) enCommandID / 256);
                        byPacket[i++] = (byte)enResponseID;
                        if (byData != null) {
                            for (k = 0; k < byData.Length; k++) {
                                byPacket[i++] = byData[k];
                            }
                        }
                    } else {
                        bSuccess = false;
                    }
                }
            }
            return bSuccess;

        }

        // Extract packet the reverse operation of composite packet
        public bool ExtractPacket() 
        {
            // Becomes false when byPacket is shorter than two bytes, or shorter than eight for a
            // long-form ID. In the second case usTransmitterID has already been overwritten.
            bool bSuccess = true;
            int i;
            int j;
            int nLength;
            int k;
            lock (this) 
            {
                i = 0;
                // Extract packet from byte array
                if (byPacket.Length >= 2) {
                    // Rebuilds the ID low byte first: E8 03 gives 3 * 256 + 232 = 1000, which
                    // selects the short form.
                    usTransmitterID = (ushort) (byPacket[i + 1] * 256 + byPacket[i]);
                    i += 2;
                    // Only transmitter ID has been written in packet if its a transparent packet
                    if (usTransmitterID < 1024) { 
                        // Fill the rest of buffer with data up to length of buffer
                        nLength = byPacket.Length - i;
                        // A packet of exactly the header length gives a null byData, the same as a
                        // composed packet with no data.
                        if (nLength > 0) {
                            byData = new byte[nLength];
                            for (j = 0; j < byData.Length; j++) {
                                byData[j] = byPacket[i++];
                            }
                        } else {
                            byData = null;
                        }
                    } else {
                        // The form is chosen from the decoded transmitter ID alone, so a long-form
                        // packet whose first two bytes decode below 1024 is read as short form.
                        if (byPacket.Length >= 8) {
                            usReceiverID = (ushort) (byPacket[i + 1] * 256 + byPacket[i]);
                            i += 2;
                            byDeviceID = byPacket[i];
                            i++;
                            // There is no range check, so any 16-bit value is cast into the enum.
                            enCommandID = (CalviTroCommand) (byPacket[i + 1] * 256 + byPacket[i]);
                            i += 2;
                            // Any byte is accepted here, including values not listed in
                            // CalviTroResponse.
                            enResponseID = (CalviTroResponse) byPacket[i];
                            i++;
                            // Fill the rest of buffer with data up to length of buffer
                            nLength = byPacket.Length - i;
                            if (nLength > 0) {
                                byData = new byte[nLength];
                                for (k = 0; k < byData.Length; k++) {
                                    byData[k] = byPacket[i++];
                                }
                            } else {
                                byData = null;
                            }
                        } else {
                            bSuccess = false;
                        }
                    }
                } else {
                    bSuccess = false;
                }
            }
            return bSuccess;
        }
        // Swap transmitter and receiver addresses before transmit/receive respectively
        public void SwapTransmission() 
        {
            // The swap can change which form is composed: transmitter 1000 and receiver 2000 give
            // a short packet, but after the swap the transmitter is 2000 and the long form is
            // used.
            ushort usTemp;
            lock (this) 
            {
                usTemp = usReceiverID;
                usReceiverID = usTransmitterID;
                usTransmitterID = usTemp;
            }            
        }
    }
    // Display class of response message from the device
    public sealed class CDisplayResponseMessage
    {
        // Generic message display event
        public bool bShowMessage;
        public string sMessage;
        // Generic message link display event
        public bool bShowMessageLink;
        public string sMessageLink;

        // Device dependent parameters
        public bool bShowDeviceID;
        /// <summary>
        /// Set independently of any CCalviTroPacket; the constructor gives 0.
        /// </summary>
        public ushort usTransmitterID;
        public bool bAddParameters1;
        public object oParameters1;
        public bool bSaveDataToFile;
        /// <summary>
        /// Null until the builder of the message assigns it, so a reader should check for null
        /// before appending.
        /// </summary>
        public StringBuilder sbData;

        public CDisplayResponseMessage() 
        {
            // Every flag starts off, every string empty and every object null, so a reader that
            // goes by the flags shows nothing until a field is set.
            bShowMessage = false;
            sMessage = "";
            bShowMessageLink = false;
            sMessageLink = "";
            bShowDeviceID = false;
            usTransmitterID = 0;
            bAddParameters1 = false;
            oParameters1 = null;
            bSaveDataToFile = false;
            sbData = null;
        }
    }
}
