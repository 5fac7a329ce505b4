/*
 * Builds a reflector changer's slot elements from descriptors read at CAN addresses 5377 + slot,
 * and keeps the optovar factor of the total magnification in step with the selected slot. An
 * element comes from the XML component entry that matches the slot's id descriptor. When there is
 * no match, it comes from the raw descriptor table through a class chosen by the type string.
 * InitFromHardware reads the slots at startup, and AnalyseMessage passes descriptors that arrive
 * later to DescriptorChanged. Both paths share m_DescriptorEntries and m_DescriptorPosition, so
 * they collect one slot's descriptors at a time. Init must run before InitFromHardware, since the
 * descriptor reads go through the microscope manager's device.
 */
using System;
using System.Collections;
using System.Xml;
using System.Reflection;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Can29;
using log4net;
using MTBKernel.Components;
using CZCANSRVLib;
using MTBCan29;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlReflectorChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBReflectorChanger
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Descriptor number (int key) to MTBCan29Descriptor for the slot currently being handled
        /// (m_DescriptorPosition); shared by all slots and cleared before another slot's are kept.
        /// </summary>
        protected Hashtable m_DescriptorEntries;

        /// <summary>Zero-based slot whose descriptors m_DescriptorEntries holds.</summary>
        private short m_DescriptorPosition = -1;

        /// <summary>
        /// Resolved in Init. Its device performs the direct descriptor reads.
        /// </summary>
        private MTBCtrlMicroscopeManagerCastor m_MicroscopeManager;

        public MTBCtrlReflectorChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.StopMonitoring;
            m_DescriptorEntries = new Hashtable();
        }

        /// <summary>
        /// Stores one descriptor under the number in message byte 2. A message for a different slot
        /// first empties the table, so descriptors from two slots never mix.
        /// </summary>
        protected void DescriptorChanged(short position, byte[] msgBytes)
        {
            if (position != m_DescriptorPosition)
            {
                m_DescriptorEntries.Clear();
                m_DescriptorPosition = position;
            }
            m_DescriptorEntries[(int)msgBytes[2]] = new MTBCan29Descriptor(msgBytes);
            // Descriptor 17 (the id) triggers element creation. The type comes from descriptor 19
            // only if it was stored earlier for this slot; otherwise "None" is used and a plain
            // element is built.
            if (msgBytes[2] == 17)
            {
                string id = ((MTBCan29Descriptor)m_DescriptorEntries[17]).StringVal;
                string reflType = "None";
                if (m_DescriptorEntries.ContainsKey(19))
                {
                    reflType = ((MTBCan29Descriptor)m_DescriptorEntries[19]).StringVal;
                }
                CreateReflectorType(reflType, id, m_DescriptorEntries, position, true);
            }
        }

        /// <summary>
        /// Returns true only when an element was made; that element is then passed to
        /// OnElementChanged. A null id skips the XML lookup. With no XML match and a null table,
        /// the result is false.
        /// </summary>
        protected bool CreateReflectorType(string reflType, string id, Hashtable descriptorEntries, short position, bool readNewNames)
        {
            XmlNode elementNode = null;
            if (id != null)
            {
                // Both placeholder ids are looked up with an empty id instead.
                if (id == "Reflector.000000-0000-000" || id == "Reflector.none")
                {
                    id = string.Empty;
                }
                elementNode = Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_Reflectors.xml", "Reflector", id);
            }

            MTBCtrlChangerElement elem = null;
            if (elementNode != null)
            {
                elem = CreateElementFromXML(position, elementNode);
                if (elem != null && readNewNames && elem is MTBCtrlReflector)
                {
                    MTBCtrlReflector refl = (MTBCtrlReflector)elem;
                    // The long name comes from stored descriptor 16 when present. Otherwise
                    // descriptor 0x10 (that is, 16) is read directly from address 5377 + position.
                    if (descriptorEntries == null || !descriptorEntries.ContainsKey(16))
                    {
                        byte[] retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)(5377 + position), (ushort)0x10, null);
                        refl.LongName = MTBTool.ConvertCan29String(retData, 4);
                    }
                    else
                    {
                        refl.LongName = ((MTBCan29Descriptor)descriptorEntries[16]).StringVal;
                    }

                    refl.BuildName();
                }
            }
            else if (descriptorEntries != null)
            {
                // This switch is reached only when a table is given, and callers that pass a table
                // also pass a non-null type. Matching ignores case and surrounding spaces.
                switch (reflType.Trim().ToLower())
                {
                    case "reflector":
                        elem = new MTBCtrlReflectorCan29Stands(this, position, descriptorEntries);
                        break;
                    case "none":
                        elem = new MTBCtrlChangerElementCan29Stands(this, position, descriptorEntries);
                        break;
                    case "contrast":
                        elem = new MTBCtrlContrastCan29Stands(this, position, descriptorEntries);
                        break;
                    case "optovar":
                        elem = new MTBCtrlOptovarCan29Stands(this, position, descriptorEntries);
                        break;
                    case "filter":
                        elem = new MTBCtrlFilterReflectorCan29Stands(this, position, descriptorEntries);
                        break;
                    case "beamsplitter":
                        elem = new MTBCtrlBeamSplitterCan29Stands(this, position, descriptorEntries);
                        break;
                    default:
                        if (log.IsErrorEnabled)
                            log.Error("Reflector element with unknown type '" + reflType + "' could not be created.");
                        break;
                }
            }

            if (elem != null)
            {
                OnElementChanged(elem, true);
                return true;
            }
            else
            {
                return false;
            }
        }

        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] msgBytes = null;
            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);

            // handle message
            if (!ReferenceEquals(message, DBNull.Value))
            {
                msgBytes = (byte[])message;
            }
            // Only normal messages from source 25 with command number 21 go further. Base handling
            // has already run for every message.
            if (msgType != CZCom_MessageType.msgNormal || sourceAddr != 25 || cmdNr != 21)
            {
                return;
            }
            if (cmdClass == 7 && cmdSubNr == 4)	// DescriptorChanged
            {
                object[] objArr = MTBTool.ConvertCan29Data(msgBytes, new Type[] { typeof(short), typeof(byte) });

                switch ((short)objArr[0])
                {
                    case 5377:
                    case 5378:
                    case 5379:
                    case 5380: //Anz Reflektoranschlüße 4
                        // Addresses 5377 to 5380 map to slots 0 to 3; for example, 5379 maps to
                        // slot 2. Other addresses are ignored.
                        DescriptorChanged((short)((short)objArr[0] - 5377), msgBytes);
                        break;
                }
            }
        }

        public override void Init()
        {
            base.Init();

            m_MicroscopeManager = (MTBCtrlMicroscopeManagerCastor)Device.Root.GetComponentFullConfig("MTBMicroscopeManager");
        }

        /// <summary>
        /// Returns false when base init fails. A simulated device reads nothing. An exception from
        /// any read is wrapped in an MTBException with the init-from-hardware code.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
            {
                return false;
            }

            try
            {
                if (!m_Device.Simulated)
                {
                    // Slot i uses address 5377 + i. Its id descriptor 17 is read first and tried
                    // against the XML entries, with the long name read as well.
                    for (short i = 0; i < m_MaxPosition; i++)
                    {
                        ushort address = (ushort)(5377 + i);

                        byte[] retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, 17, null);
                        string id = MTBTool.ConvertCan29String(retData, 4);
                        // When no XML entry matches, the slot is rebuilt from raw descriptors. The
                        // table is reset to this slot and the id already read is kept as 17.
                        if (!CreateReflectorType(null, id, null, i, true))
                        {
                            m_DescriptorEntries.Clear();
                            m_DescriptorPosition = i;

                            m_DescriptorEntries[17] = new MTBCan29Descriptor(retData); //id

                            // j runs from 0 to 6, giving descriptors 16 and 18 to 22. 17 is
                            // skipped because it is already stored. 19 holds the type used next.
                            for (int j = 0; j <= 6; j++)
                            {
                                if (j != 1)
                                {
                                    retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, (byte)(16 + j), null);
                                    m_DescriptorEntries[16 + j] = new MTBCan29Descriptor(retData);
                                }
                            }

                            string reflType = ((MTBCan29Descriptor)m_DescriptorEntries[19]).StringVal;
                            switch (reflType.Trim().ToLower())
                            {
                                //1.reflector
                                case "reflector":
                                    // Four groups of five: 48–52, 64–68, 80–84 and 96–100 (for
                                    // example, k=1 and j=2 gives 66), then 101 on its own.
                                    for (int k = 0; k < 4; k++)
                                    {
                                        for (int j = 0; j <= 4; j++)
                                        {
                                            retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, (byte)(48 + (k * 16) + j), null);
                                            m_DescriptorEntries[48 + (k * 16) + j] = new MTBCan29Descriptor(retData);
                                        }
                                    }
                                    retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, (byte)101, null);
                                    m_DescriptorEntries[101] = new MTBCan29Descriptor(retData);
                                    break;
                                //2.contrast
                                case "contrast":
                                    // Contrast slots use descriptors 33 to 37.
                                    for (int j = 0; j <= 4; j++)
                                    {
                                        retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, (byte)(33 + j), null);
                                        m_DescriptorEntries[33 + j] = new MTBCan29Descriptor(retData);
                                    }
                                    break;
                                //3.optovar
                                case "optovar":
                                    retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, (byte)32, null);
                                    m_DescriptorEntries[32] = new MTBCan29Descriptor(retData);
                                    break;
                                //4.beamsplitter
                                case "beamsplitter":
                                    // Beamsplitter slots use descriptors 38 to 43.
                                    for (int j = 0; j < 6; j++)
                                    {
                                        retData = (byte[])((MTBCtrlCan29Device)m_MicroscopeManager.Device).ReadDescriptorCmd(true, address, (byte)(38 + j), null);
                                        m_DescriptorEntries[38 + j] = new MTBCan29Descriptor(retData);
                                    }
                                    break;
                                //5.none
                                //7.filter
                                case "none":
                                // These types need nothing beyond the common descriptors.
                                case "filter":
                                    break;
                                default:
                                    if (log.IsErrorEnabled)
                                        log.Error("Reflector element with unknown type '" + reflType + "' could not be read.");
                                    break;
                            }
                            // The id is null, so only the table path can create the element. An
                            // unknown type is logged here, again inside CreateReflectorType, and
                            // once more below.
                            if (!CreateReflectorType(reflType, null, m_DescriptorEntries, i, false))
                            {
                                if (log.IsErrorEnabled)
                                    log.Error("Error: Not possible to create reflector at position " + i);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.MTB_Err_InitFromHW, ex);
            }
            return true;
        }

        /// <summary>
        /// When the changed element is the selected one (Position is zero-based, m_Position
        /// one-based), the optovar factor in the total is replaced: total / old factor * new
        /// factor. The new factor is 1.0 unless the element is an optovar. Example: total 20, old
        /// factor 1.6, element a plain reflector gives 12.5. Base handling runs in every case.
        /// </summary>
        public override void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
        {
            if (elem != null)
            {
                int status = elem.Position + 1;
                if (status > 0 && status == m_Position)
                {
                    double oldOptoMagn = 1.0;
                    double newOptoMagn = 1.0;
                    // Reading, computing and writing the shared parameters all happen under one
                    // lock, so concurrent updates cannot interleave.
                    lock (MagnificationParametersSynchronizer)
                    {
                        oldOptoMagn = m_MagnificationParameters.OptovarMagnification;
                        if (elem is MTBCtrlOptovar)
                        {
                            newOptoMagn = ((MTBCtrlOptovar)elem).Magnification;
                        }
                        double newTotalMagn = m_MagnificationParameters.TotalMagnification / oldOptoMagn * newOptoMagn;

                        m_MagnificationParameters.TotalMagnification = newTotalMagn;
                        m_MagnificationParameters.OptovarMagnification = newOptoMagn;
                        base.UpdateTotalMagnification(m_MagnificationParameters);
                    }
                }
            }

            base.OnElementChanged(elem, enableEvents);
        }

        /// <summary>
        /// Returns early for an unchanged position, so the factor swap is not applied twice.
        /// Negative positions skip the recalculation.
        /// </summary>
        public override void OnPositionChanged(int nPosition)
        {
            if (nPosition == m_Position)
            {
                return;
            }

            base.OnPositionChanged(nPosition);
            if (nPosition >= 0)
            {
                double oldOptoMagn = 1.0;
                double newOptoMagn = 1.0;

                lock (MagnificationParametersSynchronizer)
                {
                    oldOptoMagn = m_MagnificationParameters.OptovarMagnification;
                    // Position 0 keeps the factor at 1.0, and elements are indexed at position
                    // minus 1. Example: total 10, old 1.0, position 3 holding a 1.25 optovar gives
                    // 12.5.
                    if (nPosition > 0 && m_Elements[nPosition - 1] is MTBCtrlOptovar)
                    {
                        newOptoMagn = ((MTBCtrlOptovar)m_Elements[nPosition - 1]).Magnification;
                    }
                    double newTotalMagn = m_MagnificationParameters.TotalMagnification / oldOptoMagn * newOptoMagn;

                    m_MagnificationParameters.TotalMagnification = newTotalMagn;
                    m_MagnificationParameters.OptovarMagnification = newOptoMagn;
                    base.UpdateTotalMagnification(m_MagnificationParameters);
                }
            }
        }

        /// <summary>
        /// Unlike the two handlers above, the incoming total is multiplied by the current optovar
        /// factor without dividing out an old one, and magnParams is changed in place. Example: 40
        /// with a 1.6 optovar gives 64; with no optovar or at position 0 it stays 40.
        /// </summary>
        public override void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            double newOptoMagn = 1.0;

            lock (MagnificationParametersSynchronizer)
            {
                if (m_Position > 0 && m_Elements[m_Position - 1] is MTBCtrlOptovar)
                {
                    newOptoMagn = ((MTBCtrlOptovar)m_Elements[m_Position - 1]).Magnification;
                }
                magnParams.TotalMagnification = magnParams.TotalMagnification * newOptoMagn;
                magnParams.OptovarMagnification = newOptoMagn;

                base.UpdateTotalMagnification(magnParams);
            }
        }
    }
}
