/*
 * Persistent relay that forwards Show and Hide, each tagged with its caller as the requester, to a
 * ProgressIndicatorPanel. DontDestroyOnLoad keeps it alive across scene loads.
 */
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public class ProgressIndicatorCanvas : MonoBehaviour
    {
        [SerializeField] private ProgressIndicatorPanel _progressIndicatorPanel;

        private void Start()
        {
            DontDestroyOnLoad(gameObject);
        }

        public void Show(object requester)
        {
            _progressIndicatorPanel.Show(requester);
        }

        public void Hide(object requester)
        {
            _progressIndicatorPanel.Hide(requester);
        }
    }
}
