/*
 * Room file-sharing screen. Its buttons open the local shared folder, pick files to upload, return
 * to ProfilePanel, or delete the room's files after a confirmation popup. The room name is read
 * from the multiplayer connection each time a button is clicked, so it always matches the room
 * currently joined.
 */
using Prirarix.Runtime.FileSharing;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Popups;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class FileSharingPanel : PanelUI
    {
        [SerializeField] private Button _openPanelButton;
        [SerializeField] private Button _uploadFilesButton;
        [SerializeField] private Button _clearCloudFolderButton;
        [SerializeField] private Button _backButton;

        [Inject] private FirebaseStorageService _firebaseStorageService;

        [Inject] private LocalFilesManageService _localFilesManageService;

        [Inject] private MultiplayerConnection _multiplayerConnection;

        [Inject] private PopupPanel _popupPanel;
        [Inject] private ProgressIndicatorCanvas _progressIndicatorCanvas;
        [Inject] private PanelsManager _panelsManager;


        private void OnEnable()
        {
            _openPanelButton.onClick.AddListener(OpenLocalSharedFilesFolder);
            _uploadFilesButton.onClick.AddListener(OpenFilesSelectPanel);
            _clearCloudFolderButton.onClick.AddListener(AskToClearCloudFolder);
            _backButton.onClick.AddListener(OnBackButtonClicked);
        }

        private void OnDisable()
        {
            _openPanelButton.onClick.RemoveListener(OpenLocalSharedFilesFolder);
            _uploadFilesButton.onClick.RemoveListener(OpenFilesSelectPanel);
            _clearCloudFolderButton.onClick.RemoveListener(AskToClearCloudFolder);
            _backButton.onClick.RemoveListener(OnBackButtonClicked);
        }

        private void OpenLocalSharedFilesFolder()
        {
            _localFilesManageService.OpenLocalSharedFilesFolder();
        }

        private void OpenFilesSelectPanel()
        {
            _localFilesManageService.OpenFilesSelectPanelAndUploadFiles(_multiplayerConnection.RoomName);
        }

        private void OnBackButtonClicked()
        {
            // This always goes to ProfilePanel rather than calling OpenPreviousPanel.
            _panelsManager.OpenPanel<ProfilePanel>();
        }

        private void AskToClearCloudFolder()
        {
            // The cast relies on the Confirm popup type producing a ConfirmPopup, whose confirm
            // callback carries the delete work.
            ConfirmPopup popup = (ConfirmPopup)_popupPanel.CreatePopup(PopupType.Confirm, "All files in this room will be permanently deleted from cloud storage.\nThey will no longer be available to anyone in the room.\nThis action cannot be undone.\n\n<b>Delete all room files from cloud storage?</b>");
            popup.SetButtonsText("Delete", "Cancel");
            // This runs only when the user presses Delete. The indicator is keyed by this panel.
            // Local files are removed first, then the cloud deletion for the room is awaited
            // before the indicator is hidden.
            popup.AddConfirmCallback(async delegate
            {
                _progressIndicatorCanvas.Show(this);
                _localFilesManageService.DeleteAllFilesFromLocalFolder();
                await _firebaseStorageService.DeleteAllFilesFromCloudStorage(_multiplayerConnection.RoomName);
                _progressIndicatorCanvas.Hide(this);
            });
        }
    }
}
