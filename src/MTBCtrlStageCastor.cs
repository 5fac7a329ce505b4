using System;
using ZENLELIO.MTB.Api;
using MTBTool;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Description of MTBCtrlStageCastor.
    /// </summary>
    public class MTBCtrlStageCastor : MTBCtrlStageTango
    {
        ///<summary>
        /// Constructor
        ///</summary>
        public MTBCtrlStageCastor(MTBCtrlDevice device): base(device)
        {
        }

        #region "Internal command functions..."

        /// <summary>
        /// Calibrates the cmd.
        /// </summary>
        /// <returns><c>true</c> wenn alles geklappt hat <c>false</c>sonst.</returns>
        internal bool CalibrateCmd(int? xAxisCalibrationOffset, int? yAxisCalibrationOffset, Action<int, bool> UpdateXAxisOffset, Action<int, bool> UpdateYAxisOffset)
        {
            // X is calibrated first; Y is only attempted when X succeeds, so a failed X
            // calibration leaves Y untouched and the result false.
            bool result = false;
            if (((MTBCtrlStageAxisCastor)m_XAxis).CalibrateCmd(xAxisCalibrationOffset, UpdateXAxisOffset))
            {
                // The result of the whole command is the Y axis result once X has passed; each
                // axis reports its new offset through its own callback.
                result = ((MTBCtrlStageAxisCastor)m_YAxis).CalibrateCmd(yAxisCalibrationOffset, UpdateYAxisOffset);
            }
            return result;
        } // end internal bool CalibrateCmd(...)...

        #endregion // End of "Internal command functions..."
    } // end public class MTBCtrlStageCastor...
}
