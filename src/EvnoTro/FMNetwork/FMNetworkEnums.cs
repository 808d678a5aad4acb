/*
 * Enums for the networking layer: stream direction, send targets, protocol, packet kinds, UDP
 * listener and transfer modes, TCP roles, network role, transform sync scope, control signals and
 * acknowledgement states.
 */
namespace EvnoTro.FMNetwork
{
    public enum FMDataStreamType
    {
        Receiver,
        Sender,
    }
    
    public enum FMSendType
    {
        All,
        Server,
        Others,
        TargetIP,
    }

    public enum FMProtocol
    {
        UDP,
        TCP,
    }

    /// <summary>
    /// Packet type values are explicit and jump from 2 to 11, so a new type has to avoid the
    /// numbers already taken.
    /// </summary>
    public enum FMPacketDataType
    {
        rawByte =0,
        stringData =1,
        networkTransform = 2,
        networkFunction=11,
    }

    public enum FMUDPListenerType
    {
        Synchronous,
        Asynchronous
    }

    public enum FMUDPTransferType
    {
        Unicast,
        MultipleUnicast,
        Multicast,
        Broadcast,
    }

    public enum FMTCPSocketType
    {
        TCPServer,
        TCPClient,
    }
    
    public enum FMNetworkType
    {
        Server,
        Client,
        DataStream,
    }
    
    /// <summary>
    /// These are single choices, not bit flags. All is 255, and PositionOnly | RotationOnly gives
    /// 3, which is ScaleOnly, so combining members does not mean what their names suggest.
    /// </summary>
    public enum FMNetworkTransformSyncType
    {
        None = 0,
        All = 255, //所有事件都傳遞並更新
        PositionOnly = 1, //只有更新座標資訊
        RotationOnly = 2, //只有更新角度資訊
        ScaleOnly = 3, //只有更新放大縮小資訊
        PositionAndRotation = 4, //只傳遞更新座標和角度
        PositionAndScale = 5, //只傳遞更新座標和縮放大小
        RotationAndScale = 6 //只傳遞更新角度和縮放大小
    }
    
    public enum FMNetworkSignal
    {
        none = 0,
        close = 94,
        handshake = 93,
        serverDown = 95,
    }

    public enum FMAckSignal
    {
        none,
        ackRespone,
        ackReceived,
    }
}
