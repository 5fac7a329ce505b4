/*
 * Controls a live-cell-scanner microscope unit over a CAN bus. It reads and sets the stage
 * reference position, focus position, maximum focus positions, system working state, hardware
 * switches, stage software limits and locking state, and caches each answer in a field. Each set
 * command marks the component busy, reserves a process ID, sends the message and then goes through
 * DoSynchronous. The completion or timeout callback for that ID clears the busy state and signals
 * m_SettledEvent. AnalyseMessage takes answers and notifications from the bus, converts raw
 * integers through the stage and focus offsets, updates the caches and fires change events
 * asynchronously. Public getters read from hardware only when the component is not monitoring, and
 * Init must run before the hardware initialisation steps because they use the sibling components
 * it resolves.
 */
using System;
using System.Threading;
using System.Xml;

using CZCANSRVLib;

using log4net;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>
  /// Implements IMTBLiveCellScanner on top of the CAN29 component base. The base class supplies
  /// SendMessage, SendReadMessage, DoSynchronous, the busy state, m_SettledEvent and the locking
  /// properties that this class uses.
  /// </summary>
  public class MTBCtrlLiveCellScannerCastor : MTBCtrlCan29Component, IMTBLiveCellScanner
  {
    /// <summary>
    /// One log4net logger for the class. It is used only for debug traces in InitFromXML, Dispose,
    /// Lock and Unlock.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

    /// <summary>
    /// A read request is sent with Cst_MsgTypeRead and a set request with Cst_MsgTypeSet, both to
    /// Cst_MicAddress. Incoming messages are handled only when their command number equals
    /// Cst_CmdNrAnswer or Cst_CmdNrNotification.
    /// </summary>
    private const short Cst_MsgTypeRead = 24;
    private const short Cst_MsgTypeSet = 25;
    private const short Cst_MicAddress = 160;
    private const short Cst_CmdNrAnswer = 21;
    private const short Cst_CmdNrNotification = 160;
    /// <summary>
    /// Command subnumbers that select which value a request or an incoming message refers to.
    /// AnalyseMessage branches on the same constants.
    /// </summary>
    private const short Cst_CmdDescriptor = 4;
    private const short Cst_CmdLockingState = 66;
    private const short Cst_CmdStagePosition = 80;
    private const short Cst_CmdHardwareSwitch = 84;
    private const short Cst_CmdSystemWorkingState = 87;
    private const short Cst_CmdFocusPosition = 88;
    private const short Cst_CmdMaxFocusPositions = 90;
    private const short Cst_CmdStageSoftwareLimits = 93;
    /// <summary>
    /// A descriptor answer is taken as the focus calibration offset only when both this address and
    /// Cst_DescriptorFocusCalibrationOffset match. InitFromHardware uses the same pair to read the
    /// offset directly.
    /// </summary>
    private const short Cst_DescriptorAddrMic = 4096;
    private const byte Cst_DescriptorFocusCalibrationOffset = 129;
    /// <summary>
    /// The client ID the hardware reports when the lock belongs to this server. ReadLockingState
    /// and the lock-state-2 branch of AnalyseMessage compare the reported ID against it.
    /// </summary>
    private const byte Cst_MTBServerClientID = 16;

    /// <summary>
    /// Sibling components resolved by configuration name in Init. Of these, only m_DefiniteFocus,
    /// m_ApertureChanger and m_TLAperture are null-checked before use.
    /// </summary>
    private MTBCtrlMicroscopeManagerCastor m_MicroscopeManager;
    private MTBCtrlStageCastor m_Stage;
    private MTBCtrlFocusCastor m_Focus;
    private MTBCtrlTrayChangerCastor m_TrayChanger;
    private MTBCtrlObjectiveChangerCastor m_Nosepiece;
    private MTBCtrlFocusStabilizerLiveCellScanner m_DefiniteFocus;
    private MTBCtrlApertureChangerCastor m_ApertureChanger;
    private MTBCtrlTLApertureStopCastor m_TLAperture;
    /// <summary>
    /// True only while Lock or Unlock runs. While it is set, AnalyseMessage does not answer a
    /// locking notification with its own Lock or Unlock call, but it still updates IsLocked.
    /// </summary>
    private bool m_LockingChanging;
    /// <summary>
    /// Cached hardware states. Getters return these directly while monitoring, and each On…Changed
    /// method compares a new value against them before it is stored.
    /// </summary>
    private MTBLiveCellScannerSystemWorkingState m_SystemWorkingState;
    private MTBLiveCellScannerStagePosition m_StagePosition;
    private MTBLiveCellScannerFocusPosition m_FocusPosition;
    /// <summary>
    /// Four maximum focus positions, in the objective-group order given in
    /// ReadMaximumFocusPositions. int.MaxValue means no limit.
    /// </summary>
    private int[] m_MaximumFocusPositions;
    protected MTBLiveCellScannerHardwareSwitches m_HardwareSwitches;

    /// <summary>
    /// Every limit starts at its "no limit" sentinel. The first comparison in the change handlers
    /// therefore reports a change only when the hardware returns a real limit.
    /// </summary>
    public MTBCtrlLiveCellScannerCastor( MTBCtrlDevice device )
      : base( device )
    {
      m_LowerStageSoftwareLimitX = new int[ 4 ] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
      m_LowerStageSoftwareLimitY = new int[ 4 ] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
      m_UpperStageSoftwareLimitX = new int[ 4 ] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
      m_UpperStageSoftwareLimitY = new int[ 4 ] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
      m_MaximumFocusPositions = new int[ 4 ] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };

      // Registers Synchronous as the set mode for the stage and focus set commands in the base
      // class's mode table.
      this.m_AvailableCmdSetModes[ "SETSTAGEPOSITION" ] = MTBCmdSetModes.Synchronous;
      this.m_AvailableCmdSetModes[ "SETFOCUSPOSITION" ] = MTBCmdSetModes.Synchronous;
    }

    #region Part 1: Functional units

    #region EP12: Stage related functions

    /// <summary>
    /// Sends a read with no payload and returns 0 if the read fails; the calibration outputs then
    /// stay null. Byte 0 of the answer is the reference position. With at least 9 bytes, bytes 1–4
    /// hold X and bytes 5–8 hold Y, decoded by ConvertCan29Long. A 1-byte answer leaves both
    /// outputs null, so UpdateStagePosition will not recalibrate the stage.
    /// </summary>
    protected MTBLiveCellScannerStagePosition ReadStagePosition( out int? xCalibrationPosition, out int? yCalibrationPosition )
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 80:  Set Reference Stage Position and Echo Calibration Position

      // Query field:     
      // No parameter required.

      // Response fields: 
      //  1. Reference Stage Position, enum, 0=N/D=Not Defined, 1=S12=12 o'clock, 2=S2=Tray, 3=S5=Squid, 4=S7=capillary
      //  2. CalibrationPositionX, uint32, 0xFFFFFFFF = Invalid value or operation failed or XY Position not read
      //  3. CalibrationPositionY, uint32, 0xFFFFFFFF = Invalid value or operation failed or XY Position not read
      // </summary>

      xCalibrationPosition = null;
      yCalibrationPosition = null;
      byte[] data = new byte[ 1 ];
      data[ 0 ] = ( byte )this.m_CanID;
      object response;
      if ( !this.SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdStagePosition, null, out response ) )
        return 0;
      byte[] responseData = ( byte[] )response;
      // 9 bytes is 1 position byte plus two 4-byte coordinates. A shorter answer carries no
      // calibration pair.
      if ( responseData.Length >= 9 )
        xCalibrationPosition = MTBTool.ConvertCan29Long( responseData, 1 );
      if ( responseData.Length >= 9 )
        yCalibrationPosition = MTBTool.ConvertCan29Long( responseData, 5 );
      return ( MTBLiveCellScannerStagePosition )responseData[ 0 ];
    }

    /// <summary>
    /// Returns false without sending anything if a change is already in progress. Before the stage
    /// moves, it stops the focus stabilizer (waiting up to 2000 ms), marks the component Changing
    /// and, if requested, waits up to 5000 ms for the nosepiece. The reserved process ID carries
    /// position as its tag; AnalyseMessage uses that tag in error messages. The ID's timeout
    /// callback is OnSetStagePositionTimeouted.
    /// </summary>
    internal bool SetStagePositionCmd( MTBLiveCellScannerStagePosition position, int? xPosition, int? yPosition, MTBCmdSetModes mode, int timeout, bool waitForNosepiece = true )
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 25:  write commands without parameters
      //  5. command set 7:  component - microscope, Nosepiece=CanID 0, Lightchanger=CanID 1
      //  6. command subset 80:  Set Reference Stage Position and Echo Calibration Position

      // Query field:     
      //  1. Reference Stage Position, enum, 0=N/D=Not Defined, 1=S12=12 o'clock, 2=S2=Tray, 3=S5=Squid, 4=S7=capillary
      //  2. CalibrationPositionX, uint32, 0xFFFFFFFF = Invalid value or operation failed or XY Position not read
      //  3. CalibrationPositionY, uint32, 0xFFFFFFFF = Invalid value or operation failed or XY Position not read
      //
      // Response fields: 
      //  1. Reference Stage Position, enum, 0=N/D=Not Defined, 1=S12=12 o'clock, 2=S2=Tray, 3=S5=Squid, 4=S7=capillary
      //  2. CalibrationPositionX, uint32, 0xFFFFFFFF = Invalid value or operation failed or XY Position not read
      //  3. CalibrationPositionY, uint32, 0xFFFFFFFF = Invalid value or operation failed or XY Position not read
      // </summary>

      // Problem mit fehlerhafter Reihenfolge von Befehlen durch MTBCtrlNosepieceCastor nachgebessert
      if ( IsBusyState == BusyState.Changing )
        return false;

      // The stabilizer is stopped synchronously, so it is idle before the move command goes out.
      if ( m_DefiniteFocus != null )
        m_DefiniteFocus.StopCmd( MTBCmdSetModes.Synchronous, 2000 );

      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Changing );
      if ( waitForNosepiece )
        m_Nosepiece.WaitReady( 5000 ); // Objektivwechsel muss fertig sein bevor Tisch bewegt wird

      // Reset before the message is sent. A completion that arrives quickly then cannot be lost to
      // a later reset.
      m_SettledEvent.Reset();
      // A positive timeout is used as given, and 0 or -1 falls back to m_SyncTimeout; either way
      // 100 ms is added. For example, timeout -1 with m_SyncTimeout 5000 gives a process-ID
      // timeout of 5100 ms.
      short pID = ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.RequestID( ( timeout > 0 ? timeout : m_SyncTimeout ) + 100, OnSetStagePositionTimeouted, m_ID, position );
      byte[] data;
      // When only one coordinate is supplied, the other is filled in from that axis's current
      // Position. The stage therefore keeps that axis where it is.
      if ( xPosition.HasValue || yPosition.HasValue )
      {
        // Newer application firmware gets the raw position plus CorrectionOffset; for example, x
        // 1000 with offset 20 is sent as 1020. Older firmware gets the value produced by the
        // axis's UseOffset.
        if ( m_Device.ApplicationVersion > 0.033f )
          data = MTBTool.ConvertCan29Data( (byte)position, xPosition.GetValueOrDefault( m_Stage.XAxis.Position ) + m_Stage.XAxis.CorrectionOffset, yPosition.GetValueOrDefault( m_Stage.YAxis.Position ) + m_Stage.YAxis.CorrectionOffset );
        else // alte Syntax
          data = MTBTool.ConvertCan29Data( (byte)position, m_Stage.XAxis.UseOffset( xPosition.GetValueOrDefault( m_Stage.XAxis.Position ) ), m_Stage.YAxis.UseOffset( yPosition.GetValueOrDefault( m_Stage.YAxis.Position ) ) );
      }
      else
        data = new byte[ 1 ] { ( byte )position };

      // If the send fails, the process ID is released and the state set back to Normal by hand. No
      // answer will arrive to trigger the completion callback.
      if ( !SendMessage( Cst_MsgTypeSet, Cst_MicAddress, Cst_CmdStagePosition, pID, data ) )
      {
        ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.ReleaseID( pID );
        m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
        return false;
      }

      // The busy state is not cleared here. That is left to OnSetStagePositionCompleted or
      // OnSetStagePositionTimeouted.
      if ( !DoSynchronous( mode, timeout ) )
        return false;
      return true;
    }

    /// <summary>
    /// Adapter with the WaitCallback signature, so AnalyseMessage can queue the completion on the
    /// thread pool.
    /// </summary>
    private void OnSetStagePositionCompleted( object state )
    {
      OnSetStagePositionCompleted();
    }
    /// <summary>
    /// Does nothing while CanProcIDs.RequestedForClient still reports a request for this component.
    /// Otherwise it lets the aperture components recompute their positions for the new stage
    /// position, sets the state back to Normal and releases waiters on m_SettledEvent.
    /// </summary>
    private void OnSetStagePositionCompleted()
    {
      if ( ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.RequestedForClient( m_ID ) )
        return;

      if ( m_ApertureChanger != null )
        m_ApertureChanger.SetApertureRelatedPosition( null, null ); // do not care about return value, events will be fired if necessary
      if ( m_TLAperture != null )
        m_TLAperture.SetMagnificationRelatedPosition( null, null, null ); // do not care about return value, events will be fired if necessary

      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
      m_SettledEvent.Set();
    }
    /// <summary>
    /// Timeout path: it only restores Normal and signals the settled event. It skips the aperture
    /// updates and the outstanding-request check.
    /// </summary>
    private void OnSetStagePositionTimeouted()
    {
      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
      m_SettledEvent.Set();
    }

    public event MTBLiveCellScannerStagePositionChangedHandler MTBStagePositionChangedEvent;
    /// <summary>
    /// Fires only when the position differs from m_StagePosition, so it must run before the cache
    /// is overwritten. Each handler is dispatched on its own through FireAndForget.
    /// </summary>
    public void OnStagePositionChanged( MTBLiveCellScannerStagePosition position )
    {
      if ( position == m_StagePosition )
        return;
      if ( null != MTBStagePositionChangedEvent )
      {
        Delegate[] invkList = MTBStagePositionChangedEvent.GetInvocationList();
        foreach ( Delegate handler in invkList )
        {
          try
          {
            AsyncHelper.FireAndForget( m_UniqueName, handler, position );
          }
          catch ( Exception ex )
          {
            // A handler whose dispatch throws is unsubscribed. This is done while looping over the
            // copied invocation list, so the loop is unaffected.
            MTBStagePositionChangedEvent -= ( handler as MTBLiveCellScannerStagePositionChangedHandler );
            AsyncHelper.TraceEventException( ex, MTBStagePositionChangedEvent );
          }
        }
      }
    }
    /// <summary>
    /// The event fires before the cache is updated, and a calibration follows only when both
    /// coordinates are known. The two Update…RelatedValues callbacks passed to CalibrateCmd shift
    /// the cached software limits by the resulting axis offsets.
    /// </summary>
    private void UpdateStagePosition( MTBLiveCellScannerStagePosition position, int? xCalibrationPosition, int? yCalibrationPosition )
    {
      OnStagePositionChanged( position );
      m_StagePosition = position;
      if ( xCalibrationPosition != null && yCalibrationPosition != null )
        m_Stage.CalibrateCmd( xCalibrationPosition, yCalibrationPosition, UpdateStageXAxisRelatedValues, UpdateStageYAxisRelatedValues );
    }
    /// <summary>
    /// Sends the one-byte state without a process ID or busy handling, and returns SendMessage's
    /// result. m_SystemWorkingState is not changed here; it changes when the hardware's
    /// notification reaches AnalyseMessage.
    /// </summary>
    private bool SetSystemWorkingStateCmd( MTBLiveCellScannerSystemWorkingState workingState )
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 87:  System working state

      // Query field:     
      //  1. System working state, enum, 0x00=N/D, 0x01=SSMode (Standard Setup Mode), 0x02=BCFMode (Butcher Close to Focus Mode), 0x03=BIFMode (Butcher In Focus Mode), 
      //                                 0x04=FTSetupMode (FirstTime Setup Mode), 0x05=FirmwareUpdateMode
      //
      // Response fields: 
      //  1. System working state, enum, 0x00=N/D, 0x01=SSMode (Standard Setup Mode), 0x02=BCFMode (Butcher Close to Focus Mode), 0x03=BIFMode (Butcher In Focus Mode), 
      //                                 0x04=FTSetupMode (FirstTime Setup Mode), 0x05=FirmwareUpdateMode
      // </summary>

      byte[] data = new byte[ 1 ] { ( byte )workingState };
      if ( !SendMessage( Cst_MsgTypeSet, Cst_MicAddress, Cst_CmdSystemWorkingState, data ) )
        return false;
      return true;
    }
    /// <summary>
    /// Returns 0 when the read fails; otherwise it returns byte 0 of the answer cast to the enum.
    /// </summary>
    private MTBLiveCellScannerSystemWorkingState ReadSystemWorkingState()
    {
      object response;
      if ( !this.SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdSystemWorkingState, null, out response ) )
        return 0;
      return ( MTBLiveCellScannerSystemWorkingState )( ( byte[] )response )[ 0 ];
    }
    /// <summary>
    /// Reports locked only when byte 0 is 1. If byte 1 is this server's ID, nothing else happens.
    /// Any other owner leads to Lock("MainCtrl"), which sends nothing to the hardware and records
    /// MainCtrl as locker unless already locked. Any other byte-0 value unlocks a locked component
    /// the same way. A failed read returns false and leaves the lock state as it was.
    /// </summary>
    private bool ReadLockingState()
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 66:  locking state
      //
      // Query field:     
      // No parameter required.
      //
      // Response fields: 
      // 1. Locking state, uint, 0=unknown or operation failed, 1=blocked for external control;
      // 2. Client ID, uint

      // </summary>
      object response;
      bool locked = false;
      if ( SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdLockingState, null, out response ) )
      {
        byte[] responseData = ( byte[] )response;
        if ( responseData[ 0 ] == 1 )
        {
          byte clientID = responseData[ 1 ];
          if ( clientID == Cst_MTBServerClientID )
            locked = true;
          else
          {
            Lock( "MainCtrl" ); // Lock this client because Lock function uses SendReadMessage!
            locked = true;
          }
        }
        else
        {
          if ( this.IsLocked ) // signal event only when necessary
            this.Unlock( "MainCtrl" ); // Unlock this client tempherery because Unlock function uses SendReadMessage!
          locked = false;
        }
        return locked;
      }
      return false;
    }
    /// <summary>
    /// int.MinValue means no offset has been read. FinishInitialization then skips focus
    /// calibration.
    /// </summary>
    private int m_FocusCalibrationOffset = int.MinValue;

    /// <summary>
    /// 0x30 and 0x31 map to specific exception codes, with data formatted into the message; data is
    /// the process-ID tag, such as the requested position. Any other code is shown as two hex
    /// digits, so 0x4A appears as "4A". Errors while reporting are swallowed, so message analysis
    /// carries on.
    /// </summary>
    protected void OnCan29Error( byte errorCode, object data )
    {
      try
      {
        string msg;
        MTBExceptionCode mtbex;
        switch ( errorCode )
        {
          case 0x30:
            msg = string.Format( MTBResource.Instance.GetResString( "errPositionNotAllowed" ), data );
            mtbex = MTBExceptionCode.PositionNotAllowed;
            break;
          case 0x31:
            msg = string.Format( MTBResource.Instance.GetResString( "errPositionNotReached" ), data );
            mtbex = MTBExceptionCode.PositionNotReached;
            break;
          default:
            msg = string.Format( MTBResource.Instance.GetResString( "errCan29" ), errorCode.ToString( "X2" ) );
            mtbex = MTBExceptionCode.Can29Failed;
            break;
        }
        OnMTBError( mtbex, msg.ToString() );
      }
      catch { }
    }

    #endregion

    #region EP13: system related functions

    /// <summary>
    /// Unlike the stage and focus events, this fires on every call without comparing against
    /// m_SystemWorkingState. Callers store the cache themselves afterwards.
    /// </summary>
    public void OnMTBSystemWorkingStateChanged( MTBLiveCellScannerSystemWorkingState state )
    {
      if ( null != MTBSystemWorkingStateChangedEvent )
      {
        Delegate[] invkList = MTBSystemWorkingStateChangedEvent.GetInvocationList();
        foreach ( Delegate handler in invkList )
        {
          try
          {
            AsyncHelper.FireAndForgetRaw( handler, state );
          }
          catch ( Exception ex )
          {
            MTBSystemWorkingStateChangedEvent -= ( handler as MTBLiveCellScannerSystemWorkingStateChangedHandler );
            AsyncHelper.TraceEventException( ex, MTBSystemWorkingStateChangedEvent );
          }
        }
      }
    }

    #endregion

    #region EP14: safety related functions

    #region focus/nosepiece related functions

    /// <summary>
    /// Returns 0 when the read fails; otherwise it returns byte 0 cast to the focus-position enum.
    /// </summary>
    protected MTBLiveCellScannerFocusPosition ReadFocusPosition()
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 88:  Set Focus Position

      // Query field:     
      // No parameter required.

      // Response fields: 
      // 1. Focus position, enum, 0x00=N/D=not defined, 0x01=1FPos=1st focus position, 0x02=2FPos=2nd focus position

      // </summary>

      byte[] data = new byte[ 1 ] { ( byte )m_CanID };
      object response;
      if ( !this.SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdFocusPosition, null, out response ) )
        return 0;
      return ( MTBLiveCellScannerFocusPosition )( ( byte[] )response )[ 0 ];
    }

    /// <summary>
    /// Uses the same busy, process-ID and DoSynchronous pattern as SetStagePositionCmd, but it
    /// neither stops the stabilizer nor waits for the nosepiece. OnSetFocusPositionCompleted is
    /// registered as the ID's timeout callback, so a timeout takes the same busy-clearing path as
    /// an answer. The method is virtual, so derived scanners can change the command.
    /// </summary>
    internal virtual bool SetFocusPositionCmd( MTBLiveCellScannerFocusPosition position, int? focusPosition, MTBCmdSetModes mode, int timeout )
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 25:  write commands without parameters
      //  5. command set 7:  component - microscope, Nosepiece=CanID 0, Lightchanger=CanID 1
      //  6. command subset 88:  Set Focus Position

      // Query field:     
      //  1. Focus position, enum, 0x00=N/D=not defined, 0x01=1FPos=1st focus position, 0x02=2FPos=2nd focus position

      // Response fields: 
      //  1. Focus position, enum, 0x00=N/D=not defined, 0x01=1FPos=1st focus position, 0x02=2FPos=2nd focus position

      // </summary>
      // Problem mit fehlerhafter Reihenfolge von Befehlen durch MTBCtrlNosepieceCastor nachgebessert
      if ( IsBusyState == BusyState.Changing )
        return false;

      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Changing );
      m_SettledEvent.Reset();
      short pID = ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.RequestID( ( timeout > 0 ? timeout : m_SyncTimeout ) + 100, OnSetFocusPositionCompleted, m_ID, position );
      // With an explicit focus value, the message carries the position byte followed by the value
      // converted by m_Focus.UseOffset. Without one, it is the single position byte.
      byte[] data = ( focusPosition != null ?
        MTBTool.ConvertCan29Data( (byte)position, m_Focus.UseOffset( focusPosition.Value ) ) :
        new byte[ 1 ] { ( byte )position } );

      if ( !SendMessage( Cst_MsgTypeSet, Cst_MicAddress, Cst_CmdFocusPosition, pID, data ) )
      {
        ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.ReleaseID( pID );
        m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
        return false;
      }

      if ( !DoSynchronous( mode, timeout ) )
        return false;
      return true;
    }

    /// <summary>
    /// Thread-pool adapter; the state argument is ignored.
    /// </summary>
    private void OnSetFocusPositionCompleted( object dummy )
    {
      OnSetFocusPositionCompleted();
    }
    /// <summary>
    /// Clears the busy state and signals waiters unless CanProcIDs still reports a request for this
    /// component.
    /// </summary>
    private void OnSetFocusPositionCompleted()
    {
      if ( ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.RequestedForClient( m_ID ) )
        return;
      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
      m_SettledEvent.Set();
    }

    /// <summary>
    /// Fires only when the value differs from m_FocusPosition, so UpdateFocusPosition calls it
    /// before storing.
    /// </summary>
    public void OnFocusPositionChanged( MTBLiveCellScannerFocusPosition position )
    {
      if ( position == m_FocusPosition )
        return;
      if ( null != MTBFocusPositionChangedEvent )
      {
        Delegate[] invkList = MTBFocusPositionChangedEvent.GetInvocationList();
        foreach ( Delegate handler in invkList )
        {
          try
          {
            AsyncHelper.FireAndForget( m_UniqueName, handler, position );
          }
          catch ( Exception ex )
          {
            MTBFocusPositionChangedEvent -= ( handler as MTBLiveCellScannerFocusPositionChangedHandler );
            AsyncHelper.TraceEventException( ex, MTBFocusPositionChangedEvent );
          }
        }
      }
    }
    /// <summary>
    /// Order matters: the comparison inside the event method needs the old cached value.
    /// </summary>
    private void UpdateFocusPosition( MTBLiveCellScannerFocusPosition position )
    {
      OnFocusPositionChanged( position );
      m_FocusPosition = position;
    }

    #region EP14: scan field related functions

    /// <summary>
    /// Returns null when the read fails, and UpdateMaximumFocusPositions ignores null. The answer
    /// holds four int32 values at offsets 0, 4, 8 and 12. int.MaxValue is kept as the "no limit"
    /// sentinel, and any other value is converted from hardware units through m_Focus.UseOffset.
    /// </summary>
    private int[] ReadMaximumFocusPositions()
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 90:  Set Maximum Focus Positions

      // Query field:     
      // No parameter required.

      // Response fields: 
      // 1. maximum focus position for 4x objective, int32, value 0x7FFFFFFF means no limitation (changed)
      // 2. maximum focus position for low magnification objectives, int32, value 0x7FFFFFFF means no limitation (changed)
      // 3. maximum focus position for high magnification objectives, int32, value 0x7FFFFFFF means no limitation (changed) 
      // 4. maximum focus position for 63x objective, int32, value 0x7FFFFFFF means no limitation (changed)

      // </summary>

      object response;
      if ( !this.SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdMaxFocusPositions, null, out response ) )
        return null;
      byte[] responseData = ( byte[] )response;
      int[] val = new int[ 4 ];
      for ( int i = 0; i < 4; i++ )
      {
        val[ i ] = MTBTool.ConvertCan29Long( responseData, i * 4 );
        if ( val[ i ] != int.MaxValue )
          val[ i ] = m_Focus.UseOffset( val[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
      }
      return val;
    }

    /// <summary>
    /// positions must hold at least four entries. int.MaxValue entries go out unchanged as "no
    /// limit", and the others are converted to hardware units by m_Focus.UseOffset. The array is
    /// the process-ID tag, so error messages can show it.
    /// </summary>
    private bool SetMaximumFocusPositionsCmd( int[] positions, MTBCmdSetModes mode, int timeout )
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 25:  write commands without parameters
      //  5. command set 7:  component - microscope, Nosepiece=CanID 0, Lightchanger=CanID 1
      //  6. command subset 90:  Set Maximum Focus Positions

      // Query field:     
      // 1. maximum focus position for 4x objective, int32, value 0x7FFFFFFF set no limitation
      // 2. maximum focus position for low magnification objectives, int32, value 0x7FFFFFFF set no limitation
      // 3. maximum focus position for high magnification objectives, int32, value 0x7FFFFFFF set no limitation
      // 4. maximum focus position for 63x objective, int32, value 0x7FFFFFFF set no limitation

      // Response fields: 
      // 1. maximum focus position for 4x objective, int32 , value 0x7FFFFFFF means no limitation (changed)
      // 2. maximum focus position for low magnification objectives, int32 , value 0x7FFFFFFF means no limitation (changed)
      // 3. maximum focus position for high magnification objectives, int32 , value 0x7FFFFFFF means no limitation (changed)
      // 4. maximum focus position for 63x objective, int32 , value 0x7FFFFFFF means no limitation (changed)

      // </summary>

      if ( IsBusyState == BusyState.Changing )
        return false;

      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Changing );
      m_SettledEvent.Reset();
      short pID = ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.RequestID( ( timeout > 0 ? timeout : m_SyncTimeout ) + 100, OnSetMaximumFocusPositionsCompleted, m_ID, positions );
      byte[] data = MTBTool.ConvertCan29Data( positions[ 0 ] == int.MaxValue ? int.MaxValue : m_Focus.UseOffset( positions[ 0 ] ),
                                                                 positions[ 1 ] == int.MaxValue ? int.MaxValue : m_Focus.UseOffset( positions[ 1 ] ),
                                                                 positions[ 2 ] == int.MaxValue ? int.MaxValue : m_Focus.UseOffset( positions[ 2 ] ),
                                                                 positions[ 3 ] == int.MaxValue ? int.MaxValue : m_Focus.UseOffset( positions[ 3 ] ) );
      if ( !SendMessage( Cst_MsgTypeSet, Cst_MicAddress, Cst_CmdMaxFocusPositions, pID, data ) )
      {
        ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.ReleaseID( pID );
        m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
        return false;
      }

      if ( !DoSynchronous( mode, timeout ) )
        return false;
      return true;
    }
    /// <summary>
    /// Thread-pool adapter for the completion below.
    /// </summary>
    private void OnSetMaximumFocusPositionsCompleted( object dummy )
    {
      OnSetMaximumFocusPositionsCompleted();
    }
    /// <summary>
    /// Same completion rule as the other set commands. The new limits come in through
    /// AnalyseMessage, not here.
    /// </summary>
    private void OnSetMaximumFocusPositionsCompleted()
    {
      if ( ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.RequestedForClient( m_ID ) )
        return;
      m_Device.UpdateComponentIsBusy( m_ID, BusyState.Normal );
      m_SettledEvent.Set();
    }

    /// <summary>
    /// Fires only if at least one of the four values differs from the cache. Values are sent to
    /// handlers as doubles divided by 1000, with the sentinel shown as 1e10; for example, 2500
    /// becomes 2.5. Must run before the cache is replaced.
    /// </summary>
    private void OnMaximumFocusPositionsChanged( int[] maximumFocusPositions )
    {
      bool MTBFocusSCAccordChanged = false;
      for ( int i = 0; i < 4; i++ )
      {
        if ( maximumFocusPositions[ i ] != m_MaximumFocusPositions[ i ] )
        {
          MTBFocusSCAccordChanged = true;
          break;
        }
      }
      if ( !MTBFocusSCAccordChanged )
        return;

      double[] val = new double[ 4 ];
      for ( int i = 0; i < 4; i++ )
      {
        if ( maximumFocusPositions[ i ] == int.MaxValue )
          val[ i ] = 1e10;
        else
          val[ i ] = ( double )maximumFocusPositions[ i ] / 1000.0;
      }

      if ( null != MTBMaximumFocusPositionsChangedEvent )
      {
        Delegate[] invkList = MTBMaximumFocusPositionsChangedEvent.GetInvocationList();
        foreach ( Delegate handler in invkList )
        {
          try
          {
            AsyncHelper.FireAndForgetRaw( handler, val );
          }
          catch ( Exception ex )
          {
            MTBMaximumFocusPositionsChangedEvent -= ( handler as MTBLiveCellScannerMaximumFocusPositionsChangedHandler );
            AsyncHelper.TraceEventException( ex, MTBMaximumFocusPositionsChangedEvent );
          }
        }
      }
    }
    /// <summary>
    /// A null array from a failed read is ignored, so the previous cache stays. The array is stored
    /// as given.
    /// </summary>
    private void UpdateMaximumFocusPositions( int[] positions )
    {
      if ( positions == null )
        return;
      OnMaximumFocusPositionsChanged( positions );
      m_MaximumFocusPositions = positions;
    }

    #endregion EP14: scan field related functions

    #endregion
    /// <summary>
    /// Application firmware below 0.037 gets no query, and the method reports no switches.
    /// Otherwise switches 1 to 6 are each read separately, and a nonzero byte 1 sets bit (switch −
    /// 1). For example, switch 3 on and the rest off gives value 4. A failed read leaves its bit
    /// clear.
    /// </summary>
    protected MTBLiveCellScannerHardwareSwitches ReadHardwareSwitches()
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 84:  Hardware Switching State

      // Query field:     
      //  1. requested switch, uint, 0x01=servo, 0x02=piezo, 0x03=objective changer, 0x04=TL-Aperturestope, 0x05=RL-Aperturestop, 0x06=EpiTL-FilterWheel
      //
      // Response fields: 
      //  1. echo, requested switch, enum,  0x01=servo, 0x02=piezo, 0x03=objective changer, 0x04=TL-Aperturestope, 0x05=RL-Aperturestop, 0x06=EpiTL-FilterWheel
      //  2. switch, value, 0=off=unlocked, 1=on=locked
      // </summary>
      object response;

      MTBLiveCellScannerHardwareSwitches hwSwitches = 0;

      if ( m_Device.ApplicationVersion < 0.037f )
        return hwSwitches;

      for ( byte evBit = 0x01; evBit <= 0x06; evBit++ )
      {
        byte[] data = new byte[ 1 ] { evBit };
        if ( SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdHardwareSwitch, data, out response ) )
        {
          if ( ( ( byte[] )response )[ 1 ] != 0 )
            hwSwitches |= ( MTBLiveCellScannerHardwareSwitches )( 1 << ( evBit - 1 ) );
        }
      }
      return hwSwitches;
    }

    /// <summary>
    /// Fires only when the mask differs from m_HardwareSwitches. Handlers get the whole mask, not
    /// the single switch that changed.
    /// </summary>
    protected void OnMTBHardwareSwitchesChanged( MTBLiveCellScannerHardwareSwitches hwSwitches )
    {
      if ( hwSwitches == m_HardwareSwitches )
        return;

      if ( null != MTBLiveCellScannerHardwareSwitchesChangedEvent )
      {
        Delegate[] invkList = MTBLiveCellScannerHardwareSwitchesChangedEvent.GetInvocationList();
        foreach ( Delegate handler in invkList )
        {
          try
          {
            AsyncHelper.FireAndForgetRaw( handler, hwSwitches );
          }
          catch ( Exception ex )
          {
            MTBLiveCellScannerHardwareSwitchesChangedEvent -= ( handler as MTBLiveCellScannerHardwareSwitchesChangedHandler );
            AsyncHelper.TraceEventException( ex, MTBLiveCellScannerHardwareSwitchesChangedEvent );
          }
        }
      }
    }
    /// <summary>
    /// The event fires before the cache is overwritten, because the comparison needs the old mask.
    /// </summary>
    private void UpdateHardwareSwitches( MTBLiveCellScannerHardwareSwitches hwSwitches )
    {
      OnMTBHardwareSwitchesChanged( hwSwitches );
      m_HardwareSwitches = hwSwitches;
    }
    /// <summary>
    /// Shape and four entries per limit array, in hardware-independent units after offset
    /// conversion. int.MinValue for a lower limit and int.MaxValue for an upper limit mean "no
    /// limit". They are protected so derived classes can read them.
    /// </summary>
    private MTBSoftwareLimitShape m_StageSoftwareLimitMode;
    protected int[] m_LowerStageSoftwareLimitX;
    protected int[] m_LowerStageSoftwareLimitY;
    protected int[] m_UpperStageSoftwareLimitX;
    protected int[] m_UpperStageSoftwareLimitY;
    /// <summary>
    /// Outputs start at the sentinels, and the read is skipped for real hardware with application
    /// firmware below 1.015 (simulation always reads). Byte 0 is the shape. Four 16-byte blocks
    /// follow, with lower X at +1, upper X at +5, lower Y at +9 and upper Y at +13. For example,
    /// block 2 uses offsets 33, 37, 41 and 45. Only real limits are converted through each axis's
    /// UseOffset.
    /// </summary>
    private void ReadStageSoftwareLimits( out MTBSoftwareLimitShape mode, out int[] lowerSWLimitX, out int[] lowerSWLimitY, out int[] upperSWLimitX, out int[] upperSWLimitY )
    {
      // <summary>
      // Document:  M3S-1517:  Appendix E6 - Instrument Firmware Command Reference, Rev 11/2016, HW:2.X CPU_APP:1.X CPU_MOT:4.15, Manual BSM Removed
      //  1. command set 21:  reserved
      //  2. command set 22:  reserved
      //  3. command set 23:  reserved
      //  4. command set 24:  read commands without parameters
      //  5. command set 25:  reserved
      //  6. command set 7:  component - microscope, Nosepiece=axis CanID 0, Lightchanger=CanID 1
      //  7. command subset 93:  Stage Software Limits

      // Response fields: 
      //  1: limit shape, shape of limits, 0=rectangle
      //  2: lower limit X Axis: lower SW limit for the X axis, int32 lower limit, int32 X, 0x80000000 means no limitation
      //  3: lower limit Y Axis: lower SW limit for the Y axis, int32, int32, 0x80000000 means no limitation
      //  4: upper limit X Axis: upper SW limit for the X axis, int32, int32, 0x7FFFFFFF means no limitation
      //  5: upper limit Y Axis: upper SW limit for the Y axis, int32, int32, 0x7FFFFFFF means no limitation

      // </summary>

      mode = 0;
      lowerSWLimitX = new int[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
      lowerSWLimitY = new int[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
      upperSWLimitX = new int[] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
      upperSWLimitY = new int[] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
      if ( !m_Device.Simulated && m_Device.ApplicationVersion < 1.015f )
        return;
      object response;
      if ( !SendReadMessage( Cst_MsgTypeRead, Cst_MicAddress, Cst_CmdStageSoftwareLimits, null, out response ) )
        return;
      byte[] responseData = ( byte[] )response;
      mode = ( MTBSoftwareLimitShape )responseData[ 0 ];
      for ( int i = 0; i < 4; i++ )
      {
        lowerSWLimitX[ i ] = MTBTool.ConvertCan29Long( responseData, 1 + i * 16 );
        lowerSWLimitY[ i ] = MTBTool.ConvertCan29Long( responseData, 9 + i * 16 );
        upperSWLimitX[ i ] = MTBTool.ConvertCan29Long( responseData, 5 + i * 16 );
        upperSWLimitY[ i ] = MTBTool.ConvertCan29Long( responseData, 13 + i * 16 );
        if ( lowerSWLimitX[ i ] > int.MinValue )
          lowerSWLimitX[ i ] = m_Stage.XAxis.UseOffset( lowerSWLimitX[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
        if ( lowerSWLimitY[ i ] > int.MinValue )
          lowerSWLimitY[ i ] = m_Stage.YAxis.UseOffset( lowerSWLimitY[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );

        if ( upperSWLimitX[ i ] < int.MaxValue )
          upperSWLimitX[ i ] = m_Stage.XAxis.UseOffset( upperSWLimitX[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
        if ( upperSWLimitY[ i ] < int.MaxValue )
          upperSWLimitY[ i ] = m_Stage.YAxis.UseOffset( upperSWLimitY[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
      }
    }

    /// <summary>
    /// A change in shape, or in any element of the four arrays, counts as a change. Handlers get
    /// doubles divided by 1000, with lower sentinels as -1e10 and upper sentinels as 1e10; for
    /// example, 12345 becomes 12.345.
    /// </summary>
    protected void OnMTBStageSoftwareLimitsChanged( MTBSoftwareLimitShape mode, int[] lowerSWLimitX, int[] lowerSWLimitY, int[] upperSWLimitX, int[] upperSWLimitY )
    {
      bool MTBStageSLChanged = mode != m_StageSoftwareLimitMode;
      if ( !MTBStageSLChanged )
      {
        for ( int i = 0; i < 4; i++ )
        {
          if ( lowerSWLimitX[ i ] != m_LowerStageSoftwareLimitX[ i ] ||
               lowerSWLimitY[ i ] != m_LowerStageSoftwareLimitY[ i ] ||
               upperSWLimitX[ i ] != m_UpperStageSoftwareLimitX[ i ] ||
               upperSWLimitY[ i ] != m_UpperStageSoftwareLimitY[ i ] )
          {
            MTBStageSLChanged = true;
            break;
          }
        }
      }
      if ( !MTBStageSLChanged )
        return;

      double[] real_lowerSWLimitX = new double[ 4 ], real_lowerSWLimitY = new double[ 4 ], real_upperSWLimitX = new double[ 4 ], real_upperSWLimitY = new double[ 4 ];
      for ( int i = 0; i < 4; i++ )
      {
        if ( lowerSWLimitX[ i ] == int.MinValue )
          real_lowerSWLimitX[ i ] = -1e10;
        else
          real_lowerSWLimitX[ i ] = ( double )lowerSWLimitX[ i ] / 1000.0;
        if ( lowerSWLimitY[ i ] == int.MinValue )
          real_lowerSWLimitY[ i ] = -1e10;
        else
          real_lowerSWLimitY[ i ] = ( double )lowerSWLimitY[ i ] / 1000.0;

        if ( upperSWLimitX[ i ] == int.MaxValue )
          real_upperSWLimitX[ i ] = 1e10;
        else
          real_upperSWLimitX[ i ] = ( double )upperSWLimitX[ i ] / 1000.0;
        if ( upperSWLimitY[ i ] == int.MaxValue )
          real_upperSWLimitY[ i ] = 1e10;
        else
          real_upperSWLimitY[ i ] = ( double )upperSWLimitY[ i ] / 1000.0;
      }

      if ( null != MTBStageSoftwareLimitsChangedEvent )
      {
        Delegate[] invkList = MTBStageSoftwareLimitsChangedEvent.GetInvocationList();
        foreach ( Delegate handler in invkList )
        {
          try
          {
            AsyncHelper.FireAndForgetRaw( handler, mode,
                                                   real_lowerSWLimitX, real_lowerSWLimitY, real_upperSWLimitX, real_upperSWLimitY );
          }
          catch ( Exception ex )
          {
            MTBStageSoftwareLimitsChangedEvent -= ( handler as MTBLiveCellScannerStageSoftwareLimitsChangedHandler );
            AsyncHelper.TraceEventException( ex, MTBStageSoftwareLimitsChangedEvent );
          }
        }
      }
    }
    /// <summary>
    /// The event fires first so it can compare against the old values. The arrays are then stored
    /// as references, not copied.
    /// </summary>
    private void UpdateStageSoftwareLimits( MTBSoftwareLimitShape mode, int[] lowerSWLimitX, int[] lowerSWLimitY, int[] upperSWLimitX, int[] upperSWLimitY )
    {
      OnMTBStageSoftwareLimitsChanged( mode, lowerSWLimitX, lowerSWLimitY, upperSWLimitX, upperSWLimitY );
      m_StageSoftwareLimitMode = mode;
      m_LowerStageSoftwareLimitX = lowerSWLimitX;
      m_LowerStageSoftwareLimitY = lowerSWLimitY;
      m_UpperStageSoftwareLimitX = upperSWLimitX;
      m_UpperStageSoftwareLimitY = upperSWLimitY;

    }
    /// <summary>
    /// Passed to m_Stage.CalibrateCmd as the X callback. It subtracts offset from each real X limit
    /// and keeps the sentinels; for example, lower 5000 with offset 200 becomes 4800. The event,
    /// when raised, pairs the new X arrays with the current Y arrays. With raiseEvents false, the
    /// cache changes silently.
    /// </summary>
    public void UpdateStageXAxisRelatedValues( int offset, bool raiseEvents )
    {
      int[] newLowerStageSWLimitX = new int[ 4 ] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
      int[] newUpperStageSWLimitX = new int[ 4 ] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };

      for ( int i = 0; i < 4; i++ )
      {
        if ( m_LowerStageSoftwareLimitX[ i ] > int.MinValue )
          newLowerStageSWLimitX[ i ] = m_LowerStageSoftwareLimitX[ i ] - offset;
        if ( m_UpperStageSoftwareLimitX[ i ] < int.MaxValue )
          newUpperStageSWLimitX[ i ] = m_UpperStageSoftwareLimitX[ i ] - offset;
      }

      if ( raiseEvents )
        OnMTBStageSoftwareLimitsChanged( m_StageSoftwareLimitMode, newLowerStageSWLimitX, m_LowerStageSoftwareLimitY, newUpperStageSWLimitX, m_UpperStageSoftwareLimitY );
      m_LowerStageSoftwareLimitX = newLowerStageSWLimitX;
      m_UpperStageSoftwareLimitX = newUpperStageSWLimitX;
    }
    /// <summary>
    /// Y counterpart of the method above, with the same sentinel handling and event pairing.
    /// </summary>
    public void UpdateStageYAxisRelatedValues( int offset, bool raiseEvents )
    {
      int[] newLowerStageSWLimitY = new int[ 4 ] { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
      int[] newUpperStageSWLimitY = new int[ 4 ] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };

      for ( int i = 0; i < 4; i++ )
      {
        if ( m_LowerStageSoftwareLimitY[ i ] > int.MinValue )
          newLowerStageSWLimitY[ i ] = m_LowerStageSoftwareLimitY[ i ] - offset;
        if ( m_UpperStageSoftwareLimitY[ i ] < int.MaxValue )
          newUpperStageSWLimitY[ i ] = m_UpperStageSoftwareLimitY[ i ] - offset;
      }

      if ( raiseEvents )
        OnMTBStageSoftwareLimitsChanged( m_StageSoftwareLimitMode, m_LowerStageSoftwareLimitX, newLowerStageSWLimitY, m_UpperStageSoftwareLimitX, newUpperStageSWLimitY );
      m_LowerStageSoftwareLimitY = newLowerStageSWLimitY;
      m_UpperStageSoftwareLimitY = newUpperStageSWLimitY;
    }

    #endregion

    #endregion

    #region Part 2: Control functions

    /// <summary>
    /// Ignores DBNull and empty payloads, and handles only normal messages from this device's CAN
    /// node address with the answer or notification command number. Class 7 carries state answers
    /// and notifications that only refresh caches. Class 9 carries the results of this component's
    /// set commands, tied to a process ID.
    /// </summary>
    protected override void AnalyseMessage( CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message )
    {
      byte[] mesVals = null;
      if ( message != DBNull.Value )
        mesVals = ( byte[] )message;
      if ( mesVals == null || mesVals.Length == 0 )
        return;
      switch ( msgType )
      {
        case CZCom_MessageType.msgNormal:
          if ( sourceAddr == ( short )( ( MTBCtrlCanPortDevice )this.Device ).CanNodeAddress &&
                ( ( cmdNr == Cst_CmdNrAnswer ) || ( cmdNr == Cst_CmdNrNotification ) ) )
          {
            switch ( cmdClass )
            {
              case 7:// MTBCtrlCan29Device cmdClass, dies ist der der CAN Klasse 7, LCS Nosepiece ist 0, LCS Lightchanger ist 1
                // Descriptor answers start with a short address and a byte ID. A matching focus
                // calibration offset is read as an int at byte 4 and applied together with the
                // focus lower hardware-limit offset. For example, 1500 plus 200 calibrates the
                // focus at 1700.
                if ( cmdSubNr == Cst_CmdDescriptor )
                {
                  if ( cmdNr == Cst_CmdNrAnswer )
                  {
                    object[] descriptor = MTBTool.ConvertCan29Data( mesVals, new Type[] { typeof( short ), typeof( byte ) } );
                    short descriptorAddr = ( short )descriptor[ 0 ];
                    byte descriptorID = ( byte )descriptor[ 1 ];
                    if ( descriptorAddr == Cst_DescriptorAddrMic && descriptorID == Cst_DescriptorFocusCalibrationOffset )
                    {
                      m_FocusCalibrationOffset = MTBTool.ConvertCan29Long( mesVals, 4 );
                      int foffset = m_FocusCalibrationOffset + m_Focus.DeviceLowerHWLimitOffset;
                      m_Focus.CalibrateCmd( ( int? )foffset );
                    }
                  }
                }
                else if ( cmdSubNr == Cst_CmdLockingState )
                {
                  // wasLocked is captured before any Lock or Unlock call below can change state.
                  // Outside Lock or Unlock, state 0 unlocks, state 1 locks as MainCtrl, and state
                  // 2 reported for this server re-locks for the current locker. The event fires
                  // and IsLocked is set only when byte 0's zero/nonzero value differs from the
                  // earlier state.
                  bool wasLocked = this.IsLocked;
                  bool locked = mesVals[ 0 ] != 0;
                  if ( !m_LockingChanging )
                  {
                    switch ( mesVals[ 0 ] )
                    {
                      case 0:
                        if ( this.IsLocked )
                          Unlock( "MainCtrl" );
                        break;
                      case 1:
                        if ( !this.IsLocked )
                          Lock( "MainCtrl" );
                        break;
                      case 2:
                        if ( this.IsLocked && mesVals[ 1 ] == Cst_MTBServerClientID )
                          Lock( m_LockerClientID );
                        break;
                    }
                  }
                  if ( locked != wasLocked )
                  {
                    OnMTBLockingChanged( locked );
                    this.IsLocked = locked;
                  }
                }
                else if ( cmdSubNr == Cst_CmdStagePosition ) // 0x0050
                {
                  // Same layout as in ReadStagePosition: the calibration pair is used only when at
                  // least 9 bytes arrived.
                  MTBLiveCellScannerStagePosition sPosition = ( MTBLiveCellScannerStagePosition )mesVals[ 0 ];
                  int? xCalibrationPosition = ( mesVals.Length >= 9 ? MTBTool.ConvertCan29Long( mesVals, 1 ) : ( int? )null );
                  int? yCalibrationPosition = ( mesVals.Length >= 9 ? MTBTool.ConvertCan29Long( mesVals, 5 ) : ( int? )null );

                  UpdateStagePosition( sPosition, xCalibrationPosition, yCalibrationPosition );
                }
                else if ( cmdSubNr == Cst_CmdHardwareSwitch ) // 0x0054
                {
                  // Byte 0 is the switch number (1 to 6) and byte 1 its state. The matching bit of
                  // the cached mask is set or cleared, and other numbers are ignored. For example,
                  // switch 5 pressed with cache 1 gives 1 | 16 = 17.
                  if ( mesVals[ 0 ] > 0 && mesVals[ 0 ] <= 6 ) // 6 defined switches
                  {
                    MTBLiveCellScannerHardwareSwitches hwSwitches = 0;
                    if ( mesVals[ 1 ] != 0 ) // pressed
                      hwSwitches = ( MTBLiveCellScannerHardwareSwitches )( m_HardwareSwitches | ( MTBLiveCellScannerHardwareSwitches )( 1 << ( mesVals[ 0 ] - 1 ) ) );
                    else // unpressed
                      hwSwitches = ( MTBLiveCellScannerHardwareSwitches )( m_HardwareSwitches & ( MTBLiveCellScannerHardwareSwitches )~( 1 << ( mesVals[ 0 ] - 1 ) ) );
                    UpdateHardwareSwitches( hwSwitches );
                  }
                }
                else if ( cmdSubNr == Cst_CmdSystemWorkingState ) // 0x0057
                {
                  // The event fires on every notification, even when the state is unchanged.
                  MTBLiveCellScannerSystemWorkingState state = ( MTBLiveCellScannerSystemWorkingState )mesVals[ 0 ];

                  OnMTBSystemWorkingStateChanged( state );
                  m_SystemWorkingState = state;
                }
                else if ( cmdSubNr == Cst_CmdFocusPosition ) // 0x0058
                {
                  UpdateFocusPosition( ( MTBLiveCellScannerFocusPosition )mesVals[ 0 ] );
                }
                else if ( cmdSubNr == Cst_CmdMaxFocusPositions ) // 0x005A
                {
                  // Same layout and sentinel handling as ReadMaximumFocusPositions.
                  int[] val = new int[ 4 ];
                  for ( int i = 0; i < 4; i++ )
                  {
                    val[ i ] = MTBTool.ConvertCan29Long( mesVals, i * 4 );
                    if ( val[ i ] != int.MaxValue )
                      val[ i ] = m_Focus.UseOffset( val[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
                  }
                  UpdateMaximumFocusPositions( val );
                }
                else if ( cmdSubNr == Cst_CmdStageSoftwareLimits ) // 0x005D
                {
                  // Same layout and sentinel handling as ReadStageSoftwareLimits.
                  MTBSoftwareLimitShape modeVal = ( MTBSoftwareLimitShape )mesVals[ 0 ];
                  int[] lowerSWLimitX = new int[ 4 ], lowerSWLimitY = new int[ 4 ], upperSWLimitX = new int[ 4 ], upperSWLimitY = new int[ 4 ];
                  for ( int i = 0; i < 4; i++ )
                  {
                    lowerSWLimitX[ i ] = MTBTool.ConvertCan29Long( mesVals, 1 + i * 16 );
                    lowerSWLimitY[ i ] = MTBTool.ConvertCan29Long( mesVals, 9 + i * 16 );
                    upperSWLimitX[ i ] = MTBTool.ConvertCan29Long( mesVals, 5 + i * 16 );
                    upperSWLimitY[ i ] = MTBTool.ConvertCan29Long( mesVals, 13 + i * 16 );
                    if ( lowerSWLimitX[ i ] != int.MinValue )
                      lowerSWLimitX[ i ] = m_Stage.XAxis.UseOffset( lowerSWLimitX[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
                    if ( lowerSWLimitY[ i ] != int.MinValue )
                      lowerSWLimitY[ i ] = m_Stage.YAxis.UseOffset( lowerSWLimitY[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );

                    if ( upperSWLimitX[ i ] != int.MaxValue )
                      upperSWLimitX[ i ] = m_Stage.XAxis.UseOffset( upperSWLimitX[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
                    if ( upperSWLimitY[ i ] != int.MaxValue )
                      upperSWLimitY[ i ] = m_Stage.YAxis.UseOffset( upperSWLimitY[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
                  }

                  UpdateStageSoftwareLimits( modeVal, lowerSWLimitX, lowerSWLimitY, upperSWLimitX, upperSWLimitY );
                }
                break;
              // Result of a set command. The error byte sits at index 10 for the stage, index 2
              // for focus, and index 17 for maximum focus when exactly 18 bytes arrive. An error
              // is reported with the process ID's tag. The ID is always released, and the cache is
              // updated only on success. The completion callback is then queued on the thread
              // pool, so the busy state is cleared outside this handler.
              case 9:// LCS Virtual
                switch ( cmdSubNr )
                {
                  case Cst_CmdStagePosition:
                    bool error = mesVals.Length >= 11 && mesVals[ 10 ] != 0x00;
                    if ( error )
                      OnCan29Error( mesVals[ 10 ], ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.GetTag( PID ) );
                    ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.ReleaseID( PID );
                    if ( !error )
                    {
                      int? xCalibrationPosition = mesVals.Length >= 9 ? MTBTool.ConvertCan29Long( mesVals, 1 ) : ( int? )null;
                      int? yCalibrationPosition = mesVals.Length >= 9 ? MTBTool.ConvertCan29Long( mesVals, 5 ) : ( int? )null;
                      UpdateStagePosition( ( MTBLiveCellScannerStagePosition )mesVals[ 0 ], xCalibrationPosition, yCalibrationPosition );
                    }
                    ThreadPool.QueueUserWorkItem( OnSetStagePositionCompleted );
                    break;
                  case Cst_CmdFocusPosition:
                    error = mesVals.Length >= 3 && mesVals[ 2 ] != 0x00;
                    if ( error )
                      OnCan29Error( mesVals[ 2 ], ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.GetTag( PID ) );
                    ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.ReleaseID( PID );
                    if ( !error )
                      UpdateFocusPosition( ( MTBLiveCellScannerFocusPosition )mesVals[ 0 ] );

                    ThreadPool.QueueUserWorkItem( OnSetFocusPositionCompleted );
                    break;
                  case Cst_CmdMaxFocusPositions:
                    error = mesVals.Length == 18 && mesVals[ 17 ] != 0x00;
                    if ( error )
                      OnCan29Error( mesVals[ 17 ], ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.GetTag( PID ) );
                    ( m_Device as MTBCtrlCanPortDevice ).CanProcIDs.ReleaseID( PID );
                    if ( !error )
                    {
                      int[] val = new int[ 4 ];
                      for ( int i = 0; i < 4; i++ )
                      {
                        val[ i ] = MTBTool.ConvertCan29Long( mesVals, i * 4 );
                        if ( val[ i ] != int.MaxValue )
                          val[ i ] = m_Focus.UseOffset( val[ i ], MTBCtrlContinual.UseOffsetReturn.FromHardware );
                      }
                      UpdateMaximumFocusPositions( val );
                    }
                    ThreadPool.QueueUserWorkItem( OnSetMaximumFocusPositionsCompleted );
                    break;
                }
                break;
            }
          }
          break;
      }
    }
    #endregion

    #region XML

    /// <summary>
    /// Returns at once for a null node. After the base class reads its settings, it sets up
    /// simulation for this CanID. Any failure there is rethrown as a config-file MTBException that
    /// names this component.
    /// </summary>
    public override void InitFromXML( XmlNode node, MTBCtrlIdent toCompare )
    {
      if ( node == null )
        return;
      if ( log.IsDebugEnabled )
        log.Debug( "InitFromXML" );
      base.InitFromXML( node, toCompare );
      MTBCtrlLiveCellScannerCastor curCtrl = ( MTBCtrlLiveCellScannerCastor )toCompare;
      try
      {
        //  Simulation
        base.InitSimulationComponent( node, m_Device.SimulationDevice, CanID.ToString(), ( int )m_Motorization );
      }
      catch ( Exception ex )
      {
        throw new MTBException( MTBResource.Instance.GetResString( "errConfigFile" ),
                        MTBExceptionCode.ConfigFileError,
                        ex, "LiveCellScannerCastor \"" + this.Name + "\"" );
      }
    }
    #endregion XML

    #region MTBCtrlBase

    /// <summary>
    /// Resolves the sibling components by configuration name. The direct casts give null when a
    /// name is not configured and throw InvalidCastException when it resolves to another type.
    /// </summary>
    public override void Init()
    {
      base.Init();
      m_MicroscopeManager = ( MTBCtrlMicroscopeManagerCastor )base.Device.Root.GetComponentFullConfig( "MTBMicroscopeManager" );
      m_Stage = ( MTBCtrlStageCastor )base.Device.Root.GetComponentFullConfig( "MTBStage" );
      m_Focus = ( MTBCtrlFocusCastor )base.Device.Root.GetComponentFullConfig( "MTBFocus" );
      m_TrayChanger = ( MTBCtrlTrayChangerCastor )base.Device.Root.GetComponentFullConfig( "MTBTrayChanger" );
      m_Nosepiece = ( MTBCtrlObjectiveChangerCastor )base.Device.Root.GetComponentFullConfig( "MTBObjectiveChanger" );
      m_DefiniteFocus = ( MTBCtrlFocusStabilizerLiveCellScanner )base.Device.Root.GetComponentFullConfig( "MTBFocusStabilizerLiveCellScanner" );
      m_ApertureChanger = ( MTBCtrlApertureChangerCastor )base.Device.Root.GetComponentFullConfig( "MTBRLApertureStopChanger" );
      m_TLAperture = ( MTBCtrlTLApertureStopCastor )base.Device.Root.GetComponentFullConfig( "MTBTLApertureStop" );
    }
    /// <summary>
    /// Reads the lock state first. Application firmware above 0.012 then reads the focus
    /// calibration offset from its descriptor; it is only stored here and applied in
    /// FinishInitialization.
    /// </summary>
    public override bool InitFromHardware()
    {
      if ( !base.InitFromHardware() )
        return false;
      ReadLockingState();
      if ( m_Device.ApplicationVersion > 0.012f )
        m_FocusCalibrationOffset = ( int )( m_Device as MTBCtrlCan29Device ).ReadDescriptorCmd( true, ( ushort )Cst_DescriptorAddrMic, ( ushort )Cst_DescriptorFocusCalibrationOffset, typeof( int ) );
      return true;
    }

    /// <summary>
    /// Starts monitoring under the "MTBServer" client. It applies the stored focus offset if one
    /// was read, then reads the stage position so the stage gets calibrated.
    /// </summary>
    public override bool FinishInitialization()
    {
      if ( !base.FinishInitialization() )
        return false;
      m_Device.Root.StartMonitoring( "MTBServer" );
      if ( m_FocusCalibrationOffset != int.MinValue )
      {
        int foffset = m_FocusCalibrationOffset + m_Focus.DeviceLowerHWLimitOffset;
        m_Focus.CalibrateCmd( ( int? )foffset );
      }

      int? xCalibrationPosition, yCalibrationPosition;
      MTBLiveCellScannerStagePosition sPosition = ReadStagePosition( out xCalibrationPosition, out yCalibrationPosition );
      UpdateStagePosition( sPosition, xCalibrationPosition, yCalibrationPosition );
      return true;
    }

    /// <summary>
    /// Monitoring is stopped only on explicit disposal. Errors are swallowed so that base.Dispose
    /// always runs.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      try
      {
        if ( log.IsDebugEnabled )
          log.Debug( "Dispose" );
        if ( disposing )
          m_Device.Root.StopMonitoring( "MTBServer" );
      }
      catch { }
      finally
      {
        base.Dispose( disposing );
      }
    }
    #endregion MTBCtrlBase

    #region MTBCtrlMonitor Override

    /// <summary>
    /// Clients other than MainCtrl also start the microscope manager's monitoring if it is not
    /// running. Every cached state is then read fresh. Change events fire where values differ, and
    /// the working-state event fires unconditionally.
    /// </summary>
    public override bool StartMonitoring( string clientID )
    {
      if ( !base.StartMonitoring( clientID ) )
        return false;

      if ( clientID != "MainCtrl" && !m_MicroscopeManager.IsMonitoring )
        m_MicroscopeManager.StartMonitoring( clientID );

      int? xCalibrationPosition, yCalibrationPosition;
      MTBLiveCellScannerStagePosition sPosition = ReadStagePosition( out xCalibrationPosition, out yCalibrationPosition );
      UpdateStagePosition( sPosition, xCalibrationPosition, yCalibrationPosition );

      UpdateFocusPosition( ReadFocusPosition() );
      MTBLiveCellScannerSystemWorkingState workingState = ReadSystemWorkingState();
      OnMTBSystemWorkingStateChanged( workingState );
      m_SystemWorkingState = workingState;

      UpdateMaximumFocusPositions( ReadMaximumFocusPositions() );

      UpdateHardwareSwitches( ReadHardwareSwitches() );

      MTBSoftwareLimitShape mode;
      int[] lowerSWLimitX, lowerSWLimitY, upperSWLimitX, upperSWLimitY;
      ReadStageSoftwareLimits( out mode, out lowerSWLimitX, out lowerSWLimitY, out upperSWLimitX, out upperSWLimitY );

      UpdateStageSoftwareLimits( mode, lowerSWLimitX, lowerSWLimitY, upperSWLimitX, upperSWLimitY );

      return true;
    }


    /// <summary>
    /// Mirrors StartMonitoring for the microscope manager. Cached states are left as they are.
    /// </summary>
    public override bool StopMonitoring( string clientID )
    {
      if ( !base.StopMonitoring( clientID ) )
        return false;
      if ( clientID != "MainCtrl" && m_MicroscopeManager.IsMonitoring )
        m_MicroscopeManager.StopMonitoring( clientID );

      return true;
    }
    #endregion MTBCtrlMonitor Override

    #region MTBCtrlMonitor Override: Locking

    /// <summary>
    /// When already locked, MainCtrl and MTBServer succeed at once, and a client holding another's
    /// lock gets an exception. An unknown client other than MainCtrl also throws. Only non-MainCtrl
    /// clients of an accessible component send lock value 1 to the hardware, and the answer is
    /// ignored. Finally LockerClientID is recorded.
    /// </summary>
    public override bool Lock( string clientID )
    {
      if ( log.IsDebugEnabled )
        log.Debug( "Lock ID " + clientID );
      bool fromMainCtrl = clientID == "MainCtrl";

      if ( this.IsLocked )
      {
        if ( fromMainCtrl || clientID == "MTBServer" )
          return true;
        else if ( this.IsLockedForOtherClient( clientID ) )
          throw new MTBException( MTBResource.Instance.GetResString( "errAlreadyLocked" ), //"Microscope already locked!" ,
                      MTBExceptionCode.DeviceAlreadyLocked );
      }
      if ( !fromMainCtrl && !this.MTBClientMgr.Contains( clientID ) )
        throw new MTBException( MTBResource.Instance.GetResString( "errClientNotAvailable" ), //"Client not available!" ,
                    MTBExceptionCode.ClientNotAvailable,
                    clientID );
      m_LockingChanging = true;

      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) != 0 && !fromMainCtrl )
      {
        byte[] dataIn = new byte[ 1 ] { 1 };
        object responseData;
        this.SendReadMessage( Cst_MsgTypeSet, Cst_MicAddress, Cst_CmdLockingState, dataIn, out responseData );
      }

      this.LockerClientID = clientID;
      m_LockingChanging = false;
      return true;
    }

    /// <summary>
    /// Returns false for a non-MainCtrl client that does not hold the lock. Only non-MainCtrl
    /// clients send lock value 0 to the hardware, and the locker is then cleared.
    /// </summary>
    public override bool Unlock( string clientID )
    {
      if ( log.IsDebugEnabled )
        log.Debug( "Unlock ID " + clientID );
      bool fromMainCtrl = clientID == "MainCtrl";

      if ( !fromMainCtrl && !this.IsLockedForClient( clientID ) )
        return false;
      m_LockingChanging = true;
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) != 0 && !fromMainCtrl )
      {
        byte[] dataIn = new byte[ 1 ] { 0 };
        object responseData;
        this.SendReadMessage( Cst_MsgTypeSet, Cst_MicAddress, Cst_CmdLockingState, dataIn, out responseData );
      }

      this.LockerClientID = string.Empty;
      m_LockingChanging = false;
      return true;
    }
    #endregion

    #region IMTBLiveCellScanner Members

    #region EP12: Stage Functions Members

    /// <summary>
    /// Throws unless the component is controllable or available. Without monitoring, it reads the
    /// hardware and may fire the change event before returning the cache.
    /// </summary>
    public MTBLiveCellScannerStagePosition StagePosition
    {
      get
      {
        if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
          throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                          MTBExceptionCode.DeviceIsNotControllable );
        if ( !IsMonitoring )
        {
          int? xCalibrationPosition, yCalibrationPosition;
          MTBLiveCellScannerStagePosition sPosition = ReadStagePosition( out xCalibrationPosition, out yCalibrationPosition );
          UpdateStagePosition( sPosition, xCalibrationPosition, yCalibrationPosition );
        }
        return m_StagePosition;
      }
    }

    /// <summary>
    /// Moves to a reference position without coordinates. The timeout is passed through, so 0 or
    /// less uses m_SyncTimeout.
    /// </summary>
    public virtual bool SetStagePosition( MTBLiveCellScannerStagePosition position, MTBCmdSetModes mode, int timeout )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );
      return SetStagePositionCmd( position, null, null, mode, timeout, true );
    }

    /// <summary>
    /// Same as above with timeout -1, which selects m_SyncTimeout.
    /// </summary>
    public virtual bool SetStagePosition( MTBLiveCellScannerStagePosition position, MTBCmdSetModes mode )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );
      return SetStagePositionCmd( position, null, null, mode, -1, true );
    }

    /// <summary>
    /// Converts each coordinate to hardware units through the named unit's position scale before
    /// sending.
    /// </summary>
    public virtual bool SetStagePosition( MTBLiveCellScannerStagePosition position, double xPosition, double yPosition, string unit, MTBCmdSetModes mode, int timeout )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );

      int xpos = m_Stage.XAxis.PositionScales[ unit ].GetADValue( xPosition );
      int ypos = m_Stage.YAxis.PositionScales[ unit ].GetADValue( yPosition );
      return SetStagePositionCmd( position, xpos, ypos, mode, timeout, true );
    }

    /// <summary>
    /// Coordinate overload with timeout -1, which selects m_SyncTimeout.
    /// </summary>
    public virtual bool SetStagePosition( MTBLiveCellScannerStagePosition position, double xPosition, double yPosition, string unit, MTBCmdSetModes mode )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );

      int xpos = m_Stage.XAxis.PositionScales[ unit ].GetADValue( xPosition );
      int ypos = m_Stage.YAxis.PositionScales[ unit ].GetADValue( yPosition );
      return SetStagePositionCmd( position, xpos, ypos, mode, -1, true );
    }

    #endregion

    #region EP13: system Functions Members

    public event MTBLiveCellScannerSystemWorkingStateChangedHandler MTBSystemWorkingStateChangedEvent;

    /// <summary>
    /// Returns whether the message was sent. The new state arrives later through a notification.
    /// </summary>
    public bool SetSystemWorkingState( MTBLiveCellScannerSystemWorkingState workingState )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );
      return SetSystemWorkingStateCmd( workingState );
    }

    /// <summary>
    /// Without monitoring, it reads the hardware and fires the working-state event on every access.
    /// </summary>
    public MTBLiveCellScannerSystemWorkingState SystemWorkingState
    {
      get
      {
        if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
          throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                          MTBExceptionCode.DeviceIsNotControllable );
        if ( !IsMonitoring )
        {
          MTBLiveCellScannerSystemWorkingState workingState = ReadSystemWorkingState();
          this.OnMTBSystemWorkingStateChanged( workingState );
          m_SystemWorkingState = workingState;
        }
        return m_SystemWorkingState;
      }
    }

    #endregion

    #region EP14: safety Functions Members

    #region focus/nosepiece related functions

    public event MTBLiveCellScannerFocusPositionChangedHandler MTBFocusPositionChangedEvent;

    /// <summary>
    /// Without monitoring, it reads the hardware, which fires the event only when the value
    /// differs.
    /// </summary>
    public MTBLiveCellScannerFocusPosition FocusPosition
    {
      get
      {
        if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
          throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                          MTBExceptionCode.DeviceIsNotControllable );
        if ( !IsMonitoring )
          UpdateFocusPosition( ReadFocusPosition() );
        return m_FocusPosition;
      }
    }

    /// <summary>
    /// Requests a focus position without an explicit value.
    /// </summary>
    public bool SetFocusPosition( MTBLiveCellScannerFocusPosition position, MTBCmdSetModes mode, int timeout )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );
      return SetFocusPositionCmd( position, null, mode, timeout );
    }

    /// <summary>
    /// Same as above with timeout -1, which selects m_SyncTimeout.
    /// </summary>
    public bool SetFocusPosition( MTBLiveCellScannerFocusPosition position, MTBCmdSetModes mode )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );
      return SetFocusPositionCmd( position, null, mode, -1 );
    }

    #region EP14: Scan field related functions

    public event MTBLiveCellScannerMaximumFocusPositionsChangedHandler MTBMaximumFocusPositionsChangedEvent;

    /// <summary>
    /// Without monitoring, it reads the hardware first; if that read fails, the old cache is
    /// returned. Values are divided by 1000 and the sentinel becomes 1e10; for example, 2500
    /// becomes 2.5.
    /// </summary>
    public double[] GetMaximumFocusPositions()
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );

      if ( !IsMonitoring )
        UpdateMaximumFocusPositions( ReadMaximumFocusPositions() );

      double[] val = new double[ 4 ];
      for ( int i = 0; i < 4; i++ )
      {
        if ( m_MaximumFocusPositions[ i ] == int.MaxValue )
          val[ i ] = 1e10;
        else
          val[ i ] = ( double )m_MaximumFocusPositions[ i ] / 1000.0;
      }
      return val;
    }

    /// <summary>
    /// Inverse of GetMaximumFocusPositions, and it needs at least four entries. Exactly 1e10
    /// becomes int.MaxValue, and any other value is multiplied by 1000 and rounded. For example,
    /// 1.2344 becomes 1234.
    /// </summary>
    public bool SetMaximumFocusPositions( double[] maximumFocusPositions, MTBCmdSetModes mode, int timeout )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );

      int[] val = new int[ 4 ];
      for ( int i = 0; i < 4; i++ )
      {
        if ( maximumFocusPositions[ i ] == 1e10 )
          val[ i ] = int.MaxValue;
        else
          val[ i ] = ( int )System.Math.Round( maximumFocusPositions[ i ] * 1000.0 );
      }

      return SetMaximumFocusPositionsCmd( val, mode, timeout );
    }

    /// <summary>
    /// Uses timeout -1, which selects m_SyncTimeout.
    /// </summary>
    public bool SetMaximumFocusPositions( double[] maximumFocusPositions, MTBCmdSetModes mode )
    {
      return SetMaximumFocusPositions( maximumFocusPositions, mode, -1 );
    }
    #endregion
    #endregion

    /// <summary>
    /// Without monitoring, it queries all six switches and fires the event if the mask changed.
    /// </summary>
    public MTBLiveCellScannerHardwareSwitches ActiveHardwareSwitches
    {
      get
      {
        if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
          throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                          MTBExceptionCode.DeviceIsNotControllable );
        if ( !IsMonitoring )
        {
          MTBLiveCellScannerHardwareSwitches hwSwitches = ReadHardwareSwitches();
          this.UpdateHardwareSwitches( hwSwitches );
        }
        return m_HardwareSwitches;
      }
    }

    public event MTBLiveCellScannerHardwareSwitchesChangedHandler MTBLiveCellScannerHardwareSwitchesChangedEvent;

    /// <summary>
    /// Without monitoring, it reads fresh limits first. Each call returns new double arrays,
    /// divided by 1000, with -1e10 or 1e10 for "no limit", so callers cannot alter the cache.
    /// </summary>
    public void GetStageSoftwareLimits( out MTBSoftwareLimitShape mode, out double[] lowerSWLimitX, out double[] lowerSWLimitY, out double[] upperSWLimitX, out double[] upperSWLimitY )
    {
      if ( ( Accessibility & ( MTBComponentAccessibility.Controllable | MTBComponentAccessibility.Available ) ) == 0 )
        throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ), //"Not controllable!" ,
                        MTBExceptionCode.DeviceIsNotControllable );

      if ( !IsMonitoring )
      {
        MTBSoftwareLimitShape modeVal;
        int[] lowerSWLimitXVal, lowerSWLimitYVal, upperSWLimitXVal, upperSWLimitYVal;
        ReadStageSoftwareLimits( out modeVal, out lowerSWLimitXVal, out lowerSWLimitYVal, out upperSWLimitXVal, out upperSWLimitYVal );
        UpdateStageSoftwareLimits( modeVal, lowerSWLimitXVal, lowerSWLimitYVal, upperSWLimitXVal, upperSWLimitYVal );
      }

      lowerSWLimitX = new double[ 4 ];
      lowerSWLimitY = new double[ 4 ];
      upperSWLimitX = new double[ 4 ];
      upperSWLimitY = new double[ 4 ];
      mode = m_StageSoftwareLimitMode;
      for ( int i = 0; i < 4; i++ )
      {
        if ( m_LowerStageSoftwareLimitX[ i ] == int.MinValue )
        {
          lowerSWLimitX[ i ] = -1e10;
        }
        else
        {
          lowerSWLimitX[ i ] = ( double )m_LowerStageSoftwareLimitX[ i ] / 1000.0;
        }
        if ( m_LowerStageSoftwareLimitY[ i ] == int.MinValue )
        {
          lowerSWLimitY[ i ] = -1e10;
        }
        else
        {
          lowerSWLimitY[ i ] = ( double )m_LowerStageSoftwareLimitY[ i ] / 1000.0;
        }
        if ( m_UpperStageSoftwareLimitX[ i ] == int.MaxValue )
        {
          upperSWLimitX[ i ] = 1e10;
        }
        else
        {
          upperSWLimitX[ i ] = ( double )m_UpperStageSoftwareLimitX[ i ] / 1000.0;
        }
        if ( m_UpperStageSoftwareLimitY[ i ] == int.MaxValue )
        {
          upperSWLimitY[ i ] = 1e10;
        }
        else
        {
          upperSWLimitY[ i ] = ( double )m_UpperStageSoftwareLimitY[ i ] / 1000.0;
        }
      }
    }

    /// <summary>
    /// Raised by OnMTBStageSoftwareLimitsChanged with limits already converted to doubles.
    /// </summary>
    public event MTBLiveCellScannerStageSoftwareLimitsChangedHandler MTBStageSoftwareLimitsChangedEvent;
    #endregion

    #endregion IMTBLiveCellScanner Members
  }
}
