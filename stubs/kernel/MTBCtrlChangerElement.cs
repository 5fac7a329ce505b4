// Stand-in for the host kernel: the elements of a changer (what sits at each position: objectives,
// tube lenses, in/out states, reflectors), built from a configuration or catalogue node, or for the
// objective changer from the stand's objective descriptors (table 0x1410).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// An element at a zero-based position of its changer. Configuration attributes: ID, Name
    /// (the name defaults to the ID).
    /// </summary>
    public class MTBCtrlChangerElement : MTBCtrlIdent, IMTBChangerElement
    {
        protected MTBCtrlChanger m_Changer;
        protected int m_Position;
        protected string m_ElementType = "MTBChangerElement";

        public MTBCtrlChangerElement(MTBCtrlChanger changer, int position)
        {
            m_Changer = changer;
            m_Position = position;
        }

        /// <summary>
        /// Zero-based position in the changer.
        /// </summary>
        public int Position
        {
            get { return m_Position; }
        }

        public string ElementType
        {
            get { return m_ElementType; }
        }

        public virtual void InitFromXML(XmlNode node)
        {
            m_ID = Attribute(node, "ID") ?? string.Empty;
            m_UniqueName = Attribute(node, "Name") ?? m_ID;
        }

        /// <summary>
        /// The attribute's text, or null when the node does not have it.
        /// </summary>
        protected static string Attribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute != null ? attribute.Value : null;
        }

        protected static double DoubleAttribute(XmlNode node, string name, double defaultValue)
        {
            string text = Attribute(node, name);
            return text != null ? double.Parse(text, CultureInfo.InvariantCulture) : defaultValue;
        }

        /// <summary>
        /// A descriptor's value as a number, or null when the descriptor is missing or holds none.
        /// </summary>
        protected static double? DescriptorDouble(MTBCan29Descriptor descriptor)
        {
            if (descriptor == null || descriptor.Value == null || descriptor.Value is string)
            {
                return null;
            }
            return FloatAware(descriptor.Value);
        }

        /// <summary>
        /// A number as double; a float (the stand's type 0x10) by its shortest decimal text, so
        /// 0.7f gives 0.7 and not 0.699999988.
        /// </summary>
        public static double FloatAware(object value)
        {
            if (value is float)
            {
                return double.Parse(((float)value).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A descriptor's text, or null when the descriptor is missing or holds none.
        /// </summary>
        protected static string DescriptorString(MTBCan29Descriptor descriptor)
        {
            if (descriptor == null || descriptor.Value == null)
            {
                return null;
            }
            return descriptor.StringVal;
        }
    }

    /// <summary>
    /// An objective. Configuration attributes: Magnification, Aperture (numerical aperture; -1 when
    /// unknown).
    /// </summary>
    public class MTBCtrlObjective : MTBCtrlChangerElement, IMTBObjective
    {
        protected double m_Magnification = 1.0;
        protected double m_Aperture = -1.0;

        public MTBCtrlObjective(MTBCtrlChanger changer, int position) : base(changer, position)
        {
            m_ElementType = "MTBObjective";
        }

        public double Magnification
        {
            get { return m_Magnification; }
        }

        public double Aperture
        {
            get { return m_Aperture; }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            m_Magnification = DoubleAttribute(node, "Magnification", m_Magnification);
            m_Aperture = DoubleAttribute(node, "Aperture", m_Aperture);
        }
    }

    /// <summary>
    /// An objective of a CAN29 stand: from a catalogue objective refined by the stand's descriptors,
    /// or from the descriptors alone. The slot's fields in table 0x1410 are 0x14+16*pos
    /// magnification, 0x15+16*pos numerical aperture, 0x17+16*pos id.
    /// </summary>
    public class MTBCtrlObjectiveCan29Stands : MTBCtrlObjective
    {
        public MTBCtrlObjectiveCan29Stands(MTBCtrlChanger changer, short position, MTBCtrlObjective objective) : base(changer, position)
        {
            m_ID = objective.ID;
            m_UniqueName = objective.UniqueName;
            m_Magnification = objective.Magnification;
            m_Aperture = objective.Aperture;
        }

        public MTBCtrlObjectiveCan29Stands(MTBCtrlChanger changer, short position, Dictionary<int, MTBCan29Descriptor> descriptors) : base(changer, position)
        {
            Update(descriptors);
            m_UniqueName = m_ID;
        }

        /// <summary>
        /// Takes magnification, numerical aperture and id from the slot's descriptors where present.
        /// </summary>
        public void Update(Dictionary<int, MTBCan29Descriptor> descriptors)
        {
            if (descriptors == null)
            {
                return;
            }
            MTBCan29Descriptor descriptor;
            double? value;
            if (descriptors.TryGetValue(0x14 + 16 * m_Position, out descriptor) && (value = DescriptorDouble(descriptor)).HasValue)
            {
                m_Magnification = value.Value;
            }
            if (descriptors.TryGetValue(0x15 + 16 * m_Position, out descriptor) && (value = DescriptorDouble(descriptor)).HasValue)
            {
                m_Aperture = value.Value;
            }
            string id;
            if (descriptors.TryGetValue(0x17 + 16 * m_Position, out descriptor) && !string.IsNullOrEmpty(id = DescriptorString(descriptor)))
            {
                m_ID = id;
            }
        }
    }

    /// <summary>
    /// A tube lens or optovar. Configuration attribute: Magnification (factor, 1 when absent).
    /// </summary>
    public class MTBCtrlOptovar : MTBCtrlChangerElement, IMTBOptovar
    {
        protected double m_Magnification = 1.0;

        public MTBCtrlOptovar(MTBCtrlChanger changer, int position) : base(changer, position)
        {
            m_ElementType = "MTBOptovar";
        }

        public double Magnification
        {
            get { return m_Magnification; }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            m_Magnification = DoubleAttribute(node, "Magnification", m_Magnification);
        }
    }

    /// <summary>
    /// A position that puts something into the light path or takes it out. Configuration
    /// attribute: InOut (true = in).
    /// </summary>
    public class MTBCtrlInOutState : MTBCtrlChangerElement
    {
        protected bool m_InOut;

        public MTBCtrlInOutState(MTBCtrlChanger changer, int position) : base(changer, position)
        {
            m_ElementType = "MTBInOutState";
        }

        public bool InOut
        {
            get { return m_InOut; }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            string inOut = Attribute(node, "InOut");
            m_InOut = inOut != null && bool.Parse(inOut);
        }
    }

    /// <summary>
    /// A reflector module. Its display name is the long name the stand keeps for the slot when it
    /// has one, otherwise the configured name. Configuration attribute: LongName (optional).
    /// </summary>
    public class MTBCtrlReflector : MTBCtrlChangerElement
    {
        protected string m_ConfiguredName = string.Empty;
        protected string m_LongName = string.Empty;

        public MTBCtrlReflector(MTBCtrlChanger changer, int position) : base(changer, position)
        {
            m_ElementType = "MTBReflector";
        }

        public string LongName
        {
            get { return m_LongName; }
            set { m_LongName = value ?? string.Empty; }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            m_ConfiguredName = m_UniqueName;
            LongName = Attribute(node, "LongName");
            BuildName();
        }

        /// <summary>
        /// Makes the element name from the long name (the configured name when there is none).
        /// </summary>
        public void BuildName()
        {
            m_UniqueName = m_LongName.Trim().Length > 0 ? m_LongName.Trim() : m_ConfiguredName;
        }
    }
}
