// Stand-in for the host kernel: the microscope manager's parfocal and parcentral values, one
// [parfocal, parcentral X, parcentral Y] triple per combination of changer positions
// (objective, tube lens[, camera port]), with the axes they correct.
using System;
using System.Collections.Generic;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The values of all combinations. A stand reads and writes them in the ReadAllValues,
    /// ReadValues and SetValuesCmd hooks; the manager runs Init, then (from hardware) ReadAllValues
    /// into Values, then FinishInitialization.
    /// Public entries: Values, GetValues(positions), SetValues(positions, values), the three events.
    /// </summary>
    public abstract class MTBParfocalParcentralValues
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MTBParfocalParcentralValues));

        /// <summary>
        /// The changer positions of one combination, in the order of m_ComponentIDsOfValues; equal
        /// when all positions are equal.
        /// </summary>
        public class ValuesKey
        {
            private readonly int[] m_Positions;

            public ValuesKey(params int[] positions)
            {
                m_Positions = (int[])positions.Clone();
            }

            public override bool Equals(object obj)
            {
                ValuesKey other = obj as ValuesKey;
                if (other == null || other.m_Positions.Length != m_Positions.Length)
                    return false;
                for (int i = 0; i < m_Positions.Length; i++)
                {
                    if (other.m_Positions[i] != m_Positions[i])
                        return false;
                }
                return true;
            }

            public override int GetHashCode()
            {
                int hash = 17;
                foreach (int position in m_Positions)
                    hash = hash * 31 + position;
                return hash;
            }

            public override string ToString()
            {
                return "(" + string.Join(", ", m_Positions) + ")";
            }
        }

        /// <summary>
        /// Index of the parfocal value in a values triple.
        /// </summary>
        public enum ParfocalArrayIndex
        {
            Parfocal = 0
        }

        /// <summary>
        /// Indexes of the parcentral values in a values triple.
        /// </summary>
        public enum ParcentralArrayIndex
        {
            Parcentral_X = 1,
            Parcentral_Y = 2
        }

        protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;
        protected Dictionary<ValuesKey, int[]> m_Values = new Dictionary<ValuesKey, int[]>();
        protected List<string> m_ComponentIDsOfValues = new List<string>();
        protected MTBCtrlChanger m_ObjectiveChanger;
        protected MTBCtrlContinual m_Focus;
        protected MTBCtrlAxis m_XAxis;
        protected MTBCtrlAxis m_YAxis;

        public event MTBParfocalParcentralValueChangedHandler MTBParfocalValueChangedEvent;
        public event MTBParfocalParcentralValueChangedHandler MTBParcentralXValueChangedEvent;
        public event MTBParfocalParcentralValueChangedHandler MTBParcentralYValueChangedEvent;

        /// <summary>
        /// The objective changer's position is always the first of a combination.
        /// </summary>
        protected MTBParfocalParcentralValues(MTBCtrlMicroscopeManager microscopeManager)
        {
            m_OwnerMicroscopeManager = microscopeManager;
            m_ComponentIDsOfValues.Add("MTBObjectiveChanger");
        }

        /// <summary>
        /// The values of every combination read so far: [parfocal, parcentral X, parcentral Y].
        /// </summary>
        public Dictionary<ValuesKey, int[]> Values
        {
            get { return m_Values; }
        }

        #region Init hooks (run by the manager)

        /// <summary>
        /// Looks up the objective changer and the axes the values correct (focus, stage X and Y).
        /// </summary>
        public virtual void Init()
        {
            MTBCtrlRoot root = m_OwnerMicroscopeManager.Device.Root;
            m_ObjectiveChanger = root.GetComponentFullConfig("MTBObjectiveChanger") as MTBCtrlChanger;
            m_Focus = root.GetComponentFullConfig("MTBFocus") as MTBCtrlContinual;
            MTBCtrlStage stage = root.GetComponentFullConfig("MTBStage") as MTBCtrlStage;
            if (stage != null)
            {
                m_XAxis = stage.XAxis;
                m_YAxis = stage.YAxis;
            }
        }

        /// <summary>
        /// Reads all values from the stand into Values.
        /// </summary>
        internal bool InitFromHardware()
        {
            Dictionary<ValuesKey, int[]> values;
            try
            {
                if (!ReadAllValues(out values))
                    return false;
            }
            catch (MTBException ex)
            {
                log.Error(m_OwnerMicroscopeManager.ID + ": reading the parfocal/parcentral values failed", ex);
                return false;
            }
            m_Values = values ?? new Dictionary<ValuesKey, int[]>();
            return true;
        }

        public virtual bool FinishInitialization()
        {
            return true;
        }

        #endregion

        #region Reading and writing

        /// <summary>
        /// The values [parfocal, parcentral X, parcentral Y] of one combination (changer positions in
        /// the order of m_ComponentIDsOfValues); null when the stand has none for it. Read from the
        /// stand while the manager is not monitoring or the combination is not known yet.
        /// </summary>
        public int[] GetValues(params int[] positions)
        {
            ValuesKey key = new ValuesKey(positions);
            int[] values;
            if (m_OwnerMicroscopeManager.IsMonitoring && m_Values.TryGetValue(key, out values))
                return (int[])values.Clone();
            if (!ReadValues(positions, out values) || values == null)
                return null;
            m_Values[key] = (int[])values.Clone();
            return values;
        }

        /// <summary>
        /// Writes the values [parfocal, parcentral X, parcentral Y] of one combination to the stand.
        /// The change events follow with the stand's reports.
        /// </summary>
        public bool SetValues(int[] positions, int[] values)
        {
            m_OwnerMicroscopeManager.CheckControllable();
            if (positions == null || values == null || values.Length < 3)
                return false;
            ValuesKey key = new ValuesKey(positions);
            // The stand's reports of the new values update the entry of this combination, so it
            // must exist before they come.
            bool added = false;
            if (!m_Values.ContainsKey(key))
            {
                m_Values[key] = (int[])values.Clone();
                added = true;
            }
            if (!SetValuesCmd(positions, values))
            {
                if (added)
                    m_Values.Remove(key);
                return false;
            }
            m_Values[key] = new int[] { values[0], values[1], values[2] };
            return true;
        }

        protected abstract bool ReadAllValues(out Dictionary<ValuesKey, int[]> valuesList);

        protected abstract bool ReadValues(int[] componentPositions, out int[] values);

        protected abstract bool SetValuesCmd(int[] componentPositions, int[] values);

        #endregion

        #region Events

        protected void OnParfocalValueChangedEvent(int[] positions, int value)
        {
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBParfocalValueChangedEvent, positions, value);
        }

        protected void OnParcentralXValueChangedEvent(int[] positions, int value)
        {
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBParcentralXValueChangedEvent, positions, value);
        }

        protected void OnParcentralYValueChangedEvent(int[] positions, int value)
        {
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBParcentralYValueChangedEvent, positions, value);
        }

        #endregion
    }
}
