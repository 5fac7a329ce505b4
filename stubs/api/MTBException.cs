// Stand-in for the host API: the exception type, its error codes and the config-file helper.
using System;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Error codes carried by MTBException and reported through OnMTBError.
    /// </summary>
    public enum MTBExceptionCode
    {
        Ok = 0,
        DeviceIsNotControllable,
        DeviceIsLocked,
        CorruptedLockingID,
        DeviceAlreadyLocked,
        ClientNotAvailable,
        MTB_Err_InitFromHW,
        ConfigFileError,
        Can29Failed,
        PositionNotAllowed,
        PositionNotReached,
        DeviceIsNotInAdequateState,
        DeviceIsNotInitialized,
        DeviceIllegalAction,
        DeviceNotAdjusted,
        DescriptorFileNotExists,
        FocusStabilizerPositionInit,
        FocusStabilizerFocusLocked,
        FocusStabilizerFocusLocking,
        FocusStabilizerFocusOnLimit,
        FocusStabilizerCamera,
        FocusStabilizerMaximum,
        FocusStabilizerAutoexposureFailed,
        FocusStabilizerMicroscope,
        FocusStabilizerCameraAlignement,
        FocusStabilizerGridOutOfRange,
        FocusStabilizerNosepiecePosition,
        FocusStabilizerObjective,
        FocusStabilizerMaximumStabilizingCycles,
        FocusStabilizerDescriptorEntryNotExists,
        FocusStabilizerDescriptorNotExists,
        FocusStabilizerOscillation,
        FocusStabilizerCameraChangerPosition,
        FocusStabilizerOptovarChangerPosition,
        FocusStabilizerTransactionTimeout,
        FocusStabilizerWrongMsgLength,
        FocusStabilizerVerifyPosOutOfRange,
        FocusStabilizerUnknownError
    }

    /// <summary>
    /// The exception the drivers throw: a message and an error code.
    /// </summary>
    public class MTBException : Exception
    {
        public MTBException(string message, MTBExceptionCode code)
            : base(message)
        {
            Code = code;
        }

        public MTBException(string message, MTBExceptionCode code, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        /// <summary>
        /// source names where the error happened; it is added to the message.
        /// </summary>
        public MTBException(string message, MTBExceptionCode code, Exception innerException, string source)
            : base(message + " (" + source + ")", innerException)
        {
            Code = code;
        }

        /// <summary>
        /// args are details (such as a client id); they are added to the message.
        /// </summary>
        public MTBException(string message, MTBExceptionCode code, params object[] args)
            : base(args == null || args.Length == 0 ? message : message + " (" + string.Join(", ", args) + ")")
        {
            Code = code;
        }

        public MTBExceptionCode Code { get; private set; }
    }

    /// <summary>
    /// Makes the exception for a configuration (file) that cannot be read.
    /// </summary>
    public static class MTBExceptionConfigFile
    {
        public static MTBException CreateException(string source, Exception innerException)
        {
            return new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileError, innerException, source);
        }
    }
}
