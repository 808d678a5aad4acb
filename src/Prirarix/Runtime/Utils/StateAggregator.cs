/*
 * Merges many requests for one on/off state into a single callback: the state is true while any
 * requester object is registered. The callback fires after each actual change to the set. A
 * background loop, started by the constructor and stopped by Dispose, periodically drops
 * requesters that are destroyed or inactive Unity objects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Prirarix.Runtime.Utils.Extensions;
using UnityEngine;

namespace Prirarix.Runtime.Utils
{
    public class StateAggregator : IDisposable
    {
        private HashSet<object> _requesters = new HashSet<object>();
        private Action<bool> _onStateChanged;
        private int _requestersAutoCleanupIntervalMilliseconds;
        private CancellationTokenSource _cancellationTokenSource;

        public StateAggregator(Action<bool> onStateChanged, float requestersAutoCleanupIntervalSeconds = 1f)
        {
            _onStateChanged = onStateChanged ?? throw new ArgumentNullException(nameof(onStateChanged));
            // Seconds become milliseconds with a floor of 100, e.g. 1f gives 1000 and 0.05f gives
            // 100.
            _requestersAutoCleanupIntervalMilliseconds = Mathf.Max(100, (int)(requestersAutoCleanupIntervalSeconds * 1000));
            
            _cancellationTokenSource = new CancellationTokenSource();
            StartConstantlyUpdate().Except();
        }

        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }

        public void AddRequester(object requester)
        {
            // HashSet.Add is false for a requester already present, so duplicates trigger no
            // callback; a new one reports true even if the state was already true.
            if (requester != null && _requesters.Add(requester))
            {
                UpdateState();
            }
        }

        public void RemoveRequester(object requester)
        {
            if (requester != null && _requesters.Remove(requester))
            {
                UpdateState();
            }
        }

        private void CleanupInvalidRequesters()
        {
            if (_requesters.RemoveWhere(IsInvalidRequester) > 0)
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Plain C# objects are never removed here; Unity objects count as invalid once destroyed
        /// or when their GameObject's activeSelf is false, and behaviours also when disabled. A
        /// child under an inactive parent keeps activeSelf true and so stays.
        /// </summary>
        private bool IsInvalidRequester(object requester)
        {
            if (requester == null) return true;
    
            if (requester is UnityEngine.Object unityObj)
            {
                // Unity's overloaded null check is true for destroyed objects even though the
                // reference itself is not null.
                if (unityObj == null || !unityObj) return true;
        
                if (unityObj is GameObject go) return !go.activeSelf;
                if (unityObj is Behaviour behaviour) return !behaviour.gameObject.activeSelf || !behaviour.enabled;
                if (unityObj is Component comp) return !comp.gameObject.activeSelf;
            }
    
            return false;
        }

        private bool HasRequesters()
        {
            return _requesters.Count > 0;
        }

        private void UpdateState()
        {
            _onStateChanged?.Invoke(HasRequesters());
        }

        private async Task StartConstantlyUpdate()
        {
            while (true)
            {
                await Task.Delay(_requestersAutoCleanupIntervalMilliseconds);
                // The delay is not tied to the token, so after Dispose the loop may wait one more
                // interval before it stops.
                if (_cancellationTokenSource == null || _cancellationTokenSource.Token.IsCancellationRequested) return;
        
                CleanupInvalidRequesters(); // проверяем целостность ссылок на реквестеры
            }
        }
    }
}
