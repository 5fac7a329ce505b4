// Stand-in for the host program's part: the root reads the stand's configuration, creates every
// device and component of the driver assembly by class name, opens the bus and calls the hooks in
// the host's order. Also the configuration catalogues (Root.Configuration).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlRoot : IDisposable
    {
        private readonly MTBConfiguration m_Configuration;
        private readonly CanBus m_Bus;
        private readonly Assembly m_Driver;
        private readonly List<MTBCtrlDevice> m_Devices = new List<MTBCtrlDevice>();
        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();
        private readonly MTBClientManager m_ClientMgr = new MTBClientManager();

        /// <summary>
        /// Reads Castor.xml in the configuration folder and creates its devices and components
        /// (constructors and InitFromXML) on the given bus.
        /// </summary>
        public MTBCtrlRoot(string configurationFolder, CanBus bus)
        {
            m_Configuration = new MTBConfiguration(configurationFolder);
            m_Bus = bus;
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(configurationFolder, "Castor.xml"));
            m_Driver = Assembly.Load(doc.DocumentElement.Attributes["Assembly"].Value);
            foreach (XmlNode deviceNode in doc.DocumentElement.SelectNodes("Device"))
            {
                MTBCtrlDevice device = (MTBCtrlDevice)Activator.CreateInstance(FindType(deviceNode), this);
                device.InitFromXML(deviceNode);
                m_Devices.Add(device);
                if (device is MTBCtrlCanPortDevice)
                {
                    ((MTBCtrlCanPortDevice)device).Connect(bus);
                    bus.AddListener((MTBCtrlCanPortDevice)device);
                }
                foreach (XmlNode componentNode in deviceNode.SelectNodes("Component"))
                    CreateComponent(device, componentNode);
            }
        }

        /// <summary>
        /// The light path's factors, shared by the stand's changers.
        /// </summary>
        public MagnificationParameters MagnificationParameters { get; } = new MagnificationParameters();

        public MTBConfiguration Configuration
        {
            get { return m_Configuration; }
        }

        public MTBClientManager ClientMgr
        {
            get { return m_ClientMgr; }
        }

        public IList<MTBCtrlDevice> Devices
        {
            get { return m_Devices; }
        }

        public IList<MTBCtrlComponent> Components
        {
            get { return m_Components; }
        }

        /// <summary>
        /// Creates a component of a device from its node (class, id, CAN id, settings) and registers it.
        /// </summary>
        public MTBCtrlComponent CreateComponent(MTBCtrlDevice device, XmlNode node)
        {
            MTBCtrlComponent component = (MTBCtrlComponent)Activator.CreateInstance(FindType(node), device);
            component.InitFromXML(node, null);
            m_Components.Add(component);
            device.Components.Add(component);
            return component;
        }

        private Type FindType(XmlNode node)
        {
            string name = node.Attributes["Class"].Value;
            Type type = m_Driver.GetType("ZENLELIO.MTB.MicControl." + name) ?? typeof(MTBCtrlRoot).Assembly.GetType("ZENLELIO.MTB.MicControl." + name);
            if (type == null)
                throw new TypeLoadException("Unknown class " + name);
            return type;
        }

        /// <summary>
        /// The registered component with that id, or null.
        /// </summary>
        public object GetComponentFullConfig(string id)
        {
            foreach (MTBCtrlComponent component in m_Components)
                if (component.ID == id)
                    return component;
            return null;
        }

        /// <summary>
        /// Init on all components, then InitFromHardware on devices and components,
        /// FinishInitialization, and monitoring for the given client.
        /// </summary>
        public void Start(string clientID)
        {
            m_ClientMgr.Add(clientID);
            foreach (MTBCtrlComponent component in m_Components)
                component.Init();
            foreach (MTBCtrlDevice device in m_Devices)
                if (!device.InitFromHardware())
                    throw new InvalidOperationException("InitFromHardware failed: " + device.ID);
            foreach (MTBCtrlComponent component in m_Components)
                if (!component.InitFromHardware())
                    throw new InvalidOperationException("InitFromHardware failed: " + component.ID);
            foreach (MTBCtrlComponent component in m_Components)
                if (!component.FinishInitialization())
                    throw new InvalidOperationException("FinishInitialization failed: " + component.ID);
            StartMonitoring(clientID);
        }

        public void StartMonitoring(string clientID)
        {
            foreach (MTBCtrlComponent component in m_Components.ToArray())
                component.StartMonitoring(clientID);
        }

        public void StopMonitoring(string clientID)
        {
            foreach (MTBCtrlComponent component in m_Components.ToArray())
                component.StopMonitoring(clientID);
        }

        public void Dispose()
        {
            foreach (MTBCtrlDevice device in m_Devices)
                if (device is MTBCtrlCanPortDevice)
                    m_Bus.RemoveListener((MTBCtrlCanPortDevice)device);
            foreach (MTBCtrlComponent component in m_Components)
                component.Dispose();
        }
    }

    /// <summary>
    /// The component catalogues of the configuration folder.
    /// </summary>
    public class MTBConfiguration
    {
        private readonly string m_Folder;

        public MTBConfiguration(string folder)
        {
            m_Folder = folder;
        }

        /// <summary>
        /// The catalogue entry of the given kind whose ID attribute is the id, or null.
        /// </summary>
        public XmlNode ReadXMLComponentsNode(string file, string type, string id)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(m_Folder, file));
            foreach (XmlNode node in doc.DocumentElement.SelectNodes(type))
                if (node.Attributes["ID"] != null && node.Attributes["ID"].Value == id)
                    return node;
            return null;
        }
    }
}
