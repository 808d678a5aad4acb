/*
 * Shows or hides the indicator graphics through a StateAggregator, which collects requester
 * objects and reports an on/off state to UpdateGraphicsState. The aggregator is created on the
 * first Show or Hide and disposed when this object is destroyed.
 */
using Prirarix.Runtime.Utils;
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public class ProgressIndicatorPanel : MonoBehaviour
    {
        [SerializeField] private GameObject _graphics;

        private StateAggregator _stateAggregator;

        private void OnDestroy()
        {
            _stateAggregator?.Dispose();
        }

        public void Show(object requester)
        {
            VerifyStateAggregator();
            _stateAggregator.AddRequester(requester);
        }

        public void Hide(object requester)
        {
            VerifyStateAggregator();
            _stateAggregator.RemoveRequester(requester);
        }

        private void VerifyStateAggregator()
        {
            _stateAggregator ??= new StateAggregator(UpdateGraphicsState, 1f);
        }

        private void UpdateGraphicsState(bool isActive)
        {
            // The update is skipped when no graphics object is assigned.
            if (_graphics != null)
            {
                _graphics.SetActive(isActive);
            }
        }
    }
}
