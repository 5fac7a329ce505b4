// Stand-in for the host kernel's CAN29 reflector elements (namespace MTBCan29): the element of a
// reflector turret slot built from the descriptors the changer read for it (keys: descriptor
// number as boxed int; values: MTBCan29Descriptor). 16 name, 17 id, 32 optovar magnification.
using System.Collections;
using ZENLELIO.MTB.MicControl;

namespace MTBCan29
{
    /// <summary>
    /// What every slot built from descriptors has: its id (17) and its name (16, else the id).
    /// </summary>
    internal static class Can29ReflectorDescriptors
    {
        public const int Name = 16;
        public const int ID = 17;
        public const int OptovarMagnification = 32;

        /// <summary>
        /// The descriptor's text, or null when it is missing or holds no value.
        /// </summary>
        public static string Text(Hashtable descriptors, int number)
        {
            MTBCan29Descriptor descriptor = descriptors == null ? null : descriptors[number] as MTBCan29Descriptor;
            if (descriptor == null || descriptor.Value == null)
            {
                return null;
            }
            return descriptor.StringVal.Trim();
        }

        /// <summary>
        /// The descriptor's number, or null when it is missing or holds no number.
        /// </summary>
        public static double? Number(Hashtable descriptors, int number)
        {
            MTBCan29Descriptor descriptor = descriptors == null ? null : descriptors[number] as MTBCan29Descriptor;
            if (descriptor == null || descriptor.Value == null || descriptor.Value is string)
            {
                return null;
            }
            return MTBCtrlChangerElement.FloatAware(descriptor.Value);
        }

        /// <summary>
        /// Id and name of a slot: (id, name), the name falling back to the id.
        /// </summary>
        public static void Identity(Hashtable descriptors, out string id, out string name)
        {
            id = Text(descriptors, ID) ?? string.Empty;
            name = Text(descriptors, Name);
            if (string.IsNullOrEmpty(name))
            {
                name = id;
            }
        }
    }

    /// <summary>
    /// A slot of type "none": id and name only.
    /// </summary>
    public class MTBCtrlChangerElementCan29Stands : MTBCtrlChangerElement
    {
        public MTBCtrlChangerElementCan29Stands(MTBCtrlChanger changer, short position, Hashtable descriptors) : base(changer, position)
        {
            Can29ReflectorDescriptors.Identity(descriptors, out m_ID, out m_UniqueName);
        }
    }

    /// <summary>
    /// A slot of type "reflector": its long name is descriptor 16.
    /// </summary>
    public class MTBCtrlReflectorCan29Stands : MTBCtrlReflector
    {
        public MTBCtrlReflectorCan29Stands(MTBCtrlChanger changer, short position, Hashtable descriptors) : base(changer, position)
        {
            m_ID = Can29ReflectorDescriptors.Text(descriptors, Can29ReflectorDescriptors.ID) ?? string.Empty;
            m_ConfiguredName = m_ID;
            LongName = Can29ReflectorDescriptors.Text(descriptors, Can29ReflectorDescriptors.Name);
            BuildName();
        }
    }

    /// <summary>
    /// A slot of type "contrast".
    /// </summary>
    public class MTBCtrlContrastCan29Stands : MTBCtrlChangerElement
    {
        public MTBCtrlContrastCan29Stands(MTBCtrlChanger changer, short position, Hashtable descriptors) : base(changer, position)
        {
            m_ElementType = "MTBContrast";
            Can29ReflectorDescriptors.Identity(descriptors, out m_ID, out m_UniqueName);
        }
    }

    /// <summary>
    /// A slot of type "optovar": its magnification factor is descriptor 32 (1 when missing).
    /// </summary>
    public class MTBCtrlOptovarCan29Stands : MTBCtrlOptovar
    {
        public MTBCtrlOptovarCan29Stands(MTBCtrlChanger changer, short position, Hashtable descriptors) : base(changer, position)
        {
            Can29ReflectorDescriptors.Identity(descriptors, out m_ID, out m_UniqueName);
            double? magnification = Can29ReflectorDescriptors.Number(descriptors, Can29ReflectorDescriptors.OptovarMagnification);
            if (magnification.HasValue)
            {
                m_Magnification = magnification.Value;
            }
        }
    }

    /// <summary>
    /// A slot of type "filter".
    /// </summary>
    public class MTBCtrlFilterReflectorCan29Stands : MTBCtrlChangerElement
    {
        public MTBCtrlFilterReflectorCan29Stands(MTBCtrlChanger changer, short position, Hashtable descriptors) : base(changer, position)
        {
            m_ElementType = "MTBFilterReflector";
            Can29ReflectorDescriptors.Identity(descriptors, out m_ID, out m_UniqueName);
        }
    }

    /// <summary>
    /// A slot of type "beamsplitter".
    /// </summary>
    public class MTBCtrlBeamSplitterCan29Stands : MTBCtrlChangerElement
    {
        public MTBCtrlBeamSplitterCan29Stands(MTBCtrlChanger changer, short position, Hashtable descriptors) : base(changer, position)
        {
            m_ElementType = "MTBBeamSplitter";
            Can29ReflectorDescriptors.Identity(descriptors, out m_ID, out m_UniqueName);
        }
    }
}
