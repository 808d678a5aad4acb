/*
 * Plain value carriers for the networking layer. One holds a synced transform snapshot with its
 * view ID, ownership and sync scope. The other holds an outgoing packet with its bytes, routing
 * and reliability flag.
 */
using UnityEngine;

namespace EvnoTro.FMNetwork
{
    public struct FMNetworkTransformSyncData
    {
        //set by owner
        public int viewID;
        public bool isOwner;
        public FMNetworkTransformSyncType syncType;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale;
    }
    
    public struct FMPacket
    {
        public byte[] SendByte;
        public string SkipIP;
        public FMSendType SendType;
        public string TargetIP;
        public bool Reliable;
        public ushort syncID;
    }
    
}
