namespace EvnoTro.FMWebSocket
{
    /// <summary>
    /// The values match System.Security.Authentication.SslProtocols bit flags, so they can be cast
    /// straight across.
    /// </summary>
    public enum FMSslProtocols
    {
        //
        // 摘要:
        //     Specifies that no security protocol is to be used for authentication. If this
        //     value is specified, the native HTTP.sys security provider (SCHANNEL) will select
        //     the protocol to use.
        None = 0,
        //
        // 摘要:
        //     Specifies the SSL 2.0 protocol. SSL 2.0 has been superseded by the TLS protocol
        //     and is provided for backward compatibility only.
        Ssl2 = 12,
        //
        // 摘要:
        //     Specifies the SSL 3.0 protocol. SSL 3.0 has been superseded by the TLS protocol
        //     and is provided for backward compatibility only.
        Ssl3 = 48,
        //
        // 摘要:
        //     Specifies the TLS 1.0 security protocol. The TLS 1.0 protocol is defined in
        //     IETF RFC 2246.
        Tls = 192,
        //
        // 摘要:
        //     Specifies the TLS 1.1 security protocol. The TLS 1.1 protocol is defined in
        //     IETF RFC 4346.
        Tls11 = 768,
        //
        // 摘要:
        //     Specifies the TLS 1.2 security protocol. The TLS 1.2 protocol is defined in
        //     IETF RFC 5246.
        Tls12 = 3072,
        //
        // 摘要:
        //     Specifies SSL 3.0 and TLS 1.0.
        Default = Ssl3 | Tls
    }

    /// <summary>
    /// The order follows the connection stages: socket open, then login.
    /// </summary>
    public enum FMWebSocketConnectionStatus
    {
        Disconnected,
        WebSocketReady, //ws connection is established, wait login as client or server
        FMWebSocketConnected, //login success
    }

    public enum FMWebSocketNetworkType
    {
        Room,
        WebSocket,
    }
    
    public enum FMWebSocketSendType
    {
        All,    
        Server,
        Others,    
        Target,
        RoomMaster,
    }
    
    /// <summary>
    /// The same codes as FMNetworkTransformSyncType, plus OwnerInfo = 10 for ownership messages.
    /// </summary>
    public enum FMWebsocketViewSyncType
    {
        None = 0,
        All = 255, //所有事件都傳遞並更新
        PositionOnly = 1, //只有更新座標資訊
        RotationOnly = 2, //只有更新角度資訊
        ScaleOnly = 3, //只有更新放大縮小資訊
        PositionAndRotation = 4, //只傳遞更新座標和角度
        PositionAndScale = 5, //只傳遞更新座標和縮放大小
        RotationAndScale = 6 , //只傳遞更新角度和縮放大小
        OwnerInfo = 10,
    }
}
