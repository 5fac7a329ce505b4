// Stand-in for the CAN-bus server's message type (CZCANSRVLib): the stand sends one type only.
namespace CZCANSRVLib
{
    public enum CZCom_MessageType
    {
        msgNormal
    }
}
