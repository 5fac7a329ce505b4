using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    // This file contains control classes of some components for Castor
    //---- start of class MTBCtrlTubelensIntermediatePositionChangerCastor ----//
    /// <summary>
    /// Control class of tubelens intermediate position changer for Castor.
    /// </summary>
    public class MTBCtrlTubelensIntermediatePositionChangerCastor : MTBCtrlCan29StandAloneChanger, 
                                                                    IMTBInOutChanger
    {
        /// <summary>
        /// Last raw position reported by the device (1 to 6), kept so a conversion back from MTB
        /// can restore the matching in/out pair.
        /// </summary>
        int m_DevicePosition;

        /// <summary>
        /// Constructor of class. 
        /// </summary>
        /// <param name="device">The parent device</param>
        public MTBCtrlTubelensIntermediatePositionChangerCastor(MTBCtrlDevice device)
            : base(device) 
        {
            // We must get position changes of the device from CAN bus, because
            // this unit is moved by the microscope owner, too.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = 
                MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.
                                                       NetConfirmDelivery;
        }


        /// <summary>
        /// Maps between the device's six raw positions and the two MTB in/out positions. Odd raw
        /// positions 1, 3, 5 count as "in", even ones 2, 4, 6 as "out".
        /// </summary>
        protected override int ConvertPosition(int position, bool toMTB)
        {
            // Zero passes through unchanged in both directions and does not update the remembered
            // device position.
            if (0 == position)
                return 0;       // out position is 0

            // The in and out positions are taken from the element states, so a swapped element
            // order still maps correctly. Element positions are zero based, hence the +1.
            int position1 = position;
            // get positions for in and out
            int posIn = ((MTBCtrlInOutState)m_Elements[0]).InOut
                            ? m_Elements[0].Position + 1
                            : m_Elements[1].Position + 1;
            // posOut is whichever element posIn did not use, so the two always differ.
            int posOut = ((MTBCtrlInOutState)m_Elements[0]).InOut
                            ? m_Elements[1].Position + 1
                            : m_Elements[0].Position + 1;

            // Every conversion to MTB overwrites the remembered device position; a conversion from
            // MTB depends on that order.
            if (toMTB)
            {
                // conversion to MTB: remember it!
                m_DevicePosition = position1;

                // conversion
                switch (position1)
                {
                    // With element 0 as "in" at position 0, raw 1, 3 or 5 map to posIn = 1.
                    case 1:
                    case 3:
                    case 5:
                        position1 = posIn;
                        break;
                    // Any raw position other than 1, 3 or 5, including values above 6, maps to the
                    // out position.
                    default:
                        position1 = posOut;
                        break;
                }
            }
            else
            {
                // conversion from MTB
                if (position1 == posIn)
                {
                    // in position
                    switch (m_DevicePosition)
                    {
                        // If the device was last seen "out" (2, 4 or 6), going in steps down to
                        // the paired odd position. For example, 4 becomes 3.
                        case 2:
                        case 4:
                        case 6:
                            // If the device was already "in", position1 stays as the MTB value.
                            position1 = m_DevicePosition - 1;
                            break;
                    }
                }
                else
                {
                    // out position
                    switch (m_DevicePosition)
                    {
                        // If the device was last seen "in" (1, 3 or 5), going out steps up to the
                        // paired even position. For example, 3 becomes 4.
                        case 1:
                        case 3:
                        case 5:
                            // If the device was already "out", position1 stays as the MTB value.
                            position1 = m_DevicePosition + 1;
                            break;
                    }
                }
            }

            // From MTB, the result is a raw device position only when m_DevicePosition lies
            // between 1 and 6; otherwise the MTB value is returned unchanged.
            return position1;
        }

        /// <summary>
        /// Read vital state of changer once from MTB CAN bus.
        /// </summary>
        public override bool InitFromHardware()
        {
            // The base init must see all six raw positions of the two in/out elements, but the
            // rest of the class keeps the original maximum.
            short oldMaxPosition = m_MaxPosition;
            // two in/out elements
            m_MaxPosition = 6;

            // do normal calls
            bool ret = base.InitFromHardware();

            // restore old MaxPosition value
            m_MaxPosition = oldMaxPosition;

            // The maximum is restored before returning, whether or not the base init succeeded. It
            // is not restored if the base call throws.
            return ret;
        }
    }
    //---- end of class MTBCtrlTubelensIntermediatePositionChangerCastor ----//


    //---- start of class MTBCtrlRLAdjustmentGridInOutChangerCastor ----//
    /// <summary>
    /// Control class of MTBCtrlRLAdjustmentGridInOutChanger for Castor.
    /// </summary>
    public class MTBCtrlRLAdjustmentGridInOutChangerCastor : MTBCtrlCan29StandAloneChanger, 
                                                             IMTBInOutChanger
    {
        /// <remarks />
        /// Constructor of class. Create generic control component and get command numbers from
        /// device.
        public MTBCtrlRLAdjustmentGridInOutChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            // We must get position changes of the device from CAN bus, because
            // this unit is moved by the microscope owner, too.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = 
                MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.
                                                       NetConfirmDelivery;
        }
    }
    //---- end of class MTBCtrlRLAdjustmentGridInOutChangerCastor ----//


    //---- start of class MTBCtrlImmersionFeedPumpOnOffChangerCastor ----//
    /// <summary>
    /// Control class of MTBCtrlImmersionFeedPumpOnOffChanger for Castor.
    /// </summary>
    public class MTBCtrlImmersionFeedPumpOnOffChangerCastor : MTBCtrlCan29StandAloneChanger, 
                                                              IMTBOnOffChanger
    {
        /// <remarks />
        /// Constructor of class. Create generic control component and get command numbers from
        /// device.
        public MTBCtrlImmersionFeedPumpOnOffChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            // We must get position changes of the device from CAN bus, because
            // this unit is moved by the microscope owner, too.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = 
                MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.
                                                       NetConfirmDelivery;
        }
    }
    //---- end of class MTBCtrlImmersionFeedPumpOnOffChangerCastor ----//


    //---- start of class MTBCtrlImmersionRemovalPumpOnOffChangerCastor ----//
    /// <summary>
    /// Control class of MTBCtrlImmersionRemovalPumpOnOffChanger for Castor.
    /// </summary>
    public class MTBCtrlImmersionRemovalPumpOnOffChangerCastor : MTBCtrlCan29StandAloneChanger, 
                                                                 IMTBOnOffChanger
    {
        /// <remarks />
        /// Constructor of class. Create generic control component and get command numbers from
        /// device.
        public MTBCtrlImmersionRemovalPumpOnOffChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            // We must get position changes of the device from CAN bus, because
            // this unit is moved by the microscope owner, too.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = 
                MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.
                                                       NetConfirmDelivery;
        }
    }
    //---- end of class MTBCtrlImmersionRemovalPumpOnOffChangerCastor ----//

}
