using System.Globalization;              // For parsing numbers: decimal point

using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	//---- start of class MTBCtrlPrescanLampCastor ----//
	/// <summary>
	/// Castor control component for prescan lamp.
	/// </summary>
    public class MTBCtrlPrescanLampCastor : MTBCtrlCan29StandAloneLamp
	{

		//---- Start of constructors and destructors ----//
		/// <summary>
		/// Constructor of the class.
		/// </summary>
		public MTBCtrlPrescanLampCastor(MTBCtrlDevice device)
			: base(device) 
		{ 
			// Nedeed in case of multi clients, e.g. with Stage service and RemoteCtrl
			m_BaseCan29StandAloneComponent.UseMultipleClientMonitoring = true;

			// The parameters from baseclass must be set manualy
			m_LightPathLocation = MTBLightPathLocations.TfCamera;	
			// These fields are the base class lamp parameters; the lamp does not report them, so
			// they are set here.
			m_LampType = MTBLampType.Halogen;
			m_Has3200K = false;				    
			// This lamp is treated as having no on/off switch, no remote mode and no 3200K
			// setting.
			m_HasOnOff = false;				    
			m_HasRemote = false;
            // The lamp counts as active from construction.
            m_IsActive = true;
		}
		//---- End of constructors and destructors ----//
	}
	//---- end of class MTBCtrlPrescanLampCastor ----//

	//---- start of class MTBCtrlLampTLCastor ----//
	/// <summary>
	/// Castor control component for transmitted light lamp.
	/// </summary>
	public class MTBCtrlLampTLCastor : MTBCtrlCan29StandAloneLamp
	{

		//---- Start of constructors and destructors ----//
		/// <summary>
		/// Constructor of the class.
		/// </summary>
		public MTBCtrlLampTLCastor(MTBCtrlDevice device)
			: base(device) 
		{ 
			// Nedeed in case of multi clients, e.g. with Stage service and RemoteCtrl
			m_BaseCan29StandAloneComponent.UseMultipleClientMonitoring = true;

			// The parameters from baseclass must be set manualy
			m_LightPathLocation = MTBLightPathLocations.TlPath;	
			// Same fixed halogen settings as the prescan lamp; only the light path location
			// differs.
			m_LampType = MTBLampType.Halogen;
			m_Has3200K = false;				    
			m_HasOnOff = false;				    
			m_HasRemote = false;
            // The lamp counts as active from construction.
            m_IsActive = true;
		}
		//---- End of constructors and destructors ----//
	}
	//---- end of class MTBCtrlLampTLCastor ----//
}
