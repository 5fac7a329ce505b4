using System.IO.Ports;
using System.Timers;
using Microsoft.Win32;

using ZENLELIO.MTB.Api;

using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	///   Pulsgenerator fuer Castor
	/// </summary>
    public class MTBCtrlPulseGeneratorCastor : MTBCtrlPulseGeneratorPollux
    {
		#region Construction / Destruction

        /// <summary>
        ///   Konstruktor
        /// <param name="device">zugehoeriges Geraet</param>
        /// </summary>
        public MTBCtrlPulseGeneratorCastor(MTBCtrlDevice device)
            : base(device)
        {
        }
		#endregion
    }
}
