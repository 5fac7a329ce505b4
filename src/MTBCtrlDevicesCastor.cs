using System;
using System.Globalization;              // For parsing numbers: decimal point
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    // This file contains control classes of most devices for Castor
    //---- start of class MTBCtrlMainDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlMainDevice for Castor.
    /// </summary>
    public class MTBCtrlMainDeviceCastor : MTBCtrlMainDeviceScanner
    {

        //---- Start of constructors and destructors ----//
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlMainDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            // Application name used by this device class; all Castor devices except the plate
            // loader use "CAS".
            m_ApplicationNameDefine = "CAS";

            // Additional article names
            m_StatisticsDeviceNames.Add((UInt16) 258, 
                                        "Reflector Beamsplitter");
            // Keys are article numbers and must be unique, because Add throws on a duplicate key.
            m_StatisticsDeviceNames.Add((UInt16) 259, 
                                        "Reflector Emission");
            m_StatisticsDeviceNames.Add((UInt16) 513, 
                                        "Tubelens Changer");
            m_StatisticsDeviceNames.Add((UInt16) 514, 
                                        "Nosepiece");
            m_StatisticsDeviceNames.Add((UInt16) 1792, 
                                        "Aperture Changer");
            m_StatisticsDeviceNames.Add((UInt16) 1793, 
                                        "Half Pupil In Out Changer");
            m_StatisticsDeviceNames.Add((UInt16) 1794, 
                                        "Half Pupil Changer");
            m_StatisticsDeviceNames.Add((UInt16) 3840, 
                                        "Focus");
            m_StatisticsDeviceNames.Add((UInt16) 9728, 
                                        "X Scan Table");
            m_StatisticsDeviceNames.Add((UInt16) 9984, 
                                        "Y Scan Table");
            // Several article numbers may share one display name, as these three Main Control
            // entries do.
            m_StatisticsDeviceNames.Add((UInt16) 6400, 
                                        "Main Control");
            m_StatisticsDeviceNames.Add((UInt16) 6416, 
                                        "Main Control");
            m_StatisticsDeviceNames.Add((UInt16) 6432, 
                                        "Main Control");
            m_StatisticsDeviceNames.Add((UInt16) 20480, 
                                        "Colibri");
            m_StatisticsDeviceNames.Add((UInt16) 20736, 
                                        "Colibri 1");
            m_StatisticsDeviceNames.Add((UInt16) 22272, 
                                        "Colibri 2");
            m_StatisticsDeviceNames.Add((UInt16) 21249, 
                                        "TL LED");
            m_StatisticsDeviceNames.Add((UInt16) 21250, 
                                        "Prescan");
            m_StatisticsDeviceNames.Add((UInt16) 21251, 
                                        "TL LED Changer");
            m_StatisticsDeviceNames.Add((UInt16) 21252, 
                                        "Specimen Chamber Door");
            m_StatisticsDeviceNames.Add((UInt16) 21253, 
                                        "UV Lamp");
            m_StatisticsDeviceNames.Add((UInt16) 21254, 
                                        "TL Aperture");
            m_StatisticsDeviceNames.Add((UInt16) 21505, 
                                        "CamSelect Virtual Changer");
            m_StatisticsDeviceNames.Add((UInt16) 21506, 
                                        "RL Grid Changer");
            m_StatisticsDeviceNames.Add((UInt16) 21507, 
                                        "Immersion Creation Pump");
            m_StatisticsDeviceNames.Add((UInt16) 21508, 
                                        "Immersion Removal Pump");
            m_StatisticsDeviceNames.Add((UInt16) 21520, 
                                        "CamSelect Diaphragm X");
            m_StatisticsDeviceNames.Add((UInt16) 21521, 
                                        "CamSelect Diaphragm Y");
            m_StatisticsDeviceNames.Add((UInt16) 21522, 
                                        "CamSelect Changer");
            m_StatisticsDeviceNames.Add((UInt16) 21760, 
                                        "Trigger");
            m_StatisticsDeviceNames.Add((UInt16) 25104, 
                                        "Objective 1 Corr 1");
            m_StatisticsDeviceNames.Add((UInt16) 25105, 
                                        "Objective 1 Corr 2");
            m_StatisticsDeviceNames.Add((UInt16) 25136, 
                                        "Objective 3 Corr 1");
            m_StatisticsDeviceNames.Add((UInt16) 25137, 
                                        "Objective 3 Corr 2");
            m_StatisticsDeviceNames.Add((UInt16) 25152, 
                                        "Objective 4 Corr 1");
            m_StatisticsDeviceNames.Add((UInt16) 25153, 
                                        "Objective 4 Corr 2");
        }
        //---- End of constructors and destructors ----//

        //---- Start of methods ----//

        /// <summary>
        /// Analyse received CAN messages.
        /// </summary>
        /// <param name="msgType">Type of message</param>
        /// <param name="destAddr">CAN destination address</param>
        /// <param name="sourceAddr">Sender of message</param>
        /// <param name="cmdClass">Command class</param>
        /// <param name="cmdNr">Command number</param>
        /// <param name="cmdSubNr">Command sub number</param>
        /// <param name="PID">Preset ID</param>
        /// <param name="message">Additional message data</param>
        protected override void AnalyseMessage(CZCom_MessageType msgType,
                                               Int16 destAddr, Int16 sourceAddr,
                                               Int16 cmdClass, Int16 cmdNr,
                                               Int16 cmdSubNr, Int16 PID,
                                               Object message)
        {
            // Analyse calling of base class
            base.AnalyseMessage(msgType, destAddr, sourceAddr,
                                cmdClass, cmdNr, cmdSubNr, PID, message);

            // Filter responses
            if (msgType != CZCom_MessageType.msgNormal
            ||  sourceAddr != (Int16) m_CanNodeAddress
            ||  cmdNr != 0x15)
                return;

            // Prepare data
            byte[] data = null;
            // A response without payload arrives as DBNull, and data then stays null.
            if (message != System.DBNull.Value)
                data = (byte[]) message;

            // Use descriptor changed
            if (cmdClass == 0x07)
            {
                // Sub numbers 0x04 and 0x06 carry a descriptor change; 0x04 is passed on as true
                // and 0x06 as false.
                if (cmdSubNr == 0x04 || cmdSubNr == 0x06)
                {
                    Type type;
                    // Byte 3 encodes the value type. This read assumes a payload of at least four
                    // bytes and throws if data is null.
                    switch (data[3])
                    {
                        case 0x01:
                            type = typeof(string); break;
                        case 0x02:
                            type = typeof(sbyte); break;
                        case 0x03:
                            type = typeof(byte); break;
                        case 0x04:
                            type = typeof(Int16); break;
                        case 0x05:
                            type = typeof(UInt16); break;
                        case 0x06:
                            type = typeof(Int32); break;
                        case 0x07:
                            type = typeof(UInt32); break;
                        case 0x10:
                            type = typeof(float); break;
                        case 0x11:
                            type = typeof(double); break;
                        // An unknown type code drops the message silently, so no descriptor event
                        // is raised.
                        default:
                            return;
                    }

                    // Convert message to object array
                    OnDescriptorChanged(cmdSubNr == 0x04 ? true : false,
                                        MTBTool.ConvertCan29UShort(data, 0),
                                        data[2],
                                        MTBTool.ConvertCan29Data(data, 4, type));
                }
            }
        }

        /// <summary>
        /// Gets serial number of the device.
        /// </summary>
        /// <returns>Serial number</returns>
        public override string GetSerialNumber()
        {
            // Empty string is returned when the read fails or throws.
            string serial = string.Empty;
            try
            {
                // Reads descriptor 4096/48 as a string.
                serial = (string) ReadDescriptorCmd((bool) true, (UInt16) 4096,
                                                    (UInt16) 48,
                                                    typeof(string));
            }
            // Suppress exception thrown while simulation or if not supported
            catch
            {
            }
            // Callers get an empty string, never null, when the read throws.
            return serial;
        }
        //---- End of methods ----//
    }
    //---- end of class MTBCtrlMainDeviceCastor ----//


    //---- start of class MTBCtrlFocusDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlFocusDevice for Castor.
    /// </summary>
    public class MTBCtrlFocusDeviceCastor : MTBCtrlCan29StageDevice
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlFocusDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            // The focus uses the same application name as the other Castor devices.
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlFocusDeviceCastor ----//


    //---- start of class MTBCtrlStageDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlStageDevice for Castor.
    /// </summary>
    public class MTBCtrlStageDeviceCastor : MTBCtrlCan29StageDevice
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlStageDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlStageDeviceCastor ----//


    //---- start of class MTBCtrlTLDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlTLDevice for Castor.
    /// </summary>
    public class MTBCtrlTLDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlTLDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlTLDeviceCastor ----//


    //---- start of class MTBCtrlObjectiveChangerDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlObjectiveChangerDevice for Castor.
    /// </summary>
    public class MTBCtrlObjectiveChangerDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlObjectiveChangerDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlObjectiveChangerDeviceCastor ----//


    //---- start of class MTBCtrlReflectorDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlReflectorDevice for Castor.
    /// </summary>
    public class MTBCtrlReflectorDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlReflectorDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlReflectorDeviceCastor ----//


    //---- start of class MTBCtrlCameraChangerDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlCameraChangerDevice for Castor.
    /// </summary>
    public class MTBCtrlCameraChangerDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlCameraChangerDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlCameraChangerDeviceCastor ----//


    //---- start of class MTBCtrlContrastDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlContrastDevice for Castor.
    /// </summary>
    public class MTBCtrlContrastDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlContrastDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlContrastDeviceCastor ----//


    //---- start of class MTBCtrlDefiniteFocusDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlDefiniteFocusDevice for Castor.
    /// </summary>
    public class MTBCtrlDefiniteFocusDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks /> 
        /// Constructor of class.
        public MTBCtrlDefiniteFocusDeviceCastor(MTBCtrlRoot root) : base(root)            
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlDefiniteFocusDeviceCastor ----//


    //---- start of class MTBCtrlColibriDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlColibriDevice for Castor.
    /// </summary>
    public class MTBCtrlColibriDeviceCastor : MTBCtrlDeviceFluorescenceLED
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlColibriDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlColibriDeviceCastor ----//


    //---- start of class MTBCtrlCorrObjectiveDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlCorrObjectiveDevice for Castor.
    /// </summary>
    public class MTBCtrlCorrObjectiveDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlCorrObjectiveDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            m_ApplicationNameDefine = "CAS";
        }
    }
    //---- end of class MTBCtrlCorrObjectiveDeviceCastor ----//


    //---- start of class MTBCtrlMTPLoaderDeviceCastor ----//
    /// <summary>
    /// Control class of MTBCtrlMTPLoaderDevice for Castor.
    /// </summary>
    public class MTBCtrlMTPLoaderDeviceCastor : MTBCtrlCan29Device
    {
        /// <remarks />
        /// Constructor of class.
        public MTBCtrlMTPLoaderDeviceCastor(MTBCtrlRoot root) : base(root)
        {
            // The plate loader is the only Castor device given its own application name.
            m_ApplicationNameDefine = "CASTORLOADER";
        }
    }
    //---- end of class MTBCtrlMTPLoaderDeviceCastor ----//
}
