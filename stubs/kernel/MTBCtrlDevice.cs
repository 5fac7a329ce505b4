// Stand-in for the host kernel: devices. A device owns components, sends their CAN messages on
// the bus, hands every message from the stand to them, and reads and writes the stand's descriptors.
using System;
using System.Collections.Generic;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public delegate void MTBDescriptorChangedHandler(bool changed, ushort descriptor, byte index, object value);

    public class MTBCtrlDevice : MTBCtrlIdent
    {
        protected MTBCtrlRoot m_Root;
        protected string m_ApplicationNameDefine = string.Empty;
        protected float m_ApplicationVersion;
        protected bool m_Simulated;
        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();

        public MTBCtrlDevice(MTBCtrlRoot root)
        {
            m_Root = root;
        }

        public MTBCtrlRoot Root
        {
            get { return m_Root; }
        }

        public string ApplicationName
        {
            get { return m_ApplicationNameDefine; }
        }

        public float ApplicationVersion
        {
            get { return m_ApplicationVersion; }
        }

        public bool Simulated
        {
            get { return m_Simulated; }
        }

        /// <summary>
        /// The host's simulation of a device; none here, the stand answers on the bus.
        /// </summary>
        public object SimulationDevice
        {
            get { return null; }
        }

        public IList<MTBCtrlComponent> Components
        {
            get { return m_Components; }
        }

        public virtual void InitFromXML(XmlNode node)
        {
            m_ID = node.Attributes["ID"].Value;
            m_UniqueName = m_ID;
            m_Simulated = node.Attributes["Simulated"] != null && bool.Parse(node.Attributes["Simulated"].Value);
        }

        public virtual bool InitFromHardware()
        {
            return true;
        }

        public void UpdateComponentIsBusy(string componentID, BusyState state)
        {
            foreach (MTBCtrlComponent component in m_Components)
                if (component.ID == componentID)
                    component.SetBusyState(state);
        }

        public virtual void BeginWriteSession(string clientID)
        {
            throw new NotSupportedException(m_ID + " has no descriptors");
        }

        public virtual void WriteDescriptor(string clientID, bool synchronous, ushort descriptor, ushort index, object value)
        {
            throw new NotSupportedException(m_ID + " has no descriptors");
        }

        public virtual void EndWriteSession(string clientID)
        {
            throw new NotSupportedException(m_ID + " has no descriptors");
        }
    }

    /// <summary>
    /// A device on the CAN bus: node address, port, process ids and the message dispatch.
    /// </summary>
    public class MTBCtrlCanPortDevice : MTBCtrlDevice, ICanListener
    {
        public const short HostAddress = 16;
        protected int m_CanNodeAddress;
        private IPort m_CanPort;
        private readonly MTBCanProcIDs m_CanProcIDs = new MTBCanProcIDs();

        public MTBCtrlCanPortDevice(MTBCtrlRoot root) : base(root)
        {
        }

        public short CanNodeAddress
        {
            get { return (short)m_CanNodeAddress; }
        }

        public object CanPort
        {
            get { return m_CanPort; }
        }

        /// <summary>
        /// Process id of plain reads and sends, which wait for nothing by id.
        /// </summary>
        public short CanProcID
        {
            get { return 0; }
        }

        public MTBCanProcIDs CanProcIDs
        {
            get { return m_CanProcIDs; }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            m_CanNodeAddress = int.Parse(node.Attributes["CanNodeAddress"].Value);
        }

        /// <summary>
        /// Called by the host when the bus is opened.
        /// </summary>
        public void Connect(IPort port)
        {
            m_CanPort = port;
        }

        public bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, short PID, byte[] data)
        {
            return m_CanPort.SendMessage(CZCom_MessageType.msgNormal, CanNodeAddress, HostAddress, cmdClass, cmdNr, cmdSubNr, PID, data);
        }

        public bool SendReadMessage(short cmdClass, short cmdNr, short cmdSubNr, byte[] data, out object response, int timeout)
        {
            return m_CanPort.SendReadCan29Msg(CanNodeAddress, HostAddress, cmdClass, cmdNr, cmdSubNr, data, out response, CanProcID, timeout);
        }

        /// <summary>
        /// Every message from the bus: first the device's own analysis, then each component's.
        /// </summary>
        public void OnCanMessage(CanMessage msg)
        {
            object data = msg.Data.Length == 0 ? (object)DBNull.Value : msg.Data;
            AnalyseMessage(CZCom_MessageType.msgNormal, msg.Dest, msg.Source, msg.Class, msg.CmdNr, msg.SubNr, msg.PID, data);
            foreach (MTBCtrlComponent component in Components)
                component.Deliver(CZCom_MessageType.msgNormal, msg.Dest, msg.Source, msg.Class, msg.CmdNr, msg.SubNr, msg.PID, data);
        }

        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
        }
    }

    /// <summary>
    /// A CAN29 device with descriptors (24/21/4 read, 25/21/4 write, 25/21/1 write session).
    /// </summary>
    public class MTBCtrlCan29Device : MTBCtrlCanPortDevice
    {
        public MTBCtrlCan29Device(MTBCtrlRoot root) : base(root)
        {
        }

        /// <summary>
        /// Reads the firmware version (descriptor 0x1000/1).
        /// </summary>
        public override bool InitFromHardware()
        {
            m_ApplicationVersion = (float)ReadDescriptorCmd(true, 0x1000, 1, typeof(float));
            return true;
        }

        /// <summary>
        /// Without a type the raw answer [addr, index, type, value...] is returned (type 0: the stand
        /// has no such descriptor), else the value boxed as that type. Throws when the stand does not
        /// answer, or has no such descriptor for a typed read.
        /// </summary>
        public object ReadDescriptorCmd(bool synchronous, ushort descriptor, ushort index, Type type = null)
        {
            object response;
            byte[] request = new byte[] { (byte)descriptor, (byte)(descriptor >> 8), (byte)index };
            if (!SendReadMessage(24, 21, 4, request, out response, 0))
                throw new MTBException(MTBResource.Instance.GetResString("errReadDescriptor"), MTBExceptionCode.Can29Failed);
            byte[] answer = (byte[])response;
            if (type == null)
                return answer;
            if (answer.Length < 5 || answer[3] == 0)
                throw new MTBException(MTBResource.Instance.GetResString("errReadDescriptor"), MTBExceptionCode.DescriptorFileNotExists);
            return MTBTool.ConvertCan29Data(answer, 4, type);
        }

        public override void BeginWriteSession(string clientID)
        {
            SendWrite(1, new byte[] { 1 });
        }

        public override void WriteDescriptor(string clientID, bool synchronous, ushort descriptor, ushort index, object value)
        {
            byte[] head = new byte[] { (byte)descriptor, (byte)(descriptor >> 8), (byte)index, MTBCan29Descriptor.TypeCode(value.GetType()) };
            byte[] body = MTBTool.ConvertCan29Data(new object[] { value });
            byte[] data = new byte[head.Length + body.Length];
            head.CopyTo(data, 0);
            body.CopyTo(data, head.Length);
            SendWrite(4, data);
        }

        public override void EndWriteSession(string clientID)
        {
            SendWrite(1, new byte[] { 0 });
        }

        private void SendWrite(short sub, byte[] data)
        {
            object response;
            if (!SendReadMessage(25, 21, sub, data, out response, 0))
                throw new MTBException(MTBResource.Instance.GetResString("errWriteDescriptor"), MTBExceptionCode.Can29Failed);
        }

        /// <summary>
        /// A read the stand answers with several messages; reply is an object[] of their payloads.
        /// </summary>
        public bool SendReadMultipleCan29Msg(short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, byte[] data, out object reply, short PID, int timeout)
        {
            return ((CanBus)CanPort).SendReadMultipleCan29Msg(dest, src, cmdClass, cmdNr, cmdSubNr, data, out reply, PID, timeout);
        }
    }

    public class MTBCtrlCan29StageDevice : MTBCtrlCan29Device
    {
        public MTBCtrlCan29StageDevice(MTBCtrlRoot root) : base(root)
        {
        }
    }

    public class MTBCtrlDeviceFluorescenceLED : MTBCtrlCan29Device
    {
        public MTBCtrlDeviceFluorescenceLED(MTBCtrlRoot root) : base(root)
        {
        }
    }

    /// <summary>
    /// The stand's main device: statistics article names, serial number and descriptor-changed events.
    /// </summary>
    public class MTBCtrlMainDeviceScanner : MTBCtrlCan29Device
    {
        protected Dictionary<ushort, string> m_StatisticsDeviceNames = new Dictionary<ushort, string>();

        public event MTBDescriptorChangedHandler MTBDescriptorChangedEvent;

        public MTBCtrlMainDeviceScanner(MTBCtrlRoot root) : base(root)
        {
        }

        public IDictionary<ushort, string> StatisticsDeviceNames
        {
            get { return m_StatisticsDeviceNames; }
        }

        /// <summary>
        /// Each stand says where its serial number is kept.
        /// </summary>
        public virtual string GetSerialNumber()
        {
            throw new NotSupportedException();
        }

        protected void OnDescriptorChanged(bool changed, ushort descriptor, byte index, object value)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBDescriptorChangedEvent, changed, descriptor, index, value);
        }
    }
}
