/*
 * A value struct holding one networked view's transform snapshot, together with its owner ID,
 * ownership flag and which parts to sync.
 */
using UnityEngine;

namespace EvnoTro.FMWebSocket
{
    public struct FMWebsocketViewSyncData
    {
        //set by owner
        public string ownerID;
        public int viewID;
        public bool isOwner;
        public FMWebsocketViewSyncType syncType;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale;
    }
   
}
