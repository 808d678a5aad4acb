/*
 * Provides shared networking helpers: one wraps bytes, target IP, send type and a reliability flag
 * into an FMPacket and appends it to a caller-supplied concurrent queue, one measures a tick-count
 * difference that survives int wraparound, and one joins two byte arrays. It also holds two static
 * send-buffer thresholds and FMNetworkUDPSender, a base sender whose lifecycle and send members
 * are virtual and do nothing by default. FMNetworkFunction records a method name with its
 * arguments converted to strings.
 */
using UnityEngine;

using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using UnityEngine.Events;

using System.Security.Cryptography;
using System.Net.Sockets;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;// 重複引用的時候指定 使用
namespace EvnoTro.FMNetwork
{
    public static class FMNetworkCore
    {
        /// <summary>
        /// 加入封包
        /// </summary>
        public static void EnqueuePacaket(byte[] inputSendByte, string inputTargetIP, FMSendType inputSendtype, bool inputReliable, ref ConcurrentQueue<FMPacket> _referenceQueue)
        {
            // A new FMPacket is built on each call; the queue is passed by ref, but only Enqueue
            // runs, so the caller's queue reference is never replaced.
            FMPacket packet = new FMPacket();
            packet.SendByte = inputSendByte;
            packet.TargetIP = inputTargetIP;
            packet.SendType = inputSendtype;
            packet.Reliable = inputReliable;
            _referenceQueue.Enqueue(packet);
        }
        #region Helper
        /// <summary>
        /// 避免跨越Int.MinValue 與 Int.MaxValue的問題
        /// 但要確認計算值不會連計算型別int最大值
        /// </summary>
        public static int EnvironmentTickCountDelta(int currentMS, int lastMS)
        {
            if (currentMS < 0 && lastMS > 0)
            {
                // Ticks after int.MinValue, plus ticks left before int.MaxValue, plus the step
                // across the wrap, e.g. lastMS = MaxValue-10, currentMS = MinValue+5 gives 5 + 10 + 1 = 16.
                return Mathf.Abs(currentMS - int.MinValue) + (int.MaxValue - lastMS) + 1;
            }
            // Any other pair of values is plain subtraction, e.g. current 1500 and last 1000 give
            // 500.
            return currentMS - lastMS;
        }


        /// <summary>
        /// ネットワーク配列の作成に使うであろうBufferArrayメソッド
        /// </summary>
        public static byte[] CombineByteArrays(byte[] array1, byte[] array2)
        {
            // The bytes of array1 come first, then array2 at offset array1.Length; e.g. lengths 3
            // and 2 give a 5-byte array with array2 starting at index 3.
            byte[] joinedArray = new byte[array1.Length + array2.Length];
            System.Buffer.BlockCopy(array1, 0, joinedArray, 0, array1.Length);
            System.Buffer.BlockCopy(array2, 0, joinedArray, array1.Length, array2.Length);
            return joinedArray;
        }
        #endregion
        #region 參數設定

        public static int SendBufferThresholdMin = 8 * 1024;//發送緩衝區小於Min時直接發
        public static int SendBufferThresholdMax = 128 * 1024;//發送緩衝區大於Max時拋棄當前發送包

        #endregion

        #region 封包類型

        #region UDP+重傳
        public class FMNetworkUDPSender : IDisposable
        {
            /// <summary>
            /// 接收結果回調 回傳封包
            /// </summary>
            public Action<byte[]> Callback = null;
            /// <summary>
            /// 是否已經準備 可以傳送
            /// </summary>
            public bool Ready = false;


            public ushort Label = 1001;

            ~FMNetworkUDPSender()
            {
                // Because Dispose is virtual, finalization runs a subclass's override; the base
                // version does nothing.
                Dispose();
            }
            /// <summary>
            /// 釋放 virtual
            /// </summary>
            public virtual void Dispose()
            {

            }
            /// <summary>
            /// 釋放 virtual
            /// </summary>
            public virtual void Release()
            {
            }
            /// <summary>
            /// 關閉 virtual
            /// </summary>
            public virtual void Close()
            {
                // Close routes through Dispose, so a subclass that overrides Dispose gets the same
                // cleanup on Close.
                Dispose();
            }
            /// <summary>
            /// 開始監聽 virtual
            /// </summary>
            public virtual bool Open(string serverIP,int port)
            {
                // Until it is overridden, Open ignores its arguments and reports failure.
                return false;
            }

            /// <summary>
            /// 傳送訊息 virtual
            /// </summary>
            public virtual void Send(byte[] inputRawData)
            {

            }
        }

        #endregion

        #endregion
    }
    [System.Serializable]
    public class FMNetworkFunction
    {
        public string FunctionName = "";
        public string[] Variables = new string[0];
        /// <summary>
        /// 封包資料
        /// </summary>
        /// <param name="inputFunctionName">呼叫方法名稱</param>
        /// <param name="inputVariables">方法的參數</param>
        public FMNetworkFunction(string inputFunctionName, object[] inputVariables = null)
        {
            FunctionName = inputFunctionName;
            if (inputVariables != null)
            {
                // Null arguments become empty strings and the others use ToString, so {5, null,
                // "a"} yields {"5", "", "a"}; with no arguments, Variables stays an empty array
                // rather than null.
                Variables =  Array.ConvertAll(inputVariables, p => (p ?? String.Empty).ToString());
            }
        }
    }
}
