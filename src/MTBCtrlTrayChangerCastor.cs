/*
 * Handles a live cell scanner tray changer. It sends and reads the tray's working state and reads
 * the tray type over the device's CAN port, passing each result to the tray element at index 0.
 * Incoming messages with the matching subcommands update the same element. InitFromHardware reads
 * both values before base init, and the monitoring and lock overrides report success without doing
 * anything.
 */
using System;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Can29;
using MTBKernel.Components;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlTrayChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBLiveCellScannerTrayChanger
    {
        public MTBCtrlTrayChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
        }

        internal bool SetWorkingStateCmd(MTBSlideScannerTrayWorkingState state)
        {
            // The payload is one byte holding the enum value. The result is the port's send
            // result.
            byte[] msgData = new byte[1] { (byte)state };
            return ((IPort)((MTBCtrlCanPortDevice)m_Device).CanPort).SendMessage(CZCom_MessageType.msgNormal,
                                                     25, 0x10, 25, 0xA0, 0x53, ((MTBCtrlCanPortDevice)m_Device).CanProcID, msgData);
        }

        /// <summary>
        /// Returns Unknown when the read fails; otherwise it returns the first reply byte cast to
        /// the enum.
        /// </summary>
        internal MTBSlideScannerTrayWorkingState ReadWorkingState()
        {
            object retData;
            if (((IPort)((MTBCtrlCanPortDevice)m_Device).CanPort).SendReadCan29Msg(25, 0x10, 24, 0xA0, 0x53, null,
                                                        out retData, ((MTBCtrlCanPortDevice)m_Device).CanProcID))
            {
                return (MTBSlideScannerTrayWorkingState)(((byte[])retData)[0]);
            }
            else
            {
                return MTBSlideScannerTrayWorkingState.Unknown;
            }
        }

        internal bool ReadTrayInfos(out MTBLiveCellScannerTrayType type)
        {
            // type stays Unknown when the read fails, and false is returned.
            type = MTBLiveCellScannerTrayType.Unknown;
            object retData;

            if (((IPort)((MTBCtrlCanPortDevice)m_Device).CanPort).SendReadCan29Msg(25, 0x10, 24, 0xA0, 0x56, null,
                                                        out retData, ((MTBCtrlCanPortDevice)m_Device).CanProcID) == false)
            {
                return false;
            }

            byte[] byteArr = (byte[])retData;
            type = (MTBLiveCellScannerTrayType)byteArr[0];

            return true;
        }

        /// <summary>
        /// Base handling runs first. DBNull or empty payloads are dropped before the address
        /// checks. Both handled subcommands cast m_Elements[0] to MTBCtrlLiveCellScannerTray, so
        /// that element must exist and have that type.
        /// </summary>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);

            // handle message
            byte[] byteArr = null;
            if (!ReferenceEquals(message, DBNull.Value))
            {
                byteArr = (byte[])message;
            }
            if (byteArr == null || byteArr.Length <= 0)
                return;

            if (msgType != CZCom_MessageType.msgNormal || sourceAddr != 25 || cmdNr != 0xA0)
            {
                return;
            }
            if (cmdClass == 7 && cmdSubNr == 0x53)      // WorkingState
            {
                ((MTBCtrlLiveCellScannerTray)m_Elements[0]).UpdateWorkingState((MTBSlideScannerTrayWorkingState)byteArr[0]);
            }
            else if (cmdClass == 7 && cmdSubNr == 0x56)      // trayCode, trayHWCode, tray qrCode
            {
                MTBLiveCellScannerTrayType trayType = (MTBLiveCellScannerTrayType)(byteArr[0]);
                ((MTBCtrlLiveCellScannerTray)m_Elements[0]).Update(trayType);
            }
        }

        /// <summary>
        /// The tray element is updated before base init, so m_Elements[0] must already exist. A
        /// failed type read leaves the element's type as it was. A failed base init returns false
        /// after these updates have been applied.
        /// </summary>
        public override bool InitFromHardware()
        {
            MTBSlideScannerTrayWorkingState wstate = ReadWorkingState();
            ((MTBCtrlLiveCellScannerTray)m_Elements[0]).UpdateWorkingState(wstate);

            MTBLiveCellScannerTrayType type;
            if (ReadTrayInfos(out type))
            {
                ((MTBCtrlLiveCellScannerTray)m_Elements[0]).Update(type);
            }

            if (!base.InitFromHardware())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Monitoring and locking are no-ops here and always report success.
        /// </summary>
        public override bool StartMonitoring(String clientID)
        {
            return true;
        }

        public override bool StopMonitoring(String clientID)
        {
            return true;
        }

        public override bool Lock(String clientID)
        {
            return true;
        }

        public override bool Unlock(String clientID)
        {
            return true;
        }
    }
}
